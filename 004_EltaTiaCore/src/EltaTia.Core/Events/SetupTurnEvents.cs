using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Core.Events;

/// <summary>The command that started this burst of events.</summary>
public sealed record ActionPerformed(PlayerId Player, string Kind) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.LastActionPlayer = Player;
		s.LastActionKind = Kind;
	}
}

/// <summary>A leader chosen face down; revealed by <see cref="LeaderPlaced"/>.</summary>
public sealed record LeaderChoiceCommitted(PlayerId Player, InstanceId? Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Player(Player).LeaderChoice = Card;

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Card = null };
}

/// <summary>The leader goes to the leader slot; it counts as recruited before turn 1.</summary>
public sealed record LeaderPlaced(PlayerId Player, InstanceId Card, SlotId Slot) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		CardInstance c = s.Instance(Card);
		CardMover.ToSoulSlot(s, c, Player, Slot);
		c.RecruitedOnTurn = s.TurnNumber;
		s.Player(Player).Leader = Card;
	}
}

public sealed record PlayerOrderDetermined(PlayerId PlayerA) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.PlayerA = PlayerA;
		s.OrderDetermined = true;
	}
}

/// <summary>A card marked for the mulligan.</summary>
public sealed record MulliganCardPicked(PlayerId Player, InstanceId? Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Player(Player).MulliganChoiceList.Add(Card!.Value);

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Card = null };
}

/// <summary>The cards a player returns; the flow returns them once both have submitted.</summary>
public sealed record MulliganSubmitted(PlayerId Player, IReadOnlyList<InstanceId>? Cards) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		PlayerState ps = s.Player(Player);
		List<InstanceId> cards = Cards!.ToList();
		ps.MulliganChoiceList.Clear();
		ps.MulliganChoiceList.AddRange(cards);
		ps.MulliganSubmitted = true;
	}

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Cards = null };
}

public sealed record SetupRecruitPassed(PlayerId Player) : GameEvent
{
	internal override void ApplyCore(GameState s) { }
}

public sealed record SetupRecruitAdvanced(int Index) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.SetupRecruitIndex = Index;
}

/// <summary>A new step; entering Combat starts the per-combat attack counts afresh.</summary>
public sealed record StepEntered(Step Step) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.Step = Step;
		if (Step == Step.Combat)
			foreach (CardInstance c in s.InstanceList) c.AttacksDeclaredThisCombat = 0;
	}
}

/// <summary>A turn begins: the once-per-turn recruit is available again and the player's own turns count up.</summary>
public sealed record TurnStarted(PlayerId Player, int TurnNumber) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.TurnNumber = TurnNumber;
		s.TurnPlayer = Player;
		PlayerState ps = s.Player(Player);
		ps.RecruitedThisTurn = false;
		ps.OwnTurnsTaken++;
	}
}

/// <summary>The escalation choice: the slot becomes proactive.</summary>
public sealed record ProactiveSlotChosen(PlayerId Player, SlotId Slot, int Rank) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Player(Player).SoulSlot(Slot).Proactive = true;
}

/// <summary>A pending expansion lands: every soul slot of the rank becomes proactive.</summary>
public sealed record ProactiveExpanded(PlayerId Player, int Rank) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		PlayerState ps = s.Player(Player);
		ps.PendingExpansionRankList.Remove(Rank);
		foreach (var def in s.Layout.SoulSlots.Where(d => d.MaxRank == Rank))
			ps.SoulSlot(def.Id).Proactive = true;
	}
}

/// <summary>The escalation is over for these players: all their slots are proactive.</summary>
public sealed record EscalationEnded(IReadOnlyList<PlayerId> Players) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		foreach (PlayerId p in Players) s.Player(p).EscalationDone = true;
	}
}

/// <summary>The player starts a turn with an empty deck: the first decked-out turn.</summary>
public sealed record PlayerDeckedOut(PlayerId Player) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Player(Player).DeckedOutTurns = 1;
}

public sealed record DeckedOutTurnCounted(PlayerId Player, int Turns) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Player(Player).DeckedOutTurns = Turns;
}

/// <summary>The game is over; no winner for an abort.</summary>
public sealed record GameEnded(PlayerId? Winner, EndReason Reason) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.Winner = Winner;
		s.EndReason = Reason;
	}
}

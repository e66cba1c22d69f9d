using EltaTia.Core.Effects;

namespace EltaTia.Core.Events;

/// <summary>
/// A soul enters a slot. <paramref name="FromHand"/> marks the once-per-turn recruit of the main phase
/// (setup recruits do not use it up).
/// </summary>
public sealed record SoulRecruited(PlayerId Player, InstanceId Card, SlotId Slot, int Cost, bool FromHand) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		CardInstance c = s.Instance(Card);
		CardMover.ToSoulSlot(s, c, Player, Slot);
		c.RecruitedOnTurn = s.TurnNumber;
		if (FromHand) s.Player(Player).RecruitedThisTurn = true;
	}
}

public sealed record ArmamentEquipped(PlayerId Player, InstanceId Card, SlotId Slot) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToArmament(s, s.Instance(Card), Player, Slot);
}

public sealed record RealmInvoked(PlayerId Player, InstanceId Card, SlotId Slot) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToRealmSlot(s, s.Instance(Card), Player, Slot);
}

/// <summary>An ambush laid face down under the slot by its soul.</summary>
public sealed record AmbushLaid(PlayerId Player, InstanceId? Card, SlotId Slot, InstanceId Soul) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToAmbush(s, s.Instance(Card!.Value), Player, Slot, Soul);

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Card = null };
}

/// <summary>The ambush turns face up and goes on the stack.</summary>
public sealed record AmbushSetOff(PlayerId Player, InstanceId Card, SlotId Slot, InstanceId Soul, ResolutionContext? Context) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.Instance(Card).FaceUp = true;
		s.StackList.Add(new StackEntry(Card, StackEntryKind.Ambush, Player, Slot, Soul, Context));
	}
}

/// <summary>The event card goes to the event slot and on the stack.</summary>
public sealed record EventCast(PlayerId Player, InstanceId Card, SlotId CasterSlot, InstanceId Caster, ResolutionContext? Context) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		CardMover.ToEventSlot(s, s.Instance(Card), Player);
		s.StackList.Add(new StackEntry(Card, StackEntryKind.Event, Player, CasterSlot, Caster, Context));
	}
}

public sealed record EffectActivated(StackEntry Entry) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.StackList.Add(Entry);
}

/// <summary>The top entry leaves the stack, resolved or not.</summary>
public sealed record StackEntryResolved(InstanceId Card, bool Resolved) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.StackList.RemoveAt(s.StackList.Count - 1);
}

public sealed record EffectNegated(int Index, InstanceId Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.StackList[Index] = s.StackList[Index].AsNegated();
}

/// <summary>The usage record of a card incarnation's effect, replacing the previous one.</summary>
public sealed record UsageCounted(Usage Usage) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.UsageList.RemoveAll(u => u.Card == Usage.Card && u.EffectId == Usage.EffectId && u.Timestamp == Usage.Timestamp);
		s.UsageList.Add(Usage);
	}
}

public sealed record WindowOpened(WindowKind Kind, PlayerId Priority) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Window = new PriorityWindow(Kind, Priority, 0, 0);
}

/// <summary>Priority goes to the other player; the flow closes the window when the passes are enough.</summary>
public sealed record PriorityPassed(PlayerId Player, bool Automatic) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		PriorityWindow w = s.Window;
		s.Window = new PriorityWindow(w.Kind, Player.Opponent, w.ConsecutivePasses + 1, w.ResponsesAdded);
	}
}

/// <summary>A response joins the open window: the passes start over and the other player gets priority.</summary>
public sealed record ResponseAdded(PlayerId Player) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		PriorityWindow w = s.Window;
		s.Window = new PriorityWindow(w.Kind, Player.Opponent, 0, w.ResponsesAdded + 1);
	}
}

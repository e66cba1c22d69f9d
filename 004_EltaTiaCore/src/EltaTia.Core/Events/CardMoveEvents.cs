using System.Collections.Generic;

namespace EltaTia.Core.Events;

/// <summary>The deck in its new order (top first). Nobody may know the order.</summary>
public sealed record DeckShuffled(PlayerId Player, IReadOnlyList<InstanceId>? Order) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		List<InstanceId> deck = s.Player(Player).DeckList;
		deck.Clear();
		deck.AddRange(Order!);
	}

	public override GameEvent RedactFor(PlayerId viewer) => this with { Order = null };
}

public sealed record CardDrawn(PlayerId Player, InstanceId? Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToHand(s, s.Instance(Card!.Value));

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Card = null };
}

/// <summary>A card searched or picked from the deck into the hand; a public one was revealed.</summary>
public sealed record CardTakenFromDeck(PlayerId Player, InstanceId? Card, bool Public) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToHand(s, s.Instance(Card!.Value));

	public override GameEvent RedactFor(PlayerId viewer) =>
		Public || viewer == Player ? this : this with { Card = null };
}

/// <summary>A mulligan card goes back from the hand into the deck.</summary>
public sealed record CardReturnedToDeck(PlayerId Player, InstanceId? Card) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		CardMover.ToDeckBottom(s, s.Instance(Card!.Value));
		s.Player(Player).MulliganChoiceList.Remove(Card.Value);
	}

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Card = null };
}

public sealed record CardPutOnDeckBottom(PlayerId Player, InstanceId? Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToDeckBottom(s, s.Instance(Card!.Value));

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Card = null };
}

/// <summary>The soul stays in its slot, face down.</summary>
public sealed record SoulCaptured(InstanceId Soul) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Instance(Soul).FaceUp = false;
}

/// <summary>The realm stays in its slot, face down.</summary>
public sealed record RealmShattered(InstanceId Realm) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.Instance(Realm).FaceUp = false;
}

public sealed record SoulReturnedToHand(InstanceId Soul) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToHand(s, s.Instance(Soul));
}

/// <summary>The soul moves to another slot of its controller, keeping its identity.</summary>
public sealed record SoulTeleported(InstanceId Soul, SlotId From, SlotId To) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		CardInstance c = s.Instance(Soul);
		CardMover.ToSoulSlot(s, c, c.Controller, To);
	}
}

public sealed record CardExiled(InstanceId Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToExile(s, s.Instance(Card));
}

public sealed record CardMovedToElysium(InstanceId Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToElysium(s, s.Instance(Card));
}

/// <summary>A card discarded from the hand to the Elysium.</summary>
public sealed record CardDiscarded(PlayerId Player, InstanceId Card) : GameEvent
{
	internal override void ApplyCore(GameState s) => CardMover.ToElysium(s, s.Instance(Card));
}

using System.Collections.Generic;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Events;

/// <summary>A card shown to both players. Information only.</summary>
public sealed record CardRevealed(PlayerId Player, InstanceId Card, CardId CardId) : GameEvent
{
	internal override void ApplyCore(GameState s) { }
}

/// <summary>The player looks at the top cards of their deck. Information only.</summary>
public sealed record CardsLookedAt(PlayerId Player, IReadOnlyList<InstanceId>? Cards, int Count) : GameEvent
{
	internal override void ApplyCore(GameState s) { }

	public override GameEvent RedactFor(PlayerId viewer) => viewer == Player ? this : this with { Cards = null };
}

/// <summary>An effect asks a player to choose (the machine keeps the pending choice). A hidden choice's options are the chooser's only.</summary>
public sealed record ChoiceRequested(PlayerId Player, ChoiceKind Kind, string Purpose, int OptionCount,
	IReadOnlyList<ChoiceOption>? Options, bool Hidden) : GameEvent
{
	internal override void ApplyCore(GameState s) { }

	public override GameEvent RedactFor(PlayerId viewer) =>
		!Hidden || viewer == Player ? this : this with { Options = null };
}

public sealed record ChoiceMade(PlayerId Player, int Option, ChoiceOption? Picked, bool Hidden) : GameEvent
{
	internal override void ApplyCore(GameState s) { }

	public override GameEvent RedactFor(PlayerId viewer) =>
		!Hidden || viewer == Player ? this : this with { Picked = null };
}

/// <summary>A continuous grant. Its id is the state's next timestamp, which it uses up.</summary>
public sealed record GrantAdded(Grant Grant) : GameEvent
{
	internal override void ApplyCore(GameState s)
	{
		s.GrantList.Add(Grant);
		s.NextTimestamp++;
	}
}

public sealed record GrantExpired(long GrantId) : GameEvent
{
	internal override void ApplyCore(GameState s) => s.GrantList.RemoveAll(g => g.Id == GrantId);
}

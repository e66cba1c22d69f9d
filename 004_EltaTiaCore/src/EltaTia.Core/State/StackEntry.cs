using System.Collections.Generic;
using EltaTia.Core.Effects;

namespace EltaTia.Core;

/// <summary>Placed on the stack while its effect waits (for responses, removal, or activation).</summary>
public sealed class StackEntry
{
    private static readonly IReadOnlyList<TargetRef> NoTargets = new TargetRef[0];
    private static readonly IReadOnlyList<string> NoNames = new string[0];

    /// <param name="card">The carrier (the card itself for spells and when-played abilities).</param>
    /// <param name="kind">What this entry represents.</param>
    /// <param name="controller">The player who controls the ability.</param>
    /// <param name="slot">Spot the carrier is in (unused when it is not in a slot).</param>
    /// <param name="associatedSoul">The soul the effect concerns (set when activating while the card is in a slot).</param>
    /// <param name="context">Parameters captured at declaration—parameters are decided when declared.</param>
    /// <param name="negated">Whether the entry is already negated.</param>
    public StackEntry(
        InstanceId card,
        StackEntryKind kind,
        PlayerId controller,
        SlotId slot,
        InstanceId? associatedSoul,
        ResolutionContext? context = null,
        bool negated = false)
    {
        Card = card;
        Kind = kind;
        Controller = controller;
        Slot = slot;
        AssociatedSoul = associatedSoul;
        Context = context;
        Negated = negated;
    }

    public InstanceId Card { get; }

    public StackEntryKind Kind { get; }

    public PlayerId Controller { get; }

    public SlotId Slot { get; }

    public InstanceId? AssociatedSoul { get; }

    public ResolutionContext? Context { get; }

    /// <summary>Convenience view of Context.EffectId or null (pass/cancel entries carry none).</summary>
    public string? EffectId => Context?.EffectId;

    /// <summary>Captured targets; empty when there are none.</summary>
    public IReadOnlyList<TargetRef> Targets => Context?.Targets ?? NoTargets;

    /// <summary>Named inputs (e.g. ambush contributors); empty when there are none.</summary>
    public IReadOnlyList<string> TargetNames => Context?.TargetNames ?? NoNames;

    /// <summary>Negated by action ④: it cannot be negated, and its effect is skipped (cost stands).</summary>
    public bool Negated { get; }

    /// <summary>A copy with the negated flag set.</summary>
    internal StackEntry AsNegated()
    {
        return new StackEntry(Card, Kind, Controller, Slot, AssociatedSoul, Context, negated: true);
    }
}

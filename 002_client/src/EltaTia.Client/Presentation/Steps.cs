using System.Collections.Generic;
using EltaTia.Client.Data;
using EltaTia.Core;
using EltaTia.Core.Effects;

namespace EltaTia.Client.Presentation;

/// <summary>Where a card goes on the board: a pile of its side, or a slot.</summary>
public sealed record BoardPlace
{
    public ClientZone? ZoneValue { get; private init; }
    public SlotId? Slot { get; private init; }

    private BoardPlace() { }

    public static BoardPlace Zone(ClientZone zone) => new BoardPlace { ZoneValue = zone };
    public static BoardPlace At(SlotId slot) => new BoardPlace { Slot = slot };

    public override string ToString() => Slot?.Value ?? ZoneValue.ToString();
}

/// <summary>One thing the board shows happening, in the order the events happened.</summary>
public abstract record PresentationStep;

/// <summary>A card moves; Card and Face are null where the viewer may not know them.</summary>
public sealed record MoveCardStep(InstanceId? Card, CardId? Face, PlayerId Owner, BoardPlace To, bool FaceUp) : PresentationStep;

/// <summary>A card is shown to everyone; Card is null when it is not the viewer's.</summary>
public sealed record RevealStep(InstanceId? Card, CardId Face, PlayerId Player) : PresentationStep;

public sealed record FlipStep(InstanceId Card, bool FaceUp) : PresentationStep;

public sealed record AttackStep(InstanceId Attacker, InstanceId Target) : PresentationStep;

public sealed record DamageStep(InstanceId Card, int Amount, bool IsAttack) : PresentationStep;

public sealed record HealStep(InstanceId Card, int Amount) : PresentationStep;

public sealed record CapturedStep(InstanceId Card) : PresentationStep;

public sealed record ShatteredStep(InstanceId Card) : PresentationStep;

public sealed record NegatedStep(InstanceId Card) : PresentationStep;

/// <summary>An effect starts from its source and points at its targets.</summary>
public sealed record ActivatedStep(InstanceId Source, IReadOnlyList<TargetRef> Targets) : PresentationStep;

/// <summary>A card's status changed; null when the card may not be named.</summary>
public sealed record StatusChangedStep(InstanceId? Card) : PresentationStep;

public sealed record ShuffleStep(PlayerId Player) : PresentationStep;

public sealed record TurnBannerStep(PlayerId Player, int Turn) : PresentationStep;

public sealed record StepBannerStep(Step Step) : PresentationStep;

public sealed record PriorityStep(PlayerId Player) : PresentationStep;

public sealed record GameOverStep(PlayerId? Winner, EndReason Reason) : PresentationStep;

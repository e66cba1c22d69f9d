using System;
using System.Collections.Generic;
using EltaTia.Core.Data;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects;

/// <summary>
/// A continuous-effect grant: a structured record of a committed effect's durable field output.
/// Permanent grants (<c>ExpiresAfterTurn</c> = <c>int.MaxValue</c>) last until they are no longer
/// live; finite ones stop applying after their last turn.
/// </summary>
/// <remarks>
/// A grant carries a stat modifier (<c>Stats</c>), a granted keyword (<c>Keyword</c>), granted or
/// restricted effect applications (<c>EffectIds</c>), or a restriction
/// (<c>CannotAttack</c> / <c>CannotRecruitUnderlings</c>). It is bound either to a specific
/// instance (<c>Target</c>) or to a spot (<c>Spot</c>), in which case it affects the spot's
/// current soul.
///
/// A grant bound to a specific instance ends with that instance, and a source-bound grant with
/// its source's identity; <see cref="IsLive"/> checks both.
/// </remarks>
public sealed class Grant
{
    /// <summary>Timestamp of the grant.</summary>
    public long Id { get; }
    /// <summary>The instance the grant affects while it is on the field (null for a spot grant).</summary>
    public InstanceId? Target { get; }
    /// <summary>Timestamp of the target when the grant was created (stale-binding guard).</summary>
    public long TargetTimestamp { get; }
    /// <summary>Whose spot ("the souls on your line").</summary>
    public PlayerId SpotPlayer { get; }
    /// <summary>The spot ("this soul"/"the soul on your cape's slot"), or null for a target grant.</summary>
    public SlotId? Spot { get; }
    /// <summary>Additive stat modifier (a separate component per stat), or null.</summary>
    public StatLine Stats { get; }
    /// <summary>Granted keyword text, e.g. a range's <c>range(R)</c>, or null.</summary>
    public string Keyword { get; }
    /// <summary>Identifiers of granted or restricted effect applications (e.g. "stealth"), or empty.</summary>
    public IReadOnlyList<string> EffectIds { get; }
    /// <summary>Granted restriction families, carried by their owning grant:
    /// "cannot perform normal or special attacks"; "cannot perform effects that mass-recruit
    /// underling rank cards".</summary>
    public bool CannotAttack { get; }
    public bool CannotRecruitUnderlings { get; }
    /// <summary>Lifetime of the grant.</summary>
    public EffectDuration Duration { get; }
    public PlayerId Controller { get; }
    public InstanceId? Source { get; }
    /// <summary>Timestamp of the grant's source when created (stale-grant guard).</summary>
    public long SourceTimestamp { get; }
    /// <summary>Last turn number (inclusive) on which the grant is live (<c>int.MaxValue</c> when
    /// permanent).</summary>
    public int ExpiresAfterTurn { get; }

    internal Grant(long id, InstanceId? target, long targetTimestamp, PlayerId spotPlayer,
        SlotId? spot, StatLine stats, string keyword, IReadOnlyList<string> effectIds,
        bool cannotAttack, bool cannotRecruitUnderlings, EffectDuration duration, PlayerId controller,
        InstanceId? source, long sourceTimestamp, int expiresAfterTurn)
    {
        Id = id;
        Target = target;
        TargetTimestamp = targetTimestamp;
        SpotPlayer = spotPlayer;
        Spot = spot;
        Stats = stats;
        Keyword = keyword;
        EffectIds = effectIds ?? Array.Empty<string>();
        CannotAttack = cannotAttack;
        CannotRecruitUnderlings = cannotRecruitUnderlings;
        Duration = duration;
        Controller = controller;
        Source = source;
        SourceTimestamp = sourceTimestamp;
        ExpiresAfterTurn = expiresAfterTurn;
    }

    /// <summary>
    /// Whether the grant still applies. A bound target is live only while it is the same
    /// instance on the field, a source of a while-source-active grant only while it is the same
    /// instance active on the field; a finite grant only up to its last turn.
    /// </summary>
    public bool IsLive(GameState s)
    {
        if (s.TurnNumber > ExpiresAfterTurn) return false;
        if (Target is InstanceId t)
        {
            CardInstance ti = s.Instance(t);
            if (!CardMover.IsOnField(ti.Zone) || ti.Timestamp != TargetTimestamp) return false;
        }
        if (Duration == EffectDuration.WhileSourceActive && Source is InstanceId src)
        {
            CardInstance si = s.Instance(src);
            if (!Hierarchy.IsActiveOnField(si) || si.Timestamp != SourceTimestamp) return false;
        }
        return true;
    }

    /// <summary>The concrete instance a grant currently affects (its bound target above all, else
    /// its spot's current soul), or null when nothing concrete (no soul there).</summary>
    public InstanceId? Recipient(GameState s)
    {
        if (Target is InstanceId t) return t;
        if (Spot is SlotId slot && s.Layout.IsSoulSlot(slot))
            return s.Player(SpotPlayer).SoulSlot(slot).Soul;
        return null;
    }
}

/// <summary>
/// Construction of structured grant records.
/// </summary>
public static class Grants
{
    internal static Grant Create(GameState s, PlayerId controller, InstanceId? source,
        InstanceId? target, PlayerId? spotPlayer, SlotId? spot, EffectDuration duration,
        StatLine stats, string keyword = null, IReadOnlyList<string> addedEffects = null,
        RestrictionSpec restriction = null)
    {
        int expires = duration switch
        {
            // This turn only.
            EffectDuration.ThisTurn => s.TurnNumber,
            EffectDuration.UntilEndOfOpponentsNextTurn => NextTurnOf(s, controller.Opponent),
            _ => int.MaxValue,
        };
        long targetStamp = target is InstanceId t ? s.Instance(t).Timestamp : 0L;
        long sourceStamp = source is InstanceId src ? s.Instance(src).Timestamp : 0L;
        return new Grant(s.NextTimestamp, target, targetStamp, spotPlayer ?? controller,
            spot, stats, keyword, addedEffects, restriction?.CannotAttack == true,
            restriction?.CannotRecruitUnderlings == true,
            duration, controller, source, sourceStamp, expires);
    }

    /// <summary>The turn number of <paramref name="player"/>'s next turn strictly after the current
    /// one.</summary>
    private static int NextTurnOf(GameState s, PlayerId player)
    {
        int n = s.TurnNumber + 1;
        while (TurnRules.TurnPlayerFor(s, n) != player) n++;
        return n;
    }
}

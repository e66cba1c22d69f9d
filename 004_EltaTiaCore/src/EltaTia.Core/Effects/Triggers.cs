using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Events;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects;

/// <summary>
/// A triggered/forced effect that has MET its condition and awaits the cascade
/// (§7.4) — or, for an optional Timing, the filtered pass/decline decision
/// (§7.5). Name-keyed targets, like <see cref="StackEntry"/>, are filled in at
/// RESOLUTION: the owner chooses a condition-legal assignment as the entry goes
/// on the stack (CR 603.2).
/// </summary>
public sealed class PendingTrigger
{
    public string EffectId { get; }
    public InstanceId Carrier { get; }
    /// <summary>
    /// The carrier's timestamp when the trigger matched. CarrierStillActive rejects the trigger
    /// once the carrier's timestamp differs.
    /// </summary>
    public long CarrierTimestamp { get; }
    public InstanceId Source { get; }
    public PlayerId Controller { get; }
    public InstanceId? Wielder { get; }
    public InstanceId? Attacker { get; }
    public InstanceId? AttackTarget { get; }
    public InstanceId? TriggerSubject { get; }
    public bool Optional { get; }
    /// <summary>
    /// The stack-entry index this trigger RESPONDS to (§7.11): a reaction the
    /// opponent may answer while that entry is on top. Null for triggers that
    /// arise otherwise (on play, attack, ...).
    /// </summary>
    public int? TriggeringEntry { get; }

    public PendingTrigger(
        string effectId, InstanceId carrier, long carrierTimestamp,
        InstanceId source, PlayerId controller, InstanceId? wielder,
        InstanceId? attacker, InstanceId? attackTarget,
        InstanceId? triggerSubject, bool optional, int? triggeringEntry = null)
    {
        EffectId = effectId;
        Carrier = carrier;
        CarrierTimestamp = carrierTimestamp;
        Source = source;
        Controller = controller;
        Wielder = wielder;
        Attacker = attacker;
        AttackTarget = attackTarget;
        TriggerSubject = triggerSubject;
        Optional = optional;
        TriggeringEntry = triggeringEntry;
    }

    /// <summary>
    /// The execution-time context. Targets start unbound.
    /// </summary>
    public ResolutionContext ToContext() =>
        new(EffectId, Controller, Carrier, CarrierTimestamp, Source,
            wielder: Wielder, attacker: Attacker, attackTarget: AttackTarget,
            triggerSubject: TriggerSubject, triggeringEntry: TriggeringEntry);

    /// <summary>
    /// Being active on the field is not enough. The timestamp must also equal the one recorded when
    /// the trigger matched.
    /// </summary>
    public bool CarrierStillActive(GameState s)
    {
        var c = s.Instance(Carrier);
        return Hierarchy.IsActiveOnField(c) && c.Timestamp == CarrierTimestamp;
    }

    /// <summary>
    /// Whether a pending trigger may still be put on the stack: a trigger that
    /// responds to a stack entry (§7.11) is usable only while that entry is
    /// still the top of the stack.
    /// </summary>
    public bool IsUsable(GameState s) =>
        TriggeringEntry is not { } entry || entry == s.Stack.Count - 1;

    /// <summary>
    /// CarrierTimestamp, Controller, Wielder and Optional are not compared. Two triggers that
    /// differ only in those count as the same.
    /// </summary>
    internal bool SameAs(PendingTrigger o) =>
        EffectId == o.EffectId && Carrier == o.Carrier && Source == o.Source &&
        Attacker == o.Attacker && AttackTarget == o.AttackTarget &&
        TriggerSubject == o.TriggerSubject && TriggeringEntry == o.TriggeringEntry;

    /// <summary>
    /// Every field is hashed in a fixed order, and each optional value is preceded by a presence
    /// flag. A null TriggeringEntry adds false; entry 0 adds true, then 0, so the two never
    /// collide.
    /// </summary>
    internal void Hash(Fnv1a64 h)
    {
        h.Add(EffectId); h.Add(Carrier.Value); h.Add(CarrierTimestamp);
        h.Add(Source.Value); h.Add(Controller.Index);
        HashIds.Add(h, Wielder); HashIds.Add(h, Attacker);
        HashIds.Add(h, AttackTarget); HashIds.Add(h, TriggerSubject);
        h.Add(Optional);
        if (TriggeringEntry is { } entry) { h.Add(true); h.Add(entry); }
        else h.Add(false);
    }

    public override string ToString() =>
        $"{EffectId} on {Carrier} ({Controller}{(Optional ? ", optional" : "")})";
}

/// <summary>
/// Everything an executing action needs to resolve a reference: who controls
/// the carrier, the targets the card declared (§4.1/§4.2), and the event-derived
/// identities.
/// </summary>
public sealed class ResolutionContext
{
    public string EffectId { get; }
    /// <summary>The player the carrier answers to — the §6.3 resolver.</summary>
    public PlayerId Controller { get; }
    public InstanceId Self { get; }
    /// <summary>The carrier's on-field epoch — a soft-reference token (§6.3).</summary>
    public long SelfTimestamp { get; }
    public InstanceId Source { get; }
    public InstanceId? Caster { get; }
    public InstanceId? Ambusher { get; }
    public InstanceId? Wielder { get; }
    public InstanceId? Attacker { get; }
    public InstanceId? AttackTarget { get; }
    public InstanceId? TriggerSubject { get; }
    /// <summary>Resolved targets, by name, in declaration order.</summary>
    public IReadOnlyList<string> TargetNames { get; }
    public IReadOnlyList<TargetRef> Targets { get; }
    /// <summary>See <see cref="PendingTrigger.TriggeringEntry"/>.</summary>
    public int? TriggeringEntry { get; }

    public ResolutionContext(
        string effectId, PlayerId controller, InstanceId self, long selfTimestamp,
        InstanceId source, InstanceId? caster = null, InstanceId? ambusher = null,
        InstanceId? wielder = null, InstanceId? attacker = null,
        InstanceId? attackTarget = null, InstanceId? triggerSubject = null,
        IReadOnlyList<string>? targetNames = null,
        IReadOnlyList<TargetRef>? targets = null, int? triggeringEntry = null)
    {
        EffectId = effectId;
        Controller = controller;
        Self = self;
        SelfTimestamp = selfTimestamp;
        Source = source;
        Caster = caster;
        Ambusher = ambusher;
        Wielder = wielder;
        Attacker = attacker;
        AttackTarget = attackTarget;
        TriggerSubject = triggerSubject;
        // Absent lists fall back to shared empty arrays, so TargetNames and Targets are never
        // null.
        TargetNames = targetNames ?? NoNames;
        Targets = targets ?? NoTargets;
        TriggeringEntry = triggeringEntry;
    }

    private static readonly IReadOnlyList<TargetRef> NoTargets = Array.Empty<TargetRef>();
    private static readonly IReadOnlyList<string> NoNames = Array.Empty<string>();

    /// <summary>
    /// Returns a new context with only the targets replaced; this instance is left unchanged. The
    /// recursive searches rely on that while they push and pop.
    /// </summary>
    public ResolutionContext WithTargets(IReadOnlyList<string> names, IReadOnlyList<TargetRef> targets) =>
        new(EffectId, Controller, Self, SelfTimestamp, Source, Caster, Ambusher,
            Wielder, Attacker, AttackTarget, TriggerSubject, names, targets,
            TriggeringEntry);

    public override string ToString()
    {
        var s = $"{EffectId} by {Controller} self={Self.Value}";
        if (Targets.Count > 0)
            s += " targets=[" + string.Join(", ", Targets.Select((t, i) =>
                (i < TargetNames.Count ? TargetNames[i] + "=" : "")
                + t.Player + "." + t.Slot)) + "]";
        return s + (TriggeringEntry is { } entry ? $" respondsTo=#{entry}" : "");
    }

    /// <summary>
    /// Names and targets are paired by index, and items beyond the shorter list are dropped. If a
    /// name repeats, the later target wins.
    /// </summary>
    public IReadOnlyDictionary<string, TargetRef> TargetMap()
    {
        var m = new Dictionary<string, TargetRef>();
        for (var i = 0; i < Targets.Count && i < TargetNames.Count; i++)
            m[TargetNames[i]] = Targets[i];
        return m;
    }

    public EvalContext ToEval(GameState s) => new(s, Controller, Self,
        caster: Caster, ambusher: Ambusher, wielder: Wielder,
        attacker: Attacker, attackTarget: AttackTarget,
        triggerSubject: TriggerSubject, targets: TargetMap());

    internal void Hash(Fnv1a64 h)
    {
        h.Add(EffectId); h.Add(Controller.Index); h.Add(Self.Value);
        h.Add(SelfTimestamp); h.Add(Source.Value);
        HashIds.Add(h, Caster); HashIds.Add(h, Ambusher); HashIds.Add(h, Wielder);
        HashIds.Add(h, Attacker); HashIds.Add(h, AttackTarget);
        HashIds.Add(h, TriggerSubject);
        // The count goes in first, so a shorter list cannot hash like a prefix of a longer one. A
        // target with no name hashes a null name.
        h.Add(Targets.Count);
        for (var i = 0; i < Targets.Count; i++)
        {
            h.Add(i < TargetNames.Count ? TargetNames[i] : null);
            HashIds.Add(h, Targets[i]);
        }
        if (TriggeringEntry is { } entry) { h.Add(true); h.Add(entry); }
        else h.Add(false);
    }
}

/// <summary>Optional ids for hashing.</summary>
internal static class HashIds
{
    public static void Add(Fnv1a64 h, InstanceId? id)
    {
        // The flag comes first so a missing id and a present id hash differently.
        h.Add(id.HasValue);
        if (id is { } v) h.Add(v.Value);
    }

    public static void Add(Fnv1a64 h, TargetRef? t)
    {
        h.Add(t != null);
        if (t == null) return;
        h.Add((int)t.Kind);
        h.Add(t.Player.Index);
        h.Add(t.Slot.Value);
    }

    public static void Add(Fnv1a64 h, IReadOnlyList<InstanceId> ids)
    {
        h.Add(ids.Count);
        foreach (var id in ids) h.Add(id.Value);
    }
}

/// <summary>
/// The seam of §4.1/§4.2: what a card MAY be aimed at right now, applied as
/// a move picks its target and re-applied as it resolves (CR 608.2 — some
/// conditions are checked as the effect resolves). A targeting effect is
/// intrinsically optional under CR 114.6, but an effect's target SELECTION is
/// forced (OCG 8.6.9-3): aim at what does not fit and the move is illegal. The
/// legal-move generator and the stack machine both call through here, so the
/// two always agree.
/// </summary>
internal static class TargetRules
{
    /// <summary>
    /// Every card <paramref name="rc"/>'s controller could add as the next
    /// target for <paramref name="spec"/>, in deterministic (player, slot)
    /// order: both players' relevant slots, filtered by §6.1 realm validity
    /// (the front-line rule for souls) and the predicate. A card already
    /// targeted at an earlier index is not offered a second time.
    /// </summary>
    public static List<TargetRef> Candidates(GameState s, ResolutionContext rc, TargetSpec spec)
    {
        var me = rc.Controller;
        var result = new List<TargetRef>();
        // The controller's side is scanned before the opponent's, which fixes the (player, slot)
        // order of candidates.
        foreach (var player in new[] { me, me.Opponent })
        {
            if (spec.Side == TargetSide.Own && player != me) continue;
            if (spec.Side == TargetSide.Opponent && player == me) continue;
            // Realm specs scan realm slots. Soul, captured-soul and spot specs all scan soul
            // slots.
            var slots = spec.Kind == TargetSpecKind.Realm
                ? s.Layout.RealmSlots.Select(r => r.Id)
                : s.Layout.SoulSlots.Select(d => d.Id);
            foreach (var slot in slots)
            {
                var t = new TargetRef(spec.Kind, player, slot);
                // Already-chosen refs are skipped here. AreValid makes the same check itself,
                // because IsValid does not.
                if (rc.Targets.Contains(t)) continue;
                if (IsValid(s, rc, spec, t)) result.Add(t);
            }
        }
        return result;
    }

    /// <summary>
    /// Whether <paramref name="t"/> (already chosen or about to be) satisfies
    /// <paramref name="spec"/>: right shape, right side, controlled realm,
    /// front-line active soul, a captured soul, or anything at all for a spot
    /// — and the evaluated predicate holds for it.
    /// </summary>
    public static bool IsValid(GameState s, ResolutionContext rc, TargetSpec spec, TargetRef t)
    {
        if (t == null || t.Kind != spec.Kind) return false;
        if (spec.Side == TargetSide.Own && t.Player != rc.Controller) return false;
        if (spec.Side == TargetSide.Opponent && t.Player == rc.Controller) return false;
        var player = s.Player(t.Player);
        InstanceId? card;
        switch (t.Kind)
        {
            case TargetSpecKind.Realm:
                if (!s.Layout.IsRealmSlot(t.Slot)) return false;
                card = player.RealmSlot(t.Slot).Realm;
                // An empty or face-down realm slot cannot be aimed at.
                if (card is not { } r || !s.Instance(r).FaceUp) return false;
                break;
            case TargetSpecKind.Soul:
                if (!s.Layout.IsSoulSlot(t.Slot)) return false;
                if (!Hierarchy.HasActiveSoul(s, t.Player, t.Slot)) return false;
                // OCG 8.3.8: the Anywhere option widens the candidate set
                // BEFORE the §6.1 step 5 front-line filter — a mover who
                // had earned the option may aim at a back-line active soul.
                if (!(spec.AnyLine && s.Rules.AnySoulIgnoresFrontLine)
                    && !Hierarchy.IsFrontLine(s, t.Player, t.Slot)) return false;
                card = player.SoulSlot(t.Slot).Soul;
                break;
            case TargetSpecKind.CapturedSoul:
                if (!s.Layout.IsSoulSlot(t.Slot)) return false;
                card = player.SoulSlot(t.Slot).Soul;
                // Only a captured occupant qualifies. An empty slot or an uncaptured soul fails.
                if (card is not { } c || !Hierarchy.IsCaptured(s.Instance(c))) return false;
                break;
            case TargetSpecKind.SoulSpot: // any slot at all; the predicate says whether a soul is there
                if (!s.Layout.IsSoulSlot(t.Slot)) return false;
                card = player.SoulSlot(t.Slot).Soul;
                // A spot with no filter is valid even when empty. With a filter, an empty spot
                // fails. Spots return here, so they never reach the immunity check below.
                if (spec.Filter == null) return true;
                return card is { } occupant && Evaluator.Test(rc.ToEval(s), spec.Filter, occupant);
            default:
                return false;
        }

        // Only realms, souls and captured souls reach this point; spots have already returned.
        if (spec.Filter != null && !Evaluator.Test(rc.ToEval(s), spec.Filter, card.Value))
            return false;
        // A card whose persistent state denies targeting may not be chosen;
        // captured souls are not subject to this check.
        if (t.Kind != TargetSpecKind.CapturedSoul && IsImmuneToTargeting(s, rc, card.Value))
            return false;
        return true;
    }

    /// <summary>
    /// Whether the card's persistent state denies being targeted by an effect
    /// of <paramref name="rc"/>'s controller and source.
    /// </summary>
    public static bool IsImmuneToTargeting(GameState s, ResolutionContext rc, InstanceId card) =>
        ContinuousEffects.Snapshot(s).IsImmune(
            s, card, rc.Controller, s.Definition(rc.Source).Rank,
            ImmunityKind.Targeting);

    /// <summary>
    /// Whether a full assignment is structurally acceptable for
    /// <paramref name="effect"/> (arity, uniqueness, predicates, realm rules).
    /// Names are taken positionally.
    /// </summary>
    public static bool AreValid(
        GameState s, ResolutionContext rc, EffectDefinition effect,
        IReadOnlyList<TargetRef>? targets)
    {
        // A missing list, or a count that differs from the effect's declared targets, is rejected
        // before any predicate runs.
        if (targets == null || targets.Count != effect.Targets.Count) return false;
        var names = new List<string>();
        var chosen = new List<TargetRef>();
        for (var i = 0; i < targets.Count; i++)
        {
            // Each target is checked with only the earlier targets bound. A filter that names a
            // later target sees it as unbound, just as during selection.
            var inner = rc.WithTargets(names, chosen);
            // The same ref chosen twice makes the whole assignment illegal.
            if (chosen.Contains(targets[i]) || !IsValid(s, inner, effect.Targets[i], targets[i]))
                return false;
            names.Add(effect.Targets[i].Name);
            chosen.Add(targets[i]);
        }
        return true;
    }

    /// <summary>
    /// Every legal full assignment for <paramref name="effect"/>, in
    /// deterministic order (candidates ascend by (player, slot), distinct
    /// within an assignment).
    /// </summary>
    public static List<IReadOnlyList<TargetRef>> Assignments(GameState s, ResolutionContext rc, EffectDefinition effect)
    {
        var result = new List<IReadOnlyList<TargetRef>>();
        Collect(s, rc, effect, new List<string>(), new List<TargetRef>(), result);
        return result;
    }

    /// <summary>
    /// Whether <b>some</b> legal assignment exists — CR 601.2c's backing
    /// condition: a targeting spell with no legal assignment cannot be cast.
    /// Stops at the first completion.
    /// </summary>
    public static bool HasAssignment(GameState s, ResolutionContext rc, EffectDefinition effect) =>
        effect.Targets.Count == 0 || FindAny(s, rc, effect,
            new List<string>(), new List<TargetRef>());

    private static void Collect(
        GameState s, ResolutionContext rc, EffectDefinition effect,
        List<string> names, List<TargetRef> chosen,
        List<IReadOnlyList<TargetRef>> result)
    {
        // Target specs are filled in declaration order, one per recursion depth.
        if (chosen.Count == effect.Targets.Count)
        {
            // The list is copied because the caller keeps mutating it after this returns.
            result.Add(chosen.ToList());
            return;
        }
        var spec = effect.Targets[chosen.Count];
        // The candidate set can depend on earlier picks, through the filter and the no-repeat
        // rule. With two specs over the same three cards, this yields 3 × 2 = 6 ordered
        // assignments.
        foreach (var t in Candidates(s, rc.WithTargets(names, chosen), spec))
        {
            names.Add(spec.Name);
            chosen.Add(t);
            Collect(s, rc, effect, names, chosen, result);
            // Popping both lists restores the state for the next candidate, so names and chosen
            // always stay the same length.
            names.RemoveAt(names.Count - 1);
            chosen.RemoveAt(chosen.Count - 1);
        }
    }

    private static bool FindAny(
        GameState s, ResolutionContext rc, EffectDefinition effect,
        List<string> names, List<TargetRef> chosen)
    {
        // An effect with no targets completes at once. HasAssignment short-circuits that case
        // before calling here.
        if (chosen.Count == effect.Targets.Count) return true;
        var spec = effect.Targets[chosen.Count];
        foreach (var t in Candidates(s, rc.WithTargets(names, chosen), spec))
        {
            names.Add(spec.Name);
            chosen.Add(t);
            var found = FindAny(s, rc, effect, names, chosen);
            names.RemoveAt(names.Count - 1);
            chosen.RemoveAt(chosen.Count - 1);
            // The lists are popped before returning true, so the caller's lists are left as they
            // were handed in.
            if (found) return true;
        }
        return false;
    }
}

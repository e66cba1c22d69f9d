/*
 * Interprets the effect language against a game state: references resolve to a card instance or
 * null, expressions fold to integers, predicates test a candidate instance, and selectors gather
 * matching cards. Resolve feeds most of the other methods, because stat expressions, reference
 * predicates, attribute comparisons and hierarchy relations all begin from a resolved card, and a
 * null result makes them yield 0 or false instead of throwing. Count expressions and filtered
 * selectors walk Universe, so their results follow its order: the context controller's soul slots,
 * then realm slots, then the opponent's. Unrecognised expression or predicate node types throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects;

/// <summary>
/// Evaluation of the effect language: resolving references, evaluating expressions, testing
/// predicates against a candidate instance, and resolving selectors.
/// </summary>
public static class Evaluator
{
    // ----- references ------------------------------------------------------

    /// <summary>
    /// Resolves a reference to the concrete card it denotes, or <c>null</c> when it denotes
    /// nothing in this context (a missing/stale target, an empty slot, a card without a direct
    /// superior). Stale references are not errors (choices fizzle).
    /// </summary>
    public static InstanceId? Resolve(EvalContext ctx, EffectRef r)
    {
        // A missing reference denotes nothing, which also ends a DirectSuperior chain whose Inner
        // is absent.
        if (r == null) return null;
        switch (r.Kind)
        {
            case RefKind.Self: return ctx.Self;
            case RefKind.Caster: return ctx.Caster;
            case RefKind.Ambusher: return ctx.Ambusher;
            case RefKind.Wielder: return ctx.Wielder;
            case RefKind.Attacker: return ctx.Attacker;
            case RefKind.AttackTarget: return ctx.AttackTarget;
            case RefKind.TriggerSubject: return ctx.TriggerSubject;
            case RefKind.Target: return ResolveTarget(ctx, r.Name, soulOnSpot: false);
            case RefKind.SoulOn: return ResolveTarget(ctx, r.Name, soulOnSpot: true);
            case RefKind.DirectSuperior:
                {
                    // DirectSuperior wraps another reference, so nested wrappers resolve innermost
                    // first, one hierarchy step per level.
                    InstanceId? subjectId = Resolve(ctx, r.Inner);
                    if (subjectId == null) return null;
                    CardInstance subject = ctx.State.Instance(subjectId.Value);
                    // Only a card sitting on a soul slot has a place in the hierarchy; cards in
                    // any other zone have no superior.
                    if (subject.Zone != Zone.SoulSlot || subject.Slot == null) return null;
                    SlotId? superior = Hierarchy.DirectSuperior(ctx.State, subject.Controller, subject.Slot.Value);
                    if (superior == null) return null;
                    // The result is the superior slot's current soul, which is null if that slot
                    // is empty.
                    return ctx.State.Player(subject.Controller).SoulSlot(superior.Value).Soul;
                }
            default:
                return null;
        }
    }

    /// <summary>Resolves a named target to its current occupant, if any.</summary>
    public static InstanceId? ResolveTarget(EvalContext ctx, string name, bool soulOnSpot)
    {
        // An unknown or null target name resolves to nothing rather than failing.
        if (name == null || !ctx.Targets.TryGetValue(name, out TargetRef t)) return null;
        var player = ctx.State.Player(t.Player);
        if (t.Kind == TargetSpecKind.Realm)
        {
            // The slot is checked against the layout for the target's kind before indexing, so a
            // realm target recorded with a non-realm slot resolves to null.
            if (!ctx.State.Layout.IsRealmSlot(t.Slot)) return null;
            return player.RealmSlot(t.Slot).Realm;
        }
        if (!ctx.State.Layout.IsSoulSlot(t.Slot)) return null;
        // SoulOn / direct occupancy: the soul only.
        return player.SoulSlot(t.Slot).Soul;
    }

    // ----- expressions -----------------------------------------------------

    public static int Eval(EvalContext ctx, Expr e)
    {
        switch (e)
        {
            // A missing expression counts as 0, so an absent operand adds nothing to a sum or
            // difference.
            case null:
                return 0;
            case ConstExpr c:
                return c.Value;
            case StatExpr st:
                {
                    InstanceId? id = Resolve(ctx, st.Of);
                    if (id == null) return 0;
                    return StatOf(ctx.State, id.Value, st.Stat);
                }
            case CountExpr ce:
                // Universe does not filter by activity, so unlike Select this count includes every
                // occupied soul or realm slot that passes the filter; a null filter counts them
                // all.
                return Universe(ctx.State, ctx.Controller).Count(id => Test(ctx, ce.Filter, id));
            case AddExpr a:
                // An empty sum is 0.
                return a.Items.Sum(x => Eval(ctx, x));
            case SubExpr s:
                return Eval(ctx, s.Left) - Eval(ctx, s.Right);
            case MulExpr m:
                // The product is seeded with 1, so an empty product is 1; for items 2, 3 and 4 it
                // folds 1*2=2, 2*3=6, 6*4=24.
                return m.Items.Aggregate(1, (acc, x) => acc * Eval(ctx, x));
        }
        throw new InvalidOperationException("Unknown expression " + e.GetType().Name + ".");
    }

    /// <summary>A card's current value of a stat.</summary>
    public static int StatOf(GameState s, InstanceId id, StatName stat)
    {
        switch (stat)
        {
            // Rank comes straight from the card definition, while Atk and Def go through
            // StatCalculator.
            case StatName.Rank: return s.Definition(id).Rank;
            case StatName.Atk: return StatCalculator.Effective(s, id).Atk;
            case StatName.Def: return StatCalculator.Effective(s, id).Def;
            // Hp and MaxHp give the same value; CurrentHp is read separately.
            case StatName.Hp:
            case StatName.MaxHp: return StatCalculator.MaxHp(s, id);
            case StatName.CurrentHp: return StatCalculator.CurrentHp(s, id);
            // A stat with no case here evaluates to 0.
            default: return 0;
        }
    }

    /// <summary>
    /// An ability's optional <c>condition</c>, tested with the source itself as the candidate.
    /// Without a source only predicates that need no candidate (comparisons, references,
    /// stack-target checks) can hold. No condition holds everywhere.
    /// </summary>
    public static bool TestCondition(EvalContext ctx, Predicate p)
    {
        // A null condition holds, so abilities without one are always allowed.
        if (p == null) return true;
        if (ctx.Self != null) return Test(ctx, p, ctx.Self.Value);
        // No source: only predicates that resolve their subject themselves can hold.
        if (p is ComparePred || p is OnRefPred || p is TopOfCascadeTargetsPred)
            return Test(ctx, p, default);
        // Any other predicate needs a candidate card, so with no source it cannot hold.
        return false;
    }

    /// <summary>
    /// Does a predicate hold of a candidate card? Combinators, comparisons and references are
    /// evaluated first; every other predicate tests the candidate's instance and definition.
    /// An <see cref="OnRefPred"/> tests its inner predicate against the card its reference
    /// resolves to.
    /// </summary>
    public static bool Test(EvalContext ctx, Predicate p, InstanceId candidate)
    {
        // A null predicate holds, so a selector or count without a filter matches every candidate.
        if (p == null) return true;
        switch (p)
        {
            // All over an empty And gives true; Any over an empty Or gives false.
            case AndPred andPred: return andPred.Items.All(x => Test(ctx, x, candidate));
            case OrPred orPred: return orPred.Items.Any(x => Test(ctx, x, candidate));
            case NotPred notPred: return !Test(ctx, notPred.Inner, candidate);
            // Comparisons ignore the candidate and compare two evaluated expressions.
            case ComparePred cmp: return Compare(Eval(ctx, cmp.Left), cmp.Op, Eval(ctx, cmp.Right));
            case OnRefPred onRef:
                {
                    InstanceId? subject = Resolve(ctx, onRef.Ref);
                    return subject != null && Test(ctx, onRef.Inner, subject.Value);
                }
            case TopOfCascadeTargetsPred top:
                {
                    // "Is <ref> one of the cards the top stack entry targeted": the entry's chosen
                    // targets. Only meaningful while the stack is not empty.
                    InstanceId? target = Resolve(ctx, top.Ref);
                    if (target == null || ctx.State.Stack.Count == 0) return false;
                    StackEntry entry = ctx.State.Stack[ctx.State.Stack.Count - 1];
                    // A context built for the entry's controller with the entry's own target map
                    // lets its names resolve as they were chosen.
                    var entryCtx = new EvalContext(ctx.State, entry.Controller, null,
                        targets: TargetMap(entry));
                    // Each target slot is re-read for its current occupant, so a card that has
                    // since left the slot no longer counts as targeted.
                    return entry.Targets.Any(t => TargetInstance(entryCtx, t) == target.Value);
                }
        }
        // Ids outside the instance table fail here instead of throwing when the instance is read.
        if (candidate.Value < 0 || candidate.Value >= ctx.State.Instances.Count) return false;
        CardInstance inst = ctx.State.Instance(candidate);
        CardDefinition def = ctx.State.Cards.Get(inst.CardId);
        switch (p)
        {
            case ControllerPred c:
                // PlayerRef.You matches the context controller's cards; any other PlayerRef value
                // matches cards the controller does not control.
                return c.Player == PlayerRef.You ? inst.Controller == ctx.Controller : inst.Controller != ctx.Controller;
            case TypePred t: return def.Type == t.Type;
            case IsLeaderPred: return def.IsLeader;
            case AttributePred a: return def.Attribute == a.Attribute;
            case AttributeSameAsPred s:
                // If the reference resolves to nothing, the predicate fails rather than matching
                // every attribute.
                CardAttribute? sameAttr = AttributeOf(ctx, s.Ref);
                return sameAttr != null && def.Attribute == sameAttr.Value;
            case AttributeOppositeOfPred o:
                CardAttribute? otherAttr = AttributeOf(ctx, o.Ref);
                // Opposite is tested as merely different: any attribute other than the referenced
                // card's matches.
                return otherAttr != null && def.Attribute != otherAttr.Value;
            case RankPred r: return Compare(def.Rank, r.Op, Eval(ctx, r.Value));
            case FrontLinePred:
                // OnSoulSlot runs first so that inst.Slot is known non-null before .Value is read.
                return OnSoulSlot(inst) && Hierarchy.IsFrontLine(ctx.State, inst.Controller, inst.Slot.Value);
            case LineAtLeastPred la:
                // Passes when the hierarchy line of the candidate's slot is at least the required
                // value.
                return OnSoulSlot(inst) && Hierarchy.Line(ctx.State, inst.Controller, inst.Slot.Value) >= la.Line;
            case ActivePred:
                return Hierarchy.IsActiveOnField(inst);
            case CapturedPred:
                return Hierarchy.IsCaptured(inst);
            case ValidAttackTargetPred:
                // A valid attack target is tested exactly as a front-line soul.
                return OnSoulSlot(inst) && Hierarchy.IsFrontLine(ctx.State, inst.Controller, inst.Slot.Value);
            case HasNoCapturedUnderlingsPred:
                // None of the souls on the holder's underling slots is captured.
                return OnSoulSlot(inst) &&
                    Hierarchy.Underlings(ctx.State, inst.Controller, inst.Slot.Value)
                        .All(slot => !Hierarchy.IsCaptured(ctx.State.Instance(
                            ctx.State.Player(inst.Controller).SoulSlot(slot).Soul!.Value)));
            case NotRefPred nr:
                {
                    InstanceId? excluded = Resolve(ctx, nr.Ref);
                    // When the reference resolves to nothing, nothing is excluded and every
                    // candidate passes.
                    return excluded == null || excluded != candidate;
                }
            case UnderlingOfPred u:
                // RelatedSlots supplies the shared checks: both cards on soul slots and under one
                // controller; the lambda then tests the referenced card's slot.
                return RelatedSlots(ctx, u.Ref, inst, (o, oSlot) =>
                    Hierarchy.Underlings(ctx.State, o.Controller, oSlot).Contains(inst.Slot.Value));
            case DirectUnderlingOfPred d:
                return RelatedSlots(ctx, d.Ref, inst, (o, oSlot) =>
                    Hierarchy.DirectUnderlings(ctx.State, o.Controller, oSlot).Contains(inst.Slot.Value));
            case SuperiorOfPred s:
                return RelatedSlots(ctx, s.Ref, inst, (o, oSlot) =>
                    ctx.State.Layout.PathToLeader(oSlot).Contains(inst.Slot.Value));
            case SameDirectSuperiorAsPred sd:
                return RelatedSlots(ctx, sd.Ref, inst, (o, oSlot) =>
                {
                    SlotId? mine = Hierarchy.DirectSuperior(ctx.State, inst.Controller, inst.Slot.Value);
                    SlotId? theirs = Hierarchy.DirectSuperior(ctx.State, o.Controller, oSlot);
                    // Both slots need a direct superior, and the test also holds when the
                    // candidate is the referenced card itself.
                    return mine != null && theirs != null && mine == theirs;
                });
        }
        throw new InvalidOperationException("Unknown predicate " + p.GetType().Name + ".");
    }

    /// <summary>Resolves a selector to the active field cards it denotes, in field order.</summary>
    public static IReadOnlyList<InstanceId> Select(EvalContext ctx, Selector selector)
    {
        // A null selector selects nothing, unlike a null filter, which matches everything.
        if (selector == null) return Array.Empty<InstanceId>();
        if (selector.Ref != null)
            return Resolve(ctx, selector.Ref) is InstanceId id ? new[] { id } : Array.Empty<InstanceId>();
        return Universe(ctx.State, ctx.Controller)
            .Where(id => Hierarchy.IsActiveOnField(ctx.State.Instance(id)) && Test(ctx, selector.Filter, id))
            .ToList();
    }

    /// <summary>Yields every card currently on a soul or realm slot, the given player's side first.</summary>
    public static IEnumerable<InstanceId> Universe(GameState s, PlayerId first)
    {
        // The context controller's side is walked first, then the opponent's.
        foreach (PlayerId p in new[] { first, first.Opponent })
        {
            PlayerState ps = s.Player(p);
            foreach (SoulSlotDefinition slot in s.Layout.SoulSlots)
            {
                InstanceId? soul = ps.SoulSlot(slot.Id).Soul;
                if (soul != null) yield return soul.Value;
            }
            foreach (RealmSlotDefinition slot in s.Layout.RealmSlots)
            {
                InstanceId? realm = ps.RealmSlot(slot.Id).Realm;
                if (realm != null) yield return realm.Value;
            }
        }
    }

    /// <summary>The named targets of a stack entry: its recorded slot names, else <c>#i</c> by index.</summary>
    public static IReadOnlyDictionary<string, TargetRef> TargetMap(StackEntry entry)
    {
        // Ordinal comparison makes target names case-sensitive.
        var d = new Dictionary<string, TargetRef>(StringComparer.Ordinal);
        for (int i = 0; i < entry.Targets.Count; i++)
            d[entry.TargetNames.Count > i ? entry.TargetNames[i] : "#" + i] = entry.Targets[i];
        return d;
    }

    /// <summary>
    /// Reads a target slot's current occupant directly from a TargetRef, returning null when the
    /// slot is not of the target's kind in the layout.
    /// </summary>
    private static InstanceId? TargetInstance(EvalContext ctx, TargetRef t)
    {
        PlayerState p = ctx.State.Player(t.Player);
        if (t.Kind == TargetSpecKind.Realm)
            return ctx.State.Layout.IsRealmSlot(t.Slot) ? p.RealmSlot(t.Slot).Realm : null;
        return ctx.State.Layout.IsSoulSlot(t.Slot) ? p.SoulSlot(t.Slot).Soul : null;
    }

    private static bool OnSoulSlot(CardInstance c) => c.Zone == Zone.SoulSlot && c.Slot != null;

    /// <summary>
    /// The attribute of the referenced card's definition, or null when the reference resolves to
    /// nothing.
    /// </summary>
    private static CardAttribute? AttributeOf(EvalContext ctx, EffectRef r)
    {
        InstanceId? id = Resolve(ctx, r);
        return id is InstanceId i ? ctx.State.Definition(i).Attribute : null;
    }

    private static bool RelatedSlots(EvalContext ctx, EffectRef r, CardInstance candidate,
        System.Func<CardInstance, SlotId, bool> relation)
    {
        if (!OnSoulSlot(candidate)) return false;
        InstanceId? other = Resolve(ctx, r);
        if (other == null) return false;
        CardInstance o = ctx.State.Instance(other.Value);
        // Relations are only checked within one player's hierarchy; a referenced card under the
        // other controller never relates.
        if (!OnSoulSlot(o) || o.Controller != candidate.Controller) return false;
        return relation(o, o.Slot.Value);
    }

    public static bool Compare(int left, CompareOp op, int right)
    {
        switch (op)
        {
            case CompareOp.Less: return left < right;
            case CompareOp.LessOrEqual: return left <= right;
            case CompareOp.Equal: return left == right;
            case CompareOp.GreaterOrEqual: return left >= right;
            case CompareOp.Greater: return left > right;
            // An unrecognised operator makes the comparison false.
            default: return false;
        }
    }
}

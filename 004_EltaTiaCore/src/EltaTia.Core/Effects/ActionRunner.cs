/*
 * Carries out one effect action against the game state. A switch picks the branch by ActionSpec
 * subtype and turns the action into events sent through the GameContext, or into steps pushed onto
 * the Machine to be resolved later. Most branches get their targets from Affected, which resolves
 * the selector at run time and drops cards that are inactive or immune. Amounts are evaluated
 * against an EvalContext built from the ResolutionContext, and damage-like amounts are rounded
 * down by the rules' damage step. Actions that need choices or further sequencing (discard,
 * enlist, look at top, teleport, battle, branching) push steps that carry the resolution context,
 * and some also carry the action path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Events;
using EltaTia.Core.Flow;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects
{
    internal static class ActionRunner
    {
        /// <summary>
        /// Opponent maps to the controller's opponent; any other PlayerRef value maps to the
        /// controller itself.
        /// </summary>
        public static PlayerId Player(ResolutionContext rc, PlayerRef r) =>
            r == PlayerRef.Opponent ? rc.Controller.Opponent : rc.Controller;

        /// <summary>
        /// The action path locates the action inside the effect in the form read by ActionPaths and
        /// is passed on to some pushed steps. An unknown action type, or a custom key with no
        /// registration, throws InvalidOperationException.
        /// </summary>
        public static void Execute(GameContext g, ResolutionContext rc,
            EffectDefinition effect, string actionPath, ActionSpec action)
        {
            GameState s = g.State;
            // The EvalContext and the damage step are taken once at entry and reused for every
            // target in the loops below.
            EvalContext ev = rc.ToEval(s);
            int damageStep = s.Rules.DamageStep;

            switch (action)
            {
                case DealDamageAction d:
                    foreach (InstanceId target in Affected(s, rc, effect, d.Target, fieldOnly: true))
                    {
                        // The amount is evaluated again for each target, with Self bound to the
                        // source card, and then rounded down by the damage step. A result of zero
                        // or less sends no DamageDealt event.
                        int amount = DamageRules.RoundDown(
                            Evaluator.Eval(ev.WithSelf(rc.Self, rc.Controller), d.Amount), damageStep);
                        if (amount > 0) g.Emit(new DamageDealt(target, amount, rc.Self, d.IsAttack));
                    }
                    return;
                case HealAction h:
                    foreach (InstanceId target in Affected(s, rc, effect, h.Target, fieldOnly: true))
                    {
                        // Healing is capped at the target's current damage. A heal worth 500 on a
                        // card with 300 damage emits Healed for 300, and a card with no damage
                        // gets no event at all.
                        int amount = Math.Min(s.Instance(target).Damage,
                            DamageRules.RoundDown(Evaluator.Eval(ev, h.Amount), damageStep));
                        if (amount > 0) g.Emit(new Healed(target, amount));
                    }
                    return;
                case PayHpAction pay:
                {
                    // Paying HP is modelled as non-attack damage to the resolved card. It applies
                    // only when that card is active on the field and the rounded amount is
                    // positive.
                    InstanceId? who = Evaluator.Resolve(ev, pay.Who);
                    int amount = DamageRules.RoundDown(Evaluator.Eval(ev, pay.Amount), damageStep);
                    if (who.HasValue && Hierarchy.IsActiveOnField(s.Instance(who.Value)) && amount > 0)
                        g.Emit(new DamageDealt(who.Value, amount, rc.Self, IsAttack: false));
                    return;
                }
                case GainStatsAction st:
                    // Atk, def and hp are each evaluated through the local Eval helper, so any
                    // stat expression left out counts as 0.
                    foreach (InstanceId target in Affected(s, rc, effect, st.Target, fieldOnly: true))
                        g.Emit(new GrantAdded(Grants.Create(s, rc.Controller, rc.Source, target, null, null,
                            st.Duration, new StatLine(Eval(ev, st.Stats.Atk), Eval(ev, st.Stats.Def), Eval(ev, st.Stats.Hp)))));
                    return;
                case GrantKeywordAction kw:
                    foreach (InstanceId target in Affected(s, rc, effect, kw.Target, fieldOnly: true))
                        g.Emit(new GrantAdded(Grants.Create(s, rc.Controller, rc.Source, target, null, null,
                            kw.Duration, StatLine.Zero, keyword: kw.Keyword,
                            addedEffects: kw.Effects.Select(e => e.Id).ToList())));
                    return;
                case GrantEffectAction ge:
                    foreach (InstanceId target in Affected(s, rc, effect, ge.Target, fieldOnly: true))
                        g.Emit(new GrantAdded(Grants.Create(s, rc.Controller, rc.Source, target, null, null,
                            ge.Duration, StatLine.Zero, addedEffects: new[] { ge.Effect.Id })));
                    return;
                case AddRestrictionAction ar:
                    foreach (InstanceId target in Affected(s, rc, effect, ar.Target, fieldOnly: true))
                        g.Emit(new GrantAdded(Grants.Create(s, rc.Controller, rc.Source, target, null, null,
                            ar.Duration, StatLine.Zero, restriction: ar.Restriction)));
                    return;
                case SpotEffectAction sp:
                {
                    // A spot effect attaches to a slot, not a card. The grant is created with a
                    // null instance plus the chosen target's player and slot. If no target was
                    // chosen for the spot key, or the slot is not a soul slot, nothing happens.
                    TargetRef? t = rc.TargetMap().TryGetValue(sp.Spot, out TargetRef? chosen) ? chosen : null;
                    if (t == null || !s.Layout.IsSoulSlot(t.Slot)) return;
                    g.Emit(new GrantAdded(Grants.Create(s, rc.Controller, rc.Source, null,
                        t.Player, t.Slot, sp.Duration, StatLine.Zero,
                        keyword: sp.Keyword, addedEffects: sp.Effects.Select(e => e.Id).ToList())));
                    return;
                }
                case DrawAction dr:
                    // A negative count is clamped to zero before drawing.
                    SetupFlow.Draw(g, Player(rc, dr.Player), Math.Max(0, Evaluator.Eval(ev, dr.Count)));
                    return;
                case DiscardAction dc:
                {
                    int count = Math.Max(0, Evaluator.Eval(ev, dc.Count));
                    // Discarding is deferred to a DiscardCards step that carries the action path.
                    // A count of zero pushes nothing.
                    if (count > 0) Machine.Push(s, new DiscardCards(rc, actionPath, Player(rc, dc.Player), count));
                    return;
                }
                case EnlistAction en:
                {
                    int count = Math.Max(0, Evaluator.Eval(ev, en.Count));
                    // ShuffleDeck is pushed even when the count is zero. EnlistCards is pushed
                    // after it, so the order of the two on the machine depends on these two
                    // pushes.
                    Machine.Push(s, new ShuffleDeck(rc.Controller));
                    if (count > 0) Machine.Push(s, new EnlistCards(rc, actionPath, rc.Controller, count));
                    return;
                }
                case LookAtTopAction la:
                {
                    // Takes up to Count entries from the front of the controller's deck list. With
                    // Count 3 and 2 cards in the deck, both cards are looked at, and a ToHand of 3
                    // gives a pick count of 2.
                    List<InstanceId> looked = s.Player(rc.Controller).Deck.Take(Math.Max(0, Evaluator.Eval(ev, la.Count))).ToList();
                    if (looked.Count == 0) return;
                    g.Emit(new CardsLookedAt(rc.Controller, looked, looked.Count));
                    int take = Math.Min(looked.Count, Math.Max(0, Evaluator.Eval(ev, la.ToHand)));
                    Machine.Push(s, new LookAtTopPick(rc.Controller, looked, take));
                    return;
                }
                case RetractAction re:
                    // Only souls sitting in a soul slot are returned to hand, and each player's
                    // leader is skipped.
                    foreach (InstanceId target in Affected(s, rc, effect, re.Target, fieldOnly: true))
                        if (s.Instance(target).Zone == Zone.SoulSlot && !IsLeader(s, target))
                            g.Emit(new SoulReturnedToHand(target));
                    return;
                case TeleportAction tp:
                {
                    var targets = Affected(s, rc, effect, tp.Target, fieldOnly: true)
                        .Where(t => s.Instance(t).Zone == Zone.SoulSlot && !IsLeader(s, t)).ToList();
                    // Targets are pushed from last to first, so that with last-in-first-out steps
                    // the first target's teleport resolves first.
                    for (int i = targets.Count - 1; i >= 0; i--)
                        Machine.Push(s, new TeleportSoul(rc, targets[i]));
                    return;
                }
                case ExileAction ex:
                    // The selector is not limited to field cards here. Any card on the field or in
                    // Elysium is exiled, and every other card is skipped.
                    foreach (InstanceId target in Affected(s, rc, effect, ex.Target, fieldOnly: false))
                    {
                        CardInstance card = s.Instance(target);
                        if (!CardMover.IsOnField(card.Zone) && card.Zone != Zone.Elysium) continue;
                        // A soul's armament, if its slot holds one, is sent to Elysium before the
                        // soul is exiled. Slot is expected to be set for any card in a soul slot.
                        if (card.Zone == Zone.SoulSlot)
                        {
                            InstanceId? arm = s.Player(card.Controller).SoulSlot(card.Slot!.Value).Armament;
                            if (arm.HasValue) g.Emit(new CardMovedToElysium(arm.Value));
                        }
                        g.Emit(new CardExiled(target));
                    }
                    return;
                case CaptureAction ca:
                    foreach (InstanceId target in Affected(s, rc, effect, ca.Target, fieldOnly: true))
                    {
                        CardInstance card = s.Instance(target);
                        // Only souls in a soul slot can be captured. The armament in the slot goes
                        // to Elysium first, as with exile.
                        if (card.Zone != Zone.SoulSlot) continue;
                        InstanceId? arm = s.Player(card.Controller).SoulSlot(card.Slot!.Value).Armament;
                        if (arm.HasValue) g.Emit(new CardMovedToElysium(arm.Value));
                        g.Emit(new SoulCaptured(target));
                    }
                    return;
                case NegateAction _:
                {
                    // Negation targets the stack entry that triggered this resolution. It does
                    // nothing if there is no such index, the index is past the stack's end, or the
                    // entry is already negated.
                    int? idx = rc.TriggeringEntry;
                    if (idx.HasValue && idx.Value < s.Stack.Count && !s.Stack[idx.Value].Negated)
                        g.Emit(new EffectNegated(idx.Value, s.Stack[idx.Value].Card));
                    return;
                }
                case BattleAction ba:
                {
                    InstanceId? atk = Evaluator.Resolve(ev, ba.Attacker);
                    InstanceId? def = Evaluator.Resolve(ev, ba.Target);
                    // A battle starts only when none is in progress and both references resolve to
                    // cards that are active and sitting in soul slots. A BattleFight step is then
                    // pushed to run the fight.
                    if (s.Battle != null || !atk.HasValue || !def.HasValue) return;
                    CardInstance attacker = s.Instance(atk.Value), target = s.Instance(def.Value);
                    if (!Hierarchy.IsActiveOnField(attacker) || !Hierarchy.IsActiveOnField(target) ||
                        attacker.Zone != Zone.SoulSlot || target.Zone != Zone.SoulSlot) return;
                    g.Emit(new BattleStarted(attacker.Id, attacker.Controller, attacker.Slot!.Value,
                        target.Controller, target.Slot!.Value, target.Id, ba.CountsAsAttack));
                    Machine.Push(s, new BattleFight());
                    return;
                }
                case IfAction cond:
                {
                    bool truth = Evaluator.TestCondition(ev, cond.Condition);
                    // The chosen branch runs through a RunActions step starting at index 0. Its
                    // path is the action path plus "/then" or "/else"; for example "resolve/2"
                    // becomes "resolve/2/then", which ActionPaths.List walks back to that branch's
                    // list. An empty branch pushes nothing.
                    IReadOnlyList<ActionSpec> branch = truth ? cond.Then : cond.Else;
                    if (branch.Count > 0)
                        Machine.Push(s, new RunActions(rc, actionPath + "/" + (truth ? "then" : "else"), 0));
                    return;
                }
                case CustomAction cu:
                    if (!g.Extensions.Effects.TryGetAction(cu.Key, out ICustomAction custom))
                        throw new InvalidOperationException("Custom action '" + cu.Key + "' is not registered.");
                    custom.Execute(new CustomActionContext(g, rc), cu.Params);
                    return;
                default:
                    throw new InvalidOperationException("No runner for action " + action.GetType().Name + ".");
            }
        }

        /// <summary>
        /// True when the soul is the leader of the player who controls it.
        /// </summary>
        private static bool IsLeader(GameState s, InstanceId soul) =>
            s.Player(s.Instance(soul).Controller).Leader == soul;

        /// <summary>
        /// A null expression counts as 0 instead of being evaluated.
        /// </summary>
        private static int Eval(EvalContext ev, Expr? e) => e == null ? 0 : Evaluator.Eval(ev, e);

        /// <summary>Targets of a selector, resolved when the action runs.</summary>
        internal static List<InstanceId> Affected(GameState s, ResolutionContext rc, EffectDefinition effect,
            Selector selector, bool fieldOnly)
        {
            var list = new List<InstanceId>();
            // A null selector gives an empty list.
            if (selector == null) return list;
            EvalContext ev = rc.ToEval(s);
            // Targeting immunity is checked only when the selector refers to a chosen target.
            // Instant immunity is checked only for Instant effects. Both checks compare against
            // the rank of the source card's definition.
            bool targeted = selector.Ref is { Kind: RefKind.Target };
            // One snapshot of continuous effects serves every candidate, so all immunity checks in
            // this call see the same state.
            ContinuousSnapshot snap = ContinuousEffects.Snapshot(s);
            int sourceRank = s.Definition(rc.Source).Rank;
            foreach (InstanceId c in Evaluator.Select(ev, selector))
            {
                CardInstance card = s.Instance(c);
                if (fieldOnly && !Hierarchy.IsActiveOnField(card)) continue;
                if (effect.Kind == EffectKind.Instant && snap.IsImmune(s, c, rc.Controller, sourceRank, ImmunityKind.Instant)) continue;
                if (targeted && snap.IsImmune(s, c, rc.Controller, sourceRank, ImmunityKind.Targeting)) continue;
                list.Add(c);
            }
            return list;
        }
    }
}

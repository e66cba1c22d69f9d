/*
 * Collects the routines an effect activation passes through: finding a card's activated effects in
 * the current continuous-effects snapshot, building a ResolutionContext for a carried, event or
 * ambush effect, checking requirements, and tracking per-turn and per-game usage. Requirement
 * checks run on a copy of the context with its targets stripped, so the source and condition are
 * judged before the targets. Usage records are keyed by card, effect id and the card's timestamp;
 * Current reads the matching record and Next builds the following one from it, but leaves storing
 * it to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Flow;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects
{
    /// <summary>Lookups over carried effects, resolution contexts, requirement checks and usage limits.</summary>
    internal static class Activation
    {
        /// <summary>
        /// Shared empty target list that stands in for a null targets argument and is used to strip
        /// targets from a context.
        /// </summary>
        private static readonly IReadOnlyList<TargetRef> NoTargets = new TargetRef[0];

        /// <summary>The card's own effect: its activated effect, or an ambush card's timing effect.</summary>
        public static EffectDefinition CardEffect(CardDefinition def) =>
            def.Effects.FirstOrDefault(e => e.Kind == EffectKind.Activated
                || (def.Type == CardType.Ambush && e.Kind == EffectKind.Timing));

        /// <summary>
        /// Searches the effects the snapshot of s reports for the card, rather than the card
        /// definition, and returns the first activated one whose Key matches, or the default when
        /// none does.
        /// </summary>
        public static CarriedEffect FindActivated(GameState s, InstanceId card, string key) =>
            ContinuousEffects.Snapshot(s).EffectsOf(card)
                .FirstOrDefault(c => c.Effect.Kind == EffectKind.Activated && c.Effect.Key == key);

        public static IEnumerable<CarriedEffect> ActivatedEffects(GameState s, InstanceId card) =>
            ContinuousEffects.Snapshot(s).EffectsOf(card).Where(c => c.Effect.Kind == EffectKind.Activated);

        // ------------------------------------------------ context construction

        public static ResolutionContext ForCarried(GameState s, CarriedEffect c, PlayerId controller,
            IReadOnlyList<TargetRef> targets)
        {
            // Stores the carrier's current timestamp, while event and ambush contexts pass 0; the
            // card is the carrier and the source comes from the carried effect.
            var rc = new ResolutionContext(c.Effect.Id, controller, c.Carrier, s.Instance(c.Carrier).Timestamp,
                c.Source, null, null, null, null, null, null, null, null, null);
            return WithTargets(rc, c.Effect, targets);
        }

        public static ResolutionContext ForEvent(EffectDefinition effect, PlayerId p, InstanceId card,
            InstanceId caster, IReadOnlyList<TargetRef> targets)
        {
            // The card serves as both effect card and source, and the caster is recorded.
            var rc = new ResolutionContext(effect.Id, p, card, 0, card, caster, null, null, null, null,
                null, null, null, null);
            return WithTargets(rc, effect, targets);
        }

        public static ResolutionContext ForAmbush(GameState s, EffectDefinition effect, PlayerId p,
            InstanceId card, InstanceId ambusher, IReadOnlyList<TargetRef> targets)
        {
            // Only an ambush triggered by its card being targeted records the ambusher as trigger
            // subject and the top stack entry as the triggering entry, e.g. a stack of 3 gives
            // index 2; with an empty stack the entry stays null.
            bool targeting = effect.Trigger == TriggerEvent.SelfTargetedByEffect;
            var rc = new ResolutionContext(
                effect.Id, p, card, 0, card, null,
                ambusher: ambusher,
                triggerSubject: targeting ? ambusher : (InstanceId?)null,
                triggeringEntry: targeting && s.Stack.Count > 0 ? s.Stack.Count - 1 : (int?)null);
            return WithTargets(rc, effect, targets);
        }

        private static ResolutionContext WithTargets(ResolutionContext rc, EffectDefinition effect,
            IReadOnlyList<TargetRef> targets)
        {
            targets ??= NoTargets;
            // Pairs targets with declared target names by position and drops the surplus on either
            // side: 2 names and 3 targets keep 2 of each, and 2 names with 1 target keep 1 of
            // each.
            var names = effect.Targets.Take(targets.Count).Select(t => t.Name).ToList();
            return rc.WithTargets(names, targets.Take(names.Count).ToList());
        }

        // ------------------------------------------------ requirements (source · condition · targets)

        /// <summary>First violated requirement, or null: the source requirement and the condition when
        /// present, then the targets.</summary>
        public static RejectionCode? CheckRequirements(GameState s, EffectDefinition effect, ResolutionContext rc,
            InstanceId? actingSoul, IReadOnlyList<TargetRef> targets)
        {
            // Conditions and source are evaluated before target selection: no targets chosen here.
            var bare = rc.WithTargets(new string[0], NoTargets);
            // Source and condition failures are reported before invalid targets are.
            var code = CheckConditionAndSource(s, effect, bare, actingSoul);
            if (code != null)
                return code;
            // Targets are validated against the bare context, with null treated as no targets.
            if (!TargetRules.AreValid(s, bare, effect, targets ?? NoTargets))
                return RejectionCode.InvalidTargets;
            return null;
        }

        private static RejectionCode? CheckConditionAndSource(GameState s, EffectDefinition effect,
            ResolutionContext bare, InstanceId? actingSoul)
        {
            var ec = bare.ToEval(s);
            // A source requirement with no acting soul fails without being evaluated.
            if (effect.Source != null
                && (actingSoul == null || !Evaluator.Test(ec, effect.Source, actingSoul.Value)))
                return RejectionCode.SourceRequirementNotMet;
            if (!Evaluator.TestCondition(ec, effect.Condition))
                return RejectionCode.ConditionNotMet;
            return null;
        }

        /// <summary>Re-check for triggered abilities: usage limits, then condition and source.</summary>
        public static bool CanTrigger(GameState s, EffectDefinition effect, PendingTrigger t)
        {
            // Limits come first, so an exhausted trigger never evaluates its condition.
            if (LimitReached(s, t.Carrier, effect))
                return false;
            // The carrier acts as the soul tested against the source requirement.
            return CheckConditionAndSource(s, effect, t.ToContext(), t.Carrier) == null;
        }

        // ------------------------------------------------ per-turn / per-game limits

        public static bool LimitReached(GameState s, PendingTrigger t) =>
            LimitReached(s, t.Carrier, s.Cards.Effect(t.EffectId));

        /// <summary>Limit check by card + effect.</summary>
        public static bool LimitReached(GameState s, InstanceId card, EffectDefinition effect)
        {
            if (effect.PerTurn == null && effect.PerGame == null)
                return false;
            var u = Current(s, card, effect.Id);
            // No record for the card's current timestamp means the effect is unused.
            if (u == null)
                return false;
            // A count from an earlier turn counts as 0, e.g. PerTurn 1 with a record of turn 3,
            // TurnCount 1, on turn 4 is not reached; the game count never resets.
            int turnCount = u.Turn == s.TurnNumber ? u.TurnCount : 0;
            if (effect.PerTurn != null && turnCount >= effect.PerTurn.Value)
                return true;
            return effect.PerGame != null && u.GameCount >= effect.PerGame.Value;
        }

        public static bool HasLimits(EffectDefinition effect) =>
            effect.PerTurn != null || effect.PerGame != null;

        /// <summary>The usage record valid for (card incarnation, effect): timestamp-keyed, so a returned soul starts fresh.</summary>
        public static Usage Current(GameState s, InstanceId card, string effectId)
        {
            long stamp = s.Instance(card).Timestamp;
            return s.Usages.FirstOrDefault(u => u.Card == card && u.EffectId == effectId && u.Timestamp == stamp);
        }

        public static Usage Next(GameState s, InstanceId card, string effectId)
        {
            var prev = Current(s, card, effectId);
            long stamp = s.Instance(card).Timestamp;
            // E.g. a record of turn 5, TurnCount 2, GameCount 4 gives 3 and 5 on turn 5, and 1 and
            // 5 on turn 6.
            int turnCount = prev != null && prev.Turn == s.TurnNumber ? prev.TurnCount + 1 : 1;
            return new Usage(card, effectId, stamp, s.TurnNumber, turnCount, (prev?.GameCount ?? 0) + 1);
        }

        /// <summary>
        /// Bounds are checked before s.Instance, so an out-of-range id yields false.
        /// </summary>
        public static bool IsActiveCard(GameState s, InstanceId card) =>
            card.Value >= 0 && card.Value < s.Instances.Count && Hierarchy.IsActiveOnField(s.Instance(card));
    }
}

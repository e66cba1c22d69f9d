/*
 * Holds the result of the continuous-effect computation. CarriedEffect ties an effect definition
 * to the card carrying it, its source, its controller and an ordering timestamp.
 * ContinuousSnapshot keeps, keyed by InstanceId.Value, stat bonuses, carried effects, attack
 * rules, restrictions, negations, taunts and immunities. ContinuousEffects fills the internal
 * collections, and the public queries answer with a neutral value for instances that have no
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;

namespace EltaTia.Core.Effects
{
    /// <summary>
    /// A continuous effect linked to a carrier.
    /// </summary>
    public sealed class CarriedEffect
    {
        public EffectDefinition Effect { get; private set; }
        public InstanceId Carrier { get; private set; }
        public InstanceId Source { get; private set; }
        public PlayerId Controller { get; private set; }

        /// <summary>Time the effect became linked.</summary>
        public long Timestamp { get; private set; }

        public string KeywordName { get { return Effect.KeywordName; } }

        /// <summary>
        /// Setters are private, so a carried effect cannot change after construction. The timestamp
        /// is the instance's timestamp for printed effects, the grant Id for grant effects, and the
        /// granting effect's timestamp for granted keywords.
        /// </summary>
        public CarriedEffect(EffectDefinition effect, InstanceId carrier, InstanceId source,
            PlayerId controller, long timestamp)
        {
            Effect = effect;
            Carrier = carrier;
            Source = source;
            Controller = controller;
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// The materialized continuous state: bonus stat lines, granted effects and
    /// continuous restrictions.
    /// </summary>
    public sealed class ContinuousSnapshot
    {
        /// <summary>
        /// This shared empty list is returned by EffectsOf for instances that carry no effects.
        /// </summary>
        static readonly IReadOnlyList<CarriedEffect> None = new CarriedEffect[0];

        internal sealed class TauntEntry
        {
            public InstanceId Taunter;
            public PlayerId Controller;
            public Predicate Radius;
            /// <summary>
            /// This threshold is evaluated with the taunter as self, and IsTauntProtected compares
            /// the target's rank against it.
            /// </summary>
            public int ExceptRankAtLeast;
        }

        internal sealed class ImmunityEntry
        {
            public PlayerRef From;
            public IReadOnlyList<ImmunityKind> Kinds;
            /// <summary>
            /// The ceiling is inclusive: a source of exactly this rank is still blocked.
            /// </summary>
            public int MaxSourceRank;
        }

        internal readonly Dictionary<int, StatLine> StatBonus = new Dictionary<int, StatLine>();
        internal readonly Dictionary<int, List<CarriedEffect>> Effects = new Dictionary<int, List<CarriedEffect>>();
        internal readonly Dictionary<int, int> AttacksPerCombat = new Dictionary<int, int>();
        internal readonly HashSet<int> IgnoreDef = new HashSet<int>();
        internal readonly HashSet<int> SecondLine = new HashSet<int>();
        internal readonly HashSet<int> NoAttack = new HashSet<int>();
        internal readonly HashSet<int> NoRecruitUnderlings = new HashSet<int>();
        internal readonly HashSet<int> Negated = new HashSet<int>();
        internal readonly List<TauntEntry> Taunts = new List<TauntEntry>();
        internal readonly Dictionary<int, List<ImmunityEntry>> Immunities = new Dictionary<int, List<ImmunityEntry>>();

        public StatLine Bonus(InstanceId id)
        {
            StatLine line;
            return StatBonus.TryGetValue(id.Value, out line) ? line : StatLine.Zero;
        }

        public IReadOnlyList<CarriedEffect> EffectsOf(InstanceId id)
        {
            List<CarriedEffect> list;
            return Effects.TryGetValue(id.Value, out list) ? list : None;
        }

        public int AttackLimit(InstanceId id, int fallback)
        {
            int limit;
            // A static can only raise the limit. A stored 2 with fallback 1 gives 2, and a stored
            // 1 with fallback 3 gives 3.
            return AttacksPerCombat.TryGetValue(id.Value, out limit) ? Math.Max(limit, fallback) : fallback;
        }

        public bool IgnoresTargetDef(InstanceId id) { return IgnoreDef.Contains(id.Value); }
        public bool CanAttackFromSecondLine(InstanceId id) { return SecondLine.Contains(id.Value); }
        public bool CannotAttack(InstanceId id) { return NoAttack.Contains(id.Value); }
        public bool CannotRecruitUnderlings(InstanceId id) { return NoRecruitUnderlings.Contains(id.Value); }
        public bool IsNegated(InstanceId id) { return Negated.Contains(id.Value); }

        /// <summary>
        /// True when an immunity of the target covers the given kind for a
        /// source of that controller whose rank is at most the immunity's ceiling.
        /// </summary>
        public bool IsImmune(GameState s, InstanceId id, PlayerId sourceController, int sourceRank, ImmunityKind kind)
        {
            List<ImmunityEntry> list;
            if (!Immunities.TryGetValue(id.Value, out list)) return false;
            PlayerId tc = s.Instance(id).Controller;
            foreach (ImmunityEntry e in list)
            {
                bool fromOpp = sourceController != tc;
                // A From of Opponent matches only sources controlled by someone other than the
                // target's controller. Any other From matches only the target's own controller.
                // Kind and rank must also match within the same entry.
                if ((e.From == PlayerRef.Opponent ? fromOpp : !fromOpp)
                    && e.Kinds.Contains(kind)
                    && sourceRank <= e.MaxSourceRank)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A target is protected when another taunter with the same controller has a Radius that,
        /// evaluated with that taunter as self, selects the target.
        /// </summary>
        public bool IsTauntProtected(GameState s, InstanceId target)
        {
            CardInstance targetCard = s.Instance(target);
            foreach (TauntEntry t in Taunts)
            {
                if (t.Taunter == target) continue;
                if (t.Controller != targetCard.Controller) continue;
                if (!Evaluator.Test(new EvalContext(s, t.Controller, t.Taunter), t.Radius, target)) continue;
                bool exceptRank = false;
                // The exception applies only when the target has a taunt entry of its own and its
                // rank is at least this taunter's threshold. Example: with threshold 3, a taunting
                // rank-4 target escapes this taunter's protection, while a non-taunting rank-4
                // target stays protected.
                foreach (TauntEntry other in Taunts)
                    if (other.Taunter == target && !(s.Definition(target).Rank < t.ExceptRankAtLeast))
                        exceptRank = true;
                if (exceptRank) continue;
                return true;
            }
            return false;
        }
    }
}

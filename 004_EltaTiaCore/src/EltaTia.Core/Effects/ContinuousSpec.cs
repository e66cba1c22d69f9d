/*
 * Holds the parts of one continuous effect as get-only properties that the constructor sets once:
 * a selector for where it applies, a condition, and one slot for each kind of change. Nothing is
 * checked, so any slot may be null.
 */
namespace EltaTia.Core.Effects {
    public sealed class ContinuousSpec {
        public Selector To { get; }
        public Predicate While { get; }
        public StatsSpec Stats { get; }
        public GrantedKeywordSpec GrantKeyword { get; }
        public AttackRuleSpec AttackRule { get; }
        public RestrictionSpec Restriction { get; }
        public TauntSpec Taunt { get; }
        public ImmunitySpec Immunity { get; }
        public NegateSpec Negate { get; }

        /// <summary>
        /// Negate is the only parameter with a default, so calls that pass eight arguments still
        /// compile and leave it null.
        /// </summary>
        public ContinuousSpec(Selector to, Predicate whilePredicate,
                              StatsSpec stats, GrantedKeywordSpec grantKeyword,
                              AttackRuleSpec attackRule, RestrictionSpec restriction,
                              TauntSpec taunt, ImmunitySpec immunity,
                              NegateSpec negate = null) {
            To = to;
            While = whilePredicate;
            Stats = stats;
            GrantKeyword = grantKeyword;
            AttackRule = attackRule;
            Restriction = restriction;
            Taunt = taunt;
            Immunity = immunity;
            Negate = negate;
        }
    }
}

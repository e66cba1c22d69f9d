/*
 * Gathers everything one effect needs into a record whose get-only properties are set once by the
 * constructor. Predicates, action lists and an optional ContinuousSpec tie it to the other effect
 * types. The constructor does no validation and does not copy anything, and ToString reports only
 * the Id.
 */
using System.Collections.Generic;

namespace EltaTia.Core.Effects {
    public sealed class EffectDefinition {
        public string Id { get; }
        public string Key { get; }
        public EffectKind Kind { get; }
        public bool Fast { get; }
        public bool Optional { get; }
        /// <summary>
        /// Nullable, so null stands for having no trigger event at all.
        /// </summary>
        public TriggerEvent? Trigger { get; }
        public Predicate Condition { get; }
        public Predicate Source { get; }
        /// <summary>
        /// Null means no count is stored, and the constructor accepts any int, including zero or
        /// negative values.
        /// </summary>
        public int? PerTurn { get; }
        public int? PerGame { get; }
        public IReadOnlyList<TargetSpec> Targets { get; }
        public IReadOnlyList<ActionSpec> Cost { get; }
        public IReadOnlyList<ActionSpec> Resolve { get; }
        public ContinuousSpec Continuous { get; }
        public string KeywordName { get; }

        /// <summary>
        /// The lists are stored as the same references that were passed in, so changes made through
        /// a caller's backing list show up in this definition.
        /// </summary>
        public EffectDefinition(string id, string key, EffectKind kind, bool fast, bool optional,
                                TriggerEvent? trigger, Predicate condition, Predicate source,
                                int? perTurn, int? perGame,
                                IReadOnlyList<TargetSpec> targets, IReadOnlyList<ActionSpec> cost,
                                IReadOnlyList<ActionSpec> resolve, ContinuousSpec continuous, string keywordName) {
            Id = id;
            Key = key;
            Kind = kind;
            Fast = fast;
            Optional = optional;
            Trigger = trigger;
            Condition = condition;
            Source = source;
            PerTurn = perTurn;
            PerGame = perGame;
            Targets = targets;
            Cost = cost;
            Resolve = resolve;
            Continuous = continuous;
            KeywordName = keywordName;
        }

        /// <summary>
        /// Returns Id unchanged, so a definition built with a null Id gives null here.
        /// </summary>
        public override string ToString() => Id;
    }
}

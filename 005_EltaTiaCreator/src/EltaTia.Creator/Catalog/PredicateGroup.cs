using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog
{
    /// <summary>
    /// A predicate group's logical semantics, read out of JSON without changing it. The game keeps a
    /// group as a raw list of conditions whose meaning comes from where it sits (ard-formats
    /// §3.7-§3.8):
    /// a length-1 list reads as all, a list sitting as an <c>and</c>/<c>or</c> object's value reads
    /// with that object's key, and anywhere else all is implied.
    /// </summary>
    public sealed class PredicateGroup
    {
        public PredicateGroup(PredicateGroupMode mode, IEnumerable<JToken> conditions)
        {
            if (conditions == null) throw new ArgumentNullException(nameof(conditions));

            Mode = mode;
            // ToList runs the null check on every condition here, so one null rejects the whole
            // group before it is built.
            Conditions = conditions.Select(c => c
                ?? throw new ArgumentException("A condition must not be null.", nameof(conditions))).ToList().AsReadOnly();
        }

        public PredicateGroupMode Mode { get; }

        /// <summary>The member predicates in file order; each is a single-key object or a bare string.</summary>
        public IReadOnlyList<JToken> Conditions { get; }

        /// <summary>
        /// The group a predicate value holds. A one-key <c>and</c> or <c>or</c> object whose value is
        /// a list is a group of that list. An object with other than one key is an all-group of its
        /// keys, each as its own predicate. Anything else is one all-group of itself.
        /// Reading never changes the JSON: the conditions are copies of the tokens, in the same order.
        /// </summary>
        public static PredicateGroup Read(JToken predicate)
        {
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));

            if (predicate is JObject wrapper)
            {
                // With more than one key, every key is itself a predicate and the object reads as
                // an implied all of them. Only an explicit single and/or key names its mode.
                if (wrapper.Count == 1 && wrapper["and"] is JArray andTokens)
                    return new PredicateGroup(PredicateGroupMode.All,
                        andTokens.Select(c => c.DeepClone()));
                if (wrapper.Count == 1 && wrapper["or"] is JArray orTokens)
                    return new PredicateGroup(PredicateGroupMode.Any,
                        orTokens.Select(c => c.DeepClone()));

                // This also covers an empty object, which reads as an all-group of zero
                // conditions. {"a":1,"b":2} gives the two conditions {"a":1} and {"b":2}.
                if (wrapper.Count != 1)
                    return new PredicateGroup(PredicateGroupMode.All,
                        wrapper.Properties().Select(p => (JToken)new JObject(new JProperty(p.Name, p.Value.DeepClone()))));
            }

            // Strings, lists and other single-key objects stay whole as one condition; a list here
            // is not split.
            return new PredicateGroup(PredicateGroupMode.All, new[] { predicate.DeepClone() });
        }

        /// <summary>
        /// The value an editor stores for <paramref name="group"/>: a single condition is written on
        /// its own; an all-group of single-key objects with distinct keys is merged into one object;
        /// any other group is written as a list under <c>and</c> or <c>or</c>, by its mode.
        /// </summary>
        public static JToken Write(PredicateGroup group)
        {
            if (group == null) throw new ArgumentNullException(nameof(group));

            IReadOnlyList<JToken> conditions = group.Conditions;
            // The mode is dropped, so a one-condition any-group reads back as all.
            if (conditions.Count == 1)
                return conditions[0].DeepClone();

            // Merging needs distinct keys because one object cannot hold a key twice, and any bare
            // string blocks it. An empty all-group passes and is written as {}, which Read takes
            // back as an empty all-group.
            if (group.Mode == PredicateGroupMode.All
                && conditions.All(c => c is JObject single && single.Count == 1)
                && conditions.Select(c => ((JObject)c).Properties().First().Name).Distinct(StringComparer.Ordinal).Count() == conditions.Count)
            {
                var flattened = new JObject();
                foreach (JObject condition in conditions)
                {
                    JProperty property = condition.Properties().First();
                    flattened.Add(new JProperty(property.Name, property.Value.DeepClone()));
                }

                return flattened;
            }

            // An empty any-group is written as {"or": []}.
            var key = group.Mode == PredicateGroupMode.All ? "and" : "or";
            return new JObject { [key] = new JArray(conditions.Select(c => c.DeepClone())) };
        }
    }
}

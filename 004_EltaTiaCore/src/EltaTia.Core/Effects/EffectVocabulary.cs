/*
 * Defines the fixed name sets of the effect language and, for each action kind, which fields it
 * must have and which it may have. VocabularySet keeps its items in their given order for
 * enumeration and adds an ordinal, case-sensitive hash set for membership tests. EffectVocabulary
 * builds all sets once, when the type is first used, and derives the action list from the keys of
 * the same map that ActionFields reads, so the two cannot drift apart.
 */
using System;
using System.Collections.Generic;

namespace EltaTia.Core.Effects
{
    /// <summary>
    /// An ordered vocabulary item set with fast lookup (ordinal).
    /// </summary>
    public sealed class VocabularySet : IReadOnlyCollection<string>
    {
        /// <summary>
        /// Holds the items in input order for enumeration and Count.
        /// </summary>
        readonly string[] _items;
        /// <summary>
        /// Gives constant-time membership checks over the same items that _items holds.
        /// </summary>
        readonly HashSet<string> _lookup;

        public VocabularySet(IEnumerable<string> items)
        {
            // Copies the sequence once, so later changes to the caller's collection do not reach
            // this set; a null sequence throws here.
            _items = System.Linq.Enumerable.ToArray(items);
            _lookup = new HashSet<string>(_items, StringComparer.Ordinal);
        }

        public int Count { get { return _items.Length; } }
        /// <summary>
        /// The null guard makes a null name always report false, whatever the set holds.
        /// </summary>
        public bool Contains(string name) { return name != null && _lookup.Contains(name); }
        /// <summary>
        /// The cast is needed because an array's public GetEnumerator is the non-generic one.
        /// </summary>
        public IEnumerator<string> GetEnumerator() { return ((IEnumerable<string>)_items).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Required/optional fields of one action kind.</summary>
    public sealed class ActionFieldSet
    {
        public VocabularySet Required { get; private set; }
        public VocabularySet Optional { get; private set; }

        /// <summary>
        /// Internal, so only this assembly can define which fields an action kind takes.
        /// </summary>
        internal ActionFieldSet(string[] required, string[] optional)
        {
            Required = new VocabularySet(required);
            Optional = new VocabularySet(optional);
        }
    }

    /// <summary>
    /// The closed vocabularies of the effect language.
    /// </summary>
    public static class EffectVocabulary
    {
        /// <summary>
        /// Declared before ActionFieldMap on purpose: static initializers run in textual order, and
        /// if this came later the map would pass null to VocabularySet, whose ToArray call would
        /// throw.
        /// </summary>
        static readonly string[] NoFields = new string[0];

        /// <summary>
        /// Keys are action kinds, matched with ordinal case-sensitive comparison, so "heal" is not
        /// "Heal". A field listed here belongs to the action kind; a field in neither list is
        /// outside the vocabulary.
        /// </summary>
        static readonly Dictionary<string, ActionFieldSet> ActionFieldMap =
            new Dictionary<string, ActionFieldSet>(StringComparer.Ordinal)
        {
            { "DealDamage", new ActionFieldSet(new[] { "target", "amount" }, new[] { "isAttack" }) },
            { "Heal", new ActionFieldSet(new[] { "target", "amount" }, NoFields) },
            { "PayHp", new ActionFieldSet(new[] { "who", "amount" }, NoFields) },
            { "GainStats", new ActionFieldSet(new[] { "target", "stats" }, new[] { "duration" }) },
            { "GrantKeyword", new ActionFieldSet(new[] { "target", "keyword" }, new[] { "params", "duration" }) },
            { "GrantEffect", new ActionFieldSet(new[] { "target", "effect" }, new[] { "duration" }) },
            { "AddRestriction", new ActionFieldSet(new[] { "target", "restriction" }, new[] { "duration" }) },
            { "SpotEffect", new ActionFieldSet(new[] { "spot", "keyword", "duration" }, new[] { "params" }) },
            { "Draw", new ActionFieldSet(new[] { "count" }, new[] { "player" }) },
            { "Discard", new ActionFieldSet(new[] { "count" }, new[] { "player", "filter" }) },
            { "Enlist", new ActionFieldSet(new[] { "filter" }, new[] { "count" }) },
            { "LookAtTop", new ActionFieldSet(new[] { "count", "toHand" }, NoFields) },
            { "Retract", new ActionFieldSet(new[] { "target" }, NoFields) },
            { "Teleport", new ActionFieldSet(new[] { "target" }, NoFields) },
            { "Exile", new ActionFieldSet(new[] { "target" }, NoFields) },
            { "Capture", new ActionFieldSet(new[] { "target" }, NoFields) },
            { "Negate", new ActionFieldSet(new[] { "what" }, NoFields) },
            { "Battle", new ActionFieldSet(new[] { "attacker", "target" }, new[] { "countsAsAttack" }) },
            { "If", new ActionFieldSet(new[] { "condition" }, new[] { "then", "else" }) },
            { "Custom", new ActionFieldSet(new[] { "key" }, new[] { "params" }) },
        };

        /// <summary>
        /// Built from the map's keys, so adding an entry to ActionFieldMap is enough to make it a
        /// known action; this works only because the map is initialized before this property.
        /// </summary>
        public static VocabularySet Actions { get; } = new VocabularySet(ActionFieldMap.Keys);

        public static VocabularySet EffectFields { get; } = new VocabularySet(new[]
        {
            "key", "kind", "fast", "optional", "trigger", "condition", "source",
            "limits", "targets", "cost", "resolve", "continuous"
        });

        public static VocabularySet PredicateKeys { get; } = new VocabularySet(new[]
        {
            "and", "or", "not", "controller", "type", "attribute", "isLeader",
            "frontLine", "active", "captured", "hasNoCapturedUnderlings",
            "validAttackTarget", "lineAtLeast", "rankAtMost", "rankAtLeast",
            "rankEquals", "rankLessThan", "attributeSameAs", "attributeOppositeOf",
            "underlingOf", "directUnderlingOf", "sameDirectSuperiorAs",
            "superiorOf", "notRef", "topOfCascadeTargets", "compare", "self", "on",
        });

        public static VocabularySet ExpressionKeys { get; } = new VocabularySet(new[]
        {
            "const", "stat", "count", "add", "sub", "mul",
        });

        public static VocabularySet StatExpressionFields { get; } =
            new VocabularySet(new[] { "stat", "of" });

        public static VocabularySet RefNames { get; } = new VocabularySet(new[]
        {
            "self", "caster", "ambusher", "wielder", "attacker", "attackTarget",
            "triggerSubject",
        });

        /// <summary>
        /// Contains matches whole strings only, so a reference that starts with one of these
        /// prefixes must be cut down to the prefix before it is checked here.
        /// </summary>
        public static VocabularySet RefPrefixes { get; } =
            new VocabularySet(new[] { "t:", "soulOn:", "directSuperior:" });

        /// <summary>
        /// Taken from the enum's member names, so a new TriggerEvent member becomes a valid trigger
        /// name with no change here, spelled exactly like the enum member.
        /// </summary>
        public static VocabularySet Triggers { get; } =
            new VocabularySet(Enum.GetNames(typeof(TriggerEvent)));

        public static VocabularySet ModifyKinds { get; } = new VocabularySet(new[]
        {
            "stats", "grantKeyword", "attackRule", "restriction", "negate",
            "tauntProtection", "immunity",
        });

        public static VocabularySet StatKeys { get; } = new VocabularySet(new[]
        {
            "atk", "def", "hp",
        });

        public static VocabularySet RestrictionKeys { get; } = new VocabularySet(new[]
        {
            "cannotAttack", "cannotRecruitUnderlings",
        });

        /// <summary>Required and optional fields of an action kind, or null if unknown.</summary>
        public static ActionFieldSet ActionFields(string action)
        {
            ActionFieldSet set;
            // The null check comes first because Dictionary.TryGetValue throws on a null key; a
            // null or unknown action gives null.
            return action != null && ActionFieldMap.TryGetValue(action, out set) ? set : null;
        }
    }
}

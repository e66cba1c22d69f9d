using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Text
{
    /// <summary>
    /// What a reference stands for: the card being described and the referents in scope.
    /// </summary>
    internal sealed class TextContext
    {
        private static readonly IReadOnlyDictionary<string, string> NoPronouns =
            new Dictionary<string, string>();

        private static readonly IReadOnlyList<(string, string)> NoTargets =
            new (string, string)[0];

        private TextContext(string cardType, string selfNoun, IReadOnlyList<(string, string)> targets,
            IReadOnlyDictionary<string, string> pronouns, string selfAlias = null)
        {
            CardType = cardType;
            SelfNoun = selfNoun;
            Targets = targets;
            Pronouns = pronouns;
            SelfAlias = selfAlias;
        }

        /// <summary>The card being described; its type sets what "~" means.</summary>
        public string CardType { get; }

        /// <summary>The word for this card: its card type when it is a known one, otherwise "Card".</summary>
        public string SelfNoun { get; }

        /// <summary>Stated targets, numbered in the order the card defines them.</summary>
        public IReadOnlyList<(string Name, string Kind)> Targets { get; }

        /// <summary>Variables bound in this scope and their referents ("thisCardowner" → "you").</summary>
        public IReadOnlyDictionary<string, string> Pronouns { get; }

        /// <summary>
        /// What <c>self</c> stands for where it appears. Usually null — the reference reads
        /// as "~" — but a keyword ability's body says "its owner" and "its owner's Nexus",
        /// never "~ owner", so those references render with <see cref="SelfNoun"/>.
        /// </summary>
        public string SelfAlias { get; }

        /// <summary>A reference resolved relative to this context before it is formatted.</summary>
        public string Canonical(string reference)
        {
            return reference == "self" && SelfAlias != null ? SelfAlias : reference;
        }

        public static TextContext ForCard(string cardType)
        {
            return new TextContext(cardType, NounOf(cardType), NoTargets, NoPronouns);
        }

        /// <summary>
        /// A Soul an ability addresses is a Character Soul by default, whatever kind of
        /// card it is printed on — "gains Guardian until the end of the turn" is about
        /// a Character Soul, not about an Armament or an Event.
        /// </summary>
        public static TextContext Granted()
        {
            return new TextContext("Soul", "Soul", NoTargets, NoPronouns);
        }

        public TextContext ForKeyword()
        {
            return new TextContext(CardType, SelfNoun, NoTargets, NoPronouns);
        }

        public TextContext WithTargets(IReadOnlyList<(string, string)> targets)
        {
            return new TextContext(CardType, SelfNoun, targets, Pronouns, SelfAlias);
        }

        /// <summary>Read <c>self</c> as this reference from here on ("its owner").</summary>
        public TextContext WithSelfAlias(string reference)
        {
            return new TextContext(CardType, SelfNoun, Targets, Pronouns, reference);
        }

        public TextContext WithPronoun(string reference, string pronoun)
        {
            var pronouns = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in Pronouns)
            {
                pronouns[pair.Key] = pair.Value;
            }
            pronouns[reference] = pronoun;
            return new TextContext(CardType, SelfNoun, Targets, pronouns, SelfAlias);
        }

        private static string NounOf(string cardType)
        {
            switch (cardType)
            {
                case "Soul":
                case "Event":
                case "Armament":
                case "Ambush":
                case "Realm":
                    return cardType;
                default: return "Card";
            }
        }
    }
}

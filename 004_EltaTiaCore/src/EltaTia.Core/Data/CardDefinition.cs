using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// Immutable catalog row.
    /// </summary>
    public sealed class CardDefinition
    {
        /// <summary>Label that marks a Soul as a Leader.</summary>
        public const string LeaderLabel = "Leader";

        public CardId Id { get; }
        public string Name { get; }
        public CardType Type { get; }
        public int Rank { get; }
        public CardAttribute Attribute { get; }

        /// <summary>Battle stats. Required for Souls, Armaments and Realms; absent on other types.</summary>
        public StatLine? Stats { get; }

        /// <summary>
        /// All labels in authored order; may include <see cref="LeaderLabel"/>.
        /// </summary>
        public IReadOnlyList<string> Labels { get; }

        /// <summary>Flavor text as authored.</summary>
        public string Flavor { get; }

        /// <summary>Art reference from JSON.</summary>
        public string ArtRef { get; }

        /// <summary>
        /// Compiled effects in declaration order; empty when none.
        /// </summary>
        public IReadOnlyList<EffectDefinition> Effects { get; }

        /// <summary>Keyword invocations in declaration order; empty when the card declares none.</summary>
        public IReadOnlyList<string> Keywords { get; }

        /// <summary>Design notes as authored.</summary>
        public string DesignNotes { get; }

        /// <summary>Card text as authored.</summary>
        public string Text { get; }

        /// <summary>Basis for <see cref="Text"/> as authored.</summary>
        public string TextBasis { get; }

        /// <summary>Raw keywords and effects JSON joined by '|'; feeds the
        /// <see cref="EltaTia.Core.Data.CardDatabase"/> content hash.</summary>
        internal string EffectsSource { get; }

        public CardDefinition(CardId id, string name, CardType type, int rank, CardAttribute attribute,
                              StatLine? stats, IReadOnlyList<string> labels, string flavor, string artRef,
                              IReadOnlyList<EffectDefinition> effects = null,
                              IReadOnlyList<string> keywords = null,
                              string designNotes = null, string effectsSource = null,
                              string text = null, string textBasis = null)
        {
            Id = id; Name = name; Type = type; Rank = rank; Attribute = attribute; Stats = stats;
            Labels = labels ?? new List<string>(); Flavor = flavor; ArtRef = artRef;
            Effects = effects ?? NoEffects;
            Keywords = keywords ?? NoKeywords;
            DesignNotes = designNotes; EffectsSource = effectsSource ?? "";
            Text = text;
            TextBasis = textBasis;
        }

        /// <summary>A Soul tagged with the leader label.</summary>
        public bool IsLeader { get { return Type == CardType.Soul && Labels.Contains(LeaderLabel); } }

        /// <summary>Zero for non-statful cards.</summary>
        public StatLine BaseStats { get { return Stats ?? StatLine.Zero; } }

        public override string ToString()
        {
            return Id + " (" + Type + " R" + Rank + " " + Attribute + ")";
        }

        private static readonly IReadOnlyList<EffectDefinition> NoEffects = new EffectDefinition[0];
        private static readonly IReadOnlyList<string> NoKeywords = new string[0];
    }
}

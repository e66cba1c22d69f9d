/*
 * Holds the loaded cards both in a dictionary keyed by CardId and in an id-sorted list, together
 * with the named effects and the keyword library they were parsed against. Lookups by card or
 * effect id throw KeyNotFoundException for unknown ids, while the Try variants return false
 * instead. The constructor also derives a 64-bit content hash from the sorted cards and the
 * keyword library's own hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Determinism;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Data
{
    /// <summary>Immutable card catalog. Build once at startup via <see cref="CardDatabaseLoader"/>.</summary>
    public sealed class CardDatabase
    {
        /// <summary>
        /// Dictionary.Add throws on a repeated CardId, so callers must pass unique ids; the loader
        /// filters out duplicates before constructing.
        /// </summary>
        private readonly Dictionary<CardId, CardDefinition> _byId = new Dictionary<CardId, CardDefinition>();
        private readonly IReadOnlyDictionary<string, EffectDefinition> _effects;

        /// <summary>All cards, ordinal-sorted by id.</summary>
        public IReadOnlyList<CardDefinition> All { get; }

        /// <summary>
        /// Stable FNV-1a of catalog-owned content: sorted card rows (including their raw keywords and
        /// effects text) plus the keyword-library hash.
        /// </summary>
        public ulong ContentHash { get; }

        /// <summary>The keyword library this catalog's effects resolved against.</summary>
        public KeywordLibrary Keywords { get; }

        internal CardDatabase(IEnumerable<CardDefinition> cards,
                              IReadOnlyDictionary<string, EffectDefinition> effects = null,
                              KeywordLibrary keywords = null)
        {
            // Ordinal sorting fixes the order regardless of input order and culture, which keeps
            // All and ContentHash stable for the same set of cards.
            var sorted = cards.OrderBy(c => c.Id.Value, StringComparer.Ordinal).ToList();
            foreach (CardDefinition c in sorted)
                _byId.Add(c.Id, c);
            All = sorted;
            // A null effects map becomes an empty one, so Effect throws KeyNotFoundException
            // rather than failing on null.
            _effects = effects ?? new Dictionary<string, EltaTia.Core.Effects.EffectDefinition>();
            Keywords = keywords ?? KeywordLibrary.Empty;
            ContentHash = ComputeHash(sorted, Keywords.ContentHash);
        }

        /// <summary>Unknown id is a hard error, never defaulted.</summary>
        public CardDefinition Get(CardId id)
        {
            CardDefinition def;
            if (!_byId.TryGetValue(id, out def))
                throw new KeyNotFoundException("Unknown card '" + id + "'.");
            return def;
        }

        public bool TryGet(CardId id, out CardDefinition definition) { return _byId.TryGetValue(id, out definition); }
        public bool Contains(CardId id) { return _byId.ContainsKey(id); }

        /// <summary>Named effect lookup; an unknown id is a hard error.</summary>
        public EffectDefinition Effect(string id)
        {
            EffectDefinition e;
            // The null check comes first because a dictionary lookup with a null key throws
            // ArgumentNullException.
            if (id == null || !_effects.TryGetValue(id, out e))
                throw new KeyNotFoundException("Unknown effect '" + id + "'.");
            return e;
        }

        public bool TryGetEffect(string id, out EffectDefinition effect)
        {
            effect = null;
            return id != null && _effects.TryGetValue(id, out effect);
        }

        /// <summary>
        /// Feeds in the card count and the keyword hash. For each card it then adds the id, name,
        /// type, rank and attribute, a stats-present flag with the three stat values, the label
        /// count with the labels sorted ordinally, and the raw effects source. The presence flag
        /// and the count prefixes keep neighbouring fields apart, and sorting means label order
        /// does not change the hash. Flavor, art reference, design notes and text are not fed in,
        /// so editing them leaves the hash unchanged.
        /// </summary>
        private static ulong ComputeHash(IReadOnlyList<CardDefinition> sorted, ulong keywordHash)
        {
            var h = new Fnv1a64();
            h.Add(sorted.Count);
            h.Add(keywordHash);
            foreach (CardDefinition c in sorted)
            {
                h.Add(c.Id.Value);
                h.Add(c.Name);
                h.Add((int)c.Type);
                h.Add(c.Rank);
                h.Add((int)c.Attribute);
                h.Add(c.Stats.HasValue);
                if (c.Stats.HasValue)
                {
                    h.Add(c.Stats.Value.Atk);
                    h.Add(c.Stats.Value.Def);
                    h.Add(c.Stats.Value.Hp);
                }
                var labels = c.Labels.OrderBy(l => l, StringComparer.Ordinal).ToList();
                h.Add(labels.Count);
                foreach (string l in labels) h.Add(l);
                h.Add(c.EffectsSource);
            }
            return h.Value;
        }
    }
}

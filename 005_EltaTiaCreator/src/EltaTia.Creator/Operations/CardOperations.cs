using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EltaTia.Core.Data;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Text;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Operations
{
    /// <summary>
    /// Card operations: creating, duplicating, deleting (with the deck-reference guard), moving to another set,
    /// and changing the id. Every one returns an <see cref="OperationResult"/> holding the edit batch (a single
    /// undo step) and throws <see cref="ArgumentException"/> when the card at the given file and index is
    /// unusable.
    /// Each operation returns its batch rather than applying it; validation is the caller's job
    /// </summary>
    public static class CardOperations
    {
        /// <summary>
        /// Prefix of proposed ids
        /// </summary>
        public const string IdPrefix = "eltatia.";

        /// <summary>
        /// Proposed id for a card named <paramref name="name"/>: <see cref="Slug"/> behind the prefix, made unique
        /// among the card ids loaded in the workspace by suffixing -2, -3, ... (case-sensitive against the
        /// cards of all readable card sets)
        /// </summary>
        public static string ProposeId(Workspace w, string name)
        {
            HashSet<string> taken = AllIds(w);
            string slug = Slug(name);
            string baseId = IdPrefix + (slug.Length == 0 ? "card" : slug);
            string candidate = baseId;
            for (int n = 2; taken.Contains(candidate); n++)
            {
                candidate = baseId + "-" + n.ToString(CultureInfo.InvariantCulture);
            }
            return candidate;
        }

        /// <summary>
        /// Whether the card's id may be edited: true when the card has no id, the set has no baseline cards
        /// list, or the card's id isn't among the baseline's card ids
        /// </summary>
        public static bool IsIdEditable(Workspace w, FileRef set, int cardIndex)
        {
            string id = IdOf(Card(w, set, cardIndex));
            JArray baselineCards = w.Get(set).Baseline?["cards"] as JArray;
            return id == null || baselineCards == null || !baselineCards.OfType<JObject>().Any(c => IdOf(c) == id);
        }

        /// <summary>
        /// New card appended at the end of the set's cards list with rank 0, attribute Light, the proposed id,
        /// stats (atk 0, def 0, hp 5) for the types that have them, and a <see cref="TextBasis"/> snapshot
        /// stored under <c>textBasis</c>
        /// </summary>
        public static OperationResult NewCard(Workspace w, FileRef set, CardType type, string name)
        {
            JArray cards = Cards(w, set);
            JObject card = new JObject
            {
                ["id"] = ProposeId(w, name),
                ["name"] = name ?? "",
                ["type"] = type.ToString(),
                ["rank"] = 0,
                ["attribute"] = "Light"
            };
            if (type == CardType.Soul || type == CardType.Armament || type == CardType.Realm)
            {
                card["stats"] = new JObject { ["atk"] = 0, ["def"] = 0, ["hp"] = 5 };
            }
            card["textBasis"] = TextBasis.Compute(card);
            return OperationResult.Ok(Edits.Insert(set, "cards", cards.Count, card, "New card"));
        }

        /// <summary>
        /// Copy inserted right after the source card with a renamed id: base "&lt;sourceid&gt;-copy", then
        /// "-2", "-3", ... while taken; the name gets " (Kopie)" appended (alone when the name isn't a string);
        /// everything else is deep-copied
        /// </summary>
        public static OperationResult Duplicate(Workspace w, FileRef set, int cardIndex)
        {
            JObject source = Card(w, set, cardIndex);
            JObject copy = (JObject)source.DeepClone();
            HashSet<string> taken = AllIds(w);
            string baseId = (IdOf(source) ?? "eltatia.card") + "-copy";
            string candidate = baseId;
            for (int n = 2; taken.Contains(candidate); n++)
            {
                candidate = baseId + "-" + n.ToString(CultureInfo.InvariantCulture);
            }
            copy["id"] = candidate;
            copy["name"] = (copy["name"] as JValue)?.Type == JTokenType.String ? (string)copy["name"] + " (Kopie)" : " (Kopie)";
            return OperationResult.Ok(Edits.Insert(set, "cards", cardIndex + 1, copy, "Duplicate card"));
        }

        /// <summary>
        /// Blocked when readable decks reference the card by its current id (their names are passed along);
        /// otherwise removes the card
        /// </summary>
        public static OperationResult Delete(Workspace w, FileRef set, int cardIndex)
        {
            string id = IdOf(Card(w, set, cardIndex));
            List<string> decks = id == null ? new List<string>() : DecksContaining(w, id);
            if (decks.Count > 0)
            {
                return OperationResult.Blocked("creator.blocked.card-in-deck", decks.ToArray());
            }
            return OperationResult.Ok(Edits.RemoveAt(set, "cards", cardIndex, "Delete card"));
        }

        /// <summary>
        /// Card object removed from the source set and appended at the end of the target set, one undo step,
        /// id unchanged. Blocked when the sets are the same
        /// </summary>
        public static OperationResult MoveToSet(Workspace w, FileRef from, int cardIndex, FileRef to)
        {
            JObject card = Card(w, from, cardIndex);
            if (to == null) throw new ArgumentNullException(nameof(to));
            if (from == to) return OperationResult.Blocked("creator.blocked.same-set", from.Name);
            JArray target = Cards(w, to);
            return OperationResult.Ok(Edits.Batch("Move card to set", new List<EditCommand>
            {
                Edits.RemoveAt(from, "cards", cardIndex),
                Edits.Insert(to, "cards", target.Count, card)
            }));
        }

        /// <summary>
        /// Updates the card's id to <paramref name="newId"/> (trimmed) and repoints every occurrence of the old id
        /// in readable decks in the same operation (single undo step). Blocked when the new id is empty or already
        /// taken by another card in a readable card set (the card's own old id never blocks)
        /// </summary>
        public static OperationResult ChangeId(Workspace w, FileRef set, int cardIndex, string newId)
        {
            JObject card = Card(w, set, cardIndex);
            if (string.IsNullOrWhiteSpace(newId))
            {
                return OperationResult.Blocked("creator.blocked.id-empty");
            }
            newId = newId.Trim();
            string oldId = IdOf(card);
            foreach (WorkspaceFile f in w.CardSets)
            {
                if (f.IsBroken || f.IsDeleted) continue;
                JArray fCards = f.Root["cards"] as JArray;
                if (fCards == null) continue;
                for (int i = 0; i < fCards.Count; i++)
                {
                    if (f.Ref == set && i == cardIndex) continue;
                    JObject other = fCards[i] as JObject;
                    if (other != null && IdOf(other) == newId)
                    {
                        return OperationResult.Blocked("creator.blocked.id-taken", newId);
                    }
                }
            }
            List<EditCommand> commands = new List<EditCommand>
            {
                Edits.SetProperty(set, JsonPath.Index("cards", cardIndex), "id", new JValue(newId))
            };
            if (oldId != null && oldId != newId)
            {
                foreach (WorkspaceFile f in w.Decks)
                {
                    if (f.IsBroken) continue;
                    JArray deckCards = f.Root["cards"] as JArray;
                    if (deckCards == null) continue;
                    for (int i = 0; i < deckCards.Count; i++)
                    {
                        JObject entry = deckCards[i] as JObject;
                        if (entry != null && IdOf(entry) == oldId)
                        {
                            commands.Add(Edits.SetProperty(f.Ref, JsonPath.Index("cards", i), "id", new JValue(newId)));
                        }
                    }
                }
            }
            return OperationResult.Ok(Edits.Batch("Change card id", commands));
        }

        private static JObject Card(Workspace w, FileRef set, int cardIndex)
        {
            JArray cards = Cards(w, set);
            if (cardIndex < 0 || cardIndex >= cards.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(cardIndex));
            }
            return cards[cardIndex] as JObject
                ?? throw new ArgumentException("cards[" + cardIndex + "] is not an object.", nameof(cardIndex));
        }

        private static JArray Cards(Workspace w, FileRef set)
        {
            if (w == null) throw new ArgumentNullException(nameof(w));
            if (set == null) throw new ArgumentNullException(nameof(set));
            WorkspaceFile f = w.Get(set);
            if (f.IsBroken || f.IsDeleted)
            {
                throw new ArgumentException(set + " cannot be edited.", nameof(set));
            }
            JArray cards = f.Root["cards"] as JArray;
            if (cards == null)
            {
                throw new ArgumentException(set + " has no cards list.", nameof(set));
            }
            return cards;
        }

        private static string IdOf(JObject o)
        {
            JValue id = o["id"] as JValue;
            return id != null && id.Type == JTokenType.String ? (string)id : null;
        }

        /// <summary>All string ids of cards across every readable, non-deleted card set</summary>
        private static HashSet<string> AllIds(Workspace w)
        {
            if (w == null) throw new ArgumentNullException(nameof(w));
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (WorkspaceFile f in w.CardSets)
            {
                if (f.IsBroken || f.IsDeleted) continue;
                JArray cards = f.Root["cards"] as JArray;
                if (cards == null) continue;
                foreach (JObject card in cards.OfType<JObject>())
                {
                    string id = IdOf(card);
                    if (id != null) ids.Add(id);
                }
            }
            return ids;
        }

        /// <summary>Names of readable loaded decks whose cards list has an entry with that id</summary>
        private static List<string> DecksContaining(Workspace w, string id)
        {
            List<string> names = new List<string>();
            foreach (WorkspaceFile f in w.Decks)
            {
                if (f.IsBroken) continue;
                JArray cards = f.Root["cards"] as JArray;
                if (cards == null) continue;
                if (cards.OfType<JObject>().Any(c => IdOf(c) == id))
                {
                    names.Add(f.Ref.Name);
                }
            }
            return names;
        }

        /// <summary>
        /// Lowercase, German transliteration (ä→ae, ö→oe, ü→ue, ß→ss, plus æ, œ, ø, ł, đ), then NFD with
        /// combining marks removed; everything that isn't a-z/0-9 collapsed into single '-', no leading or
        /// trailing separator; empty when nothing remains
        /// </summary>
        internal static string Slug(string text)
        {
            if (text == null || text.Length == 0) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in text.ToLowerInvariant())
            {
                switch (c)
                {
                    case 'ä': case 'æ': sb.Append("ae"); break;
                    case 'ö': case 'œ': sb.Append("oe"); break;
                    case 'ü': sb.Append("ue"); break;
                    case 'ß': sb.Append("ss"); break;
                    case 'ø': sb.Append('o'); break;
                    case 'ł': sb.Append('l'); break;
                    case 'đ': sb.Append('d'); break;
                    default: sb.Append(c); break;
                }
            }
            StringBuilder latin = new StringBuilder();
            bool pendingSeparator = false;
            string normalized = sb.ToString().Normalize(NormalizationForm.FormD);
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    if (pendingSeparator && latin.Length > 0)
                    {
                        latin.Append('-');
                    }
                    pendingSeparator = false;
                    latin.Append(c);
                }
                else
                {
                    pendingSeparator = true;
                }
            }
            return latin.ToString();
        }
    }
}

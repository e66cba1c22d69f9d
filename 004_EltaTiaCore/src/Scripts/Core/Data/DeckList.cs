/*
 * Holds a deck's id, display name and card id list, where the same card may appear more than once;
 * ToString yields e.g. "Starter (d1, 40 cards)".
 */
using System.Collections.Generic;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// デッキリスト（共通契約 v0.2 §11.6 Data/Decks）。
    /// </summary>
    public sealed class DeckList
    {
        public string Id { get; }
        public string Name { get; }
        public IReadOnlyList<CardId> Cards { get; }

        public DeckList(string id, string name, IReadOnlyList<CardId> cards)
        {
            Id = id; Name = name; Cards = cards;
        }

        public override string ToString() => $"{Name} ({Id}, {Cards.Count} cards)";
    }
}

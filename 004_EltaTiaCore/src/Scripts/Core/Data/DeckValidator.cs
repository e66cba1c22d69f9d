/*
 * Checks a deck against the rules config and the card database, and returns every problem found as
 * a list of messages, which is empty when the deck passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// デッキの検証（共通契約 v0.2 §11.6/§11.5）。不正は例外ではなくエラー一覧。
    /// Engine 本体の入力検証とは別物（UI/Demo 用。Engine は壊れたデッキでも例外にしない）。
    /// </summary>
    public static class DeckValidator
    {
        public static IReadOnlyList<string> Validate(IReadOnlyList<CardId> deck, CardDatabase db, RulesConfig rules)
        {
            var errors = new List<string>();
            if (deck == null) { errors.Add("deck is null."); return errors; }

            // The bounds are inclusive: with a range of 40..60, decks of 40 and 60 cards pass and
            // a deck of 39 fails.
            if (deck.Count < rules.MinDeckSize || deck.Count > rules.MaxDeckSize)
                errors.Add($"deck has {deck.Count} cards; allowed are {rules.MinDeckSize}..{rules.MaxDeckSize}.");

            bool hasLeader = false;
            // Ordinal grouping and key ordering keep the order of errors the same for the same
            // deck.
            var grouped = deck.GroupBy(c => c.Value, StringComparer.Ordinal)
                              .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in grouped)
            {
                // An unknown id is reported once per distinct id and skips both the leader check
                // and the copy-count check.
                if (!db.TryGet(new CardId(g.Key), out var def))
                {
                    errors.Add($"unknown card '{g.Key}'.");
                    continue;
                }
                if (def.IsLeader) hasLeader = true;
                int count = 0;
                foreach (var _ in g) count++;
                // With MaxCopiesPerCard set to 3, four copies of one id produce one error.
                if (count > rules.MaxCopiesPerCard)
                    errors.Add($"'{g.Key}' appears {count} times; at most {rules.MaxCopiesPerCard} copies are allowed.");
            }

            // An empty deck, or one made only of unknown ids, also fails this check.
            if (!hasLeader) errors.Add("deck must contain at least one Leader.");

            return errors;
        }
    }
}

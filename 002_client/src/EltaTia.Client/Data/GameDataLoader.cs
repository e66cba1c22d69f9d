using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Net.Protocol;

namespace EltaTia.Client.Data
{
    /// <summary>
    /// The raw JSON the loader works on — assembled either from the local
    /// data folders or from a host's signed DataPackage, so both paths run
    /// through exactly one validation pipeline.
    /// </summary>
    public sealed class ContentTexts
    {
        /// <summary>
        /// Empty rather than null, so Load's loops and ToPackage work when no sets were supplied.
        /// </summary>
        public IReadOnlyList<string> CardSets = new string[0];
        /// <summary>Parallel to CardSets — the set's file name.</summary>
        public IReadOnlyList<string> CardSetNames;
        public string Keywords;
        public string Board;
        public string Positions;
        public string German;
        /// <summary>
        /// Empty rather than null for the same reason as CardSets.
        /// </summary>
        public IReadOnlyList<string> Decks = new string[0];
        public IReadOnlyList<string> DeckNames;
        /// <summary>null = defaults (offline runs that ship no rules document).</summary>
        public string Rules;
        /// <summary>Set when these texts came out of a host's DataPackage, so
        /// the same artifact layer can keep serving them.</summary>
        public DataPackage Package;
    }

    public sealed class LoadedContent
    {
        public CardDatabase Cards;
        public BoardLayout Layout;
        public BoardPositions Positions;
        public TextTable Text;
        public IReadOnlyList<DeckList> Decks;
        /// <summary>The folder-agnostic form of this content — the thing a host
        /// sends and clients cache. Null only when assembled outside
        /// the loader.</summary>
        public DataPackage Package;
        /// <summary>The host's DataPackage version; standalone is version 0.</summary>
        public int DataVersion;
        /// <summary>Balance knobs — defaults unless the texts carry a rules document.</summary>
        public RulesConfig Rules = RulesConfig.Default;
        /// <summary>What the card loader let pass but reported.</summary>
        public IReadOnlyList<string> Warnings = new string[0];
    }

    /// <summary>
    /// Card/deck/keyword/board JSON loading and validation.
    /// Any fatal validation issue leaves the
    /// data unusable — the caller stays blocked.
    /// </summary>
    public static class GameDataLoader
    {
        /// <summary>
        /// Loads and validates everything from in-memory JSON. Used for card
        /// packages received from a host — the Core still never reads
        /// files. On failure returns null and fills `errors`.
        /// </summary>
        public static LoadedContent Load(ContentTexts texts, out List<string> errors)
        {
            // Errors from every stage collect here so one failed load reports all of them
            // together, not just the first.
            errors = new List<string>();
            var content = new LoadedContent();

            try
            {
                // Rules first: an illegal host setting must fail before we trust
                // any deck-size check downstream.
                if (texts.Rules != null) content.Rules = RulesConfig.FromJson(texts.Rules);
                // A rules problem is recorded but loading carries on, so card and deck errors
                // still show up in the same report.
                foreach (var e in content.Rules.Validate()) errors.Add("rules: " + e);

                var keywords = KeywordLibrary.Load(texts.Keywords);
                IReadOnlyList<string> warnings;
                content.Cards = CardDatabaseLoader.Load(texts.CardSets, keywords, out warnings);
                content.Warnings = warnings;
                content.Layout = BoardLayoutLoader.Load(texts.Board);
                // Positions are resolved against the layout, so the board has to load first.
                content.Positions = BoardPositionsLoader.Load(texts.Positions, content.Layout);
                content.Text = TextTable.Load(texts.German);

                var decks = new List<DeckList>();
                foreach (var j in texts.Decks)
                {
                    var deck = DeckListLoader.Load(j);
                    // Each deck is checked against the finished card database and the final rules,
                    // so both must exist before the deck loop.
                    foreach (var e in DeckValidator.Validate(deck.Cards, content.Cards, content.Rules))
                        errors.Add(deck.Name + ": " + e);
                    decks.Add(deck);
                }
                content.Decks = decks;

                // Every literal field of TextKeys is a required key, so adding a constant there
                // makes a table that lacks it fail to load.
                foreach (var key in content.Text.Missing(typeof(TextKeys).GetFields()
                             .Where(f => f.IsLiteral)
                             .Select(f => (string)f.GetRawConstantValue())))
                    errors.Add("text table: missing key '" + key + "'.");
            }
            catch (DataValidationException ex)
            {
                // A thrown exception skips the remaining steps, but errors gathered before it stay
                // in the list.
                errors.AddRange(ex.Errors);
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            // Any error, including a rules or deck problem that didn't throw, discards the whole
            // result; Package and DataVersion are only set on success.
            if (errors.Count > 0) return null;
            // A host package is reused as is, keeping its version and hash; local texts get a
            // fresh version 0 package.
            content.Package = texts.Package ?? ToPackage(texts);
            content.DataVersion = texts.Package?.Version ?? 0;
            return content;
        }

        /// <summary>Wires ContentTexts into the one transport package.</summary>
        public static DataPackage ToPackage(ContentTexts texts)
        {
            // Version 0 marks standalone data. Without a parallel names list, documents are named
            // by position, e.g. "set-0.json", "set-1.json".
            return new DataPackage(
                0,
                texts.CardSets.Select((json, i) => new DataDocument(
                    texts.CardSetNames?[i] ?? "set-" + i + ".json", json)),
                texts.Keywords,
                texts.Decks.Select((json, i) => new DataDocument(
                    texts.DeckNames?[i] ?? "deck-" + i + ".json", json)),
                texts.Board,
                texts.Rules);
        }

        /// <summary>Reads a received/verified package back into ContentTexts
        /// plus the two local-only documents that never leave the machine.</summary>
        public static ContentTexts FromPackage(DataPackage package, string positions, string german)
        {
            // Keeping the package lets Load report the host's version instead of rebuilding one at
            // version 0.
            return new ContentTexts
            {
                CardSets = package.CardSets.Select(d => d.Json).ToList(),
                CardSetNames = package.CardSets.Select(d => d.Name).ToList(),
                Keywords = package.Keywords,
                Board = package.Board,
                Positions = positions,
                German = german,
                Decks = package.Decks.Select(d => d.Json).ToList(),
                DeckNames = package.Decks.Select(d => d.Name).ToList(),
                Rules = package.Rules,
                Package = package,
            };
        }

        /// <summary>
        /// Reads a standalone data folder into texts. Deck order is the file
        /// name order — ordinal, so every machine builds the same package and
        /// therefore the same hash.
        /// </summary>
        public static ContentTexts ReadCoreData(string coreDataRoot, string board, string positions, string german)
        {
            // Rules stays null here, so standalone runs use RulesConfig.Default, and Package stays
            // null so Load builds one.
            return new ContentTexts
            {
                CardSets = ReadAll(System.IO.Path.Combine(coreDataRoot, "Cards")),
                CardSetNames = Names(System.IO.Path.Combine(coreDataRoot, "Cards")),
                DeckNames = Names(System.IO.Path.Combine(coreDataRoot, "Decks")),
                Keywords = System.IO.File.ReadAllText(System.IO.Path.Combine(coreDataRoot, "Keywords", "keywords.json")),
                Board = board,
                Positions = positions,
                German = german,
                Decks = ReadAll(System.IO.Path.Combine(coreDataRoot, "Decks")),
            };
        }

        private static List<string> Names(string folder)
        {
            // This must sort exactly as ReadAll does, or names pair with the wrong document.
            return System.IO.Directory.GetFiles(folder, "*.json")
                .Select(System.IO.Path.GetFileName)
                .OrderBy(n => n, System.StringComparer.Ordinal)
                .ToList();
        }

        private static List<string> ReadAll(string folder)
        {
            return System.IO.Directory.GetFiles(folder, "*.json")
                .OrderBy(p => System.IO.Path.GetFileName(p), System.StringComparer.Ordinal)
                .Select(System.IO.File.ReadAllText)
                .ToList();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;

namespace EltaTia.Net.Protocol
{
    /// <summary>One named JSON document of a package: a card set or a deck list.</summary>
    public sealed class DataDocument
    {
        public string Name { get; }
        public string Json { get; }

        public DataDocument(string name, string json)
        {
            Name = name;
            Json = json;
        }
    }

    /// <summary>
    /// The game's content as texts, the form a server sends and a client caches: card sets,
    /// keywords, decks, the board and the rules. Documents are held in ordinal name order, so
    /// the same content always makes the same <see cref="Hash"/>; the version is not part of it.
    /// </summary>
    public sealed class DataPackage
    {
        private const string CardsFolder = "Cards", DecksFolder = "Decks", KeywordsFile = "Keywords/keywords.json",
            BoardFile = "board.json", RulesFile = "rules.json";

        public int Version { get; }
        public IReadOnlyList<DataDocument> CardSets { get; }
        public string Keywords { get; }
        public IReadOnlyList<DataDocument> Decks { get; }
        public string Board { get; }

        /// <summary>The rules document; null means the engine's defaults.</summary>
        public string Rules { get; }

        /// <summary>SHA-256 of the content, lower-case hex.</summary>
        public string Hash { get; }

        /// <exception cref="ArgumentException">A text is missing, or a document's name is not a plain file name or appears twice.</exception>
        public DataPackage(int version, IEnumerable<DataDocument> cardSets, string keywords,
            IEnumerable<DataDocument> decks, string board, string rules)
        {
            Version = version;
            CardSets = Sorted(cardSets, "card set");
            Decks = Sorted(decks, "deck");
            Keywords = keywords ?? throw new ArgumentException("the keywords are missing.");
            Board = board ?? throw new ArgumentException("the board is missing.");
            Rules = rules;
            Hash = ComputeHash();
        }

        private static IReadOnlyList<DataDocument> Sorted(IEnumerable<DataDocument> docs, string what)
        {
            var list = (docs ?? throw new ArgumentException("the " + what + " list is missing."))
                .OrderBy(d => d?.Name, StringComparer.Ordinal).ToList();
            foreach (DataDocument d in list)
            {
                if (d?.Name == null || d.Json == null) throw new ArgumentException("a " + what + " has no name or no text.");
                if (d.Name.Length == 0 || d.Name != Path.GetFileName(d.Name) || d.Name == "." || d.Name == "..")
                    throw new ArgumentException("the " + what + " name '" + d.Name + "' is not a plain file name.");
            }
            if (list.Select(d => d.Name).Distinct(StringComparer.Ordinal).Count() != list.Count)
                throw new ArgumentException("two " + what + "s have the same name.");
            return list;
        }

        private string ComputeHash()
        {
            var text = new StringBuilder();
            void Add(string s) => text.Append(s == null ? "-1:" : s.Length + ":" + s).Append('\n');
            Add("cards"); foreach (DataDocument d in CardSets) { Add(d.Name); Add(d.Json); }
            Add("decks"); foreach (DataDocument d in Decks) { Add(d.Name); Add(d.Json); }
            Add(Keywords); Add(Board); Add(Rules);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).ToLowerInvariant();
        }

        /// <summary>The same content under another version number.</summary>
        public DataPackage WithVersion(int version) => new DataPackage(version, CardSets, Keywords, Decks, Board, Rules);

        /// <summary>
        /// Writes the package as a data folder: Cards/*.json, Keywords/keywords.json, Decks/*.json,
        /// board.json and, when there is one, rules.json. <see cref="FromFolder"/> reads it back.
        /// </summary>
        public void WriteTo(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, CardsFolder));
            Directory.CreateDirectory(Path.Combine(dir, DecksFolder));
            Directory.CreateDirectory(Path.Combine(dir, Path.GetDirectoryName(KeywordsFile)));
            foreach (DataDocument d in CardSets) File.WriteAllText(Path.Combine(dir, CardsFolder, d.Name), d.Json);
            foreach (DataDocument d in Decks) File.WriteAllText(Path.Combine(dir, DecksFolder, d.Name), d.Json);
            File.WriteAllText(Path.Combine(dir, KeywordsFile), Keywords);
            File.WriteAllText(Path.Combine(dir, BoardFile), Board);
            if (Rules != null) File.WriteAllText(Path.Combine(dir, RulesFile), Rules);
        }

        /// <summary>Reads a data folder in the layout <see cref="WriteTo"/> writes.</summary>
        /// <exception cref="IOException">A file is missing or unreadable.</exception>
        public static DataPackage FromFolder(string dir, int version)
        {
            List<DataDocument> Read(string folder) => Directory.GetFiles(Path.Combine(dir, folder), "*.json")
                .Select(p => new DataDocument(Path.GetFileName(p), File.ReadAllText(p))).ToList();
            string rules = Path.Combine(dir, RulesFile);
            return new DataPackage(version, Read(CardsFolder), File.ReadAllText(Path.Combine(dir, KeywordsFile)),
                Read(DecksFolder), File.ReadAllText(Path.Combine(dir, BoardFile)),
                File.Exists(rules) ? File.ReadAllText(rules) : null);
        }

        /// <summary>
        /// Loads the content through the engine's loaders and checks every deck against the rules.
        /// Returns null and fills <paramref name="errors"/> when anything is wrong.
        /// </summary>
        public GameData Load(out List<string> errors)
        {
            errors = new List<string>();
            try
            {
                RulesConfig rules = Rules == null ? RulesConfig.Default : RulesConfig.FromJson(Rules);
                KeywordLibrary keywords = KeywordLibrary.Load(Keywords);
                CardDatabase cards = CardDatabaseLoader.Load(CardSets.Select(d => d.Json), keywords, out _);
                BoardLayout layout = BoardLayoutLoader.Load(Board);
                var decks = new List<DeckList>();
                foreach (DataDocument d in Decks)
                {
                    DeckList deck = DeckListLoader.Load(d.Json);
                    foreach (string e in DeckValidator.Validate(deck.Cards, cards, rules)) errors.Add(d.Name + ": " + e);
                    decks.Add(deck);
                }
                if (errors.Count == 0) return new GameData(this, cards, layout, rules, decks, Version);
            }
            catch (DataValidationException ex)
            {
                errors.AddRange(ex.Errors);
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is FormatException || ex is ArgumentException)
            {
                errors.Add(ex.Message);
            }
            return null;
        }
    }

    /// <summary>One data version as the engine uses it, with the package it came from (null for a test game's data).</summary>
    public sealed class GameData
    {
        public DataPackage Package { get; }
        public CardDatabase Cards { get; }
        public BoardLayout Layout { get; }
        public RulesConfig Rules { get; }
        public IReadOnlyList<DeckList> Decks { get; }
        public int Version { get; }

        public GameData(DataPackage package, CardDatabase cards, BoardLayout layout, RulesConfig rules,
            IReadOnlyList<DeckList> decks, int version)
        {
            Package = package;
            Cards = cards;
            Layout = layout;
            Rules = rules;
            Decks = decks;
            Version = version;
        }
    }
}

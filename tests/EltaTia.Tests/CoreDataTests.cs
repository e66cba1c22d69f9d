/*
 * Loads the repository's core data folder through the engine's own loaders and checks it as a
 * whole. CoreData finds the repository by climbing to the solution file. It reads keywords first,
 * because the card loader needs them, then cards, the board and the decks, and gathers every
 * loader warning into one list. Files are read in ordinal name order, so the same folder always
 * gives the same card and deck order; other tests rely on this when they take Decks[0] for the
 * first player. The first test demands a warning-free set that covers every card type and effect
 * kind; the second breaks one card field and expects a single located error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The shipped core data set in 004_EltaTiaCore/Data, loaded by the engine's own loaders.</summary>
    public sealed class CoreData
    {
        public KeywordLibrary Keywords { get; private set; }
        public CardDatabase Cards { get; private set; }
        public BoardLayout Layout { get; private set; }
        public IReadOnlyList<DeckList> Decks { get; private set; }
        /// <summary>
        /// Filled only by Load: card and board warnings come first, then each deck's warnings in
        /// file order. The shipped-data test expects this list to stay empty.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>The repository root: the folder above the tests that holds EltaTia.sln.</summary>
        public static string Repo
        {
            get
            {
                // Starts at the test binaries' folder and climbs one parent at a time; if it
                // reaches the file-system root without finding EltaTia.sln, the loop ends with
                // null and the getter throws.
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "EltaTia.sln"))) dir = dir.Parent;
                if (dir == null) throw new DirectoryNotFoundException("EltaTia.sln not found above " + AppContext.BaseDirectory);
                return dir.FullName;
            }
        }

        public static string Folder => Path.Combine(Repo, "004_EltaTiaCore", "Data");

        /// <summary>Copies a folder with everything in it, overwriting what is there.</summary>
        public static void CopyFolder(string from, string to)
        {
            // Only files are enumerated, so an empty subfolder of the source is not created in the
            // target. Each file's folder is created before the copy, and an existing target file
            // is overwritten.
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Directory.GetFiles promises no order, so the names are sorted ordinally; this keeps card
        /// order, and with it the cards[i] indices in errors, stable.
        /// </summary>
        public static string[] CardFiles() =>
            Directory.GetFiles(Path.Combine(Folder, "Cards"), "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToArray();

        public static CoreData Load()
        {
            var data = new CoreData();
            data.Keywords = KeywordLibrary.Load(File.ReadAllText(Path.Combine(Folder, "Keywords", "keywords.json")));
            data.Cards = CardDatabaseLoader.Load(CardFiles().Select(File.ReadAllText), data.Keywords, out var cardWarnings);
            data.Layout = BoardLayoutLoader.Load(File.ReadAllText(Path.Combine(Folder, "board.json")), out var boardWarnings);
            data.Warnings.AddRange(cardWarnings.Concat(boardWarnings));
            var decks = new List<DeckList>();
            // Deck files are sorted the same way, so Decks[0] is the ordinally first deck file;
            // Driver.Shipped seats it as the first player.
            foreach (string file in Directory.GetFiles(Path.Combine(Folder, "Decks"), "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                decks.Add(DeckListLoader.Load(File.ReadAllText(file), out var deckWarnings));
                data.Warnings.AddRange(deckWarnings);
            }
            data.Decks = decks;
            return data;
        }
    }

    public class CoreDataTests
    {
        [Fact]
        public void ShippedDataLoadsAndBothDecksValidate()
        {
            var data = CoreData.Load();

            Assert.Empty(data.Warnings);
            Assert.Contains("Fernkampf", data.Keywords.Names);
            Assert.False(string.IsNullOrEmpty(data.Keywords.Reminder("Fernkampf")));
            Assert.Equal(2, data.Decks.Count);
            foreach (var deck in data.Decks)
                Assert.Empty(DeckValidator.Validate(deck.Cards, data.Cards, RulesConfig.Default));

            var all = data.Cards.All.ToList();
            foreach (CardType type in Enum.GetValues(typeof(CardType)))
                Assert.Contains(all, c => c.Type == type);
            Assert.Contains(all, c => c.IsLeader);
            var kinds = all.SelectMany(c => c.Effects).Select(e => e.Kind).ToHashSet();
            foreach (EffectKind kind in Enum.GetValues(typeof(EffectKind)))
                Assert.Contains(kind, kinds);
            Assert.Equal(1, data.Layout.SoulSlots.Count(s => s.IsLeaderSlot));
            // The distinct slot ranks, sorted, must be exactly 0, 1, 2, 3: a missing rank or an
            // extra one fails.
            Assert.Equal(new[] { 0, 1, 2, 3 }, data.Layout.SoulSlots.Select(s => s.MaxRank).Distinct().OrderBy(r => r));
            Assert.NotEmpty(data.Layout.RealmSlots);
        }

        [Fact]
        public void CardWithBadFieldIsRefusedNamingCardAndPath()
        {
            // Takes the second card of the ordinally first card file and sets its atk to 7, which
            // the loader must refuse; the reported path is relative to that file, as
            // cards[1].stats.atk, with no file name.
            var docs = CoreData.CardFiles().Select(File.ReadAllText).ToList();
            var root = Newtonsoft.Json.Linq.JObject.Parse(docs[0]);
            var card = root["cards"][1];
            card["stats"]["atk"] = 7;
            docs[0] = root.ToString();

            var ex = Assert.Throws<DataValidationException>(() =>
                CardDatabaseLoader.Load(docs, KeywordLibrary.Load(File.ReadAllText(Path.Combine(CoreData.Folder, "Keywords", "keywords.json"))), out _));

            // Single also fails if the edit produced any further error besides the one on atk.
            var error = Assert.Single(ex.Details);
            Assert.Equal("cards[1].stats.atk", error.Path);
            Assert.Equal(1, error.CardIndex);
            Assert.Contains((string)card["id"], error.Text);
        }
    }
}

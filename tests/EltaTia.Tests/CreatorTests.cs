using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Operations;
using EltaTia.Creator.Session;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Testing;
using EltaTia.Creator.Text;
using EltaTia.Creator.Validation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The card workshop through CreatorSession, over a FileCardStore on a copy of the core data.</summary>
    public sealed class CreatorTests : IDisposable
    {
        private static readonly FileRef Licht = FileRef.CardSet("licht");
        private static readonly FileRef Neu = FileRef.CardSet("neu");
        private readonly string _root;
        private readonly CreatorSession _session;

        public CreatorTests()
        {
            _root = Path.Combine(Path.GetTempPath(), "eltatia-creator-" + Guid.NewGuid().ToString("N"));
            CoreData.CopyFolder(CoreData.Folder, _root);
            _session = new CreatorSession(new FileCardStore(_root), new ImmediateValidationScheduler());
        }

        public void Dispose() => Directory.Delete(_root, true);

        private Workspace W => _session.Workspace;

        private JArray Cards(FileRef set) => (JArray)W.Get(set).Root["cards"];

        private int IndexOf(FileRef set, string id) => Cards(set).ToList().FindIndex(c => (string)c["id"] == id);

        private void Run(OperationResult result) => _session.Execute(result.Command);

        [Fact]
        public void SetsAndCardsAreListedAndFiltered()
        {
            Assert.Equal(new[] { "licht", "schatten" }, _session.Sets().Select(s => s.File.Name));
            Assert.Equal(Licht, _session.CurrentSet);
            Assert.Equal(12, _session.CardList().Count());

            _session.Filter = new CardFilter { Search = "RITTER" };
            Assert.Equal(new[] { "eltatia.lichtritter" }, _session.CardList().Select(c => c.Id));
            _session.Filter = new CardFilter { Type = CardType.Event };
            Assert.Equal(new[] { "Lichtblitz", "Gebet" }, _session.CardList().Select(c => c.Name));
        }

        [Fact]
        public void CardOperationsRunThroughTheSession()
        {
            _session.Execute(Edits.CreateCardSet("neu"));
            _session.SelectSet(Neu);
            foreach (CardType type in Enum.GetValues<CardType>())
                Run(CardOperations.NewCard(W, Neu, type, "Neue " + type));
            Assert.Equal(new[] { "Soul", "Armament", "Realm" },
                Cards(Neu).Where(c => c["stats"] != null).Select(c => (string)c["type"]).OrderBy(t => t == "Realm" ? 2 : t == "Armament" ? 1 : 0));
            Assert.DoesNotContain(_session.Validation.Findings, f => f.File == Neu);

            _session.SelectSet(Licht);
            Run(CardOperations.Duplicate(W, Licht, 0));
            Assert.Equal("eltatia.lichtkoenigin-copy", (string)Cards(Licht)[1]["id"]);

            OperationResult delete = CardOperations.Delete(W, Licht, IndexOf(Licht, "eltatia.lichtritter"));
            Assert.Equal("creator.blocked.card-in-deck", delete.BlockedKey);
            Assert.Contains("lichtorden", delete.BlockedArgs);

            Run(CardOperations.MoveToSet(W, Licht, IndexOf(Licht, "eltatia.lichtkoenigin-copy"), Neu));
            Assert.Equal(-1, IndexOf(Licht, "eltatia.lichtkoenigin-copy"));
            Assert.Equal("eltatia.lichtkoenigin-copy", (string)Cards(Neu).Last["id"]);

            Run(CardOperations.ChangeId(W, Licht, IndexOf(Licht, "eltatia.lichtritter"), "eltatia.ritter"));
            JArray deck = (JArray)W.Get(FileRef.Deck("lichtorden")).Root["cards"];
            Assert.Contains(deck, e => (string)e["id"] == "eltatia.ritter");
            Assert.DoesNotContain(deck, e => (string)e["id"] == "eltatia.lichtritter");
            Assert.DoesNotContain(_session.Validation.Findings, f => f.Severity == FindingSeverity.Error);
        }

        [Fact]
        public void EditsUndoAndRedoUnderTheirLabel()
        {
            string card = JsonPath.Index("cards", 2);
            _session.Execute(Edits.SetProperty(Licht, card, "name", "Morgenritter"));
            _session.Execute(Edits.SetProperty(Licht, card, "rank", 1));
            _session.Execute(Edits.SetProperty(Licht, JsonPath.Property(card, "stats"), "atk", 30, "Set ATK"));
            Assert.Equal("Set ATK", W.History.UndoLabel);
            Assert.Equal("creator.status.unsaved", _session.StatusKey);

            _session.Undo();
            _session.Undo();
            Assert.Equal(2, (int)Cards(Licht)[2]["rank"]);
            Assert.Equal(25, (int)Cards(Licht)[2]["stats"]["atk"]);
            Assert.Equal("Set name", W.History.UndoLabel);
            _session.Redo();
            Assert.Equal(1, (int)Cards(Licht)[2]["rank"]);
            Assert.Equal("Set rank", W.History.UndoLabel);
        }

        [Fact]
        public void KeywordsAreCreatedRenamedGuardedAndGiveAndLoseParameters()
        {
            Run(KeywordOperations.NewKeyword(W));
            Assert.Contains(_session.KeywordList(), k => k.Name == KeywordOperations.DefaultName);

            Run(KeywordOperations.Rename(W, "Fernkampf", "Weitschuss"));
            Assert.Equal("Weitschuss", (string)Cards(Licht)[IndexOf(Licht, "eltatia.bogenschuetzin")]["keywords"][0]["keyword"]);

            OperationResult delete = KeywordOperations.Delete(W, "Weitschuss");
            Assert.Equal("creator.blocked.keyword-in-use", delete.BlockedKey);
            Assert.Contains("eltatia.bogenschuetzin", delete.BlockedArgs);

            string verstaerkt = JsonPath.Index("keywords", 1);
            _session.Execute(Edits.SetProperty(FileRef.Keywords, JsonPath.Property(verstaerkt, "params"), "m",
                new JObject { ["type"] = "expr", ["default"] = 5 }));
            Assert.NotNull(W.Keywords.Root["keywords"][1]["params"]["m"]);
            Run(KeywordOperations.DeleteParam(W, "Verstaerkt", "n"));
            JObject definition = (JObject)W.Keywords.Root["keywords"][1];
            Assert.Null(definition["params"]["n"]);
            Assert.Equal(5, (int)definition["effects"][0]["continuous"]["modify"]["stats"]["atk"]);
        }

        [Fact]
        public void RulesTextIsGeneratedAcceptedAndGoesStale()
        {
            int i = IndexOf(Licht, "eltatia.lichtritter");
            string card = JsonPath.Index("cards", i);
            _session.Execute(Edits.SetProperty(Licht, card, "keywords", new JArray { new JObject { ["keyword"] = "Fernkampf" } }));
            JObject ritter = (JObject)Cards(Licht)[i];
            string text = RulesTextGenerator.Generate(ritter, W.Keywords.Root);
            Assert.DoesNotContain(RulesTextGenerator.UnknownMarker, text);
            Assert.Contains("Fernkampf", text);

            _session.Execute(TextBasis.AcceptGenerated(W, Licht, i, text));
            Assert.Equal(text, (string)ritter["text"]);
            Assert.Equal(TextState.Current, TextBasis.Evaluate(ritter, text));

            _session.Execute(Edits.SetProperty(Licht, card + ".effects[0].resolve[0]", "amount", 20));
            Assert.Equal(TextState.Stale, TextBasis.Evaluate(ritter, RulesTextGenerator.Generate(ritter, W.Keywords.Root)));
            Assert.Contains(_session.Validation.Findings, f => f.Code == "stale-text" && f.CardIndex == i);
        }

        [Fact]
        public void ValidationPlacesFindingsAndRevealGoesThere()
        {
            Assert.Empty(_session.Validation.Findings);

            int i = IndexOf(Licht, "eltatia.lichtritter");
            _session.Execute(Edits.SetProperty(Licht, JsonPath.Index("cards", i), "rank", 9));
            _session.Execute(Edits.SetProperty(Licht, "cards[1].keywords[0]", "keyword", "Gibtsnicht"));
            Finding rank = Assert.Single(_session.Validation.Findings, f => f.Path == $"cards[{i}].rank");
            Assert.Equal((FindingSeverity.Error, Licht, "eltatia.lichtritter"), (rank.Severity, rank.File, rank.CardId));
            Assert.Contains(_session.Validation.Findings, f => f.Severity == FindingSeverity.Error
                && f.File == Licht && f.Path == "cards[1].keywords[0].keyword" && f.CardId == "eltatia.torwaechter");

            _session.SelectCard("eltatia.knappe");
            RevealTarget target = _session.Reveal(rank);
            _session.GoTo(target);
            Assert.Equal((WorkshopMode.Cards, Licht, $"cards[{i}].rank"), (target.Mode, target.Set, target.Path));
            Assert.Equal("eltatia.lichtritter", _session.SelectedCardId);
            Assert.Contains(_session.FindingsForSelection(), f => f.Path == rank.Path);
        }

        [Fact]
        public void SaveWritesTheLayoutTheEngineReadsAndReportsConflictsAndReadOnlyStores()
        {
            _session.Execute(Edits.SetProperty(Licht, "cards[2]", "rank", 1));
            SaveOutcome saved = _session.Save(false);
            Assert.Equal(SaveStatus.Saved, saved.Status);
            Assert.Equal(new[] { Licht }, saved.Files);
            string path = Path.Combine(_root, "Cards", "licht.json");
            Assert.Equal(new[] { path }, saved.WrittenPaths);
            string text = File.ReadAllText(path);
            Assert.Equal(CardJsonWriter.Write(W.Get(Licht).Root, "\n"), text);
            Assert.Equal("creator.status.saved", _session.StatusKey);
            CardDatabase db = CardDatabaseLoader.Load(new[] { text, File.ReadAllText(Path.Combine(_root, "Cards", "schatten.json")) },
                KeywordLibrary.Load(File.ReadAllText(Path.Combine(_root, "Keywords", "keywords.json"))), out _);
            Assert.Equal(1, db.Get(new CardId("eltatia.lichtritter")).Rank);

            _session.Execute(Edits.SetProperty(Licht, "cards[2]", "rank", 3));
            File.WriteAllText(path, text.Replace("Lichtritter", "Lichtreiter"));
            SaveOutcome conflict = _session.Save(false);
            Assert.Equal((SaveStatus.Conflict, Licht), (conflict.Status, conflict.Files.Single()));
            Assert.Contains("Lichtreiter", File.ReadAllText(path));
            Assert.Equal(SaveStatus.Saved, _session.Save(true).Status);

            var files = Directory.GetFiles(Path.Combine(_root, "Cards")).Select(f => new StoredFile(FileKind.CardSet, Path.GetFileNameWithoutExtension(f), File.ReadAllText(f)))
                .Append(new StoredFile(FileKind.Keywords, "keywords", File.ReadAllText(Path.Combine(_root, "Keywords", "keywords.json"))));
            var readOnly = new CreatorSession(new MemoryCardStore(files, false), new ImmediateValidationScheduler());
            readOnly.Execute(Edits.SetProperty(Licht, "cards[2]", "rank", 2));
            Assert.Equal((SaveStatus.ReadOnly, "creator.status.readOnly"), (readOnly.Save(false).Status, readOnly.StatusKey));
        }

        [Fact]
        public void TestGamePlanDealsTheCardToTheFirstPlayer()
        {
            _session.SelectCard("eltatia.lichtritter");
            Assert.True(_session.CanTest);
            WorkspaceSnapshot snapshot = W.CreateSnapshot();
            var (cards, _) = TestGameBuilder.LoadCards(snapshot);
            List<DeckList> decks = snapshot.Decks.Select(d => DeckListLoader.Load(d.Root.ToString())).ToList();
            var tested = new CardId(_session.SelectedCardId);
            BoardLayout layout = BoardLayoutLoader.Load(File.ReadAllText(Path.Combine(_root, "board.json")));
            RulesConfig rules = RulesConfig.Default;

            TestGamePlan plan = TestGameBuilder.Plan(snapshot, layout, rules, TestGameBuilder.DefaultOptions(cards, decks, tested));
            Assert.Empty(plan.Problems);
            Assert.Equal(TestGameBuilder.TestIdPrefix + "lichtorden", plan.Deck1.Id);
            Assert.Equal(3, plan.Deck1.Cards.Count(c => c == tested));
            Assert.Empty(DeckValidator.Validate(plan.Deck1.Cards, cards, rules));
            Assert.Empty(DeckValidator.Validate(plan.Deck2.Cards, cards, rules));
            Assert.True(plan.SeedFound);

            GameEngine engine = GameEngine.Create(cards, layout, rules, plan.Deck1.Cards, plan.Deck2.Cards, plan.Seed);
            foreach (PlayerId player in new[] { PlayerId.P1, PlayerId.P2 })
                Assert.True(engine.Submit(player, engine.GetLegalCommands(player).OfType<ChooseLeader>().First()).Accepted);
            Assert.Contains(engine.State.Player(PlayerId.P1).Hand, h => engine.State.Instance(h).CardId == tested);
        }

        [Fact]
        public void ABrokenSetIsListedAndReportedWhileTheRestIsChecked()
        {
            File.WriteAllText(Path.Combine(_root, "Cards", "kaputt.json"), "{ \"cards\": [");
            _session.ReloadDiscardingChanges();
            var kaputt = _session.Sets().Single(s => s.File.Name == "kaputt");
            Assert.True(kaputt.Broken);
            Finding broken = Assert.Single(_session.Validation.Findings);
            Assert.Equal((FindingSeverity.Error, "broken-file", kaputt.File, kaputt.Error), (broken.Severity, broken.Code, broken.File, broken.Message));
        }

        [Fact]
        public void ANewSetIsWrittenAndItsDeletionRemovesTheFile()
        {
            _session.Execute(Edits.CreateCardSet("neu"));
            Assert.Throws<ArgumentException>(() => _session.Execute(Edits.CreateCardSet("Neu")));
            Assert.Equal(SaveStatus.Saved, _session.Save(false).Status);
            string path = Path.Combine(_root, "Cards", "neu.json");
            Assert.Equal(new JObject { ["schemaVersion"] = 1, ["cards"] = new JArray() }.ToString(), JObject.Parse(File.ReadAllText(path)).ToString());

            _session.Execute(Edits.DeleteCardSet("neu"));
            Assert.DoesNotContain(_session.Sets(), s => s.File == Neu);
            Assert.Equal(new[] { Neu }, _session.Save(false).Files);
            Assert.False(File.Exists(path));
            Assert.Equal(SaveStatus.NothingToSave, _session.Save(false).Status);
        }

        [Fact]
        public void TheCatalogKeepsWhatTheEngineRequiresOfATimingEffect()
        {
            JObject schatten = W.Get(FileRef.CardSet("schatten")).Root;
            BlockContext inEffect = ContextScope.At(schatten, FileKind.CardSet, "cards[0].effects[0].resolve", W.Keywords.Root);
            Assert.True(new[] { ContextRules.CardHasStats, ContextRules.KindHasTrigger, ContextRules.KindHasCost,
                ContextRules.CombatTrigger, ContextRules.OptionalSelectable }.All(inEffect.Holds));
            Assert.False(ContextScope.At(schatten, FileKind.CardSet, "cards[7].effects", W.Keywords.Root).Holds(ContextRules.CardHasStats));

            BlockContext card = ContextScope.At(schatten, FileKind.CardSet, "cards[0].effects", W.Keywords.Root);
            JToken created = BlockEditing.CreateFor(BlockCatalog.Find(BlockCategory.Effect, "Effect"), schatten["cards"][0]["effects"][0], card);
            Assert.True(JToken.DeepEquals(schatten["cards"][0]["effects"][0], created));
        }
    }
}

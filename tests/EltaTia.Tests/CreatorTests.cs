/*
 * Exercises the card workshop through a CreatorSession whose FileCardStore points at a fresh
 * temporary copy of the core data, so tests can write, break and delete set files freely. xUnit
 * builds the class once per test, so the constructor gives each test its own copy and Dispose
 * removes it afterwards. The tests cover a set file that cannot be parsed becoming a single error
 * finding, creating, saving and deleting a set through edits, and the context rules and block
 * creation the catalog applies to an existing timing effect.
 */
using System;
using System.IO;
using System.Linq;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Session;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Validation;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The card workshop through CreatorSession, over a FileCardStore on a copy of the core data.</summary>
    public sealed class CreatorTests : IDisposable
    {
        /// <summary>
        /// The FileRef of the "neu" set created in the second test, used to look the set up in the
        /// session's list and in the saved files.
        /// </summary>
        private static readonly FileRef Neu = FileRef.CardSet("neu");
        private readonly string _root;
        private readonly CreatorSession _session;

        public CreatorTests()
        {
            // A GUID in "N" format makes a folder name unique to this test instance, so tests
            // running side by side never share files.
            _root = Path.Combine(Path.GetTempPath(), "eltatia-creator-" + Guid.NewGuid().ToString("N"));
            CoreData.CopyFolder(CoreData.Folder, _root);
            // The first test reads Validation.Findings right after a reload, so it relies on this
            // scheduler having finished validation by the time that call returns.
            _session = new CreatorSession(new FileCardStore(_root), new ImmediateValidationScheduler());
        }

        /// <summary>
        /// Recursive delete, because the tests add files such as kaputt.json and neu.json to the
        /// copy.
        /// </summary>
        public void Dispose() => Directory.Delete(_root, true);

        private Workspace W => _session.Workspace;

        [Fact]
        public void ABrokenSetIsListedAndReportedWhileTheRestIsChecked()
        {
            // The array is never closed, so this file cannot be parsed as JSON.
            File.WriteAllText(Path.Combine(_root, "Cards", "kaputt.json"), "{ \"cards\": [");
            // The session only sees the new file after a reload; this call drops any unsaved
            // edits.
            _session.ReloadDiscardingChanges();
            var kaputt = _session.Sets().Single(s => s.File.Name == "kaputt");
            Assert.True(kaputt.Broken);
            // Exactly one finding means the broken file is the only problem, so every other set
            // copied from the core data must still validate cleanly.
            Finding broken = Assert.Single(_session.Validation.Findings);
            Assert.Equal((FindingSeverity.Error, "broken-file", kaputt.File, kaputt.Error), (broken.Severity, broken.Code, broken.File, broken.Message));
        }

        [Fact]
        public void ANewSetIsWrittenAndItsDeletionRemovesTheFile()
        {
            _session.Execute(Edits.CreateCardSet("neu"));
            // "Neu" differs from the existing set only in case and must throw, so set names are
            // compared without regard to case.
            Assert.Throws<ArgumentException>(() => _session.Execute(Edits.CreateCardSet("Neu")));
            Assert.Equal(SaveStatus.Saved, _session.Save(false).Status);
            string path = Path.Combine(_root, "Cards", "neu.json");
            // Both sides are reparsed and printed the same way, so only content and key order
            // count, not the whitespace written to disk.
            Assert.Equal(new JObject { ["schemaVersion"] = 1, ["cards"] = new JArray() }.ToString(), JObject.Parse(File.ReadAllText(path)).ToString());

            _session.Execute(Edits.DeleteCardSet("neu"));
            Assert.DoesNotContain(_session.Sets(), s => s.File == Neu);
            // A save after the deletion reports exactly the deleted set's file as its only change.
            Assert.Equal(new[] { Neu }, _session.Save(false).Files);
            Assert.False(File.Exists(path));
            // With no edits left, a second save reports NothingToSave.
            Assert.Equal(SaveStatus.NothingToSave, _session.Save(false).Status);
        }

        [Fact]
        public void TheCatalogKeepsWhatTheEngineRequiresOfATimingEffect()
        {
            JObject schatten = W.Get(FileRef.CardSet("schatten")).Root;
            // Context of the resolve block inside the first effect of the first card, with the
            // workspace keywords passed in as well.
            BlockContext inEffect = ContextScope.At(schatten, FileKind.CardSet, "cards[0].effects[0].resolve", W.Keywords.Root);
            Assert.True(new[] { ContextRules.CardHasStats, ContextRules.KindHasTrigger, ContextRules.KindHasCost,
                ContextRules.CombatTrigger, ContextRules.OptionalSelectable }.All(inEffect.Holds));
            // A path under a different card must not hold CardHasStats, so the rule depends on the
            // card the path points into.
            Assert.False(ContextScope.At(schatten, FileKind.CardSet, "cards[7].effects", W.Keywords.Root).Holds(ContextRules.CardHasStats));

            BlockContext card = ContextScope.At(schatten, FileKind.CardSet, "cards[0].effects", W.Keywords.Root);
            // Creating an Effect block from the existing first effect in its card's effects
            // context must reproduce that effect unchanged.
            JToken created = BlockEditing.CreateFor(BlockCatalog.Find(BlockCategory.Effect, "Effect"), schatten["cards"][0]["effects"][0], card);
            Assert.True(JToken.DeepEquals(schatten["cards"][0]["effects"][0], created));
        }
    }
}

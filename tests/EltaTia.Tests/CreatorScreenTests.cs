using System;
using System.IO;
using System.Linq;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Creator;
using EltaTia.Creator.Session;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The workshop screens as the client opens them: AppRoot on the engine stand-in, over a copy of the core data.</summary>
    [Collection("UnityEngine")]
    public sealed class CreatorScreenTests : IDisposable
    {
        private readonly string _root;
        private readonly GameObject _app;
        private readonly CreatorScreen _screen;

        public CreatorScreenTests()
        {
            string repo = Repo();
            _root = Path.Combine(Path.GetTempPath(), "eltatia-screen-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(_root, "Data");
            Copy(Path.Combine(repo, "004_EltaTiaCore", "Data"), data);
            Resources.Folder = Path.Combine(repo, "003_client", "src", "Runtime", "Unity", "Resources");
            AppRoot.CoreDataRootOverride = data;
            AppRoot.AutosaveDirectoryOverride = Path.Combine(_root, "save");
            AppRoot.OfficialDataDirectoryOverride = Path.Combine(_root, "official");
            _app = new GameObject("App");
            _app.AddComponent<AppRoot>().OpenCreator();
            _screen = _app.GetComponent<CreatorScreen>();
            Frames();
        }

        public void Dispose()
        {
            EngineLoop.UnloadScene();
            AppRoot.CoreDataRootOverride = AppRoot.AutosaveDirectoryOverride = AppRoot.OfficialDataDirectoryOverride = null;
            Resources.Folder = null;
            Directory.Delete(_root, true);
        }

        private static string Repo()
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "EltaTia.sln"))) return dir.FullName;
            throw new DirectoryNotFoundException("EltaTia.sln");
        }

        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        private static void Frames(int count = 2)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(0.1f);
        }

        private CreatorSession Session => _screen.Session;
        private JObject Card => _screen.Context.Card;
        private EffectsSection Effects => _screen.Sections.OfType<EffectsSection>().Single();
        private VisualElement Field(string path) => _screen.Context.Fields.Find(path);

        private static void Pick(DropdownField menu, string label)
        {
            Assert.Contains(label, menu.choices);
            menu.value = label;
            Frames();
        }

        private static void Click(VisualElement within, string text)
        {
            within.Query<Button>().ToList().First(b => b.text == text).SendEvent(new ClickEvent());
            Frames();
        }

        private void Select(string id)
        {
            Session.SelectCard(id);
            Frames();
        }

        /// <summary>Adds an effect through the "new effect" menu.</summary>
        private void AddEffect(string template)
        {
            DropdownField menu = Effects.NewEffectMenu;
            Pick(menu, menu.choices[Effects.OfferedTemplates.ToList().IndexOf(template)]);
        }

        [Fact]
        public void Editing_a_cards_name_leaves_unsaved_changes()
        {
            Select("eltatia.torwaechter");
            Field("name").Q<TextField>().value = "Torhüter";
            Frames();

            Assert.Equal("Torhüter", (string)Card["name"]);
            Assert.True(Session.HasUnsavedChanges);
        }

        [Fact]
        public void An_effect_is_added_from_a_template_changed_in_kind_and_removed()
        {
            Select("eltatia.torwaechter");
            AddEffect("timingTrigger");
            Assert.Equal("Timing", (string)Card["effects"][0]["kind"]);

            var kind = Effects.Editor.Root.Q<DropdownField>("cards[1].effects[0].kind");
            Pick(kind, "Static");
            JObject effect = (JObject)Card["effects"][0];
            Assert.Equal("Static", (string)effect["kind"]);
            Assert.Null(effect["trigger"]);    // a static effect has no trigger …
            Assert.NotNull(effect["continuous"]); // … and needs what it keeps up

            _screen.Undo();
            Frames();
            Assert.Equal("Timing", (string)Card["effects"][0]["kind"]);

            Click(Field("effects[0]").Q(null, "cr-be-head"), "✕");
            Assert.Empty((JArray)Card["effects"]);
        }

        [Fact]
        public void Renaming_a_target_renames_its_references_and_a_taken_name_is_refused()
        {
            Select("eltatia.torwaechter");
            AddEffect("activatedTarget");
            Effects.Editor.Root.Q<TextField>("cards[1].effects[0].targets[0].name").value = "feind";
            Frames();
            Assert.Equal("t:feind", (string)Card["effects"][0]["resolve"][0]["target"]);

            Click(Field("effects[0].targets"), "Ziel hinzufügen");
            Effects.Editor.Root.Q<TextField>("cards[1].effects[0].targets[1].name").value = "feind";
            Frames();
            Assert.True(_screen.Dialogs.IsOpen);
            Assert.NotEqual("feind", (string)Card["effects"][0]["targets"][1]["name"]);
        }

        [Fact]
        public void A_second_condition_makes_a_group_and_removing_it_leaves_one()
        {
            Select("eltatia.lichtritter");
            string path = "effects[0].resolve[0].target";
            Click(Field(path), "Bedingung hinzufügen");
            JObject target = (JObject)Card["effects"][0]["resolve"][0]["target"];
            Assert.Equal(3, target.Count); // controller, isLeader and the new one, all of them to hold

            Pick(Effects.Editor.Root.Q<DropdownField>("mode:cards[2]." + path), "eine der Bedingungen");
            Assert.Equal(3, ((JArray)Card["effects"][0]["resolve"][0]["target"]["or"]).Count);

            Click(Field(path + ".or[2]").Q(null, "cr-be-head"), "✕");
            Click(Field(path + ".or[1]").Q(null, "cr-be-head"), "✕");
            Assert.Equal(new JObject { ["controller"] = "you" }, Card["effects"][0]["resolve"][0]["target"]);
        }

        [Fact]
        public void A_json_draft_applies_only_when_it_reads_and_its_finding_shows_inline()
        {
            Select("eltatia.torwaechter");
            AddEffect("empty");
            Click(Field("effects[0]").Q(null, "cr-be-head"), "Als JSON");
            TextField json = Effects.Editor.JsonText("cards[1].effects[0]");

            json.value = "{ \"key\": ";
            Assert.True(_screen.HasJsonDrafts);
            Assert.Equal("cards[1].effects[0]", Effects.Editor.ApplyJsonDrafts(out string error));
            Assert.NotNull(error);

            json.value = "{ \"key\": \"x\", \"kind\": \"Activated\", \"resolve\": [ { \"action\": \"Zaubern\" } ] }";
            Assert.Null(Effects.Editor.ApplyJsonDrafts(out error));
            Assert.Equal("Zaubern", (string)Card["effects"][0]["resolve"][0]["action"]);
            Assert.False(_screen.HasJsonDrafts);

            for (int i = 0; i < 500 && !Session.ValidationIsCurrent; i++)
            {
                System.Threading.Thread.Sleep(20);
                Frames(1);
            }
            Frames();
            Label inline = Field("effects[0].resolve[0]").Q<Label>(null, "cr-be-error");
            Assert.Contains("Zaubern", inline.text);
        }

        [Fact]
        public void Another_keyword_starts_its_use_over_and_its_reminder_shows()
        {
            Select("eltatia.torwaechter");
            var keywords = _screen.Sections.OfType<KeywordsSection>().Single();
            Assert.Contains(keywords.Editor.Root.Query<Label>().ToList(), l => l.text == "Hat +5 ATK und +5 DEF.");

            Pick(keywords.Editor.Root.Q<DropdownField>("cards[1].keywords[0].keyword"), "Fernkampf");
            Assert.Equal(new JObject { ["keyword"] = "Fernkampf" }, Card["keywords"][0]);
        }

        [Fact]
        public void A_built_game_shows_the_workshop_read_only()
        {
            AppRoot.CreatorReadOnlyForTests = true;
            try { _app.GetComponent<AppRoot>().OpenCreator(); }
            finally { AppRoot.CreatorReadOnlyForTests = false; }
            Frames();
            Select("eltatia.heilerin");

            VisualElement editor = Effects.Editor.Root;
            Assert.DoesNotContain(editor.Query<Button>().ToList(), b => b.text == "✕" || b.text == "Schritt hinzufügen");
            Assert.All(editor.Query<DropdownField>().ToList(), d => Assert.False(d.enabledInHierarchy));
            _screen.Save();
            Assert.True(_screen.Dialogs.IsOpen);
            Assert.False(Session.HasUnsavedChanges);
        }
    }
}

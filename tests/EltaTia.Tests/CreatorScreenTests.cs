/*
 * Drives the card workshop through its user interface. An AppRoot runs on the engine loop and the
 * main menu opens the workshop; the tests press buttons, pick menu entries, type into fields and
 * hold keys, running frames after each input so the screen catches up. Each test class instance
 * copies the core data into its own temporary folder and points every data, save, art and export
 * location, and the editor bridge, at it through static overrides. Dispose clears these overrides
 * and then deletes the folder. Results are read from the session, the edited card's JSON, files on
 * disk and the game the app reloads. Sharing one xUnit collection keeps these tests from running
 * in parallel over those statics.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Creator;
using EltaTia.Core;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Session;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The workshop screens as the client opens them: AppRoot on the engine stand-in, in the editor's way
    /// (over a copy of the core data, with the editor's bridge), opened from the main menu.</summary>
    [Collection("UnityEngine")]
    public sealed class CreatorScreenTests : IDisposable
    {
        /// <summary>The Unity editor's part: its file picker answers with <see cref="Image"/>.</summary>
        private sealed class Editor : ICreatorEditorBridge
        {
            /// <summary>
            /// The path PickImageFile returns; null until a test sets it.
            /// </summary>
            public string Image;
            public void ImportDataFiles(IReadOnlyList<string> absolutePaths) { }
            public string PickImageFile(string title) => Image;
            public void ImportArtFile(string absolutePath) { }
            /// <summary>
            /// Of the bridge calls, only art deletion touches the disk; imports and upload do
            /// nothing.
            /// </summary>
            public void DeleteArtFile(string absolutePath) => File.Delete(absolutePath);
            public void UploadCardData() { }
        }

        private readonly string _root;
        private readonly GameObject _app;
        private readonly CreatorScreen _screen;
        private readonly Editor _editor = new Editor();

        public CreatorScreenTests()
        {
            // A fresh folder for each test instance, named with the 32 hex digits of a new Guid,
            // so tests never share files.
            _root = Path.Combine(Path.GetTempPath(), "eltatia-screen-" + Guid.NewGuid().ToString("N"));
            string data = Path.Combine(_root, "Data");
            CoreData.CopyFolder(CoreData.Folder, data);
            // Points resource lookups at the client's Unity Resources folder in the repository.
            Resources.Folder = Path.Combine(CoreData.Repo, "003_client", "src", "Runtime", "Unity", "Resources");
            AppRoot.CoreDataRootOverride = data;
            AppRoot.AutosaveDirectoryOverride = Path.Combine(_root, "save");
            AppRoot.OfficialDataDirectoryOverride = Path.Combine(_root, "official");
            AppRoot.ArtRootOverride = Path.Combine(_root, "Art");
            CreatorExport.DirectoryOverride = Path.Combine(_root, "Exports");
            CreatorEditorBridge.Instance = _editor;
            // Every override and the bridge are in place before the AppRoot component is added and
            // the first frames run.
            _app = new GameObject("App");
            _app.AddComponent<AppRoot>();
            Frames();
            // The workshop opens from the main menu button, and the CreatorScreen component on the
            // app object is fetched only after that click.
            Click(Document, "Kartenwerkstatt");
            _screen = _app.GetComponent<CreatorScreen>();
        }

        public void Dispose()
        {
            // Reverses the constructor: unloads the scene, clears every static override and the
            // bridge, then deletes the temporary folder with its contents.
            EngineLoop.UnloadScene();
            AppRoot.CoreDataRootOverride = AppRoot.AutosaveDirectoryOverride = AppRoot.OfficialDataDirectoryOverride = null;
            AppRoot.ArtRootOverride = CreatorExport.DirectoryOverride = null;
            CreatorEditorBridge.Instance = null;
            Resources.Folder = null;
            Directory.Delete(_root, true);
        }

        private static void Frames(int count = 2)
        {
            // Each frame advances the loop by 0.1 seconds; the default of two lets an input and
            // the updates that follow it land.
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(0.1f);
        }

        private AppRoot App => _app.GetComponent<AppRoot>();
        /// <summary>
        /// The first UIDocument under the app object gives the root that menus and dialogs are
        /// searched in.
        /// </summary>
        private VisualElement Document => _app.GetComponentsInChildren<UIDocument>()[0].rootVisualElement;
        private VisualElement Dialog => _screen.Dialogs.Current;
        private CreatorSession Session => _screen.Session;
        private JObject Card => _screen.Context.Card;
        private EffectsSection Effects => _screen.Sections.OfType<EffectsSection>().Single();
        private VisualElement Field(string path) => _screen.Context.Fields.Find(path);

        private static void Pick(DropdownField menu, string label)
        {
            // Fails when the label is not offered, rather than setting a value the menu does not
            // hold.
            Assert.Contains(label, menu.choices);
            menu.value = label;
            Frames();
        }

        /// <summary>
        /// Takes the first button whose text matches exactly; First throws if there is none.
        /// </summary>
        private static void Click(VisualElement within, string text) => Press(within.Query<Button>().ToList().First(b => b.text == text));

        private static void Press(VisualElement button)
        {
            button.SendEvent(new ClickEvent());
            Frames();
        }

        /// <summary>Clicks the text (a row of a list) that shows <paramref name="text"/>.</summary>
        private static void Tap(VisualElement within, string text) => Press(within.Query<Label>().ToList().First(l => l.text == text));

        /// <summary>Holds the keys for a frame, as a user presses them together (e.g. "ctrl+shift+z").</summary>
        private static void Keys(string combo)
        {
            // Each name between plus signs is looked up on the current layout, so "ctrl+shift+z"
            // presses three keys; all are held for one frame, then released, and two more frames
            // run.
            var keys = combo.Split('+').Select(k => Keyboard.current.FindKeyOnCurrentKeyboardLayout(k)).ToList();
            keys.ForEach(k => k.isPressed = true);
            Frames(1);
            keys.ForEach(k => k.isPressed = false);
            Frames();
        }

        /// <summary>Lets the background validation of the workspace as it is land.</summary>
        private void Validated()
        {
            // Polls up to 500 times, sleeping 20 ms and running a frame each time, about ten
            // seconds in all. It does not fail if validation never becomes current; the assertions
            // after it do.
            for (int i = 0; i < 500 && !Session.ValidationIsCurrent; i++)
            {
                System.Threading.Thread.Sleep(20);
                Frames(1);
            }
            Frames();
        }

        private void Select(string id)
        {
            // Selects through the session rather than the list, then lets the screen redraw.
            Session.SelectCard(id);
            Frames();
        }

        /// <summary>Adds an effect through the "new effect" menu.</summary>
        private void AddEffect(string template)
        {
            DropdownField menu = Effects.NewEffectMenu;
            // The menu's choices and OfferedTemplates line up by position, so the template's index
            // picks the label at the same place; an unknown template gives index -1, and the
            // indexer throws.
            Pick(menu, menu.choices[Effects.OfferedTemplates.ToList().IndexOf(template)]);
        }

        [Fact]
        public void ASetIsChosenItsListSearchedAndFilteredAndTheClickedCardShown()
        {
            // Opens the set chooser and takes "schatten", then narrows the list by search text and
            // the Soul type filter; the three remaining ids must come back in this order.
            Press(_screen.List.SetButton);
            Click(_screen.List.SetPopup, "schatten");
            _screen.List.SearchField.value = "schatten";
            Pick(_screen.List.TypeFilter, "Soul");
            Assert.Equal(new[] { "eltatia.schattenfuerst", "eltatia.schattenklinge", "eltatia.schattenspaeher" },
                _screen.List.Items.Select(i => i.Id));
            _screen.List.SearchField.value = "SPÄHER";   // the search ignores case
            Frames();
            Assert.Equal(new[] { "eltatia.schattenspaeher" }, _screen.List.Items.Select(i => i.Id));

            // Tapping the row label opens the card; the editor names its fields by the card's
            // position in its set file, here cards[4].
            Tap(_screen.Root, "Schattenspäher");
            Assert.Equal("Schattenspäher", Field("name").Q<TextField>().value);
            Assert.Equal("dolch", Effects.Editor.Root.Q<TextField>("cards[4].effects[0].key").value);
            Assert.Equal("Schattenspäher", _screen.Preview.CardImage.tooltip);
            // A realm's portrait data carries stats too.
            Select("eltatia.schattenturm");
            Assert.NotNull(_screen.Preview.Portrait.Face.Data.Stats);   // a realm carries stats
        }

        [Fact]
        public void CardsAreMadeCopiedMovedAndRenamedAndOneInADeckIsNotDeleted()
        {
            // A new set "sturm" gets the first new card: the type menu is set to Event, and the
            // name "Sturmruf" yields the id eltatia.sturmruf.
            Press(_screen.List.NewSetButton);
            Dialog.Q<TextField>().value = "sturm";
            Click(Dialog, "OK");
            Press(_screen.List.NewCardButton);
            Dialog.Q<DropdownField>().value = "Event";
            Dialog.Q<TextField>().value = "Sturmruf";
            Click(Dialog, "OK");
            Assert.Equal(("sturm", "eltatia.sturmruf", "Event"), (Session.CurrentSet.Name, Session.SelectedCardId, (string)Card["type"]));
            Press(_screen.List.NewCardButton);
            Dialog.Q<TextField>().value = "Sturmgeist";   // a soul, the first type offered, comes with its stats
            Click(Dialog, "OK");
            // After validation, the new set file must have no findings, so both new cards are
            // complete as created.
            Validated();
            Assert.DoesNotContain(Session.Validation.Findings, f => f.File == Session.CurrentSet);

            Press(_screen.List.SetButton);
            Click(_screen.List.SetPopup, "licht");
            Select("eltatia.gebet");
            // Duplicating appends -copy to the id and selects the copy; deleting the copy after
            // the "Löschen" confirmation takes it off the list.
            Press(_screen.List.DuplicateButton);
            Assert.Equal("eltatia.gebet-copy", Session.SelectedCardId);
            Press(_screen.List.DeleteButton);
            Click(Dialog, "Löschen");
            Assert.DoesNotContain(_screen.List.Items, i => i.Id == "eltatia.gebet-copy");

            Select("eltatia.gebet");
            // gebet stands in the lichtorden deck, so deletion is refused with a message naming
            // the deck, and only OK is pressed.
            Press(_screen.List.DeleteButton);
            Assert.Contains(Dialog.Query<Label>().ToList(), l => l.text == "Die Karte steht in einem Deck: lichtorden.");
            Click(Dialog, "OK");
            Press(_screen.List.MoveButton);
            Dialog.Q<DropdownField>().value = "sturm";
            Click(Dialog, "In anderes Set verschieben");
            Assert.Equal(("sturm", "eltatia.gebet"), (Session.CurrentSet.Name, Session.SelectedCardId));
            // Changing the id also rewrites the card's entry in the lichtorden deck, as the deck
            // file's ids show.
            Press(_screen.List.ChangeIdButton);
            Dialog.Q<TextField>().value = "eltatia.sturmgebet";
            Click(Dialog, "Kennung ändern");
            Assert.Equal("eltatia.sturmgebet", Session.SelectedCardId);
            Assert.Contains("eltatia.sturmgebet", Session.Workspace.Get(FileRef.Deck("lichtorden")).Root["cards"].Select(c => (string)c["id"]));
            // An id another card already has is refused; sturmruf was made earlier in this test.
            Press(_screen.List.ChangeIdButton);
            Dialog.Q<TextField>().value = "eltatia.sturmruf";
            Click(Dialog, "Kennung ändern");
            Assert.Contains(Dialog.Query<Label>().ToList(), l => l.text == "Die Kennung „eltatia.sturmruf“ hat schon eine andere Karte.");
        }

        [Fact]
        public void EachBasicDataEditIsOneStepUndoneAndRedoneByButtonsAndKeys()
        {
            Select("eltatia.novize");
            Field("name").Q<TextField>().value = "Novizin";
            Pick(Field("rank").Q<DropdownField>(), "1");
            Pick(Field("attribute").Q<DropdownField>(), "Dark");
            Click(Field("stats.atk"), "−");
            Click(Field("stats.atk"), "−"); // 5, 0, and no lower
            // The typed 22 is stored as 20, as the stats assertion below shows.
            Field("stats.hp").Q<IntegerField>().value = 22;
            Frames();
            Field("labels").Q<Toggle>().value = true;
            Frames();
            Assert.Equal(("Novizin", 1, "Dark"), ((string)Card["name"], (int)Card["rank"], (string)Card["attribute"]));
            Assert.Equal(JObject.Parse("{ atk: 0, def: 0, hp: 20 }"), Card["stats"]);
            Assert.True(BasicDataSection.HasLeader(Card));

            // Each edit above is its own undo step. Undo removes the leader label first, then
            // returns hp to 15, then takes back one of the two atk steps, back to 5. Redo by
            // button, by ctrl+shift+z and by ctrl+y replays them in order.
            Press(_screen.UndoButton);
            Assert.False(BasicDataSection.HasLeader(Card));
            Keys("ctrl+z");
            Assert.Equal(15, (int)Card["stats"]["hp"]);
            Keys("ctrl+z");
            Assert.Equal(5, (int)Card["stats"]["atk"]);
            Press(_screen.RedoButton);
            Assert.Equal(0, (int)Card["stats"]["atk"]);
            Keys("ctrl+shift+z");
            Assert.Equal(20, (int)Card["stats"]["hp"]);
            Keys("ctrl+y");
            Assert.True(BasicDataSection.HasLeader(Card));
        }

        [Fact]
        public void AnEffectIsAddedFromATemplateChangedInKindAndRemoved()
        {
            Select("eltatia.torwaechter");
            // torwaechter starts without effects, so the template becomes effects[0], and its
            // fields are named under cards[1].
            AddEffect("timingTrigger");
            Assert.Equal("Timing", (string)Card["effects"][0]["kind"]);

            var kind = Effects.Editor.Root.Q<DropdownField>("cards[1].effects[0].kind");
            Pick(kind, "Static");
            JObject effect = (JObject)Card["effects"][0];
            Assert.Equal("Static", (string)effect["kind"]);
            Assert.Null(effect["trigger"]);    // a static effect has no trigger …
            Assert.NotNull(effect["continuous"]); // … and needs what it keeps up

            // The change of kind, with the trigger removed and the continuous part added, is
            // undone as one step.
            _screen.Undo();
            Frames();
            Assert.Equal("Timing", (string)Card["effects"][0]["kind"]);

            // The ✕ in the effect's header removes the whole effect, which leaves an empty array.
            Click(Field("effects[0]").Q(null, "cr-be-head"), "✕");
            Assert.Empty((JArray)Card["effects"]);
        }

        [Fact]
        public void RenamingATargetRenamesItsReferencesAndATakenNameIsRefused()
        {
            Select("eltatia.torwaechter");
            AddEffect("activatedTarget");
            // Naming the template's first target "feind" also rewrites the resolve step that
            // refers to it, to t:feind.
            Effects.Editor.Root.Q<TextField>("cards[1].effects[0].targets[0].name").value = "feind";
            Frames();
            Assert.Equal("t:feind", (string)Card["effects"][0]["resolve"][0]["target"]);

            Click(Field("effects[0].targets"), "Ziel hinzufügen");
            // A second target given a name already in use opens a dialog, and the name is not
            // applied.
            Effects.Editor.Root.Q<TextField>("cards[1].effects[0].targets[1].name").value = "feind";
            Frames();
            Assert.True(_screen.Dialogs.IsOpen);
            Assert.NotEqual("feind", (string)Card["effects"][0]["targets"][1]["name"]);
        }

        [Fact]
        public void ASecondConditionMakesAGroupAndRemovingItLeavesOne()
        {
            Select("eltatia.lichtritter");
            string path = "effects[0].resolve[0].target";
            // The target condition starts as an object with controller and isLeader; adding one
            // gives three keys, all of which must hold.
            Click(Field(path), "Bedingung hinzufügen");
            JObject target = (JObject)Card["effects"][0]["resolve"][0]["target"];
            Assert.Equal(3, target.Count); // controller, isLeader and the new one, all of them to hold

            // Switching the mode to "eine der Bedingungen" turns the three keys into a
            // three-element "or" array.
            Pick(Effects.Editor.Root.Q<DropdownField>("mode:cards[2]." + path), "eine der Bedingungen");
            Assert.Equal(3, ((JArray)Card["effects"][0]["resolve"][0]["target"]["or"]).Count);

            // or[2] is removed before or[1] so the second path still names an existing entry; with
            // one condition left, the group is dropped and the plain object returns.
            Click(Field(path + ".or[2]").Q(null, "cr-be-head"), "✕");
            Click(Field(path + ".or[1]").Q(null, "cr-be-head"), "✕");
            Assert.Equal(new JObject { ["controller"] = "you" }, Card["effects"][0]["resolve"][0]["target"]);
        }

        [Fact]
        public void AJsonDraftAppliesOnlyWhenItReadsAndItsFindingShowsInline()
        {
            Select("eltatia.torwaechter");
            AddEffect("empty");
            // An effect opened "Als JSON" gets a text field whose content stays a draft until it
            // is applied.
            Click(Field("effects[0]").Q(null, "cr-be-head"), "Als JSON");
            TextField json = Effects.Editor.JsonText("cards[1].effects[0]");

            // For unreadable JSON, applying returns the draft's path and an error, and the draft
            // remains.
            json.value = "{ \"key\": ";
            Assert.True(_screen.HasJsonDrafts);
            Assert.Equal("cards[1].effects[0]", Effects.Editor.ApplyJsonDrafts(out string error));
            Assert.NotNull(error);

            // Valid JSON is written into the card and no draft remains; validation then shows a
            // finding on that resolve step inline, naming its action.
            json.value = "{ \"key\": \"x\", \"kind\": \"Activated\", \"resolve\": [ { \"action\": \"Zaubern\" } ] }";
            Assert.Null(Effects.Editor.ApplyJsonDrafts(out error));
            Assert.Equal("Zaubern", (string)Card["effects"][0]["resolve"][0]["action"]);
            Assert.False(_screen.HasJsonDrafts);

            Validated();
            Label inline = Field("effects[0].resolve[0]").Q<Label>(null, "cr-be-error");
            Assert.Contains("Zaubern", inline.text);
        }

        [Fact]
        public void AnotherKeywordStartsItsUseOverAndItsReminderShows()
        {
            Select("eltatia.torwaechter");
            var keywords = _screen.Sections.OfType<KeywordsSection>().Single();
            // The torwaechter's first keyword shows its reminder text from the keyword dictionary.
            Assert.Contains(keywords.Editor.Root.Query<Label>().ToList(), l => l.text == "Hat +5 ATK und +5 DEF.");

            // Picking another keyword replaces the whole entry, so it holds only the new keyword's
            // name.
            Pick(keywords.Editor.Root.Q<DropdownField>("cards[1].keywords[0].keyword"), "Fernkampf");
            Assert.Equal(new JObject { ["keyword"] = "Fernkampf" }, Card["keywords"][0]);
        }

        [Fact]
        public void TheRulesTextFollowsTheEffectsAndAStaleTextIsAcceptedAnewOrKept()
        {
            Select("eltatia.novize");
            var rules = _screen.Sections.OfType<RulesTextSection>().Single();
            // novize is cards[5] in its set, so the count of its first resolve step is found under
            // that path.
            IntegerField Count() => Effects.Editor.Root.Q<IntegerField>("cards[5].effects[0].resolve[0].count");
            // Accepting writes the current suggestion into the card's text.
            Press(rules.AcceptButton);
            Assert.Contains("Draw 1 Card.", (string)Card["text"]);

            // Raising the count makes the saved text stale: the suggestion changes, the banner
            // shows, and validation reports a stale-text finding for this card.
            Count().value = 2;
            Frames();
            Assert.Contains("Draw 2 Cards.", rules.SuggestionLabel.text);
            Assert.Equal(DisplayStyle.Flex, rules.StaleBanner.style.display.value);
            Validated();
            Assert.Contains(Session.Validation.Findings, f => f.Code == "stale-text" && f.CardId == "eltatia.novize");
            Press(rules.StaleAcceptButton);
            Assert.Equal(rules.SuggestionLabel.text, (string)Card["text"]);

            // A hand-written text also goes stale when the effect changes; MarkCurrent keeps the
            // hand-written text and hides the banner.
            rules.TextInput.value = "Ziehe zwei Karten.";
            Frames();
            Count().value = 3;
            Frames();
            Assert.Equal(DisplayStyle.Flex, rules.StaleBanner.style.display.value);
            Press(rules.MarkCurrentButton);
            Assert.Equal("Ziehe zwei Karten.", (string)Card["text"]);
            Assert.Equal(DisplayStyle.None, rules.StaleBanner.style.display.value);
        }

        [Fact]
        public void AFindingOnAnUnknownKeywordRevealsItsCardAndFieldAndGoesWhenFixed()
        {
            Select("eltatia.novize");
            AddEffect("empty");
            Click(Field("effects[1]").Q(null, "cr-be-head"), "Als JSON");
            // A second effect grants a keyword the dictionary lacks; after it is applied and
            // another card is selected, validation reports it.
            Effects.Editor.JsonText("cards[5].effects[1]").value =
                "{ \"key\": \"aura\", \"kind\": \"Static\", \"continuous\": { \"to\": \"self\", \"modify\": { \"grantKeyword\": { \"keyword\": \"Gibtsnicht\" } } } }";
            Click(Field("effects[1]"), "Übernehmen");
            Select("eltatia.lichtkoenigin");
            Validated();

            // Tapping the finding reselects novize and highlights the field it points to; picking
            // a known keyword then clears the finding.
            Tap(_screen.Root, "unknown keyword 'Gibtsnicht'.");
            string path = "effects[1].continuous.modify.grantKeyword.keyword";
            Assert.Equal("eltatia.novize", Session.SelectedCardId);
            Assert.True(Field(path).ClassListContains("cr-field--highlight"));
            Pick(Effects.Editor.Root.Q<DropdownField>("cards[5]." + path), "Fernkampf");
            Validated();
            // Empty means the copied shipped data has no findings of its own either.
            Assert.Empty(Session.Validation.Findings);
        }

        [Fact]
        public void SavingWritesTheCardFileReloadsTheGameAndAFileChangedOnDiskAsksFirst()
        {
            string file = Path.Combine(_root, "Data", "Cards", "licht.json");
            Select("eltatia.novize");
            Field("name").Q<TextField>().value = "Novizin";
            Frames();
            Keys("ctrl+s");
            // The save keeps the file's layout, six-space indentation and \n line ends, as the
            // exact text shows, and the running game is reloaded with the new name.
            Assert.Contains("      \"name\": \"Novizin\",\n      \"type\": \"Soul\",", File.ReadAllText(file));
            Assert.Equal("Novizin", App.Game.ContentForTests.Cards.Get(new CardId("eltatia.novize")).Name);

            Field("name").Q<TextField>().value = "Novizinnen";
            Frames();
            // The file is changed on disk outside the session, so the next save asks first.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"Knappe\"", "\"Knappin\""));
            Keys("ctrl+s");
            Assert.Equal(new[] { "Neu laden", "Überschreiben", "Abbrechen" }, Dialog.Query<Button>().ToList().Select(b => b.text));
            // Reload drops the unsaved rename and takes the disk version, which holds both the
            // saved name Novizin and the outside change Knappin.
            Click(Dialog, "Neu laden");
            Assert.False(Session.HasUnsavedChanges);
            Assert.Equal("Novizin", (string)Card["name"]);
            Assert.Contains("\"Knappin\"", File.ReadAllText(file));

            Field("name").Q<TextField>().value = "Novizinnen";
            File.AppendAllText(file, "\n");   // changed on disk once more, and this time overwritten
            Keys("ctrl+s");
            Click(Dialog, "Überschreiben");
            Assert.Contains("\"name\": \"Novizinnen\"", File.ReadAllText(file));
        }

        [Fact]
        public void ABuiltGameShowsTheWorkshopReadOnly()
        {
            // The read-only flag is set only around OpenCreator and reset in finally, so a failing
            // call cannot leave it set for other tests.
            AppRoot.CreatorReadOnlyForTests = true;
            try { _app.GetComponent<AppRoot>().OpenCreator(); }
            finally { AppRoot.CreatorReadOnlyForTests = false; }
            Frames();
            Select("eltatia.heilerin");

            VisualElement editor = Effects.Editor.Root;
            // In read-only mode the effects editor shows no remove or add-step buttons and
            // disables every menu.
            Assert.DoesNotContain(editor.Query<Button>().ToList(), b => b.text == "✕" || b.text == "Schritt hinzufügen");
            Assert.All(editor.Query<DropdownField>().ToList(), d => Assert.False(d.enabledInHierarchy));
            // ctrl+s saves nothing: the status reads "Nur lesen" and the save button is hidden,
            // while a direct Save call opens a dialog instead.
            Keys("ctrl+s");
            Assert.Equal(("Nur lesen", DisplayStyle.None), (_screen.StatusLabel.text, _screen.SaveButton.style.display.value));
            _screen.Save();
            Assert.True(_screen.Dialogs.IsOpen);
        }

        [Fact]
        public void TheKeywordDictionaryMakesAndRenamesKeywordsAndKeepsAUsedOne()
        {
            Press(_screen.ModeKeywordsButton);
            var panel = (KeywordPanel)_screen.KeywordPanel;
            // The new keyword is renamed Wachsam and given a parameter with a default, a reminder
            // and one aura effect; it becomes the third entry, keywords[2].
            Press(panel.NewButton);
            Press(panel.RenameButton);
            Dialog.Q<TextField>().value = "Wachsam";
            Click(Dialog, "Umbenennen");
            Press(panel.AddParamButton);
            Click(panel.Root, "Standardwert hinzufügen");
            panel.ReminderInput.value = "Erhält +{param} DEF.";
            Frames();
            Pick(panel.NewEffectMenu, "Dauerhafte Aura");
            JObject wachsam = (JObject)Session.Workspace.Keywords.Root["keywords"][2];
            Assert.Equal(("Wachsam", "Erhält +{param} DEF.", 1), ((string)wachsam["keyword"], (string)wachsam["reminder"], ((JArray)wachsam["effects"]).Count));
            Assert.Equal(10, (int)wachsam["params"]["param"]["default"]);

            // Renaming Verstaerkt to Wachsam is refused because that name now exists; renaming it
            // to Robust also rewrites the keyword on the licht set's second card.
            Tap(panel.Root, "Verstaerkt");
            Assert.Equal("Verstaerkt", Session.SelectedKeyword);
            Press(panel.RenameButton);
            Dialog.Q<TextField>().value = "Wachsam";
            Click(Dialog, "Umbenennen");
            Assert.Contains(Dialog.Query<Label>().ToList(), l => l.text == "Ein Schlüsselwort „Wachsam“ gibt es schon.");
            Click(Dialog, "OK");
            Press(panel.RenameButton);
            Dialog.Q<TextField>().value = "Robust";
            Click(Dialog, "Umbenennen");
            Assert.Equal("Robust", (string)Session.Workspace.Get(FileRef.CardSet("licht")).Root["cards"][1]["keywords"][0]["keyword"]);
            Click(panel.Root, "Entfernen");   // the parameter goes, its default stays in the effect
            Assert.Equal(5, (int)Session.Workspace.Keywords.Root["keywords"][1]["effects"][0]["continuous"]["modify"]["stats"]["atk"]);
            // Deletion is refused while torwaechter uses the keyword; tapping its usage row
            // switches to card mode with that card selected.
            Press(panel.DeleteButton);
            Assert.Contains(Dialog.Query<Label>().ToList(), l => l.text == "Das Schlüsselwort wird noch benutzt: eltatia.torwaechter.");
            Click(Dialog, "OK");
            Tap(panel.Root, "Karte Torwächter (eltatia.torwaechter)");
            Assert.Equal((WorkshopMode.Cards, "eltatia.torwaechter"), (Session.Mode, Session.SelectedCardId));
        }

        [Fact]
        public void ATestGameDealsTheCardToTheFirstPlayerAndItsMenuLeadsBackToTheWorkshop()
        {
            Select("eltatia.novize");
            Press(_screen.TestButton);
            Click(Dialog, "Starten");
            var engine = App.Game.Session.Engine;
            // Runs up to 300 rounds of three automatic steps and one frame, stopping once the
            // condition holds; it does not fail by itself.
            void Play(Func<bool> until)
            {
                for (int i = 0; i < 300 && !until(); i++)
                {
                    App.Game.AutoStep(3);
                    Frames(1);
                }
            }
            // Once leader selection is over, the card under test is in P1's hand.
            Play(() => engine.State.Step != EltaTia.Core.Step.LeaderSelection);
            Assert.Contains(engine.State.Player(PlayerId.P1).Hand, c => engine.State.Instance(c).CardId.Value == "eltatia.novize");
            Play(() => engine.State.TurnNumber == 2);
            // Waits until no handover prompt or animation holds the game before the pause menu is
            // opened.
            Play(() => !App.Game.WaitingForHandover && !App.Game.Animating);
            Assert.Equal(2, engine.State.TurnNumber);
            App.Game.OpenPause();
            // The pause menu's button stops the game and reopens the workshop.
            Click(Document, "Zurück zur Werkstatt");
            Assert.True(_screen.IsOpen && !App.Game.Running);
        }

        [Fact]
        public void ArtIsPickedByPathAndRemovedAndTheCardExportsAsPicturesOfItsSize()
        {
            Select("eltatia.novize");
            _editor.Image = Path.Combine(_root, "bild.png");
            // A 4×4 texture encoded as PNG is what the editor bridge hands back to the picker.
            File.WriteAllBytes(_editor.Image, ImageConversion.EncodeToPNG(new Texture2D(4, 4)));
            Click(Field("artRef"), "Bild wählen …");
            // Picking stores "novize" as artRef and copies the image to Art/novize.png.
            Assert.Equal("novize", (string)Card["artRef"]);
            Assert.True(File.Exists(Path.Combine(_root, "Art", "novize.png")));
            // Removing the picture takes artRef off the card.
            Click(Field("artRef"), "Bild entfernen");
            Assert.Null(Card["artRef"]);

            // Export writes a 504×704 picture named novize.png and a separate novize-print.png.
            Press(_screen.ExportCardButton);
            var picture = new Texture2D(1, 1);
            Assert.True(ImageConversion.LoadImage(picture, File.ReadAllBytes(Path.Combine(_root, "Exports", "novize.png"))));
            Assert.Equal((504, 704), (picture.width, picture.height));
            Assert.True(File.Exists(Path.Combine(_root, "Exports", "novize-print.png")));
        }

        [Fact]
        public void LeavingWithUnsavedChangesAsksToSaveDiscardOrCancel()
        {
            string file = Path.Combine(_root, "Data", "Cards", "licht.json");
            Select("eltatia.novize");
            Field("name").Q<TextField>().value = "Novizin";
            Frames();
            // Leaving with an unsaved rename offers save, discard and cancel; cancel keeps the
            // screen open.
            Press(_screen.BackButton);
            Assert.Equal(new[] { "Speichern", "Verwerfen", "Abbrechen" }, Dialog.Query<Button>().ToList().Select(b => b.text));
            Click(Dialog, "Abbrechen");
            Assert.True(_screen.IsOpen);
            // Escape asks the same; discarding closes the screen and leaves the file as it was.
            Keys("escape");
            Click(Dialog, "Verwerfen");
            Assert.False(_screen.IsOpen);
            Assert.DoesNotContain("Novizin", File.ReadAllText(file));

            // Reopened from the main menu, the same edit is saved on leaving and reaches the file.
            Click(Document, "Kartenwerkstatt");
            Select("eltatia.novize");
            Field("name").Q<TextField>().value = "Novizin";
            Frames();
            Press(_screen.BackButton);
            Click(Dialog, "Speichern");
            Assert.False(_screen.IsOpen);
            Assert.Contains("Novizin", File.ReadAllText(file));
        }
    }
}

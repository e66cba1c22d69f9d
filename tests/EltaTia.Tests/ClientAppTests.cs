/*
 * Drives the Unity client through its screens the way a player would. AppRoot is placed on a new
 * GameObject, frames are stepped through EngineLoop, buttons receive ClickEvents, dropdowns and
 * text fields are set directly, and keys and the mouse are pressed through the Input System. The
 * constructor points Resources, persistentDataPath and AppRoot's directory overrides into a
 * temporary folder unique to the test. Settings, autosaves and copied data therefore last across
 * several Boot calls within one test but not beyond it; Dispose unloads the scene and puts
 * everything back. Tests chain Boot, Click, Choose and Settle in that order, with Settle and
 * PlayToEnd stepping frames until the player has something to decide. The collection attribute
 * groups these tests with the other UnityEngine tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EltaTia.Client.Input;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Game;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Views;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>The client as the player starts it: AppRoot on the engine stand-in, with the shipped resources.</summary>
    [Collection("UnityEngine")]
    public sealed class ClientAppTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's folder separate; Dispose deletes it
        /// recursively.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "eltatia-app-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The original path is captured so that Dispose can restore it.
        /// </summary>
        private readonly string _persistent = Application.persistentDataPath;
        private AppRoot _app;

        public ClientAppTests()
        {
            // The shipped client resources are read straight from the client source tree.
            Resources.Folder = Path.Combine(CoreData.Repo, "003_client", "src", "Runtime", "Unity", "Resources");
            Application.persistentDataPath = Path.Combine(_root, "persistent");
            AppRoot.AutosaveDirectoryOverride = Path.Combine(_root, "persistent");
            AppRoot.OfficialDataDirectoryOverride = Path.Combine(_root, "persistent");
            // The shared persistent folder is created up front, before any Boot writes settings or
            // an autosave into it.
            Directory.CreateDirectory(AppRoot.AutosaveDirectoryOverride);
        }

        public void Dispose()
        {
            // The scene is unloaded first, so the last AppRoot is gone before its directory
            // overrides are cleared and its folder is deleted.
            EngineLoop.UnloadScene();
            AppRoot.CoreDataRootOverride = AppRoot.AutosaveDirectoryOverride = AppRoot.OfficialDataDirectoryOverride = null;
            Application.persistentDataPath = _persistent;
            Resources.Folder = null;
            Directory.Delete(_root, true);
        }

        // --- the player's part: start, look, click, type ---------------------------------------

        /// <summary>Starts the client as the first scene does, after the previous run (if any) has ended.</summary>
        private void Boot()
        {
            // Unloading before each start makes a second Boot in a test behave like a fresh launch
            // over the same persistent folder. The persistence tests rely on this.
            EngineLoop.UnloadScene();
            _app = new GameObject("AppRoot").AddComponent<AppRoot>();
            // Three frames give the new AppRoot time to start and build its first screen.
            Frames();
        }

        private static void Frames(int count = 3)
        {
            // Each frame advances a fixed 1/60 s, so frame counts, not wall time, decide how far
            // the client gets.
            for (int i = 0; i < count; i++) EngineLoop.RunFrame(1f / 60f);
        }

        private GameController Game => _app.Game;
        private Hud Hud => Game.HudForTests;
        /// <summary>
        /// Single requires exactly one UIDocument under AppRoot.
        /// </summary>
        private VisualElement Screen => _app.GetComponentsInChildren<UIDocument>().Single().rootVisualElement;

        private static bool Visible(VisualElement e)
        {
            // An element counts as hidden if it or any of its ancestors has an inline display of
            // None.
            for (; e != null; e = e.parent)
                if (e.style.display == DisplayStyle.None) return false;
            return true;
        }

        private List<string> Texts<T>() where T : TextElement =>
            Screen.Query<T>().Where(Visible).ToList().Select(b => b.text).ToList();

        private void Click(string text)
        {
            // Takes the first visible button whose text matches exactly; on failure, the message
            // lists every visible button text to show what was on screen.
            var button = Screen.Query<Button>().Where(Visible).ToList().FirstOrDefault(b => b.text == text);
            Assert.True(button != null, $"no button '{text}' among: {string.Join(" | ", Texts<Button>())}");
            Click(button);
        }

        private static void Click(Button button)
        {
            // The pooled event is returned to its pool when the using scope ends.
            using var click = ClickEvent.GetPooled();
            click.target = button;
            button.SendEvent(click);
            // Frames run after the event so that the screen the click leads to is built before the
            // caller looks at it.
            Frames();
        }

        /// <summary>The control on the settings or setup row with this label.</summary>
        private T Field<T>(string label, int nth = 0) where T : VisualElement =>
            Screen.Query<VisualElement>(className: "setting-row").Where(Visible).ToList()
                .Where(r => r.Q<Label>().text == label).ElementAt(nth).Query<T>().ToList().Last();

        private void Choose(string label, string choice, int nth = 0)
        {
            // The choice must be one of the dropdown's options. Setting the value triggers the
            // dropdown's change handling, and the frames let it take effect.
            var menu = Field<DropdownField>(label, nth);
            Assert.Contains(choice, menu.choices);
            menu.value = choice;
            Frames();
        }

        private static void Key(KeyControl key)
        {
            // The key is held for exactly one frame and released for one, so code that looks for a
            // press in a single frame sees exactly one.
            key.isPressed = true;
            Frames(1);
            key.isPressed = false;
            Frames(1);
        }

        private static void PointAt(Transform target)
        {
            // The target's world position is projected through the main camera, and the mouse is
            // moved there; two frames let hover handling notice the pointer.
            var p = Camera.main.WorldToScreenPoint(target.position);
            Mouse.current.position.value = new Vector2(p.x, p.y);
            Frames(2);
        }

        private static void ClickAt(Transform target)
        {
            PointAt(target);
            // Press and release each span two frames so the client's input reading sees both
            // edges.
            Mouse.current.leftButton.isPressed = true;
            Frames(2);
            Mouse.current.leftButton.isPressed = false;
            Frames(2);
        }

        /// <summary>Frames pass until the player has something to decide, a handover waits or the game is over.</summary>
        private void Settle()
        {
            // After 30 s of wall time the loop simply ends without failing, and the caller's next
            // assertion reports where things stood.
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed < TimeSpan.FromSeconds(30) && Game.Running)
            {
                // Animations are skipped and pending changes are waited out. Settle stops at a
                // handover, at game over, or once an interaction is open that the computer is not
                // the one to answer.
                if (Game.Animating) Game.PlayerForTests.Skip();
                else if (Game.Session.Game.PendingChanges > 0) { }
                else if (Game.WaitingForHandover || Game.Session.Game.IsOver
                    || Game.CurrentInteraction != null && !Game.Session.ComputerToAct) return;
                Frames(1);
                // Sleeping a millisecond per frame lets the 30 s limit cover real time and not
                // only frame count.
                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>Plays on with random legal choices until the game is over.</summary>
        private void PlayToEnd()
        {
            var watch = Stopwatch.StartNew();
            // Each round settles and then lets AutoStep make a choice, for at most two minutes;
            // the assertion after the loop fails if the game has not ended by then.
            while (!Game.Session.Game.IsOver && watch.Elapsed < TimeSpan.FromMinutes(2))
            {
                Settle();
                Game.AutoStep(7);
                Frames(1);
            }
            Assert.True(Game.Session.Game.IsOver);
            Frames();
        }

        /// <summary>Picks the way to a legal command, one pick after another, as the player builds it.</summary>
        private void Walk(Command command)
        {
            var game = Game.Session.Game;
            // PathOf lists the picks that build the command. A pick is applied only while the
            // current interaction offers it, so steps the interaction does not ask for are left
            // out.
            foreach (var pick in Interaction.PathOf(game.View, game.Seat, command))
                if (Game.CurrentInteraction?.Options.Contains(pick) == true) Game.ApplyForTests(pick);
            Settle();
        }

        /// <summary>A game against the computer from the menu, on the first setting of everything, past the leader choice.</summary>
        private void StartComputerGame()
        {
            // The speed setting is written before Boot so that the client reads it at start-up.
            PlayerPrefs.SetInt("eltatia.speed", 2);
            Boot();
            Click("Gegen den Computer");
            Click("Spiel starten");
            Settle();
            // The leader dialog has a single button, and clicking it takes the offered leader.
            Click(Hud.DialogButtonsForTests.Single());
            Settle();
        }

        /// <summary>Where the game stands for the player: turn, step, own hand and slots (by card; the ids are the connection's own).</summary>
        private string Position() => $"{View.TurnNumber} {View.Step} " +
            string.Join(",", View.Self.Hand.Select(c => c.CardId.ToString()).OrderBy(c => c, StringComparer.Ordinal)) + " " +
            string.Join(",", View.Self.SoulSlots.Where(s => s.Soul != null).Select(s => s.Slot + "=" + s.Soul.CardId));

        private PlayerView View => Game.Session.Game.View;

        // --- jobs ------------------------------------------------------------------------------

        [Fact]
        public void TheClientStartsToTheMainMenuAndABrokenCardFileListsItsError()
        {
            Boot();
            // The main menu must show exactly these buttons, in this order.
            Assert.Equal(new[] { "Gegen den Computer", "Online spielen", "Zu zweit an einem Gerät", "Kartenwerkstatt",
                "Einstellungen", "Beenden" }, Texts<Button>());

            string data = Path.Combine(_root, "Data");
            // A copy of the core data gets one card rank changed from a number to a word. The
            // override makes the next Boot load this copy.
            CoreData.CopyFolder(CoreData.Folder, data);
            string cards = Path.Combine(data, "Cards", "licht.json");
            File.WriteAllText(cards, File.ReadAllText(cards).Replace("\"rank\": 3,", "\"rank\": \"drei\","));
            AppRoot.CoreDataRootOverride = data;
            Boot();

            // With broken data, no game controller is created. The heading, a line naming both the
            // card and the field, and a lone quit button are all the player gets.
            Assert.Null(Game);
            var message = Texts<Label>();
            Assert.Equal("Die Spieldaten enthalten Fehler", message[0]);
            Assert.Contains(message, line => line.Contains("eltatia.lichtkoenigin") && line.Contains("rank"));
            Assert.Equal(new[] { "Beenden" }, Texts<Button>());
        }

        [Fact]
        public void ANewGameThatCannotStartIsShownAsAMessage()
        {
            Boot();
            // A deck holding a single card is configured, so starting a local game is rejected.
            // The error screen must show the rejection name InvalidDeck.
            _app.Menus.Configure(new[] { new DeckList("klein", "Klein", new[] { new CardId("eltatia.novize") }) }, new ClientSettings());
            Click("Zu zweit an einem Gerät");
            Click("Spiel starten");
            Assert.Equal("Ein Fehler ist aufgetreten", Texts<Label>()[0]);
            Assert.Contains(Texts<Label>(), line => line.Contains("InvalidDeck"));
            Click("Zurück");
            Assert.Contains("Gegen den Computer", Texts<Button>());
        }

        [Fact]
        public void SettingsAreKeptFromOneStartToTheNext()
        {
            Boot();
            Click("Einstellungen");
            Choose("Animationstempo", "Schnell");
            Choose("Startansicht", "Von oben");
            Choose("Effekte", "Dezent");
            Field<TextField>("Name").value = "Alma";
            Click("Zurück");

            // The second Boot must show every value chosen before leaving with Zurück, the Back
            // button.
            Boot();
            Click("Einstellungen");
            Assert.Equal("Schnell", Field<DropdownField>("Animationstempo").value);
            Assert.Equal("Von oben", Field<DropdownField>("Startansicht").value);
            Assert.Equal("Dezent", Field<DropdownField>("Effekte").value);
            Assert.Equal("Alma", Field<TextField>("Name").value);
        }

        [Fact]
        public void AGameAgainstTheComputerIsPlayedFromTheMenuToGameOverAndBack()
        {
            PlayerPrefs.SetInt("eltatia.speed", 2);
            Boot();
            Click("Gegen den Computer");
            Choose("Dein Deck", "Lichtorden");
            Choose("Deck des Computers", "Schattenheer");
            Choose("Stärke", "Leicht");
            Click("Spiel starten");
            Settle();
            Assert.Equal("Wähle deinen Anführer.", Hud.PromptText);
            Click(Hud.DialogButtonsForTests.Single());
            Settle();

            // The card detail shows while the pointer rests on a card.
            var board = Game.BoardForTests;
            // Exactly one soul stands in the player's slots at this point; hovering over it must
            // open the card detail.
            PointAt(board.Find(View.Self.SoulSlots.Single(s => s.Soul != null).Soul.Id).transform);
            Assert.True(Hud.DetailShown);

            // Setup: a soul recruited by clicking it and its slot, then the recruiting is skipped.
            Assert.Equal(Step.SetupRecruit, View.Step);
            var recruit = Game.Session.Game.Legal.OfType<RecruitSoul>().First();
            // The log's child count is recorded before the recruit so the test can check that the
            // recruit added lines.
            int logLines = Hud.LogForTests.childCount;
            // Recruiting takes two clicks, first on the card and then on the slot, with a slot
            // prompt shown in between.
            ClickAt(board.Find(recruit.Card).transform);
            Assert.Equal("Wähle einen Platz.", Hud.PromptText);
            ClickAt(board.FindSlot(View.Viewer, recruit.Slot).transform);
            Settle();
            Assert.Equal(recruit.Card, View.Self.SoulSlots.Single(s => s.Slot == recruit.Slot).Soul.Id);
            Assert.True(Hud.LogForTests.childCount > logLines);
            // The remaining setup recruits are skipped with the pass button Passen, or, when a
            // recruit asks for a choice, made by AutoStep.
            while (View.Step == Step.SetupRecruit)
            {
                if (Texts<Button>().Contains("Passen")) Click("Passen");
                else Game.AutoStep(3);   // a choice one of the recruits asks for
                Settle();
            }
            Assert.Equal(Step.Mulligan, View.Step);
            Click("Fertig");
            Settle();

            // The turns: a soul recruited, an attack and an event, the phases ended and priority passed.
            var played = new HashSet<Type>();
            // Turns are played until an attack, an event and a recruit have each been made once,
            // within 3000 rounds.
            for (int i = 0; i < 3000 && played.Count < 3; i++)
            {
                if (Game.Session.Game.IsOver)
                {
                    Click("Revanche");   // lost before all was done: once more
                    Settle();
                }
                var legal = Game.Session.Game.Legal;
                // An attack or event of a type not yet played is preferred; failing that, any
                // recruit is taken. Otherwise a phase is ended, priority is passed, or AutoStep
                // decides.
                var wanted = legal.FirstOrDefault(c => (c is DeclareAttack || c is CastEvent) && !played.Contains(c.GetType()))
                    ?? legal.FirstOrDefault(c => c is RecruitSoul);   // every soul that can come helps to last
                if (wanted != null)
                {
                    Walk(wanted);
                    played.Add(wanted.GetType());
                }
                else if (Texts<Button>().Contains("Phase beenden") || Texts<Button>().Contains("Passen"))
                    Click(Texts<Button>().Contains("Passen") ? "Passen" : "Phase beenden");
                else
                    Game.AutoStep(3);
                Settle();
            }
            // On failure, the message names what was played, whether the game is over, and the
            // turn, step and prompt.
            Assert.True(played.Count == 3, $"played {string.Join(",", played.Select(t => t.Name))}; over {Game.Session.Game.IsOver}, turn {View.TurnNumber}, {View.Step}: {Hud.PromptText}");

            PlayToEnd();
            Assert.Contains(Texts<Label>(), t => t.EndsWith("gewinnt!"));
            Click("Zum Hauptmenü");
            Assert.False(Game.Running);
            Assert.Contains("Gegen den Computer", Texts<Button>());
        }

        [Fact]
        public void InAHotseatGameTheHandoverScreenHidesTheBoardAfterEachChangeOfSeat()
        {
            Boot();
            Click("Zu zweit an einem Gerät");
            Field<TextField>("Name von Spieler 1").value = "Alma";
            Field<TextField>("Name von Spieler 2").value = "Bero";
            Choose("Deck", "Schattenheer", 0);
            Choose("Deck", "Lichtorden", 1);
            Click("Spiel starten");

            // Starts as null, so the first handover passes the inequality check; after that, every
            // handover must switch to the other seat.
            PlayerId? last = null;
            for (int change = 0; change < 4; change++)
            {
                while (!Game.WaitingForHandover)
                {
                    Settle();
                    if (!Game.WaitingForHandover) Game.AutoStep(5);
                }
                var next = Game.Session.Decider.Value;
                Assert.NotEqual(last, next);
                // While the handover screen is shown the board is hidden; OK brings the board back
                // with the named seat as the viewer.
                Assert.False(Game.BoardForTests.gameObject.activeSelf);
                Assert.Contains((next == PlayerId.P1 ? "Alma" : "Bero") + " ist am Zug", Texts<Label>());
                Click("OK");
                Assert.True(Game.BoardForTests.gameObject.activeSelf);
                Assert.Equal(next, Game.Session.Viewer);
                last = next;
            }

            // The position behind the last handover is recorded so it can be compared after a
            // fresh start, Fortsetzen (Continue) and OK.
            var left = Position();   // continued, the game waits behind the handover where it was left
            Boot();
            Click("Fortsetzen");
            Click("OK");
            Assert.Equal(left, Position());
        }

        [Fact]
        public void ContinueResumesTheGameLeftAndABrokenAutosaveIsReportedAndRemoved()
        {
            StartComputerGame();
            for (int i = 0; i < 6; i++)
            {
                Game.AutoStep(11);
                Settle();
            }
            var left = Position();
            var log = Hud.LogForTests.Query<Label>().ToList().Select(l => l.text).ToList();

            Boot();
            Click("Fortsetzen");
            Settle();
            Assert.Equal(left, Position());
            // The restored log must begin with exactly the lines that were shown before the
            // restart.
            Assert.Equal(log, Hud.LogForTests.Query<Label>().ToList().Select(l => l.text).Take(log.Count));   // the log holds the moves made before

            string autosave = Path.Combine(AppRoot.AutosaveDirectoryOverride, "autosave.json");
            // The scene is unloaded first, and then the autosave is replaced with cut-off JSON
            // before the next start.
            EngineLoop.UnloadScene();
            File.WriteAllText(autosave, "{ \"version\": ");
            Boot();
            Click("Fortsetzen");
            Assert.Equal("Das gespeicherte Spiel konnte nicht geladen werden", Texts<Label>()[0]);
            // A broken autosave is reported, then deleted, so the Fortsetzen button disappears
            // from the menu.
            Assert.False(File.Exists(autosave));
            Click("Zurück");
            Assert.DoesNotContain("Fortsetzen", Texts<Button>());
        }

        [Fact]
        public void EscPausesTheGameAndConcedingAsksBeforeItEndsTheGame()
        {
            StartComputerGame();
            Key(Keyboard.current.escapeKey);
            Assert.True(Game.PauseOpen);
            // Esc opens the pause dialog with exactly three buttons: keep playing, main menu and
            // concede.
            Assert.Equal(new[] { "Weiterspielen", "Zum Hauptmenü", "Aufgeben" }, Hud.DialogButtonsForTests.Select(b => b.text));
            Click("Weiterspielen");
            Assert.False(Game.PauseOpen);

            Key(Keyboard.current.escapeKey);
            Click(Hud.DialogButtonsForTests.Single(b => b.text == "Aufgeben"));
            Assert.Contains("Wirklich aufgeben? Computer gewinnt dann.", Texts<Label>());
            // Choosing to concede only asks for confirmation; the game ends only after Ja,
            // aufgeben (Yes, concede) is clicked.
            Assert.False(Game.Session.Game.IsOver);
            Click("Ja, aufgeben");
            Settle();
            Assert.True(Game.Session.Game.IsOver);
            Assert.Contains("Computer gewinnt!", Texts<Label>());
        }
    }
}

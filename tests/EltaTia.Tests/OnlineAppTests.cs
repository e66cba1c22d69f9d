/*
 * Drives the client app through its online screens against a match server in this process, with a
 * plain OnlineSession playing the second seat. Serve and Opponent register tick callbacks in
 * _tickers, and Frames runs all of them once before each engine frame, so server, second player
 * and client advance together. Until repeats frames until a condition holds and can make paced
 * moves along the way. Click, Texts and Shown find only elements that are actually displayed.
 * Dispose restores every static override, disposes the listeners and deletes the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using EltaTia.Client.Data;
using EltaTia.Client.Input;
using EltaTia.Client.Session;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Board;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using EltaTia.Server;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace EltaTia.Tests
{
    /// <summary>
    /// Online play as the client joins it: AppRoot on the engine stand-in, with its online screens and session, against
    /// a match server in this process on a free loopback port. The second player is a plain online session.
    /// </summary>
    [Collection("UnityEngine")]
    public sealed class OnlineAppTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets a folder with a fresh GUID, which holds the player's data and
        /// any copied server data, and Dispose deletes the whole folder.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "eltatia-online-" + Guid.NewGuid().ToString("N"));
        private readonly string _persistent;
        /// <summary>
        /// The engine path is read before the constructor replaces it, so Dispose can put it back.
        /// </summary>
        private readonly string _persistentBefore = Application.persistentDataPath;
        private readonly List<Action> _tickers = new List<Action>();
        private readonly List<IDisposable> _owned = new List<IDisposable>();
        private GameObject _app;
        /// <summary>
        /// The time of the last paced move in Until, in milliseconds on _clock.
        /// </summary>
        private long _lastMove;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public OnlineAppTests()
        {
            Resources.Folder = Path.Combine(CoreData.Repo, "003_client", "src", "Runtime", "Unity", "Resources");
            _persistent = Path.Combine(_root, "player");
            Application.persistentDataPath = _persistent;
            // The autosave beside the player's data; any such override also keeps the menu's data prefetch off.
            AppRoot.AutosaveDirectoryOverride = Path.Combine(_persistent, "save");
        }

        public void Dispose()
        {
            EngineLoop.UnloadScene();
            // Each listener from Serve is disposed here, which stops its server.
            foreach (var owned in _owned) owned.Dispose();
            AppRoot.AutosaveDirectoryOverride = null;
            AppRoot.PcHostPortOverride = null;
            Resources.Folder = null;
            Application.persistentDataPath = _persistentBefore;
            Directory.Delete(_root, true);
        }

        // --- the server and the second player ---------------------------------------------------

        /// <summary>A match server over the data in <paramref name="folder"/>, on a free loopback port.</summary>
        private (GameData data, Uri uri) Serve(string folder = null, int port = 0)
        {
            // The folder defaults to the core data. When loading fails, data is null and the
            // assertion reports the joined errors.
            var data = DataPackage.FromFolder(folder ?? CoreData.Folder, 1).Load(out var errors);
            Assert.True(data != null, string.Join("; ", errors));
            // The options are left at their defaults, which is why moves in Until are paced.
            var server = new MatchServer(new ServerOptions(), DataCatalog.Single(data));
            var listener = new WebSocketListener(IPAddress.Loopback, port);
            server.Listen(listener);
            listener.Start();
            _owned.Add(listener);
            // Registering Tick here means the server only advances when Frames runs.
            _tickers.Add(server.Tick);
            return (data, new Uri($"ws://127.0.0.1:{listener.Port}/ws"));
        }

        /// <summary>The core data with the light queen renamed and given more life.</summary>
        private string OtherData()
        {
            string folder = Path.Combine(_root, "server-data");
            // The core data is copied before the light queen is changed, so the shared core folder
            // stays as it is.
            CoreData.CopyFolder(CoreData.Folder, folder);
            string licht = Path.Combine(folder, "Cards", "licht.json");
            var cards = JObject.Parse(File.ReadAllText(licht));
            var queen = cards["cards"].First(c => (string)c["id"] == "eltatia.lichtkoenigin");
            queen["name"] = "Sonnenkönigin";
            // The new name and life give the server's package another hash than the client's,
            // which makes the client fetch it.
            queen["stats"]["hp"] = 70;
            File.WriteAllText(licht, cards.ToString());
            return folder;
        }

        /// <summary>The newest data the client keeps for the server.</summary>
        private DataPackage Cached(Uri server) =>
            new OfficialDataCache(Path.Combine(_persistent, "data")).Newest(OfficialDataCache.ServerKey(server));

        private OnlineSession Opponent(GameData data, string name = "Ben")
        {
            // Ben connects over a real WebSocket link. He reports the version and hash of the data
            // being served, so he needs no package download.
            var session = new OnlineSession(
                (uri, timeout) => WebSocketConnection.ConnectAsync(uri, ProtocolInfo.MaxServerMessage, timeout).ContinueWith(t => (IConnection)t.Result),
                _ => true, new MemoryOnlineMemory(), () => new ClientIdentity { Name = name, DataVersion = data.Version, DataHash = data.Package.Hash });
            // Ben's session is ticked with wall-clock time on every frame.
            _tickers.Add(() => session.Tick(DateTime.UtcNow));
            return session;
        }

        /// <summary>One random move of a plain session's seat, never a concession, when it is its turn to decide.</summary>
        private static void Move(OnlineSession session, System.Random rng)
        {
            var game = session.Table.Game;
            // Nothing is done unless it is this seat's turn to decide and no earlier command is
            // still waiting for an answer.
            if (game == null || game.IsOver || !game.MustDecide || game.AwaitingAnswer) return;
            var walk = Interaction.Create(game.View, game.Legal, game.Seat);
            while (true)
            {
                // The options are refreshed at each step of the walk, and concede buttons are
                // always filtered out.
                var options = walk.Options.Where(o => o is not PickButton { Kind: ButtonKind.Concede }).ToList();
                var buttons = options.Where(o => o is PickButton).ToList();
                // When buttons remain, rng.Next(100) < 35 holds for 35 of its 100 values, so a
                // button is taken about a third of the time. Otherwise any remaining option is
                // picked.
                var outcome = walk.Pick(buttons.Count > 0 && rng.Next(100) < 35 ? buttons[rng.Next(buttons.Count)] : options[rng.Next(options.Count)]);
                // A pick either completes a command, which is submitted and ends the move, or
                // leads to the next step of the same interaction.
                if (outcome.Command != null) { session.Table.Submit(outcome.Command); return; }
                walk = outcome.Next;
            }
        }

        // --- the client --------------------------------------------------------------------------

        private AppRoot App => _app.GetComponent<AppRoot>();

        /// <summary>Starts the client as the player does, with the online server in its settings.</summary>
        private AppRoot Boot(Uri server)
        {
            // The setting is written through a throwaway instance, so the client must read it from
            // where settings are kept and not from this object.
            new ClientSettings().Server = server.ToString();
            _app = new GameObject("AppRoot");
            _app.AddComponent<AppRoot>();
            // Two frames run before AppRoot is handed back, giving it frames to start in.
            Frames(2);
            return App;
        }

        /// <summary>Ends the client as a closed player would: its link drops with it.</summary>
        private void Quit()
        {
            // Closing with Lost, rather than leaving the match, is what the resume test needs: the
            // server sees a dropped link and keeps the seat.
            App.Online.Connection?.Close(CloseReason.Lost);
            EngineLoop.UnloadScene();
            _app = null;
        }

        private void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Works on a copy, so a ticker added during the loop does not break the
                // enumeration.
                foreach (var tick in _tickers.ToList()) tick();
                EngineLoop.RunFrame(1f / 60);
                // A short sleep between frames gives the network threads time to run.
                Thread.Sleep(2);
            }
        }

        private void Until(Func<bool> done, Action each = null, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                // On timeout the message lists the visible texts, or nothing once the app has been
                // quit.
                Assert.True(DateTime.UtcNow < end, "timed out; the screen shows: " + (_app == null ? "" : string.Join(" | ", Texts)));
                Frames(1);
                // Moves at a pace the server's message limit allows.
                if (each != null && _clock.ElapsedMilliseconds - _lastMove >= 60)
                {
                    _lastMove = _clock.ElapsedMilliseconds;
                    each();
                }
            }
        }

        private VisualElement Screen => App.GetComponentsInChildren<UIDocument>()[0].rootVisualElement;

        private static bool Shown(VisualElement e)
        {
            // An element counts as hidden if it or any ancestor resolves to display none.
            for (; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        private IEnumerable<string> Texts => Screen.Query<TextElement>().ToList().Where(Shown).Select(t => t.text);

        private void Click(string text)
        {
            // Only a displayed button whose text matches exactly is clicked. A match in a hidden
            // panel is ignored.
            var button = Screen.Query<Button>().ToList().FirstOrDefault(b => b.text == text && Shown(b));
            Assert.True(button != null, $"no button '{text}' among: {string.Join(" | ", Texts)}");
            button.SendEvent(new ClickEvent());
            // Two frames let the click take effect before the caller reads the screen.
            Frames(2);
        }

        private VisualElement Online => App.Menus.OnlinePage;

        private void Connect(string name = "Anna")
        {
            Click("Online spielen");
            Online.Q<TextField>().value = name;
            Click("Weiter");
            Until(() => Texts.Contains("Spiel eröffnen"));
        }

        private string CreateMatch()
        {
            Click("Spiel eröffnen");
            // The code label is found by its class and only exists once the server has created the
            // match.
            Until(() => Online.Q<Label>(null, "lobby-code") != null);
            return Online.Q<Label>(null, "lobby-code").text;
        }

        private void Ready(OnlineSession other)
        {
            // Both seats must be listed before the first toggle on the page is set as the local
            // ready switch.
            Until(() => Online.Query(null, "lobby-seat").ToList().Count == 2);
            Online.Q<Toggle>().value = true;
            other.SetReady(true);
            // Waits until the game runs on an OnlineTable and the first view has arrived from the
            // server.
            Until(() => App.Game.Running && App.Game.Session is OnlineTable && App.Online.Connection.Game?.View != null);
        }

        private ClientGame Game => App.Online.Connection.Game;

        private void Play(OnlineSession other, Func<bool> until, int seed = 3)
        {
            var rng = new System.Random(seed);
            // Each paced step lets the client play its own seat with AutoStep and Ben make one
            // random move, with 240 seconds allowed in total.
            Until(until, () => { App.Game.AutoStep(seed); Move(other, rng); }, 240);
        }

        // --- the jobs ----------------------------------------------------------------------------

        [Fact]
        public void TwoPlayersMeetByCodeAndPlayToTheEndEachSeeingOnlyItsHand()
        {
            var (data, uri) = Serve();
            Boot(uri);
            Click("Online spielen");
            // An empty name and a one-letter name are both refused, and the name prompt stays on
            // screen.
            foreach (string refused in new[] { "", "A" })
            {
                Online.Q<TextField>().value = refused;
                Click("Weiter");
                Assert.Contains("Dein Name", Texts);
            }
            Online.Q<TextField>().value = "Anna";
            Click("Weiter");
            Until(() => Texts.Contains("Spiel eröffnen"));
            // The page shows the server address taken from the settings written in Boot.
            Assert.Contains("Server: " + uri, Texts);
            string code = CreateMatch();

            var ben = Opponent(data);
            ben.Connect(uri);
            Until(() => ben.State == OnlineState.Live);
            ben.JoinMatch(code, data.Decks[1].Id);
            Ready(ben);
            Assert.Contains("Wähle deinen Anführer.", Texts);

            // Play goes on to turn three, then waits until animations end and no changes are
            // pending, so the board matches the view.
            Play(ben, () => Game.View.TurnNumber >= 3);
            Until(() => !App.Game.Animating && Game.PendingChanges == 0);
            var view = Game.View;
            var board = App.Game.BoardForTests;
            // The server tells each seat its own hand only, and the board shows no face it was not told.
            Assert.Null(view.Opponent.Hand?.FirstOrDefault());
            Assert.All(view.Self.Hand, c => Assert.False(board.Find(c.Id).IsBack));
            var told = view.AllVisibleCards().Select(c => c.Id).ToHashSet();
            // Every face-up card on the board must carry the id of a card the view has made
            // visible.
            Assert.All(board.Cards.Where(c => !c.IsBack), c => Assert.Contains(c.Visible.Id, told));
            Assert.Null(ben.Table.Game.View.Opponent.Hand?.FirstOrDefault());

            Play(ben, () => Game.IsOver && ben.Table.Game.IsOver);
            // The rematch button shows that the game-over overlay has come up on the client.
            Until(() => App.Game.HudForTests.OverlayButtonsForTests.Any(b => b.text == "Revanche"));
        }

        [Fact]
        public void AWrongCodeIsRefusedAndAnUnreachableServerOffersRetryAndBack()
        {
            var (_, uri) = Serve();
            Boot(uri);
            Connect();
            // No match exists with this code, so joining should be refused with a message.
            Online.Q<TextField>().value = "ZZZZZZ";
            Click("Beitreten");
            Until(() => Texts.Contains("Zu diesem Code gibt es kein Spiel."));
            Assert.Contains("Spiel eröffnen", Texts);

            // Nothing listens on this port, so the next attempt to go online fails.
            int port = FreePort();
            new ClientSettings().Server = $"ws://127.0.0.1:{port}/ws";
            // Going back and opening the online page again makes the client use the new server
            // setting.
            Click("Zurück");
            Click("Online spielen");
            Until(() => Texts.Contains("Der Server ist nicht erreichbar."));
            Assert.Contains("Zurück", Texts);

            // Once the server is there, trying again reaches it; going back leads to the main menu.
            Serve(port: port);
            Click("Erneut versuchen");
            Until(() => Texts.Contains("Spiel eröffnen"));
            Click("Zurück");
            Assert.Contains("Online spielen", Texts);
            // Leaving the online page closes the session.
            Assert.Equal(OnlineState.Closed, App.Online.State);
        }

        /// <summary>Anna through the client opens a match on the server, Ben joins it; both are ready.</summary>
        private OnlineSession Meet(GameData data, Uri uri)
        {
            string code = CreateMatch();
            var ben = Opponent(data);
            ben.Connect(uri);
            Until(() => ben.State == OnlineState.Live);
            ben.JoinMatch(code, data.Decks[1].Id);
            Ready(ben);
            return ben;
        }

        [Fact]
        public void APlayerStoppedMidGameResumesItsSeatWithTheStoredToken()
        {
            var (data, uri) = Serve();
            Boot(uri);
            Connect();
            var ben = Meet(data, uri);
            Play(ben, () => Game.View.TurnNumber >= 2);
            // Seat and turn are recorded before quitting, so they can be compared after the
            // return.
            var (seat, turn) = (Game.Seat, Game.View.TurnNumber);

            Quit();
            // Ben's view has to report the absence first, so the resume is a real return and not
            // the old link.
            Until(() => !ben.Table.Game.OpponentConnected);
            Boot(uri);
            Click("Online spielen");
            // The resume button only appears because a seat token was stored for the earlier
            // match.
            Until(() => Texts.Contains("Online-Spiel fortsetzen"));
            Click("Online-Spiel fortsetzen");
            Until(() => App.Game.Running && Game?.View != null);
            Assert.Equal(seat, Game.Seat);
            // Playing past turn + 1 proves that moves after the return are accepted, and Ben sees
            // the opponent connected again.
            Play(ben, () => Game.View.TurnNumber > turn + 1);
            Assert.True(ben.Table.Game.OpponentConnected);
        }

        [Fact]
        public void ARematchAfterTheGameOverStartsANewGameForBoth()
        {
            var (data, uri) = Serve();
            Boot(uri);
            Connect();
            var ben = Meet(data, uri);
            // Ben concedes at once, which makes Anna the winner.
            ben.Table.Submit(new Concede());
            Until(() => App.Game.HudForTests.OverlayButtonsForTests.Any(b => b.text == "Revanche"));
            Assert.Contains("Anna gewinnt!", Texts);

            Click("Revanche");
            // A new game starts only once both players have asked for a rematch.
            ben.Rematch(true);
            Until(() => !Game.IsOver && Game.View != null && ben.Table.Game.View != null && !ben.Table.Game.IsOver);
            Until(() => Texts.Contains("Wähle deinen Anführer."));
            Play(ben, () => Game.View.TurnNumber >= 2);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. That number is read and the listener
            // stopped, so nothing is listening on it when it is returned.
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void AGameHostedOnThisPcIsReachedAtItsLoopbackAddress()
        {
            var data = DataPackage.FromFolder(CoreData.Folder, 1).Load(out _);
            // Port 0 lets the hosted server take any free port, and the test reads the port it got
            // from host.Port.
            AppRoot.PcHostPortOverride = 0;
            // The settings point at a port with nothing on it, so the online page first reports
            // the server as unreachable.
            Boot(new Uri($"ws://127.0.0.1:{FreePort()}/ws"));
            Click("Online spielen");
            Online.Q<TextField>().value = "Anna";
            Click("Weiter");
            Until(() => Texts.Contains("Der Server ist nicht erreichbar."));
            Click("Auf diesem PC hosten");
            var host = App.PcHostForTests;
            Until(() => Texts.Contains("Spiel eröffnen"));
            Assert.Contains("Server: " + host.Local, Texts);
            Assert.Contains("Andere Geräte im Netz erreichen dich unter:", Texts);
            // Each address the host lists must be shown on screen and end with its port and the
            // /ws path.
            Assert.All(host.Addresses(), a => Assert.Contains(a, Texts));
            Assert.All(host.Addresses(), a => Assert.EndsWith($":{host.Port}/ws", a));

            // Ben reaches the hosted game over loopback at the host's port.
            var ben = Meet(data, new Uri($"ws://127.0.0.1:{host.Port}/ws"));
            Play(ben, () => Game.View.TurnNumber >= 2 && ben.Table.Game.View.TurnNumber >= 2);
        }

        [Fact]
        public void AServerWithOtherCardDataSendsItAndTheMatchPlaysWithIt()
        {
            var (data, uri) = Serve(OtherData());
            Boot(uri);
            // Before the client connects, its own content has no renamed queen.
            Assert.DoesNotContain(App.Game.ContentForTests.Cards.All, c => c.Name == "Sonnenkönigin");

            Connect();
            // Connecting has stored the server's package in the client's cache under that server's
            // key.
            Assert.Equal(data.Package.Hash, Cached(uri)?.Hash);
            var ben = Meet(data, uri);
            // The leader to choose is the server's card, with its life.
            Until(() => Texts.Contains("Sonnenkönigin"));
            var leader = Screen.Query<Button>().ToList().First(b => b.Q<Label>()?.text == "Sonnenkönigin");
            // One of the leader button's labels must show the life of 70 set in OtherData.
            Assert.Contains("70", leader.Query<Label>().ToList().Select(l => l.text));
            Play(ben, () => Game.View.TurnNumber >= 2);
            // After play has started, the game content in use is the server's.
            Assert.Contains(App.Game.ContentForTests.Cards.All, c => c.Name == "Sonnenkönigin");
        }

        [Fact]
        public void TheMenuFetchesTheServersDataAheadAndPlaysWithIt()
        {
            var (data, uri) = Serve(OtherData());
            // With the override cleared, the menu fetches ahead, so the server's data arrives
            // without Connect ever being called.
            AppRoot.AutosaveDirectoryOverride = null;
            Boot(uri);
            Until(() => App.Game.ContentForTests.Package.Hash == data.Package.Hash);
            Assert.Equal(data.Package.Hash, Cached(uri)?.Hash);
            Assert.Contains(App.Game.ContentForTests.Cards.All, c => c.Name == "Sonnenkönigin");
        }

        [Fact]
        public void ALinkLostMidGameIsWaitedForAndMayBeGivenUp()
        {
            var (data, uri) = Serve();
            Boot(uri);
            Connect();
            var ben = Meet(data, uri);
            Play(ben, () => Game.View.TurnNumber >= 2);

            // Dropping the link with Lost simulates a lost network, not a player leaving.
            App.Online.Connection.Close(CloseReason.Lost);
            Until(() => App.Game.ConnectionLostForTests);
            Assert.Contains("Verbindung wird wiederhergestellt …", Texts);
            // The client reconnects on its own, and the waiting state clears once a view is back.
            Until(() => !App.Game.ConnectionLostForTests && Game?.View != null);
            int turn = Game.View.TurnNumber;
            Play(ben, () => Game.View.TurnNumber > turn);

            App.Online.Connection.Close(CloseReason.Lost);
            Until(() => App.Game.ConnectionLostForTests);
            // The give-up button is clicked straight in the dialog, since it is not on the online
            // page Click searches.
            App.Game.HudForTests.DialogButtonsForTests.Single(b => b.text == "Aufgeben").SendEvent(new ClickEvent());
            Frames(2);
            Assert.Contains("Online spielen", Texts);
            Assert.False(App.Game.Running);
            // Giving up also releases the seat, so no resume is offered afterwards.
            Assert.False(App.Online.HoldsSeat);

            // A game against the computer started next is played, not held by the lost link.
            Click("Gegen den Computer");
            Click("Spiel starten");
            Until(() => Texts.Contains("Wähle deinen Anführer."));
        }

        [Fact]
        public void HostingOnAPortInUseSaysWhyAndKeepsTheServerPage()
        {
            var (_, uri) = Serve();
            // A listener holds a free loopback port, and the host is pointed at it, so hosting
            // must fail.
            var taken = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                AppRoot.PcHostPortOverride = ((IPEndPoint)taken.LocalEndpoint).Port;
                Boot(uri);
                Connect();
                Click("Auf diesem PC hosten");
                Until(() => Texts.Any(t => t.StartsWith("Das Spiel konnte auf diesem PC nicht gehostet werden.")));
                // After the failure, no host exists, and the page still shows the first server and
                // its actions.
                Assert.Null(App.PcHostForTests);
                Assert.Contains("Server: " + uri, Texts);
                Assert.Contains("Spiel eröffnen", Texts);
            }
            finally { taken.Stop(); }
        }
    }
}

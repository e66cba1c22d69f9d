using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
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
        private readonly string _root = Path.Combine(Path.GetTempPath(), "eltatia-online-" + Guid.NewGuid().ToString("N"));
        private readonly string _persistent;
        private readonly List<Action> _tickers = new List<Action>();
        private readonly List<IDisposable> _owned = new List<IDisposable>();
        private GameObject _app;
        private long _lastMove;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public OnlineAppTests()
        {
            string data = CoreData.Folder;
            // The client's resources, with the content asset of a build over the core data and blank card fonts.
            string resources = Path.Combine(_root, "Resources");
            Copy(Path.Combine(data, "..", "..", "003_client", "src", "Runtime", "Unity", "Resources"), resources);
            File.WriteAllText(Path.Combine(resources, "EltaTia", "GameContent.asset.json"), new JObject
            {
                ["positions"] = "positions.json",
                ["german"] = "german.json",
                ["keywords"] = Path.Combine(data, "Keywords", "keywords.json"),
                ["cardFiles"] = new JArray(Path.Combine(data, "Cards", "*.json")),
                ["decks"] = new JArray(Path.Combine(data, "Decks", "*.json")),
                ["board"] = Path.Combine(data, "board.json"),
            }.ToString());
            Directory.CreateDirectory(Path.Combine(resources, "EltaTia", "Fonts"));
            foreach (string font in new[] { "AlegreyaSansSC-Bold", "CrimsonPro-Medium", "CrimsonPro-MediumItalic", "Cinzel" })
                File.WriteAllBytes(Path.Combine(resources, "EltaTia", "Fonts", font + ".ttf"), Array.Empty<byte>());
            Resources.Folder = resources;
            _persistent = Path.Combine(_root, "player");
            Application.persistentDataPath = _persistent;
            // The autosave beside the player's data; any such override also keeps the menu's data prefetch off.
            AppRoot.AutosaveDirectoryOverride = Path.Combine(_persistent, "save");
        }

        public void Dispose()
        {
            EngineLoop.UnloadScene();
            foreach (var owned in _owned) owned.Dispose();
            AppRoot.AutosaveDirectoryOverride = null;
            AppRoot.PcHostPortOverride = null;
            Resources.Folder = null;
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityStandIn", "Persistent");
            Directory.Delete(_root, true);
        }

        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        // --- the server and the second player ---------------------------------------------------

        /// <summary>A match server over the data in <paramref name="folder"/>, on a free loopback port.</summary>
        private (GameData data, Uri uri) Serve(string folder = null)
        {
            var data = DataPackage.FromFolder(folder ?? CoreData.Folder, 1).Load(out var errors);
            Assert.True(data != null, string.Join("; ", errors));
            var server = new MatchServer(new ServerOptions(), DataCatalog.Single(data));
            var listener = new WebSocketListener(IPAddress.Loopback, 0);
            server.Listen(listener);
            listener.Start();
            _owned.Add(listener);
            _tickers.Add(server.Tick);
            return (data, new Uri($"ws://127.0.0.1:{listener.Port}/ws"));
        }

        private OnlineSession Opponent(GameData data, string name = "Ben")
        {
            var session = new OnlineSession(
                (uri, timeout) => WebSocketConnection.ConnectAsync(uri, ProtocolInfo.MaxServerMessage, timeout).ContinueWith(t => (IConnection)t.Result),
                _ => true, new MemoryOnlineMemory(), () => new ClientIdentity { Name = name, DataVersion = data.Version, DataHash = data.Package.Hash });
            _tickers.Add(() => session.Tick(DateTime.UtcNow));
            return session;
        }

        /// <summary>One random move of a plain session's seat, never a concession, when it is its turn to decide.</summary>
        private static void Move(OnlineSession session, System.Random rng)
        {
            var game = session.Table.Game;
            if (game == null || game.IsOver || !game.MustDecide || game.AwaitingAnswer) return;
            var walk = Interaction.Create(game.View, game.Legal, game.Seat);
            while (true)
            {
                var options = walk.Options.Where(o => o is not PickButton { Kind: ButtonKind.Concede }).ToList();
                var buttons = options.Where(o => o is PickButton).ToList();
                var outcome = walk.Pick(buttons.Count > 0 && rng.Next(100) < 35 ? buttons[rng.Next(buttons.Count)] : options[rng.Next(options.Count)]);
                if (outcome.Command != null) { session.Table.Submit(outcome.Command); return; }
                walk = outcome.Next;
            }
        }

        // --- the client --------------------------------------------------------------------------

        private AppRoot App => _app.GetComponent<AppRoot>();

        /// <summary>Starts the client as the player does, with the online server in its settings.</summary>
        private AppRoot Boot(Uri server)
        {
            new ClientSettings().Server = server.ToString();
            _app = new GameObject("AppRoot");
            _app.AddComponent<AppRoot>();
            Frames(2);
            return App;
        }

        /// <summary>Ends the client as a closed player would: its link drops with it.</summary>
        private void Quit()
        {
            App.Online.Connection?.Close(CloseReason.Lost);
            EngineLoop.UnloadScene();
            _app = null;
        }

        private void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                foreach (var tick in _tickers.ToList()) tick();
                EngineLoop.RunFrame(1f / 60);
                Thread.Sleep(2);
            }
        }

        private void Until(Func<bool> done, Action each = null, int seconds = 60)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Frames(1);
                // Moves at a pace the server's message limit allows.
                if (each != null && _clock.ElapsedMilliseconds - _lastMove >= 40)
                {
                    _lastMove = _clock.ElapsedMilliseconds;
                    each();
                }
            }
        }

        private VisualElement Screen => App.GetComponentsInChildren<UIDocument>()[0].rootVisualElement;

        private static bool Shown(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        private IEnumerable<string> Texts => Screen.Query<TextElement>().ToList().Where(Shown).Select(t => t.text);

        private void Click(string text)
        {
            var button = Screen.Query<Button>().ToList().FirstOrDefault(b => b.text == text && Shown(b));
            Assert.True(button != null, $"no button '{text}' among: {string.Join(" | ", Texts)}");
            button.SendEvent(new ClickEvent());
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
            Until(() => Online.Q<Label>(null, "lobby-code") != null);
            return Online.Q<Label>(null, "lobby-code").text;
        }

        private void Ready(OnlineSession other)
        {
            Until(() => Online.Query(null, "lobby-seat").ToList().Count == 2);
            Online.Q<Toggle>().value = true;
            other.SetReady(true);
            Until(() => App.Game.Running && App.Game.Session is OnlineTable && App.Online.Connection.Game?.View != null);
        }

        private ClientGame Game => App.Online.Connection.Game;

        private void Play(OnlineSession other, Func<bool> until, int seed = 3)
        {
            var rng = new System.Random(seed);
            Until(until, () => { App.Game.AutoStep(seed); Move(other, rng); }, 240);
        }

        // --- the jobs ----------------------------------------------------------------------------

        [Fact]
        public void Two_players_meet_by_code_and_play_to_the_end_each_seeing_only_its_hand()
        {
            var (data, uri) = Serve();
            Boot(uri);
            Click("Online spielen");
            foreach (string refused in new[] { "", "A" })
            {
                Online.Q<TextField>().value = refused;
                Click("Weiter");
                Assert.Contains("Dein Name", Texts);
            }
            Online.Q<TextField>().value = "Anna";
            Click("Weiter");
            Until(() => Texts.Contains("Spiel eröffnen"));
            Assert.Contains("Server: " + uri, Texts);
            string code = CreateMatch();

            var ben = Opponent(data);
            ben.Connect(uri);
            Until(() => ben.State == OnlineState.Live);
            ben.JoinMatch(code, data.Decks[1].Id);
            Ready(ben);
            Assert.Contains("Wähle deinen Anführer.", Texts);

            Play(ben, () => Game.View.TurnNumber >= 3);
            Until(() => !App.Game.Animating && Game.PendingChanges == 0);
            var view = Game.View;
            var board = App.Game.BoardForTests;
            // The server tells each seat its own hand only, and the board shows no face it was not told.
            Assert.Null(view.Opponent.Hand?.FirstOrDefault());
            Assert.All(view.Self.Hand, c => Assert.False(board.Find(c.Id).IsBack));
            var told = view.AllVisibleCards().Select(c => c.Id).ToHashSet();
            Assert.All(board.Cards.Where(c => !c.IsBack), c => Assert.Contains(c.Visible.Id, told));
            Assert.Null(ben.Table.Game.View.Opponent.Hand?.FirstOrDefault());

            Play(ben, () => Game.IsOver && ben.Table.Game.IsOver);
            Until(() => App.Game.HudForTests.OverlayButtonsForTests.Any(b => b.text == "Revanche"));
        }
    }
}

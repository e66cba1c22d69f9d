using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using EltaTia.Bot;
using EltaTia.Client.Data;
using EltaTia.Client.Input;
using EltaTia.Client.Presentation;
using EltaTia.Client.Session;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Events;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using EltaTia.Server;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace EltaTia.Tests
{
    /// <summary>The client logic as the Unity client drives it: its loaders, its tables, its online session.</summary>
    public class ClientTests
    {
        private static readonly string Resources = Path.Combine(CoreData.Repo,
            "003_client", "src", "Runtime", "Unity", "Resources", "EltaTia");

        private static readonly LoadedContent Content = LoadShipped(File.ReadAllText(Path.Combine(Resources, "german.json")), out _);

        private static readonly GameData Data = new GameData(Content.Package, Content.Cards, Content.Layout,
            Content.Rules, Content.Decks, Content.DataVersion);

        private readonly ITestOutputHelper _out;
        public ClientTests(ITestOutputHelper output) => _out = output;

        private static LoadedContent LoadShipped(string german, out List<string> errors) =>
            GameDataLoader.Load(GameDataLoader.ReadCoreData(CoreData.Folder, File.ReadAllText(Path.Combine(CoreData.Folder, "board.json")),
                File.ReadAllText(Path.Combine(Resources, "positions.json")), german), out errors);

        /// <summary>A random way through the picks to one command, never a concession; buttons now and then, so phases move on.</summary>
        private static Command Choose(Interaction walk, Random rng, ISet<ButtonKind> seen = null)
        {
            while (true)
            {
                var options = walk.Options.Where(o => o is not PickButton { Kind: ButtonKind.Concede }).ToList();
                foreach (var b in options.OfType<PickButton>()) seen?.Add(b.Kind);
                var buttons = options.Where(o => o is PickButton).ToList();
                var pick = buttons.Count > 0 && rng.Next(100) < 35 ? buttons[rng.Next(buttons.Count)] : options[rng.Next(options.Count)];
                var outcome = walk.Pick(pick);
                if (outcome.Command != null) return outcome.Command;
                walk = outcome.Next;
            }
        }

        /// <summary>One move of the table's viewer when it must decide; false when there was nothing to do.</summary>
        private static bool Move(GameTable table, Random rng, ISet<ButtonKind> seen = null)
        {
            var game = table.Game;
            if (game == null || game.IsOver || !game.MustDecide || game.AwaitingAnswer) return false;
            table.Submit(Choose(Interaction.Create(game.View, game.Legal, game.Seat), rng, seen));
            return true;
        }

        /// <summary>Plays the hot-seat table on, confirming each handover, until the condition holds.</summary>
        private static int PlayHotseat(HotseatTable table, Random rng, Func<bool> until, ISet<ButtonKind> seen = null)
        {
            var handovers = 0;
            for (var i = 0; i < 20000 && !until(); i++)
            {
                if (table.HandoverPending)
                {
                    var decider = table.Decider;
                    table.ConfirmHandover();
                    Assert.Equal(decider, table.Viewer);
                    handovers++;
                }
                else if (!Move(table, rng, seen)) table.Tick();
            }
            Assert.True(until(), $"the game did not get there: {table.Game?.View?.Pending} at {table.Game?.View?.Step}");
            return handovers;
        }

        [Fact]
        public void ShippedCoreAndClientDataLoad()
        {
            LoadShipped(File.ReadAllText(Path.Combine(Resources, "german.json")), out var errors);
            Assert.Empty(errors);
            Assert.Equal(2, Content.Decks.Count);
            Assert.All(Content.Layout.SoulSlots, s => Assert.True(Content.Positions.HasSlot(s.Id)));
            Assert.Equal("Zug 3 – Anna", Content.Text.Get(TextKeys.TurnBanner, 3, "Anna"));
            Assert.NotNull(Content.Package.Hash);

            var root = Path.Combine(Resources, "Battlefields");
            var battlefields = BattlefieldCatalog.Load(File.ReadAllText(Path.Combine(root, "battlefields.json")),
                id => File.ReadAllText(Path.Combine(root, id, "battlefield.json")));
            Assert.Equal(BattlefieldKind.Plain, battlefields.Default.Kind);
            Assert.All(battlefields.All, b => Assert.True(Content.Text.Has(b.NameKey)));
        }

        [Fact]
        public void TextTableMissingAKeyIsRefusedNamingIt()
        {
            var german = JObject.Parse(File.ReadAllText(Path.Combine(Resources, "german.json")));
            ((JObject)german["texts"]).Remove(TextKeys.Pass);
            Assert.Null(LoadShipped(german.ToString(), out var errors));
            Assert.Contains(errors, e => e.Contains("'" + TextKeys.Pass + "'"));
        }

        [Fact]
        public void HotseatGamePlaysToItsEndWithHandovers()
        {
            var seen = new HashSet<ButtonKind>();
            using var table = HotseatTable.Start(Data, new[] { "Anna", "Ben" }, Data.Decks[0].Id, Data.Decks[1].Id,
                new MemoryAutosaveStore(), () => 7UL);
            var handovers = PlayHotseat(table, new Random(7), () => table.Game?.IsOver == true, seen);

            var view = table.Game.View;
            _out.WriteLine($"hotseat: winner {view.Winner}, reason {view.EndReason}, turn {view.TurnNumber}, handovers {handovers}");
            Assert.NotNull(view.EndReason);
            Assert.True(handovers > 2);
            Assert.Contains(ButtonKind.Done, seen);
            Assert.Contains(ButtonKind.SkipRecruit, seen);
        }

        [Fact]
        public void ComputerGamePlaysToItsEnd()
        {
            using var table = ComputerTable.Start(Data, "Anna", "Computer", Data.Decks[0].Id, Data.Decks[1].Id,
                BotLevel.Easy, new MemoryAutosaveStore(), () => 11UL);
            table.HoldComputer(false, 0);
            var rng = new Random(11);
            var end = DateTime.UtcNow.AddMinutes(3);
            while (!table.Game.IsOver)
            {
                Assert.True(DateTime.UtcNow < end, "the game against the computer did not end");
                if (!Move(table, rng)) { table.Tick(); Thread.Sleep(1); }
            }
            var view = table.Game.View;
            _out.WriteLine($"computer: winner {view.Winner}, reason {view.EndReason}, turn {view.TurnNumber}");
            Assert.NotNull(view.EndReason);
            Assert.Equal(PlayerId.P2, table.Computer.Seat);
        }

        [Fact]
        public void AutosaveResumesAtTheSamePointAndABrokenSaveIsRefused()
        {
            var store = new MemoryAutosaveStore();
            var rng = new Random(3);
            using var table = HotseatTable.Start(Data, new[] { "Anna", "Ben" }, Data.Decks[0].Id, Data.Decks[1].Id, store, () => 3UL);
            PlayHotseat(table, rng, () => table.Game?.View?.TurnNumber >= 2 && !table.HandoverPending);

            var save = LocalSave.FromJson(store.Load(), Data.Version);
            using var resumed = HotseatTable.Resume(Data, save, new MemoryAutosaveStore());
            resumed.ConfirmHandover();
            Assert.Equal(table.Viewer, resumed.Viewer);
            var (before, after) = (table.Game.View, resumed.Game.View);
            Assert.Equal((before.TurnNumber, before.Step, before.Self.HandCount, before.Self.DeckCount, before.Opponent.HandCount),
                (after.TurnNumber, after.Step, after.Self.HandCount, after.Self.DeckCount, after.Opponent.HandCount));
            Assert.Equal(table.Game.Legal.Count, resumed.Game.Legal.Count);
            PlayHotseat(resumed, rng, () => resumed.Game?.View?.TurnNumber >= 3);

            Assert.Throws<SaveGameException>(() => LocalSave.FromJson("{\"format\":\"eltatia-local-2\",\"record\":{},\"tokens\":[]}", Data.Version));
            Assert.Throws<SaveGameException>(() => LocalSave.FromJson("eltatia", Data.Version));
        }

        /// <summary>A match server in this process behind a WebSocket listener on a free loopback port.</summary>
        private sealed class Server : IDisposable
        {
            public readonly MatchServer Match = new MatchServer(new ServerOptions(), DataCatalog.Single(Data));
            private readonly WebSocketListener _listener = new WebSocketListener(IPAddress.Loopback, 0);

            public Server()
            {
                Match.Listen(_listener);
                _listener.Start();
            }

            public Uri Uri => new Uri($"ws://127.0.0.1:{_listener.Port}/ws");

            public void Dispose()
            {
                Match.Shutdown();
                _listener.Dispose();
            }
        }

        /// <summary>An online session as AppRoot builds one; <paramref name="links"/> collects the links it opens.</summary>
        private static OnlineSession Session(string name, IOnlineMemory memory, List<IConnection> links) =>
            new OnlineSession((uri, timeout) => WebSocketConnection.ConnectAsync(uri, ProtocolInfo.MaxServerMessage, timeout)
                    .ContinueWith(t => { lock (links) links.Add(t.Result); return (IConnection)t.Result; }),
                _ => true, memory, () => new ClientIdentity { Name = name, DataVersion = Data.Version, DataHash = Data.Package.Hash });

        /// <summary>Ticks the server and the sessions until the condition holds.</summary>
        private static void Until(Action tick, IEnumerable<OnlineSession> sessions, Func<bool> done, Action each = null)
        {
            var end = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                tick();
                foreach (var s in sessions) s.Tick(DateTime.UtcNow);
                each?.Invoke();
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void OnlineSessionsCreateJoinPlayDropAndResume()
        {
            using var server = new Server();
            var links = new List<IConnection>();
            var (annaMemory, benMemory) = (new MemoryOnlineMemory(), new MemoryOnlineMemory());
            var anna = Session("Anna", annaMemory, new List<IConnection>());
            var ben = Session("Ben", benMemory, links);
            var both = new[] { anna, ben };
            anna.Connect(server.Uri);
            ben.Connect(server.Uri);
            Until(server.Match.Tick, both, () => both.All(s => s.State == OnlineState.Live));

            anna.CreateMatch(Data.Decks[0].Id, new MatchSettings());
            Until(server.Match.Tick, both, () => anna.Connection.Seat != null);
            ben.JoinMatch(anna.Connection.Seat.Code, Data.Decks[1].Id);
            Until(server.Match.Tick, both, () => ben.Connection.Seat != null);
            Assert.Equal(ben.Connection.Seat.Token, benMemory.Token);
            anna.SetReady(true);
            ben.SetReady(true);
            Until(server.Match.Tick, both, () => both.All(s => s.Table.Game?.View != null));

            var rng = new Random(5);
            Action play = () => { foreach (var s in both) Move(s.Table, rng); };
            Until(server.Match.Tick, both, () => anna.Table.Game.View.TurnNumber >= 2, play);

            var seat = ben.Table.Viewer;
            lock (links) links[0].Close(CloseReason.Lost);
            Until(server.Match.Tick, both, () => ben.State == OnlineState.Interrupted);
            Until(server.Match.Tick, both, () => ben.State == OnlineState.Live && ben.Table.Game?.View != null);
            Assert.Equal(2, links.Count);
            Assert.Equal(seat, ben.Table.Viewer);
            var turn = ben.Table.Game.View.TurnNumber;
            Until(server.Match.Tick, both, () => ben.Table.Game.View.TurnNumber > turn, play);

            anna.Close();
            ben.Close();
            Assert.Equal(OnlineState.Closed, ben.State);
        }

        [Fact]
        public void PcHostTakesAnOnlineSessionFromLoopback()
        {
            using var host = new PcHost(Data, 0);
            var session = Session("Anna", new MemoryOnlineMemory(), new List<IConnection>());
            session.Connect(host.Local);
            Until(host.Tick, new[] { session }, () => session.State == OnlineState.Live);
            Assert.Equal(Data.Package.Hash, session.Connection.Welcome.DataHash);
            Assert.All(host.Addresses(), a => Assert.EndsWith($":{host.Port}/ws", a));
            session.Close();
        }

        [Fact]
        public void AnIllegalRulesDocumentIsRefused()
        {
            var texts = GameDataLoader.FromPackage(Content.Package, File.ReadAllText(Path.Combine(Resources, "positions.json")),
                File.ReadAllText(Path.Combine(Resources, "german.json")));
            texts.Rules = "{ \"Section2_3DrawCount\": 4, \"Section2_3KeepCount\": 6 }";
            Assert.Null(GameDataLoader.Load(texts, out var errors));
            Assert.Contains(errors, e => e.StartsWith("rules: Section2_3KeepCount"));
        }

        [Fact]
        public void TheDataCacheKeepsTheNewestThreeVersions()
        {
            var root = Path.Combine(Path.GetTempPath(), "eltatia-cache-" + Guid.NewGuid().ToString("N"));
            try
            {
                var cache = new OfficialDataCache(root);
                var server = OfficialDataCache.ServerKey(new Uri("ws://127.0.0.1:7777/ws"));
                for (var v = 1; v <= 4; v++) cache.Store(server, Content.Package.WithVersion(v));
                Assert.Equal(4, cache.Newest(server).Version);
                Assert.NotNull(cache.Get(server, 2, Content.Package.Hash));
                Assert.Null(cache.Get(server, 1));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void AnUnreachableServerFailsTheSession()
        {
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var session = Session("Anna", new MemoryOnlineMemory(), new List<IConnection>());
            session.Connect(new Uri($"ws://127.0.0.1:{port}/ws"));
            Until(() => { }, new[] { session }, () => session.State != OnlineState.Connecting);
            Assert.Equal(OnlineState.Failed, session.State);
            Assert.Null(session.Table.Game);
        }

        [Fact]
        public void GameLogWritesGermanAndThePlannerHidesTheOpponentsCards()
        {
            using var table = HotseatTable.Start(Data, new[] { "Anna", "Ben" }, Data.Decks[0].Id, Data.Decks[1].Id,
                new MemoryAutosaveStore(), () => 5UL);
            var log = new GameLog(Content.Text, new[] { "Anna", "Ben" }, Content.Cards);
            var viewer = PlayerId.P1;
            PlayHotseat(table, new Random(5), () => table.Game?.View?.TurnNumber >= 3 && table.HandoverPending && table.Decider == viewer);
            var events = table.ConfirmHandover();
            var facts = CardFacts.From(table.Game.Cards, table.Game.View);
            var lines = log.Describe(facts, viewer, events).Select(l => l.Text).ToList();
            var steps = PresentationPlanner.Plan(facts, viewer, events);

            Assert.Contains(lines, l => l.StartsWith("— Zug ") && l.EndsWith(": Ben —"));
            Assert.Contains("Ben zieht eine Karte.", lines);
            var opponentsHand = steps.OfType<MoveCardStep>().Where(m => m.Owner == viewer.Opponent && m.To.ZoneValue == ClientZone.Hand).ToList();
            Assert.NotEmpty(opponentsHand);
            Assert.All(opponentsHand, m => Assert.True(m.Card == null && m.Face == null && !m.FaceUp));
        }
    }
}

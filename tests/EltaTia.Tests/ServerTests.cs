/*
 * Tests the match server from the outside: clients connect over real WebSocket links to a server
 * in this process, and in one test to the built server program. The nested Host owns a server, its
 * listener and its clients, and its Until ticks them all until a condition holds. Pair brings two
 * clients to a started game, and Play makes random legal moves until a move count is reached or
 * every seat's game is over. Other tests cover refusals, the computer seat, reconnects, rematches,
 * restoring stored matches, data package transfer, the reconnect window on a manual clock, and
 * version checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using EltaTia.Server;
using Xunit;
using Xunit.Abstractions;

namespace EltaTia.Tests
{
    /// <summary>The match server as its users meet it: clients over WebSocket links on a free loopback port.</summary>
    public class ServerTests
    {
        /// <summary>
        /// The core data is loaded once and shared by all tests, and Deck picks a deck id by index.
        /// </summary>
        private static readonly GameData Data = DataPackage.FromFolder(CoreData.Folder, 1).Load(out _);
        private static string Deck(int i) => Data.Decks[i].Id;

        private readonly ITestOutputHelper _out;
        public ServerTests(ITestOutputHelper output) => _out = output;

        /// <summary>A server in this process behind a WebSocket listener, with its own clients.</summary>
        private sealed class Host : IDisposable
        {
            public readonly MatchServer Server;
            private readonly WebSocketListener _listener = new WebSocketListener(IPAddress.Loopback, 0);
            private readonly List<MatchConnection> _clients = new List<MatchConnection>();

            public Host(GameData data, IMatchStore store = null)
            {
                // Computer seats are allowed, limits are off so the tests can send moves without
                // pacing, and the computer's pause factor is set to zero.
                Server = new MatchServer(new ServerOptions { AllowComputer = true, EnforceLimits = false }, DataCatalog.Single(data), store) { ComputerPauseFactor = 0 };
                Server.Listen(_listener);
                _listener.Start();
            }

            /// <summary>
            /// The port the listener actually bound, since it was started with port 0.
            /// </summary>
            public int Port => _listener.Port;

            /// <summary>
            /// Clients claim the hash of the shared core data unless the caller passes another one.
            /// </summary>
            public MatchConnection Connect(string name, string hash = null, Func<DataPackage, bool> accept = null) =>
                Join(ServerTests.Connect(_listener.Port, name, hash ?? Data.Package.Hash, accept));

            public MatchConnection Join(MatchConnection c)
            {
                _clients.Add(c);
                return c;
            }

            /// <summary>Ticks the server and the clients until the condition holds.</summary>
            public void Until(Func<bool> done, Action each = null, int seconds = 60)
            {
                var end = DateTime.UtcNow.AddSeconds(seconds);
                while (!done())
                {
                    Assert.True(DateTime.UtcNow < end, "timed out");
                    Server.Tick();
                    // Each client is ticked with wall-clock time, working on a copy of the list.
                    foreach (var c in _clients.ToList()) c.Tick(DateTime.UtcNow);
                    each?.Invoke();
                    Thread.Sleep(1);
                }
            }

            public void Dispose()
            {
                // The server is shut down before its listener is disposed. The store test starts a
                // new host on the same store after this.
                Server.Shutdown();
                _listener.Dispose();
            }
        }

        /// <summary>
        /// Opens a WebSocket link to the given port, blocking until it connects or ten seconds
        /// pass, and wraps it in a client with the given name and data hash. Any offered package is
        /// accepted unless a callback is passed.
        /// </summary>
        private static MatchConnection Connect(int port, string name, string hash, Func<DataPackage, bool> accept = null) =>
            new MatchConnection(WebSocketConnection.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), ProtocolInfo.MaxServerMessage, TimeSpan.FromSeconds(10)).Result,
                new ClientIdentity { Name = name, DataVersion = 1, DataHash = hash }, accept ?? (_ => true), true, DateTime.UtcNow);

        /// <summary>A random legal move (never a concession) when this seat must decide and nothing is in flight.</summary>
        private static bool Move(MatchConnection c, Random rng)
        {
            var game = c.Game;
            // Returns false when there is no view yet, the seat does not have to decide, or an
            // earlier command still awaits its answer.
            if (game?.View == null || !game.MustDecide || game.AwaitingAnswer) return false;
            // Concede is taken out so that random play never ends the game early.
            var legal = game.Legal.Where(x => !(x is Concede)).ToList();
            if (legal.Count == 0) return false;
            c.Submit(legal[rng.Next(legal.Count)]);
            return true;
        }

        private static List<GameChange> Changes(MatchConnection c)
        {
            // Takes every queued change. Callers use it to clear the queue before an action, then
            // call it again to see only what that action caused.
            var all = new List<GameChange>();
            while (c.Game.TryTakeChange(out var change)) all.Add(change);
            return all;
        }

        /// <summary>Two clients seated in one match over the host, the game started.</summary>
        private static (MatchConnection A, MatchConnection B) Pair(Host host)
        {
            var a = host.Connect("Ada");
            var b = host.Connect("Bo");
            host.Until(() => a.Welcome != null && b.Welcome != null);
            a.CreateMatch(Deck(0));
            host.Until(() => a.Seat != null);
            // The code is sent in lower case, so joining must not depend on the code's case.
            b.JoinMatch(a.Seat.Code.ToLowerInvariant(), Deck(1));
            host.Until(() => b.Seat != null);
            a.SetReady(true);
            b.SetReady(true);
            host.Until(() => a.Game?.View != null && b.Game?.View != null);
            return (a, b);
        }

        private static void Play(Host host, Random rng, int moves, params MatchConnection[] seats)
        {
            int made = 0;
            // Moves are counted only when Move returns true. Play ends at the count or when every
            // seat's game is over.
            host.Until(() => made >= moves || seats.All(s => s.Game.Over != null), () => { foreach (var s in seats) if (Move(s, rng)) made++; });
        }

        private static string FindProgram()
        {
            var root = CoreData.Repo;
            // Picks Release or Debug by looking for a Release folder in the test's own base
            // directory.
            var config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
            return Path.Combine(root, "007_EltaTiaServer", "bin", config, "net10.0", "EltaTia.Server.dll");
        }

        [Fact]
        public void TheProgramSaysWhereItListensHostsAMatchAndStopsOnCtrlC()
        {
            var dir = Directory.CreateTempSubdirectory("eltatia-server-").FullName;
            var lines = new List<string>();
            ProcessStartInfo Start(int port)
            {
                // The server is started through dotnet with both output streams redirected, so
                // everything it prints can be checked.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                foreach (var arg in new[] { FindProgram(), "--port", port.ToString(), "--data", CoreData.Folder, "--catalog", Path.Combine(dir, "catalog"), "--store", Path.Combine(dir, "store") })
                    start.ArgumentList.Add(arg);
                return start;
            }

            // On a port another server holds: one line says so, and the program ends with an error code.
            var holder = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            holder.Start();
            // The first run gets the port held by holder, so it must fail right away. Its output
            // is read to the end before the process is waited on.
            using (var refused = Process.Start(Start(((IPEndPoint)holder.LocalEndpoint).Port)))
            {
                string said = refused.StandardOutput.ReadToEnd() + refused.StandardError.ReadToEnd();
                refused.WaitForExit();
                holder.Stop();
                Assert.NotEqual(0, refused.ExitCode);
                // The failure must be a single error line naming the address, with no exception
                // text.
                Assert.Matches(@"error: cannot listen on 127\.0\.0\.1:\d+: ", said);
                Assert.DoesNotContain("Exception", said);
            }

            // The second run uses port 0, and RunAgainst reads the real port from the program's
            // output.
            using var program = Process.Start(Start(0));
            try { RunAgainst(program, lines); }
            finally
            {
                // If an assertion failed before the interrupt, the process is killed so it does
                // not outlive the test. The temporary folder is deleted either way.
                if (!program.HasExited) program.Kill();
                Directory.Delete(dir, true);
            }
        }

        private void RunAgainst(Process program, List<string> lines)
        {
            // Both streams go into one list under a lock, since the handlers run on other threads
            // than the test.
            program.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            program.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            string Output() { lock (lines) return string.Join("\n", lines); }
            void Wait(Func<bool> done)
            {
                bool ok = false;
                // Waits at most 3000 times 10 ms, about thirty seconds, and shows all output
                // collected so far if the condition never holds.
                for (int i = 0; i < 3000 && !(ok = done()); i++) Thread.Sleep(10);
                Assert.True(ok, Output());
            }

            Wait(() => Regex.IsMatch(Output(), @"listening on ws://127\.0\.0\.1:\d+/ws"));
            int port = int.Parse(Regex.Match(Output(), @"127\.0\.0\.1:(\d+)/ws").Groups[1].Value);
            var a = Connect(port, "Ada", Data.Package.Hash);
            var b = Connect(port, "Bo", Data.Package.Hash);
            void Tick() { a.Tick(DateTime.UtcNow); b.Tick(DateTime.UtcNow); }
            Wait(() => { Tick(); return a.Welcome != null && b.Welcome != null; });
            a.CreateMatch(Deck(0));
            Wait(() => { Tick(); return a.Seat != null; });
            b.JoinMatch(a.Seat.Code, Deck(1));
            Wait(() => { Tick(); return b.Seat != null; });
            a.SetReady(true);
            b.SetReady(true);
            Wait(() => { Tick(); return a.Game?.View != null && b.Game?.View != null; });
            var rng = new Random(3);
            // Paced, as the server holds each client to 20 messages a second.
            for (int i = 0; i < 40; i++, Thread.Sleep(60)) Wait(() => { Tick(); return Move(a, rng) || Move(b, rng); });
            // Concede is sent only once Ada has no command waiting for an answer.
            Wait(() => { Tick(); return !a.Game.AwaitingAnswer; });
            a.Submit(new Concede());
            Wait(() => { Tick(); return a.Game.Over != null && b.Game.Over != null; });

            // Sends the program SIGINT, the same signal Ctrl+C sends in a terminal.
            Process.Start("kill", new[] { "-INT", program.Id.ToString() }).WaitForExit();
            Assert.True(program.WaitForExit(20000), Output());
            // After the timed wait, the untimed WaitForExit also waits for the asynchronous output
            // handlers to finish, so Output is complete.
            program.WaitForExit();
            _out.WriteLine(Output());
            Assert.Equal(0, program.ExitCode);
            // The output must log the match steps in order, ending with Bo's win by Ada's
            // concession and the stop.
            Assert.Matches(@"match \w{6} created by Ada[\s\S]*Bo joined[\s\S]*started: Ada against Bo[\s\S]*ended: Bo wins \(Conceded, Rules\)[\s\S]*stopped", Output());
        }

        [Fact]
        public void TwoClientsPlayByCodeEachSeeingOnlyItsOwnHandAndAMoveOutOfTurnIsRefused()
        {
            using var host = new Host(Data);
            var (a, b) = Pair(host);
            Assert.Equal(new[] { "Ada", "Bo" }, a.Game.Names);
            var rng = new Random(5);
            // Random moves go on until both seats hold cards in hand.
            host.Until(() => a.Game.View.Self.Hand.Count > 0 && b.Game.View.Self.Hand.Count > 0, () => { Move(a, rng); Move(b, rng); });
            foreach (var c in new[] { a, b })
            {
                Assert.NotEmpty(c.Game.View.Self.Hand);
                // Each card in a player's own hand carries its card id.
                Assert.All(c.Game.View.Self.Hand, card => Assert.NotNull(card.CardId.Value));
                // The opponent's hand is sent with no cards, only its count.
                Assert.Empty(c.Game.View.Opponent.Hand);
                Assert.True(c.Game.View.Opponent.HandCount > 0);
            }
            // Settled means only one player has a decision pending, no answer is outstanding on
            // either side, and both clients are at the same sequence number.
            bool Settled() => a.Game.View.Pending.Players.Count == 1 && !a.Game.AwaitingAnswer && !b.Game.AwaitingAnswer && a.Game.Seq == b.Game.Seq;
            host.Until(Settled, () => { if (!Settled()) { Move(a, rng); Move(b, rng); } });
            // The idle seat is the one that does not have to decide.
            var idle = a.Game.MustDecide ? b : a;
            Changes(idle);
            // Ending the phase out of turn must be refused for a reason other than Stale, so the
            // refusal comes from the rules and not from an outdated view.
            idle.Submit(new EndPhase());
            host.Until(() => !idle.Game.AwaitingAnswer);
            Assert.Contains(Changes(idle), c => c is Refused r && r.Code != "Stale");

            Play(host, rng, 300, a, b);
            host.Until(() => !a.Game.AwaitingAnswer);
            // If 300 moves did not end the game, Ada concedes, and a concession still counts as
            // cause Rules.
            if (a.Game.Over == null) a.Submit(new Concede());
            host.Until(() => a.Game.Over != null && b.Game.Over != null);
            // Both clients must agree on who won.
            Assert.Equal(a.Game.Over.Winner, b.Game.Over.Winner);
            Assert.Equal(GameOverCause.Rules, b.Game.Over.Cause);
        }

        [Fact]
        public void AWrongRoomCodeAndADeckTheRulesRefuseAreTurnedAway()
        {
            // A ten-card deck, added to the data so the server knows it but refuses to play it.
            var bad = new DeckList("tiny", "Tiny", Data.Decks[0].Cards.Take(10).ToList());
            using var host = new Host(new GameData(Data.Package, Data.Cards, Data.Layout, Data.Rules, Data.Decks.Append(bad).ToList(), 1));
            var a = host.Connect("Ada");
            host.Until(() => a.Welcome != null);
            a.JoinMatch("ZZZZZZ", Deck(0));
            host.Until(() => a.LastRefusal != null);
            Assert.Equal(LobbyError.UnknownCode, a.LastRefusal.Error);
            a.CreateMatch("tiny");
            // Waits until the refusal to the unknown code has been replaced by the answer to the
            // deck.
            host.Until(() => a.LastRefusal.Error != LobbyError.UnknownCode);
            Assert.Equal(LobbyError.InvalidDeck, a.LastRefusal.Error);
            Assert.Null(a.Seat);
        }

        [Fact]
        public void TheServersComputerSeatPlaysAMatchToItsEnd()
        {
            using var host = new Host(Data);
            var a = host.Connect("Ada");
            host.Until(() => a.Welcome != null);
            // The extra arguments seat the server's computer on the second seat, under the name
            // Rechner, using the second deck.
            a.CreateMatch(Deck(0), null, "Easy", Deck(1), "Rechner");
            host.Until(() => a.Seat != null);
            a.SetReady(true);
            host.Until(() => a.Game?.View != null);
            Assert.True(a.Game.AgainstComputer);
            Assert.Equal("Rechner", a.Game.Names[1]);
            var rng = new Random(9);
            // Only Ada is moved by the test, with up to 240 seconds for the computer to finish the
            // game with her.
            host.Until(() => a.Game.Over != null, () => Move(a, rng), 240);
            Assert.Equal(GameOverCause.Rules, a.Game.Over.Cause);
        }

        [Fact]
        public void AClientThatDropsReconnectsWithItsTokenAndPlaysOn()
        {
            using var host = new Host(Data);
            var (a, b) = Pair(host);
            var rng = new Random(11);
            Play(host, rng, 12, a, b);
            // Both clients settle at the same sequence number before the turn and seq are
            // recorded, so the resync can be compared against them.
            host.Until(() => !a.Game.AwaitingAnswer && !b.Game.AwaitingAnswer && a.Game.Seq == b.Game.Seq);
            var (turn, seen) = (a.Game.View.TurnNumber, a.Game.Seq);
            a.Close();
            host.Until(() => !b.Game.OpponentConnected);
            // Right after Ada drops, Bo is shown 120 seconds left for her return.
            Assert.Equal(120, b.Game.OpponentSecondsLeft);

            var again = host.Connect("Ada");
            again.Reconnect(a.Seat.Token);
            host.Until(() => again.Game?.View != null && b.Game.OpponentConnected);
            // The resync history has one entry for each sequence step Ada had already seen.
            Assert.Contains(Changes(again), c => c is Resynced r && r.History.Count == seen);
            Assert.Equal(turn, again.Game.View.TurnNumber);
            // Ada's own hand after the return has as many cards as Bo's view of it.
            Assert.Equal(b.Game.View.Opponent.HandCount, again.Game.View.Self.Hand.Count);
            int seq = again.Game.Seq;
            // Three more moves must raise the sequence number above the value after the return.
            Play(host, rng, 3, again, b);
            Assert.True(again.Game.Seq > seq);
        }

        [Fact]
        public void AfterGameOverBothAskForARematchAndANewGameStarts()
        {
            using var host = new Host(Data);
            var (a, b) = Pair(host);
            a.Submit(new Concede());
            host.Until(() => a.Game.Over != null && b.Game.Over != null);
            a.Rematch(true);
            // Bo sees Ada's wish for a rematch at index 0, the seat of the player who created the
            // match.
            host.Until(() => b.Game.RematchWanted[0]);
            // The queue is drained here, so the Restarted found later comes from the rematch.
            Changes(a);
            b.Rematch(true);
            host.Until(() => a.Game.Over == null && a.Game.View != null && b.Game.Over == null && b.Game.View != null);
            Assert.Contains(Changes(a), c => c is Restarted);
            Assert.True(a.Game.MustDecide || b.Game.MustDecide);
        }

        [Fact]
        public void AStoppedServerRestoresItsMatchesAndThePlayersReturnWithTheirTokens()
        {
            var store = Directory.CreateTempSubdirectory("eltatia-store-").FullName;
            // The match store writes to a folder, so a second server on the same folder can
            // restore the match.
            var host = new Host(Data, new FileMatchStore(store));
            var (a, b) = Pair(host);
            Play(host, new Random(13), 20, a, b);
            host.Until(() => !a.Game.AwaitingAnswer && !b.Game.AwaitingAnswer && a.Game.Seq == b.Game.Seq);
            // Turn, step and both hand sizes are captured to compare after the restore.
            var before = (a.Game.View.TurnNumber, a.Game.View.Step, a.Game.View.Self.Hand.Count, b.Game.View.Self.Hand.Count);
            var tokens = new[] { a.Seat.Token, b.Seat.Token };
            var seen = (A: a.Game.Seq, B: b.Game.Seq);
            // Disposing stops the first server and its listener, so both clients lose their links.
            host.Dispose();

            using var again = new Host(Data, new FileMatchStore(store));
            var a2 = again.Connect("Ada");
            var b2 = again.Connect("Bo");
            a2.Reconnect(tokens[0]);
            // Ada returns first, so she sees her opponent absent until Bo returns too.
            again.Until(() => a2.Game?.View != null && !a2.Game.OpponentConnected);
            b2.Reconnect(tokens[1]);
            again.Until(() => b2.Game?.View != null && a2.Game.OpponentConnected);
            // Each sees the earlier moves again, as a live match's return does.
            Assert.Contains(Changes(a2), c => c is Resynced r && r.History.Count == seen.A && r.History.Sum(h => h.Events.Count) > 0);
            Assert.Contains(Changes(b2), c => c is Resynced r && r.History.Count == seen.B);
            // The restored game must be at the same turn and step, with the same hand sizes, as
            // before the stop.
            Assert.Equal(before, (a2.Game.View.TurnNumber, a2.Game.View.Step, a2.Game.View.Self.Hand.Count, b2.Game.View.Self.Hand.Count));
            int seq = a2.Game.Seq;
            Play(again, new Random(17), 6, a2, b2);
            // A few more moves must be accepted after the restore.
            Assert.True(a2.Game.Seq > seq);
            Directory.Delete(store, true);
        }

        [Fact]
        public void AClientWithOtherDataReceivesThePackageConfirmsItAndIsWelcomed()
        {
            using var host = new Host(Data);
            DataPackage received = null;
            // The hash does not match the served data, so the server sends its package. The
            // callback records the package and accepts it.
            var a = host.Connect("Ada", "an older hash", p => { received = p; return true; });
            host.Until(() => a.Welcome != null);
            Assert.Equal(Data.Package.Hash, received.Hash);
            Assert.Equal(Data.Package.Hash, a.Welcome.DataHash);
            // After the package is accepted, the connection ends up ready and the welcome carries
            // the server's hash.
            Assert.Equal(ConnectionStage.Ready, a.Stage);
        }
        [Fact]
        public void AnAbsentPlayerLosesWhenTheReconnectWindowCloses()
        {
            // A manual clock lets the test move time forward without waiting.
            var clock = new ManualClock();
            var listener = new InProcessListener();
            var server = new MatchServer(new ServerOptions { EnforceLimits = false }, DataCatalog.Single(Data), null, null, clock);
            server.Listen(listener);
            // Clients are linked in-process under a fixed address string and start at the manual
            // clock's time.
            MatchConnection Open(string name) => new MatchConnection(listener.Connect("10.0.0.1:5000"),
                new ClientIdentity { Name = name, DataVersion = 1, DataHash = Data.Package.Hash }, _ => true, false, clock.UtcNow);
            var a = Open("Ada");
            var b = Open("Bo");
            // Three rounds of server and client ticks carry a message and its answer through.
            void Pump() { for (int i = 0; i < 3; i++) { server.Tick(); a.Tick(clock.UtcNow); b.Tick(clock.UtcNow); } }
            Pump();
            a.CreateMatch(Deck(0));
            Pump();
            b.JoinMatch(a.Seat.Code, Deck(1));
            Pump();
            a.SetReady(true);
            b.SetReady(true);
            Pump();
            a.Close();
            Pump();
            Assert.False(b.Game.OpponentConnected);
            // After 100 seconds the absent player has not lost. After 21 more, 121 in all, the
            // window has closed.
            clock.Advance(TimeSpan.FromSeconds(100));
            Pump();
            Assert.Null(b.Game.Over);
            clock.Advance(TimeSpan.FromSeconds(21));
            Pump();
            Assert.Equal(GameOverCause.Absent, b.Game.Over.Cause);
            // Bo wins because Ada did not come back in time.
            Assert.Equal(b.Game.Seat, b.Game.Over.Winner);
        }

        [Fact]
        public void AClientOfAnotherProtocolOrEngineIsRejected()
        {
            using var host = new Host(Data);
            // Two hellos: one with protocol 0, which the server is newer than, and one with an
            // engine version the server is older than.
            foreach (var (hello, serverNewer) in new[] { (new Hello { Protocol = 0, Name = "Alt" }, true), (new Hello { EngineVersion = "9.0.0", Name = "Neu" }, false) })
            {
                // A raw link is used instead of MatchConnection, so exactly the hello below is
                // sent.
                var link = WebSocketConnection.ConnectAsync(new Uri($"ws://127.0.0.1:{host.Port}/ws"), ProtocolInfo.MaxServerMessage, TimeSpan.FromSeconds(10)).Result;
                var replies = new System.Collections.Concurrent.ConcurrentQueue<Message>();
                link.Received += f => replies.Enqueue(Frames.DecodeMessage(f, ProtocolInfo.MaxServerMessage));
                link.Send(Frames.Encode(hello));
                // Ticks until the reply has arrived and the server has closed the link.
                host.Until(() => !replies.IsEmpty && !link.IsOpen);
                // The only reply must be a rejection for a version mismatch that says which side
                // is newer.
                var rejected = Assert.IsType<Rejected>(Assert.Single(replies));
                Assert.Equal(RejectReason.VersionMismatch, rejected.Reason);
                Assert.Equal(serverNewer, rejected.ServerNewer);
            }
        }
    }
}

/*
 * Runs the authoritative side of a two-seat card game over network connections. Transport threads
 * only queue closures in an inbox that has its own lock. Tick drains that inbox under the room
 * lock, enforces the connection timeouts and advances every match. A client passes through Hello,
 * an optional data download and Welcome, then creates or joins a lobby by code; when both seats
 * are ready, Start builds the engine. An accepted command goes through Play, Moved and Broadcast,
 * which record each seat's history for Resync and then save or end the match; stored running
 * matches are replayed back in at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Bot;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Events;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using Newtonsoft.Json.Linq;

namespace EltaTia.Server
{
    /// <summary>
    /// The authoritative match server: connections, lobbies by room code, running matches with
    /// their computer seats and clocks, and the match records. Transports deliver on their own
    /// threads; what they deliver waits in a queue until <see cref="Tick"/>, which does all the
    /// work under the room lock.
    /// </summary>
    public sealed class MatchServer
    {
        private readonly ServerOptions _options;
        private readonly DataCatalog _catalog;
        private readonly IMatchStore _store;
        private readonly IServerLog _log;
        private readonly IClock _clock;
        /// <summary>
        /// Room lock: the client list, the matches, the wrong-code record and every seat are
        /// touched only while it is held, which Tick, Shutdown, EngineOf and SetComputerHold take.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Guarded by its own lock, so transport threads can queue work without waiting for a Tick
        /// that holds the room lock.
        /// </summary>
        private readonly Queue<Action> _inbox = new Queue<Action>();
        private readonly List<Client> _clients = new List<Client>();
        /// <summary>
        /// Keyed by room code and holds lobbies, running matches and finished matches until Advance
        /// closes them.
        /// </summary>
        private readonly Dictionary<string, Match> _matches = new Dictionary<string, Match>();
        /// <summary>
        /// Per address, the times of join attempts with unknown codes; WrongCodes prunes each list
        /// to the last minute before it is used.
        /// </summary>
        private readonly Dictionary<string, List<DateTime>> _wrongCodes = new Dictionary<string, List<DateTime>>();
        /// <summary>
        /// Client numbers start at 1 and are only advanced under the inbox lock.
        /// </summary>
        private int _nextClient;
        /// <summary>
        /// A single instant taken at the start of Tick or Shutdown, so every timeout, clock and
        /// timestamp in one pass compares against the same time.
        /// </summary>
        private DateTime _now;

        /// <summary>Stretches the pauses of the computer seats; zero lets them answer at once.</summary>
        public double ComputerPauseFactor { get; set; } = 1;

        /// <summary>Raised with the reproduction bundle when the engine of a match fails.</summary>
        public event EventHandler<string> EngineFailed;

        /// <summary>A server over the catalog; with a store, the running matches it holds are restored.</summary>
        public MatchServer(ServerOptions options, DataCatalog catalog, IMatchStore store = null, IServerLog log = null, IClock clock = null)
        {
            _options = options ?? new ServerOptions();
            _catalog = catalog;
            _store = store;
            _log = log ?? NullLog.Instance;
            _clock = clock ?? SystemClock.Instance;
            // Set here so that a restored match stamps its away seats and pauses its clock at
            // construction time.
            _now = _clock.UtcNow;
            if (_store == null) return;
            // Load problems reported through the callback are logged; each loaded record is
            // replayed into a running match whose human seats wait for their tokens.
            foreach (var record in _store.LoadRunning(p => _log.Error("store: " + p))) Restore(record);
        }

        /// <summary>Takes the connections the listener accepts.</summary>
        public void Listen(IListener listener) => listener.Accepted += connection =>
        {
            // Accepted fires on a transport thread: the client object is built at once, but
            // joining the client list is queued so that the list is only changed under the room
            // lock.
            lock (_inbox)
            {
                // The connect time comes straight from the clock because _now only moves inside
                // Tick and Shutdown.
                var client = new Client(connection, ++_nextClient, _clock.UtcNow);
                _inbox.Enqueue(() => _clients.Add(client));
                // Frames and the close become queued work, and they run after the queued Add
                // because the inbox is first in, first out.
                connection.Received += frame => Post(() => Receive(client, frame));
                connection.Closed += reason => Post(() => Drop(client));
            }
        };

        /// <summary>Handles what arrived, then runs the timers, clocks and computer seats.</summary>
        public void Tick()
        {
            lock (_gate)
            {
                _now = _clock.UtcNow;
                // Next is called again on every turn, so work posted by transports while the drain
                // is running is handled in this same Tick.
                for (var next = Next(); next != null; next = Next()) next();
                if (_options.EnforceLimits)
                    foreach (var c in _clients.ToList())
                    {
                        // A client not welcomed within HelloTimeout is kicked as a protocol error;
                        // otherwise one silent for longer than IdleTimeout is kicked as lost.
                        if (!c.Welcomed && _now - c.ConnectedAt > _options.HelloTimeout) Kick(c, CloseReason.ProtocolError);
                        else if (_now - c.LastReceived > _options.IdleTimeout) Kick(c, CloseReason.Lost);
                    }
                // A copy of the list, because Advance can close matches and remove them from the
                // dictionary.
                foreach (var match in _matches.Values.ToList()) Advance(match);
            }
        }

        /// <summary>Saves the running matches and closes every connection.</summary>
        public void Shutdown()
        {
            lock (_gate)
            {
                _now = _clock.UtcNow;
                // Only running matches are saved; lobbies and finished matches are not kept across
                // a restart.
                var running = _matches.Values.Where(m => m.Phase == MatchPhase.Running).ToList();
                running.ForEach(Save);
                foreach (var client in _clients.ToList())
                {
                    // Unlinking first makes the Drop inside Kick find no seat, so a running match
                    // is not marked away or paused and a lobby is not vacated; the saved state
                    // stays as it was.
                    client.Seat = null;
                    client.Match = null;
                    // The notice goes out before the kick because SendJson skips a client once it
                    // is marked closed.
                    Send(client, new ServerNotice { Kind = "Shutdown" });
                    Kick(client, CloseReason.Shutdown);
                }
                _log.Info($"shutdown: {running.Count} running match(es) saved");
            }
        }

        /// <summary>The engine of a match, or null.</summary>
        public GameEngine EngineOf(string code)
        {
            // Gives back the live engine of any match that still sits in the dictionary, whatever
            // its phase.
            lock (_gate) return code != null && _matches.TryGetValue(code, out var match) ? match.Engine : null;
        }

        /// <summary>Holds or releases the computer seats of a match.</summary>
        public void SetComputerHold(string code, bool hold)
        {
            lock (_gate)
            {
                if (code == null || !_matches.TryGetValue(code, out var match)) return;
                // Only computer seats carry a brain; Hold is read by the brain when it is ticked.
                foreach (var seat in match.Seats.Where(s => s != null && s.IsComputer)) seat.Brain.Hold = hold;
            }
        }

        private void Post(Action action)
        {
            lock (_inbox) _inbox.Enqueue(action);
        }

        private Action Next()
        {
            lock (_inbox) return _inbox.Count > 0 ? _inbox.Dequeue() : null;
        }

        // ------------------------------------------------------------------ connections

        private void Receive(Client client, byte[] frame)
        {
            // Work queued before a kick can still run, so a frame from a client already marked
            // closed is dropped.
            if (client.Closed) return;
            // Any frame counts against the idle timeout, even one that is refused below.
            client.LastReceived = _now;
            if (_options.EnforceLimits)
            {
                // A fixed window that restarts once a second has passed since it began; with a
                // limit of 20, the 21st frame within one window kicks the client.
                if (_now - client.RateWindow >= TimeSpan.FromSeconds(1)) { client.RateWindow = _now; client.RateCount = 0; }
                if (++client.RateCount > _options.MaxMessagesPerSecond) { Kick(client, CloseReason.ProtocolError); return; }
            }
            JObject json;
            // The frame is decoded with the size cap for client messages, and a frame that cannot
            // be decoded closes the connection.
            try { json = Frames.Decode(frame, ProtocolInfo.MaxClientMessage); }
            catch (ProtocolException e)
            {
                _log.Info($"{client}: {e.Message}");
                Kick(client, CloseReason.ProtocolError);
                return;
            }
            Message message;
            // Once seated, card ids in the message are read through the seat's own mask; before
            // that WireIds.Same reads them.
            try { message = MessageJson.FromJson(json, client.Seat != null ? client.Seat.Mask : (IIdReader)WireIds.Same); }
            catch (Exception e) when (e is ProtocolException || e is FormatException || e is UnknownCardException)
            {
                // A command that cannot be read is refused like one the engine refuses.
                if (json["m"] is JValue { Value: "Submit" })
                    Send(client, new SubmitRejected
                    {
                        Seq = json["seq"]?.Type == JTokenType.Integer ? (int)json["seq"] : 0,
                        Code = e is UnknownCardException ? "UnknownCard" : "InvalidCommand",
                    });
                else Send(client, new ErrorMessage { Detail = e.Message });
                // A message that decodes but cannot be read is answered, not kicked: a Submit gets
                // a SubmitRejected that echoes its seq (0 when the seq is missing or not an
                // integer), and anything else gets an ErrorMessage.
                return;
            }
            Handle(client, message);
        }

        private void Handle(Client client, Message message)
        {
            // Before Welcome, only one Hello (Name is still null) or a DataReady while data is
            // awaited is allowed; anything else rejects and closes.
            if (!client.Welcomed)
            {
                // Greet sets Name, so a second Hello sent while data is awaited counts as a bad
                // hello.
                if (message is Hello hello && client.Name == null) Greet(client, hello);
                else if (message is DataReady ready && client.AwaitingData) Confirm(client, ready);
                else Reject(client, RejectReason.BadHello, "the first message must be Hello.");
                return;
            }
            switch (message)
            {
                case CreateMatch x: Create(client, x); break;
                case JoinMatch x: Join(client, x); break;
                case SetReady x: Ready(client, x.Ready); break;
                case Submit x: Take(client, x); break;
                case Reconnect x: Return(client, x.Token); break;
                case Leave _: Leave(client); break;
                case Rematch x: WantRematch(client, x.Wanted); break;
                case Ping x: Send(client, new Pong { Time = x.Time }); break;
                // A late DataReady after Welcome is ignored.
                case DataReady _: break;
                default: Send(client, new ErrorMessage { Detail = message.GetType().Name + " is not expected here." }); break;
            }
        }

        private void Greet(Client client, Hello hello)
        {
            // Blank names become "Player"; others are trimmed.
            client.Name = string.IsNullOrWhiteSpace(hello.Name) ? "Player" : hello.Name.Trim();
            if (hello.Protocol != ProtocolInfo.Version)
            {
                // ServerNewer is true when the client speaks a lower protocol number, for example
                // client 3 against server 4.
                Reject(client, RejectReason.VersionMismatch, $"protocol {hello.Protocol}; the server speaks {ProtocolInfo.Version}.",
                    hello.Protocol < ProtocolInfo.Version);
                return;
            }
            if (hello.EngineVersion != GameEngine.Version)
            {
                // The engine versions are compared as Version values; a client string that does
                // not parse gives ServerNewer false.
                Reject(client, RejectReason.VersionMismatch, $"engine {hello.EngineVersion}; the server runs {GameEngine.Version}.",
                    Version.TryParse(hello.EngineVersion, out var theirs) && theirs < Version.Parse(GameEngine.Version));
                return;
            }
            // This client is already in the list, so it is left out of both counts: the total cap
            // and the per-address cap.
            if (_options.EnforceLimits && (_clients.Count(c => c != client) >= _options.MaxConnections
                || _clients.Count(c => c != client && c.Address == client.Address) >= _options.MaxConnectionsPerAddress))
            {
                Reject(client, RejectReason.ServerFull, null);
                return;
            }
            var data = _catalog.Current;
            // A test game holds no package and sends no hash: it plays with what it has.
            if (hello.DataHash == null || data.Package == null || hello.DataHash == data.Package.Hash)
            {
                client.DataHash = hello.DataHash;
                Welcome(client);
                return;
            }
            // This flag is what lets Handle accept DataReady from a client that is not yet
            // welcomed.
            client.AwaitingData = true;
            Send(client, new Data { Package = data.Package });
        }

        private void Confirm(Client client, DataReady ready)
        {
            var data = _catalog.Current;
            // A DataReady that names another version than the current one gets the current package
            // again, and the client stays waiting.
            if (ready.Version != data.Version)
            {
                Send(client, new Data { Package = data.Package });
                return;
            }
            // From here on the client is known to hold the current package.
            client.DataHash = data.Package.Hash;
            Welcome(client);
        }

        private void Welcome(Client client)
        {
            var data = _catalog.Current;
            client.AwaitingData = false;
            // Every message after this point goes through the switch in Handle.
            client.Welcomed = true;
            Send(client, new Welcome
            {
                ServerBuild = _options.Build, DataVersion = data.Version, DataHash = data.Package?.Hash, DownloadUrl = _options.DownloadUrl,
            });
        }

        private void Reject(Client client, RejectReason reason, string detail, bool serverNewer = false)
        {
            // Rejection always ends the connection, after a Rejected that carries the reason and
            // the download link.
            _log.Info($"{client} rejected: {reason} {detail}");
            Send(client, new Rejected { Reason = reason, ServerNewer = serverNewer, DownloadUrl = _options.DownloadUrl, Detail = detail });
            Kick(client, CloseReason.Closed);
        }

        private void Kick(Client client, CloseReason reason)
        {
            // State is cleaned up before the transport is closed; the Drop posted by the Closed
            // event later finds the client closed and returns.
            Drop(client);
            client.Connection.Close(reason);
        }

        /// <summary>The connection is gone: a lobby seat is given up, a seat in play waits for its return.</summary>
        private void Drop(Client client)
        {
            // Drop can arrive twice, once from a kick and once from the transport's Closed event,
            // and this flag makes the second one do nothing.
            if (client.Closed) return;
            client.Closed = true;
            _clients.Remove(client);
            var seat = client.Seat;
            var match = client.Match;
            if (seat == null) return;
            // Unlinking before Vacate or Close means the departed client gets none of the lobby
            // messages that follow.
            Detach(client);
            if (match.Phase == MatchPhase.Lobby) Vacate(match, seat);
            else if (match.Phase == MatchPhase.Running)
            {
                // In play the seat is kept: it is marked away, the clock stops and the opponent
                // learns how many seconds remain for the return; a finished match only loses the
                // link.
                seat.AwaySince = _now;
                match.Clock.Pause(_now);
                Tell(match.SeatOf(seat.Player.Opponent),
                    new OpponentStatus { Connected = false, SecondsLeft = (int)_options.ReconnectWindow.TotalSeconds });
                _log.Info($"match {match.Code}: {seat.Name} is away");
            }
        }

        private static void Detach(Client client)
        {
            // Clears both directions of the client–seat link.
            if (client.Seat != null) client.Seat.Client = null;
            client.Seat = null;
            client.Match = null;
        }

        // ------------------------------------------------------------------ lobby

        private void Create(Client client, CreateMatch x)
        {
            // Busy refuses a client already seated in an unfinished match and silently leaves a
            // finished one.
            if (Busy(client)) return;
            // MaxMatches counts every entry in the dictionary, including lobbies and finished
            // matches still lingering.
            if (_options.EnforceLimits && _matches.Count >= _options.MaxMatches) { Refuse(client, LobbyError.ServerFull, null); return; }
            var data = _catalog.Current;
            BotLevel level = default;
            // A computer opponent is refused when the options forbid it or when its name is not a
            // BotLevel.
            if (x.Computer != null && (!_options.AllowComputer || !Enum.TryParse(x.Computer, out level)))
            {
                Refuse(client, LobbyError.NoComputer, x.Computer);
                return;
            }
            // The player's deck is checked first; with a computer, its deck is checked too and
            // defaults to the player's deck id.
            var problem = DeckProblem(data, x.DeckId) ?? (x.Computer != null ? DeckProblem(data, x.ComputerDeckId ?? x.DeckId) : null);
            if (problem != null) { Refuse(client, LobbyError.InvalidDeck, problem); return; }

            string code;
            // Codes are drawn until one is free in the dictionary.
            do code = Secrets.NewCode(); while (_matches.ContainsKey(code));
            // The match keeps the catalog data current at creation, and later deck checks and the
            // engine use that data.
            var match = new Match { Code = code, Settings = x.Settings ?? new MatchSettings(), Phase = MatchPhase.Lobby, Data = data, CreatedAt = _now };
            // The creator always takes P1 at seat index 0.
            var token = Sit(client, match, PlayerId.P1, x.DeckId);
            // A computer fills seat 1 already ready and with no client or token, so the match
            // starts as soon as the creator is ready.
            if (x.Computer != null)
                match.Seats[1] = new Seat
                {
                    Player = PlayerId.P2, Name = x.ComputerName ?? level.ToString(), DeckId = x.ComputerDeckId ?? x.DeckId,
                    Computer = level, Ready = true, Brain = new ComputerBrain(level),
                };
            _matches[code] = match;
            _log.Info($"match {code} created by {client.Name}" + (x.Computer != null ? $" against the computer ({level})" : ""));
            // The plain token goes only to this client; the seat keeps just its hash, and Return
            // matches against that hash.
            Send(client, new Seated { Code = code, Token = token });
            SendLobby(match);
        }

        private void Join(Client client, JoinMatch x)
        {
            if (Busy(client)) return;
            var attempts = _options.EnforceLimits ? WrongCodes(client.Address) : null;
            // With a limit of 5, the sixth join within a minute after five unknown codes is
            // refused even if the code is right, until the oldest failure is older than a minute.
            if (attempts != null && attempts.Count >= _options.MaxWrongCodesPerMinute) { Refuse(client, LobbyError.TooManyAttempts, null); return; }
            // Codes are normalized before lookup, so the form typed by the player need not match
            // the stored key exactly.
            if (!_matches.TryGetValue(Secrets.NormalizeCode(x.Code), out var match))
            {
                attempts?.Add(_now);
                Refuse(client, LobbyError.UnknownCode, x.Code);
                return;
            }
            if (match.Phase != MatchPhase.Lobby) { Refuse(client, LobbyError.NotInLobby, null); return; }
            // Seat 1 may already hold a human or a computer.
            if (match.Seats[1] != null) { Refuse(client, LobbyError.MatchFull, null); return; }
            var problem = DeckProblem(match.Data, x.DeckId);
            if (problem != null) { Refuse(client, LobbyError.InvalidDeck, problem); return; }
            // A joiner always takes P2 at seat index 1.
            var token = Sit(client, match, PlayerId.P2, x.DeckId);
            _log.Info($"match {match.Code}: {client.Name} joined");
            Send(client, new Seated { Code = match.Code, Token = token });
            SendLobby(match);
        }

        /// <summary>True, after refusing, when the client already sits in a match that is not over.</summary>
        private bool Busy(Client client)
        {
            if (client.Seat == null) return false;
            if (client.Match.Phase != MatchPhase.Finished) { Refuse(client, LobbyError.AlreadySeated, client.Match.Code); return true; }
            // A seat in a finished match is given up so that the client can sit in a new one.
            Leave(client);
            return false;
        }

        private List<DateTime> WrongCodes(string address)
        {
            if (!_wrongCodes.TryGetValue(address, out var list)) _wrongCodes[address] = list = new List<DateTime>();
            // Pruned on every call, so the count is always the wrong codes of the last minute.
            list.RemoveAll(t => _now - t > TimeSpan.FromMinutes(1));
            return list;
        }

        private static string DeckProblem(GameData data, string deckId)
        {
            var deck = data.Decks.FirstOrDefault(d => d.Id == deckId);
            // Deck ids are matched exactly against the data the match was created with.
            if (deck == null) return $"there is no deck '{deckId}'.";
            var errors = DeckValidator.Validate(deck.Cards, data.Cards, data.Rules);
            // All validator errors are joined into one text; null means the deck is playable.
            return errors.Count > 0 ? string.Join(" ", errors) : null;
        }

        private static string Sit(Client client, Match match, PlayerId player, string deckId)
        {
            // The token is returned to the caller and only its hash is stored in the seat.
            var token = Secrets.NewToken();
            var seat = new Seat { Player = player, Name = client.Name, DeckId = deckId, TokenHash = Secrets.Hash(token), Client = client };
            match.Seats[player.Index] = seat;
            client.Seat = seat;
            client.Match = match;
            return token;
        }

        private void Ready(Client client, bool ready)
        {
            // Ready is only accepted from a seated client whose match is still a lobby.
            if (client.Seat == null || client.Match.Phase != MatchPhase.Lobby) { Refuse(client, LobbyError.NotInLobby, null); return; }
            client.Seat.Ready = ready;
            var match = client.Match;
            // Start needs both seats filled and ready; otherwise everyone sees the changed lobby.
            if (match.Seats.All(s => s != null && s.Ready)) Start(match);
            else SendLobby(match);
        }

        /// <summary>A seat leaves its lobby; the creator's leaving closes it.</summary>
        private void Vacate(Match match, Seat seat)
        {
            // The creator's leaving closes the lobby for everyone; a joiner's leaving frees seat 1
            // and refreshes the lobby.
            if (seat.Player == PlayerId.P1) Close(match, "the creator left.");
            else
            {
                match.Seats[seat.Player.Index] = null;
                SendLobby(match);
            }
        }

        private void Close(Match match, string why)
        {
            // The match leaves the dictionary first; connected humans are told only when it was a
            // lobby, and are then unlinked.
            _matches.Remove(match.Code);
            foreach (var seat in match.Humans.Where(s => s.Client != null).ToList())
            {
                var client = seat.Client;
                if (match.Phase == MatchPhase.Lobby) Refuse(client, LobbyError.Closed, why);
                Detach(client);
            }
            // Finished matches are closed without a log line.
            if (match.Phase == MatchPhase.Lobby) _log.Info($"match {match.Code} closed: {why}");
        }

        private void Refuse(Client client, LobbyError error, string detail) => Send(client, new LobbyRefused { Error = error, Detail = detail });

        private void SendLobby(Match match)
        {
            var seats = match.Seats.Where(s => s != null).ToList();
            // Connected shows whether a client is present for the seat.
            var shown = seats.Select(s => new LobbySeat { Name = s.Name, Ready = s.Ready, Connected = s.Present }).ToList();
            for (int i = 0; i < seats.Count; i++)
                Tell(seats[i], new Lobby { Code = match.Code, Settings = match.Settings, Seats = shown, You = i });
        }

        // ------------------------------------------------------------------ play

        private void Start(Match match)
        {
            var data = match.Data;
            // A Seeds function in the options fixes the seeds; otherwise each game gets a new
            // random seed.
            ulong seed = _options.Seeds != null ? _options.Seeds() : Secrets.NewSeed();
            // Decks are taken by id from the match data; Create and Join checked them against that
            // same data.
            match.Engine = GameEngine.Create(data.Cards, data.Layout, data.Rules, DeckOf(data, match.Seats[0]), DeckOf(data, match.Seats[1]), seed);
            match.Phase = MatchPhase.Running;
            match.StartedAt = _now;
            // The default cause; host endings pass their own cause through Moved to End.
            match.Cause = GameOverCause.Rules;
            // A new clock per game, so a rematch starts with fresh time.
            match.Clock = new MatchClock(match.Settings.TimeLimit);
            match.Clock.Update(match.Engine, _now);
            // Every seat, computer ones included, is reset before the first update.
            foreach (var seat in match.Seats) seat.ResetForGame();
            foreach (var seat in match.Humans) Tell(seat, Started(match, seat));
            // An empty first update gives each human its view, its legal commands and its clock,
            // and starts its history.
            Broadcast(match, Array.Empty<GameEvent>(), null, null);
            // Saved at once so that a restart can restore even a game with no moves yet.
            Save(match);
            _log.Info($"match {match.Code} started: {match.Seats[0].Name} against {match.Seats[1].Name}");
        }

        private static IReadOnlyList<CardId> DeckOf(GameData data, Seat seat) => data.Decks.First(d => d.Id == seat.DeckId).Cards;

        /// <summary>
        /// Used both when the game starts and inside Resync, so a returning client gets the same
        /// header.
        /// </summary>
        private static GameStarted Started(Match match, Seat seat) => new GameStarted
        {
            Seat = seat.Player, Settings = match.Settings, Names = new[] { match.Seats[0].Name, match.Seats[1].Name },
            DataVersion = match.Data.Version, AgainstComputer = match.AgainstComputer,
        };

        private void Take(Client client, Submit submit)
        {
            var seat = client.Seat;
            // Submissions outside a running match are refused with NotPlaying, echoing the
            // client's seq.
            if (seat == null || client.Match.Phase != MatchPhase.Running) { Send(client, new SubmitRejected { Seq = submit.Seq, Code = "NotPlaying" }); return; }
            // A command decided on an older state is refused; only a concession is always meant.
            if (submit.Basis != seat.Seq && !(submit.Command is Concede)) { Send(client, new SubmitRejected { Seq = submit.Seq, Code = "Stale" }); return; }
            Play(client.Match, seat, submit.Command, submit.Seq);
        }

        /// <summary>Submits for a seat; false when the engine refused.</summary>
        private bool Play(Match match, Seat seat, Command command, int? answers)
        {
            SubmitResult result;
            // Only the engine's own failure is caught here; it finishes the match with an error
            // cause.
            try { result = match.Engine.Submit(seat.Player, command); }
            catch (EngineFailureException e)
            {
                Fail(match, e);
                // True after a failure so the computer loop does not try a fallback on a finished
                // match.
                return true;
            }
            if (!result.Accepted)
            {
                // Only a client's submission carries a seq to answer; refused computer or timeout
                // moves are reported only through the return value.
                if (answers.HasValue) Tell(seat, new SubmitRejected { Seq = answers.Value, Code = result.Rejection.ToString() });
                return false;
            }
            Moved(match, result.Events, seat, answers, GameOverCause.Rules);
            return true;
        }

        private void Moved(Match match, IReadOnlyList<GameEvent> events, Seat mover, int? answers, GameOverCause cause)
        {
            // The clock is brought up to date from the engine after every accepted move, before
            // the updates that report it are built.
            match.Clock.Update(match.Engine, _now);
            Broadcast(match, events, mover, answers);
            // A finished game is recorded through End and the store's Finish; otherwise the
            // running state is saved.
            if (match.Engine.State.IsGameOver) End(match, cause);
            else Save(match);
        }

        /// <summary>Each human seat's update, in its own numbers; kept in its history even while it is away.</summary>
        private void Broadcast(Match match, IReadOnlyList<GameEvent> events, Seat mover, int? answers)
        {
            // Only human seats get updates; computer seats read the engine themselves.
            foreach (var seat in match.Humans)
            {
                // Events are filtered per player, and only the mover's update answers its seq.
                var update = UpdateJson(match, seat, match.Engine.FilterEvents(events, seat.Player), seat == mover ? answers : null);
                // The history keeps copies of the events and the known cards only; Resync sends
                // them back unchanged, even to a seat that was away when they were made.
                seat.History.Add(new JObject { ["events"] = update["events"].DeepClone(), ["known"] = update["known"].DeepClone() });
                if (seat.Client != null) SendJson(seat.Client, update);
            }
        }

        private JObject UpdateJson(Match match, Seat seat, IReadOnlyList<GameEvent> events, int? answers)
        {
            var engine = match.Engine;
            var view = engine.GetView(seat.Player);
            // No legal commands once the game is over.
            var legal = engine.State.IsGameOver ? new List<Command>() : engine.GetLegalCommands(seat.Player).ToList();
            // The seat may name what it sees and what it may act on (a leader is chosen from the deck).
            var offered = legal.SelectMany(CommandCards.Of).ToList();
            var visible = view.AllVisibleCards().Select(c => c.Id).Concat(offered).ToList();
            var revealed = Reveals.In(events, seat.Player).ToList();
            // Begin and End bracket the serialization: the mask must be begun before ToJson writes
            // ids and ended after it.
            seat.Mask.Begin(visible, revealed);
            // The cards the events showed or the commands offer, for when they are out of sight; written in the seat's numbers.
            var known = new Dictionary<int, CardId>();
            // Maps each revealed or offered instance to its card, so the client can name cards it
            // cannot see in its view.
            foreach (var id in revealed.Concat(offered)) known[id.Value] = engine.State.Instance(id).CardId;
            var update = new Update
            {
                Seq = ++seat.Seq, Answers = answers, View = view, Events = events.ToList(), Known = known, Legal = legal,
                Clock = match.Clock.StateFor(seat.Player, _now),
            };
            var json = MessageJson.ToJson(update, seat.Mask);
            seat.Mask.End(visible);
            return json;
        }

        private void End(Match match, GameOverCause cause)
        {
            // FinishedAt starts the linger time after which Advance closes the match.
            match.Phase = MatchPhase.Finished;
            match.FinishedAt = _now;
            match.Cause = cause;
            var over = Over(match);
            foreach (var seat in match.Humans) Tell(seat, over);
            // Reads, for example, "<name> wins (Reason, Cause)", or "no winner (…)" when the
            // engine has no winner.
            var outcome = (over.Winner is { } w ? match.SeatOf(w).Name + " wins" : "no winner") + $" ({over.Reason}, {cause})";
            // Only IO and access errors from the store are logged and swallowed; the players have
            // already been told.
            try { _store?.Finish(match.ToRecord(), outcome); }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { _log.Error($"match {match.Code}: {e.Message}"); }
            _log.Info($"match {match.Code} ended: {outcome}");
        }

        private static GameOver Over(Match match) => new GameOver
        {
            Winner = match.Engine.State.Winner, Reason = match.Engine.State.EndReason ?? EndReason.Aborted, Cause = match.Cause,
        };

        private void Fail(Match match, EngineFailureException e)
        {
            // The inner exception's message is logged when there is one.
            _log.Error($"match {match.Code}: the engine failed: {e.InnerException?.Message ?? e.Message}");
            match.Phase = MatchPhase.Finished;
            match.FinishedAt = _now;
            match.Cause = GameOverCause.Error;
            foreach (var seat in match.Humans) Tell(seat, new GameOver { Winner = null, Reason = EndReason.Aborted, Cause = GameOverCause.Error });
            try { _store?.Finish(match.ToRecord(), "engine failure"); }
            catch (Exception io) when (io is System.IO.IOException || io is UnauthorizedAccessException) { _log.Error($"match {match.Code}: {io.Message}"); }
            // Handlers receive the reproduction bundle as JSON, or the exception text when no
            // bundle is attached.
            EngineFailed?.Invoke(this, e.Bundle?.ToJson() ?? e.ToString());
        }

        /// <summary>The host ends the match: the one who stayed wins, or nobody when both are gone.</summary>
        private void EndBy(Match match, PlayerId? winner, GameOverCause cause)
        {
            SubmitResult result;
            // With a winner the reason is Disconnected; with none it is Aborted.
            try { result = match.Engine.EndMatch(winner, winner.HasValue ? EndReason.Disconnected : EndReason.Aborted); }
            catch (EngineFailureException e)
            {
                Fail(match, e);
                return;
            }
            // No mover and no seq to answer; the cause given here reaches End when the engine
            // reports the game over.
            Moved(match, result.Events, null, null, cause);
        }

        private void Advance(Match match)
        {
            switch (match.Phase)
            {
                case MatchPhase.Lobby:
                    // Lobbies expire counted from their creation, whether or not anyone is ready.
                    if (_now - match.CreatedAt > _options.LobbyExpiry) Close(match, "the lobby expired.");
                    break;
                case MatchPhase.Finished:
                    // Finished matches stay for rematches and returns until FinishedLinger has
                    // passed.
                    if (_now - match.FinishedAt > _options.FinishedLinger) Close(match, null);
                    break;
                case MatchPhase.Running:
                    var away = match.Humans.Where(s => s.AwaySince != null).ToList();
                    foreach (var seat in away)
                        if (match.SeatOf(seat.Player.Opponent).Present && _now - seat.AwaySince.Value > _options.ReconnectWindow)
                        {
                            EndBy(match, seat.Player.Opponent, GameOverCause.Absent);
                            return;
                        }
                    // While any human is away, timeouts and computer moves are frozen.
                    if (away.Count > 0)
                    {
                        // With both away, the timeout counts from the later departure, so both
                        // must have been gone for BothAwayTimeout.
                        if (away.Count == 2 && _now - away.Max(s => s.AwaySince.Value) > _options.BothAwayTimeout) EndBy(match, null, GameOverCause.BothAway);
                        return;
                    }
                    // Expired names the player whose time has run out, or nothing.
                    if (match.Clock.Expired(_now) is { } late)
                    {
                        // Time is up: the seat makes the move that keeps the game going.
                        match.Clock.Timeouts[late.Index]++;
                        // The timed-out seat plays the fallback command; if the engine refuses it,
                        // the clock is still brought up to date from the engine.
                        if (!Play(match, match.SeatOf(late), ComputerBrain.Fallback(match.Engine, late), null)) match.Clock.Update(match.Engine, _now);
                    }
                    foreach (var seat in match.Seats.Where(s => s.IsComputer))
                    {
                        // A move earlier in this pass may already have ended the match.
                        if (match.Phase != MatchPhase.Running) return;
                        // The brain returns null while it waits out its pause or has nothing to
                        // play.
                        var command = seat.Brain.Tick(match, seat, _now, false, ComputerPauseFactor);
                        // The loop moves on when there is no command, when it was accepted, or
                        // when the match ended; only a refused command falls through to the
                        // fallback.
                        if (command == null || Play(match, seat, command, null) || match.Phase != MatchPhase.Running) continue;
                        _log.Error($"match {match.Code}: the computer's {command} was refused; it plays on with a fallback.");
                        Play(match, seat, ComputerBrain.Fallback(match.Engine, seat.Player), null);
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------ absence, leaving, rematch

        private void Return(Client client, string token)
        {
            // The token is found by its hash across all matches; a seat that left on purpose
            // cannot be taken back.
            var hash = Secrets.Hash(token);
            var match = _matches.Values.FirstOrDefault(m => m.Humans.Any(s => !s.Left && s.TokenHash == hash));
            if (match == null) { Refuse(client, LobbyError.UnknownCode, "no seat holds this token."); return; }
            var seat = match.Humans.First(s => s.TokenHash == hash);
            // A client already sitting elsewhere cannot take a second seat.
            if (client.Seat != null && client.Seat != seat) { Refuse(client, LobbyError.AlreadySeated, client.Match.Code); return; }
            // An older connection holding the seat is unlinked before its kick, so its Drop does
            // not mark the seat away.
            if (seat.Client != null && seat.Client != client)
            {
                var old = seat.Client;
                Detach(old);
                Kick(old, CloseReason.Closed);
            }
            seat.Client = client;
            seat.AwaySince = null;
            client.Seat = seat;
            client.Match = match;
            _log.Info($"match {match.Code}: {seat.Name} is back");
            // In a lobby the returning seat only needs the lobby state.
            if (match.Phase == MatchPhase.Lobby)
            {
                SendLobby(match);
                return;
            }
            // Running and finished matches both rebuild the game on the client first.
            Resync(client, match, seat);
            if (match.Phase == MatchPhase.Finished)
            {
                // A finished match also sends its result and the current rematch wishes.
                Send(client, Over(match));
                SendRematch(match);
                return;
            }
            var other = match.SeatOf(seat.Player.Opponent);
            Tell(other, new OpponentStatus { Connected = true });
            if (!other.Present)
                Send(client, new OpponentStatus { Connected = false, SecondsLeft = (int)Math.Max(0, (_options.ReconnectWindow - (_now - other.AwaySince.Value)).TotalSeconds) });
            // The clock runs again only once every human seat has a client.
            if (match.Humans.All(s => s.Client != null)) match.Clock.Resume(_now);
        }

        /// <summary>The game from its start in the seat's own numbers: its history as it was sent, then the present.</summary>
        private void Resync(Client client, Match match, Seat seat)
        {
            // The start header and a fresh current update are nested, so their own message tags
            // are removed.
            var game = MessageJson.ToJson(Started(match, seat));
            // This builds an update outside Broadcast, so it raises the seat's Seq, which the next
            // Submit must match, and it is not added to the history.
            var current = UpdateJson(match, seat, Array.Empty<GameEvent>(), null);
            game.Remove("m");
            current.Remove("m");
            SendJson(client, new JObject
            {
                ["m"] = "Resync", ["game"] = game,
                ["history"] = new JArray(seat.History.Select(h => (object)h.DeepClone()).ToArray()),
                ["current"] = current,
            });
        }

        private void Leave(Client client)
        {
            var seat = client.Seat;
            var match = client.Match;
            // A client with no seat has nothing to leave.
            if (seat == null) return;
            Detach(client);
            // Left blocks taking this seat back later with its token.
            seat.Left = true;
            if (match.Phase == MatchPhase.Lobby) Vacate(match, seat);
            else if (match.Phase == MatchPhase.Running)
            {
                seat.AwaySince = _now;
                _log.Info($"match {match.Code}: {seat.Name} left");
                // Leaving a running game hands the win to the opponent at once.
                EndBy(match, seat.Player.Opponent, GameOverCause.Disconnected);
            }
            else
            {
                // Leaving a finished match withdraws any rematch wish, and the others are told.
                seat.WantsRematch = false;
                SendRematch(match);
            }
        }

        private void WantRematch(Client client, bool wanted)
        {
            var match = client.Match;
            if (client.Seat == null || match.Phase != MatchPhase.Finished) { Send(client, new ErrorMessage { Detail = "there is no finished match to play again." }); return; }
            client.Seat.WantsRematch = wanted;
            SendRematch(match);
            // A rematch starts in the same match and seats once every seat wants it, has not left
            // and is present.
            if (match.Seats.All(s => s.WantsRematch && !s.Left && s.Present)) Start(match);
        }

        private void SendRematch(Match match)
        {
            // Wishes are listed in seat order.
            var state = new RematchState { Wanted = match.Seats.Select(s => s.WantsRematch).ToArray() };
            foreach (var seat in match.Humans) Tell(seat, state);
        }

        // ------------------------------------------------------------------ store

        private void Save(Match match)
        {
            // Only IO and access errors are caught and logged, so a failing store does not stop
            // play.
            try { _store?.Save(match.ToRecord()); }
            catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException) { _log.Error($"match {match.Code}: {e.Message}"); }
        }

        /// <summary>A stored match, replayed to where it stood; its players are away until they return with their tokens.</summary>
        private void Restore(MatchRecord record)
        {
            // The catalog must still hold the data version the match was started with.
            var data = _catalog.Get(record.DataVersion);
            if (data == null) { _log.Error($"match {record.Code}: data version {record.DataVersion} cannot be had."); return; }
            GameEngine engine;
            // A full replay of the record checks that it can be replayed; a mismatch or engine
            // failure skips the match.
            try { engine = ReplayRunner.Run(record.Replay, data.Cards, data.Layout); }
            catch (Exception e) when (e is ReplayMismatchException || e is EngineFailureException)
            {
                _log.Error($"match {record.Code} cannot be restored: {e.Message}");
                return;
            }
            var match = new Match
            {
                Code = record.Code, Settings = record.Settings, Phase = MatchPhase.Running, Data = data,
                CreatedAt = record.StartedAt, StartedAt = record.StartedAt, Clock = new MatchClock(record.Settings.TimeLimit),
            };
            for (int i = 0; i < 2; i++)
            {
                var r = record.Seats[i];
                // Restored seats are ready and keep their token hashes so players can return with
                // their tokens.
                var seat = new Seat { Player = PlayerId.FromIndex(i), Name = r.Name, DeckId = r.DeckId, TokenHash = r.TokenHash, Ready = true };
                if (r.Computer != null)
                {
                    // Computer seats get a new brain of the stored level.
                    seat.Computer = Enum.Parse<BotLevel>(r.Computer);
                    seat.Brain = new ComputerBrain(seat.Computer.Value);
                }
                else seat.AwaySince = _now;
                seat.ResetForGame();
                match.Seats[i] = seat;
            }
            // Each seat's history as the live match sent it: the recorded commands played once more, one by one.
            var start = Replay.FromJson(record.Replay.ToJson());
            // A copy of the replay with its steps removed gives the engine at the start of the
            // game.
            start.Steps.Clear();
            match.Engine = ReplayRunner.Run(start, data.Cards, data.Layout);
            // The steps are played again one by one with broadcasts, which rebuilds each seat's
            // history and Seq as the live match had them; no seat has a client, so nothing is
            // sent.
            Broadcast(match, Array.Empty<GameEvent>(), null, null);
            foreach (var step in record.Replay.Steps)
                Broadcast(match, match.Engine.Submit(PlayerId.FromIndex(step.Player), CommandJson.FromJson(step.Command)).Events, null, null);
            match.Clock.Update(match.Engine, _now);
            // The clock stays stopped until every human seat has a client again.
            match.Clock.Pause(_now);
            _matches[match.Code] = match;
            // The command count comes from the engine that checked the full replay.
            _log.Info($"match {match.Code} restored at command {engine.Replay.Steps.Count}");
        }

        // ------------------------------------------------------------------ sending

        private void Tell(Seat seat, Message message)
        {
            // A seat with no client, such as a computer or an absent human, is skipped.
            if (seat?.Client != null) Send(seat.Client, message);
        }

        private void Send(Client client, Message message) => SendJson(client, MessageJson.ToJson(message));

        private static void SendJson(Client client, JObject json)
        {
            // Nothing is sent to a client marked closed or whose connection is no longer open.
            if (!client.Closed && client.Connection.IsOpen) client.Connection.Send(Frames.Encode(json));
        }
    }
}

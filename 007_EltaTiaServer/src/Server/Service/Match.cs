using System.Collections.Generic;
using System.Linq;
using EltaTia.Bot;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Decisions;
using EltaTia.Net.Protocol;
using Newtonsoft.Json.Linq;

namespace EltaTia.Server
{
    /// <summary>One connection while it is in this world. Never crosses a thread without the room lock.</summary>
    internal sealed class Client
    {
        public readonly EltaTia.Net.Transport.IConnection Connection;
        public readonly int Id;
        public bool Welcomed;
        public bool AwaitingData;
        public string Name;
        /// <summary>The hash of the data version the client has confirmed it holds; null when none is confirmed.</summary>
        public string DataHash;
        /// <summary>The seat, when there is one. Watchers have none.</summary>
        public Seat Seat;
        public Match Match;
        public System.DateTime ConnectedAt;
        public System.DateTime LastReceived;
        public System.DateTime RateWindow;
        public int RateCount;
        public bool Closed;

        /// <summary>The client's address with the port taken off, so dialling again cannot change it.</summary>
        public string Address => AddressOf(Connection.Remote);

        internal static string AddressOf(string remote)
        {
            if (string.IsNullOrEmpty(remote)) return "";
            if (remote[0] == '[')
            {
                int e = remote.IndexOf(']');
                return e > 0 ? remote.Substring(1, e - 1) : remote;
            }
            int c = remote.IndexOf(':');
            return c > 0 && c == remote.LastIndexOf(':') ? remote.Substring(0, c) : remote;
        }

        public Client(EltaTia.Net.Transport.IConnection connection, int id, System.DateTime now)
        {
            Connection = connection;
            Id = id;
            ConnectedAt = LastReceived = RateWindow = now;
        }

        public override string ToString() => $"#{Id} ({Connection.Remote}{(Name != null ? ", " + Name : "")})";
    }

    /// <summary>One player's place in a match. The token is what a reconnect must present.</summary>
    internal sealed class Seat
    {
        public PlayerId Player;
        public string Name;
        /// <summary>The deck this seat plays.</summary>
        public string DeckId;
        public string TokenHash;
        /// <summary>The computer's strength, when this seat is the server itself.</summary>
        public BotLevel? Computer;
        public bool Ready;
        public Client Client;
        /// <summary>When the human left; null while connected. The abandonment grace runs from here.</summary>
        public System.DateTime? AwaySince;
        public IdMask Mask = new IdMask();
        public readonly List<JObject> History = new List<JObject>();
        public int Seq;
        public string LastLegal;
        /// <summary>How many times the legal set has been this exact string; a safety valve, not policy.</summary>
        public int LegalSince;
        public bool WantsRematch;
        public bool Left;
        public ComputerBrain Brain;

        public bool IsComputer => Computer != null;
        public bool Present => IsComputer || Client != null;

        /// <summary>Fresh mask and history for a new game, keeping who the seat is.</summary>
        public void ResetForGame()
        {
            Mask = new IdMask();
            Seq = 0;
            LastLegal = null;
            LegalSince = 0;
            History.Clear();
            // Computer seats always agree to a rematch.
            WantsRematch = IsComputer;
        }
    }

    /// <summary>One computer seat's memory between commands. Owned by the room lock.</summary>
    /// <remarks>
    /// A decision is computed on a snapshot and handed over when it is ready. <see cref="Pause"/>
    /// is the time the answer is withheld afterwards, so a command born of a searching seat
    /// does not arrive instantly.
    ///
    /// The decision must fit the situation that was there when it was asked for; when the
    /// match moves on while it is computed or held, it is dropped and a new one is made.
    /// </remarks>
    internal sealed class ComputerBrain
    {
        /// <summary>
        /// Seconds, compared against TotalSeconds in Tick.
        /// </summary>
        public const double Pause = 0.6;
        /// <summary>The pause for answers that close a step rather than pick an action: nothing was chosen, so nothing is pondered over.</summary>
        public const double QuietPause = 0.15;

        private readonly BotLevel _level;
        private ComputerPlayer _bot;
        private System.Threading.Tasks.Task<Command> _task;
        private GameEngine _copy;
        private int _stepAtStart;
        private Command _decided;
        private System.DateTime _readyAt;

        /// <summary>True while the match has paused and this seat must say nothing on its own.</summary>
        public bool Hold;

        public string LastError { get; private set; }

        public ComputerBrain(BotLevel level) { _level = level; _bot = new ComputerPlayer(level); }

        public void Cancel()
        {
            // The running task keeps the old bot and copy it captured; with a new bot and a null
            // task, a late result never reaches this brain.
            if (_task != null) _bot = new ComputerPlayer(_level); // abandon whatever it would have answered with
            _task = null;
            _decided = null;
        }

        /// <summary>
        /// What, if anything, the seat answers with this tick. Null means it waits: either a
        /// decision is still being made, or a decided one has not been held long enough.
        /// </summary>
        /// <param name="pauseFactor">
        /// Multiplies <see cref="Pause"/>, per command rather than per brain. Zero means the
        /// seat answers on the first tick that finds its answer decided.
        /// </param>
        public Command Tick(Match match, Seat seat, System.DateTime now, bool inline, double pauseFactor)
        {
            var engine = match.Engine;
            var pending = engine.PendingDecision;
            // When it is not this seat's turn, any decision in progress no longer fits and is
            // dropped.
            if (match.Phase != MatchPhase.Running || pending == null || !pending.Players.Contains(seat.Player))
            {
                Cancel();
                return null;
            }
            // The replay step count marks progress: any accepted command changes it and makes a
            // held or pending decision stale.
            int stepAfter = engine.Replay?.Steps.Count ?? 0;
            if ((_task != null || _decided != null) && stepAfter != _stepAtStart) Cancel();
            if (_task == null && _decided == null)
            {
                // Hold stops a new decision from starting, but one already running may still
                // finish below.
                if (Hold) return null;
                _stepAtStart = stepAfter;
                // The search runs on a clone, so the live engine is never touched off the room
                // lock.
                _copy = engine.Clone();
                var copy = _copy;
                var bot = _bot;
                var player = seat.Player;
                var seed = match.ComputerSeed();
                if (inline) { _decided = SafeDecide(bot, copy, player, seed); _readyAt = now; } // tests, which must not race a thread
                else _task = System.Threading.Tasks.Task.Run(() => bot.Decide(copy, player, seed));
            }
            if (_task != null)
            {
                if (!_task.IsCompleted) return null;
                // A faulted or cancelled task, or a null answer, falls back to a legal command on
                // the same copy, which still matches the live state because the step count has not
                // changed.
                _decided = _task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && _task.Result != null ? _task.Result : null;
                if (_decided == null) { LastError = _task.Exception?.GetBaseException().Message ?? "no command"; _decided = Fallback(_copy, seat.Player); }
                _task = null;
                _readyAt = now;
            }
            // While held, the ready time keeps moving forward, so the full pause runs again from
            // release.
            if (Hold) { _readyAt = now; return null; }
            // For example, with pauseFactor 0.5 an action waits 0.3 s and a pass 0.075 s; inline
            // runs never wait.
            double required = inline ? 0 : (IsQuiet(_decided) ? QuietPause : Pause) * pauseFactor;
            if ((now - _readyAt).TotalSeconds < required) return null;
            var command = _decided;
            _decided = null;
            return command;
        }

        private Command SafeDecide(ComputerPlayer bot, GameEngine copy, PlayerId player, ulong seed)
        {
            try { return bot.Decide(copy, player, seed) ?? Fallback(copy, player); }
            catch (System.Exception ex) { LastError = ex.Message; return Fallback(copy, player); }
        }

        /// <summary>
        /// Answers that move the match along without taking one of the seat's actions. They differ
        /// only in how long they are seen for.
        /// </summary>
        public static bool IsQuiet(Command c) =>
            c is PassPriority || c is EndPhase || c is PassSetupRecruit || c is MulliganDone || c is MulliganPick;

        /// <summary>Something legal that keeps the game alive, for when the player has nothing computable.</summary>
        public static Command Fallback(GameEngine engine, PlayerId seat)
        {
            var legal = engine.GetLegalCommands(seat).Where(c => !(c is Concede)).ToList();
            // Quiet commands come first; conceding is chosen only when nothing else is legal.
            return legal.FirstOrDefault(c => c is PassPriority || c is EndPhase || c is PassSetupRecruit || c is MulliganDone)
                ?? legal.FirstOrDefault() ?? new Concede();
        }
    }

    /// <summary>One game, from construction until its record has been settled.</summary>
    internal sealed class Match
    {
        public string Code;
        public MatchSettings Settings;
        public MatchPhase Phase;
        public GameData Data;
        public GameEngine Engine;
        public MatchClock Clock;
        public System.DateTime CreatedAt;
        public System.DateTime StartedAt;
        public System.DateTime FinishedAt;
        public GameOverCause Cause;
        public readonly Seat[] Seats = new Seat[2];
        public bool Stub;

        public IEnumerable<Seat> Humans => Seats.Where(s => s != null && !s.IsComputer);
        /// <summary>
        /// PlayerId.Index selects one of the two seats.
        /// </summary>
        public Seat SeatOf(PlayerId p) => Seats[p.Index];
        public bool AgainstComputer => Seats.Any(s => s != null && s.IsComputer);

        public MatchRecord ToRecord() => new MatchRecord
        {
            Code = Code,
            Settings = Settings,
            DataVersion = Data.Version,
            EngineVersion = GameEngine.Version,
            StartedAt = StartedAt,
            Seats = Seats.Select(s => new SeatRecord { Name = s.Name, DeckId = s.DeckId, Computer = s.Computer?.ToString(), TokenHash = s.TokenHash }).ToArray(),
            Replay = Engine.Replay,
        };

        /// <summary>A seed for the computer that follows from the match, not from the clock or the order commands came in.</summary>
        public ulong ComputerSeed()
        {
            // FNV-1a over the replay seed's characters: the standard 64-bit offset basis and
            // prime.
            ulong hash = 1469598103934665603UL;
            string seed = Engine.Replay?.Seed ?? "";
            for (int i = 0; i < seed.Length; i++) { hash ^= seed[i]; hash *= 0x100000001b3UL; }
            // Without a replay, the seed string is empty and the turn number stands in for the
            // step count.
            ulong steps = (ulong)(Engine.Replay?.Steps.Count ?? Engine.State.TurnNumber);
            // Multiplying by the 64-bit golden-ratio constant spreads the step count, so each step
            // gets a different seed while the same match and step always give the same one.
            return hash ^ (steps * 0x9e3779b97f4a7c15UL);
        }
    }
}

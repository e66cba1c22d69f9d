using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Events;
using EltaTia.Core.Views;
using EltaTia.Net.Protocol;

namespace EltaTia.Net.Client {
    /// <summary>One change for the interface to act on, with what arrived alongside it.</summary>
    public abstract class GameChange { }

    /// <summary>One update, with the events it carried in the order they happened.</summary>
    public sealed class Played : GameChange {
        public IReadOnlyList<GameEvent> Events = new GameEvent[0];
        public PlayerView View = null!;
        public bool Mine;
    }

    /// <summary>A submit came back and was not applied; the game itself has not changed.</summary>
    public sealed class Refused : GameChange {
        public string Code = "";
    }

    /// <summary>
    /// The game was rebuilt from the start. <see cref="ClientGame.View"/> afterwards is the
    /// whole game, and the actions replayed to reach it are in <see cref="History"/>.
    /// </summary>
    public sealed class Resynced : GameChange {
        public IReadOnlyList<HistoryBatch> History = new HistoryBatch[0];
    }

    public sealed class OpponentChanged : GameChange { }

    public sealed class Ended : GameChange {
        public GameOver Over = null!;
    }

    /// <summary>A new game is starting.</summary>
    public sealed class Restarted : GameChange { }

    public sealed class RematchChanged : GameChange { }

    /// <summary>
    /// One seat's game: the last fully applied state, and what the client must send to
    /// reach it. Holds no transport; callers deliver messages in with <see cref="Apply"/>
    /// and send whatever <see cref="MakeSubmit"/> produced.
    /// </summary>
    public sealed class ClientGame {
        /// <summary>Ordered changes since the last the interface asked for.</summary>
        private readonly Queue<GameChange> _changes = new Queue<GameChange>();

        private int _submitSeq;

        public PlayerId Seat { get; private set; }
        public IReadOnlyList<string> Names { get; private set; } = new string[2];
        public MatchSettings Settings { get; private set; } = null!;
        public int DataVersion { get; private set; }
        public bool AgainstComputer { get; private set; }

        /// <summary>
        /// The game as this seat currently sees it. Null between a start and the first update.
        /// </summary>
        public PlayerView View { get; private set; } = null!;
        public IReadOnlyList<Command> Legal { get; private set; } = new Command[0];
        public ClockState? Clock { get; private set; }

        /// <summary>The sequence number of the last update applied; sent as a submit's basis.</summary>
        public int Seq { get; private set; }
        public bool AwaitingAnswer { get; private set; }

        /// <summary>
        /// What is known about the cards. Start() keeps it, so what was learned before a
        /// restart or resync stays known.
        /// </summary>
        public CardBook Cards { get; } = new CardBook();

        public bool OpponentConnected { get; private set; } = true;
        public int? OpponentSecondsLeft { get; private set; }
        public DateTime OpponentStatusAt { get; private set; }
        public bool[] RematchWanted { get; private set; } = new bool[2];
        public GameOver? Over { get; private set; }

        public bool IsOver => Over != null || View?.EndReason != null;
        public bool MustDecide => !IsOver &&
            View?.Pending?.Players.Contains(Seat) == true;
        public string Name(PlayerId p) => Names?[p.Index] ?? p.ToString();

        internal ClientGame(GameStarted started) => Start(started);

        /// <summary>
        /// Puts the table back to the start of the game it was handed, keeping what the
        /// person sitting at it already knows about the cards they saw.
        /// </summary>
        internal void Start(GameStarted started) {
            bool hadGame = View != null;
            Seat = started.Seat;
            Names = started.Names;
            Settings = started.Settings;
            DataVersion = started.DataVersion;
            AgainstComputer = started.AgainstComputer;
            View = null!;
            Legal = new Command[0];
            Seq = 0;
            AwaitingAnswer = false;
            Over = null;
            RematchWanted = new bool[2];
            OpponentConnected = true;
            OpponentSecondsLeft = null;
            _changes.Clear();
            // A restart of a game already running is announced so the interface rebuilds.
            if (hadGame) _changes.Enqueue(new Restarted());
        }

        /// <summary>
        /// The next change waiting to be shown, in the order the events happened; false
        /// when there is nothing new since the last one the interface asked for.
        /// </summary>
        public bool TryTakeChange(out GameChange? change) {
            if (_changes.Count == 0) {
                change = null;
                return false;
            }

            change = _changes.Dequeue();
            return true;
        }

        /// <summary>Changes waiting to be shown.</summary>
        public int PendingChanges => _changes.Count;

        // ------------------------------------------------------------------ sending

        internal Submit MakeSubmit(Command command) {
            if (AwaitingAnswer && command is not Concede) {
                throw new InvalidOperationException("A command is still waiting for its answer.");
            }

            AwaitingAnswer = true;
            return new Submit { Seq = ++_submitSeq, Basis = Seq, Command = command };
        }

        // ------------------------------------------------------------------ receiving

        /// <summary>
        /// Applies what the server sent and queues the change it made. Messages that do
        /// not concern the match are ignored here.
        /// </summary>
        internal void Apply(Message m, DateTime now) {
            switch (m) {
                case Update u:
                    ApplyUpdate(u);
                    _changes.Enqueue(new Played {
                        Events = u.Events,
                        View = u.View,
                        Mine = u.Answers.HasValue && u.Answers.Value == _submitSeq,
                    });
                    break;

                case Resync r:
                    Start(r.Game);
                    foreach (HistoryBatch b in r.History) {
                        foreach (GameEvent e in b.Events) MentionCards(e);
                        foreach (KeyValuePair<int, CardId> k in b.Known) Cards.Learn(new InstanceId(k.Key), k.Value);
                    }
                    ApplyUpdate(r.Current);
                    _changes.Enqueue(new Resynced { History = r.History });
                    break;

                case SubmitRejected bad:
                    // Only the rejection of the latest submit ends the wait.
                    if (bad.Seq == _submitSeq) AwaitingAnswer = false;
                    _changes.Enqueue(new Refused { Code = bad.Code });
                    break;

                case OpponentStatus s:
                    OpponentConnected = s.Connected;
                    OpponentSecondsLeft = s.SecondsLeft;
                    OpponentStatusAt = now;
                    _changes.Enqueue(new OpponentChanged());
                    break;

                case GameOver over:
                    Over = over;
                    AwaitingAnswer = false;
                    _changes.Enqueue(new Ended { Over = over });
                    break;

                case RematchState r:
                    RematchWanted = r.Wanted;
                    _changes.Enqueue(new RematchChanged());
                    break;
            }
        }

        private void ApplyUpdate(Update u) {
            Seq = u.Seq;
            View = u.View;
            Legal = u.Legal;
            Clock = u.Clock;
            if (u.Answers.HasValue && u.Answers.Value == _submitSeq) {
                AwaitingAnswer = false;
            }

            // What was learned is recorded before the change is queued, so a change can
            // see a card even when this update is what revealed it.
            foreach (GameEvent e in u.Events) MentionCards(e);
            foreach (VisibleCard c in u.View.AllVisibleCards()) Cards.See(c);
            foreach (KeyValuePair<int, CardId> k in u.Known) Cards.Learn(new InstanceId(k.Key), k.Value);
        }

        private void MentionCards(GameEvent e) {
            if (e is CardRevealed revealed && revealed.CardId.Value != null) {
                Cards.Learn(revealed.Card, revealed.CardId);
            }
        }
    }
}

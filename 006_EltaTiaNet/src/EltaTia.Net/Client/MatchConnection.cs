using System;
using System.Collections.Generic;
using EltaTia.Core.Commands;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;

namespace EltaTia.Net.Client
{
    /// <summary>
    /// One client's link to a match server: it says Hello, takes the server's data when asked,
    /// and keeps what the server said last (welcome, seat, lobby, refusals) beside the
    /// <see cref="ClientGame"/> of the match. Frames arrive on the transport's thread and wait
    /// until <see cref="Tick"/>, so everything here changes on the caller's thread.
    /// </summary>
    public sealed class MatchConnection
    {
        /// <summary>How often a connection that keeps itself alive pings; well inside the server's idle timeout.</summary>
        public static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(5);

        private readonly IConnection _connection;
        private readonly Func<DataPackage, bool> _acceptData;
        private readonly bool _keepAlive;
        private readonly Queue<byte[]> _inbox = new Queue<byte[]>();
        private CloseReason? _closedBy;
        private DateTime _lastPing;

        public ConnectionStage Stage { get; private set; } = ConnectionStage.Connecting;
        public Welcome Welcome { get; private set; }
        public Rejected Rejection { get; private set; }
        /// <summary>The seat this connection was given: its room code and reconnect token.</summary>
        public Seated Seat { get; private set; }
        public Lobby Lobby { get; private set; }
        public LobbyRefused LastRefusal { get; private set; }
        /// <summary>The match, from its GameStarted or Resync on.</summary>
        public ClientGame Game { get; private set; }
        /// <summary>The server's last error message, or why a frame from it could not be read.</summary>
        public string LastError { get; private set; }

        /// <param name="acceptData">stores a data package the server sends; false when it cannot, which ends the connection</param>
        /// <param name="keepAlive">pings while idle, for links that a silent peer would lose</param>
        public MatchConnection(IConnection connection, ClientIdentity identity, Func<DataPackage, bool> acceptData, bool keepAlive, DateTime now)
        {
            _connection = connection;
            _acceptData = acceptData;
            _keepAlive = keepAlive;
            _lastPing = now;
            connection.Received += frame => { lock (_inbox) _inbox.Enqueue(frame); };
            connection.Closed += reason => { lock (_inbox) _closedBy = reason; };
            Send(new Hello { Build = identity.Build, Name = identity.Name, DataVersion = identity.DataVersion, DataHash = identity.DataHash });
        }

        /// <summary>Applies what arrived and pings when due.</summary>
        public void Tick(DateTime now)
        {
            while (true)
            {
                byte[] frame;
                lock (_inbox)
                {
                    if (_inbox.Count == 0) break;
                    frame = _inbox.Dequeue();
                }
                Message message;
                try { message = Frames.DecodeMessage(frame, ProtocolInfo.MaxServerMessage); }
                catch (ProtocolException e)
                {
                    LastError = e.Message;
                    Close(CloseReason.ProtocolError);
                    break;
                }
                Apply(message, now);
            }
            lock (_inbox)
                if (_closedBy != null && Stage != ConnectionStage.Rejected) Stage = ConnectionStage.Closed;
            if (_keepAlive && Stage != ConnectionStage.Closed && now - _lastPing >= PingEvery)
            {
                _lastPing = now;
                Send(new Ping { Time = new DateTimeOffset(now).ToUnixTimeMilliseconds() });
            }
        }

        private void Apply(Message message, DateTime now)
        {
            switch (message)
            {
                case Welcome w: Welcome = w; Stage = ConnectionStage.Ready; break;
                case Rejected r: Rejection = r; Stage = ConnectionStage.Rejected; _connection.Close(); break;
                case Data d:
                    Stage = ConnectionStage.LoadingData;
                    if (_acceptData(d.Package)) Send(new DataReady { Version = d.Package.Version });
                    else Close();
                    break;
                case Seated s: Seat = s; LastRefusal = null; break;
                case LobbyRefused r: LastRefusal = r; break;
                case Lobby l: Lobby = l; break;
                case GameStarted g:
                    if (Game == null) Game = new ClientGame(g);
                    else Game.Start(g);
                    break;
                case Resync r:
                    Game ??= new ClientGame(r.Game);
                    Game.Apply(r, now);
                    break;
                case ServerNotice _: break;
                case ErrorMessage e: LastError = e.Detail; break;
                case Pong _: break;
                default: Game?.Apply(message, now); break;
            }
        }

        public void CreateMatch(string deckId, MatchSettings settings = null, string computer = null, string computerDeckId = null, string computerName = null) =>
            Send(new CreateMatch { DeckId = deckId, Settings = settings ?? new MatchSettings(), Computer = computer, ComputerDeckId = computerDeckId, ComputerName = computerName });

        public void JoinMatch(string code, string deckId) => Send(new JoinMatch { Code = code, DeckId = deckId });

        public void SetReady(bool ready) => Send(new SetReady { Ready = ready });

        /// <summary>Takes a seat back with the token the server handed out for it.</summary>
        public void Reconnect(string token) => Send(new Reconnect { Token = token });

        /// <exception cref="InvalidOperationException">There is no game, or a command still waits for its answer.</exception>
        public void Submit(Command command)
        {
            if (Game == null) throw new InvalidOperationException("There is no game to submit to.");
            Send(Game.MakeSubmit(command));
        }

        public void Leave()
        {
            Send(new Leave());
            Seat = null;
            Lobby = null;
            Game = null;
        }

        public void Rematch(bool wanted) => Send(new Rematch { Wanted = wanted });

        public void Close(CloseReason reason = CloseReason.Closed) => _connection.Close(reason);

        private void Send(Message message)
        {
            if (_connection.IsOpen) _connection.Send(Frames.Encode(message));
        }
    }
}

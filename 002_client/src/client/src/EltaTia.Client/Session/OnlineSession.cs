using System;
using System.Threading.Tasks;
using EltaTia.Core.Data;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;

namespace EltaTia.Client.Session
{
    /// <summary>Where an online session stands.</summary>
    public enum OnlineState
    {
        /// <summary>Nothing tried yet, or the seat was given up.</summary>
        Offline,
        /// <summary>Opening the link, greeting the server, taking its data.</summary>
        Connecting,
        /// <summary>The server welcomed us.</summary>
        Live,
        /// <summary>The link to a seat was lost; the session keeps trying to take the seat back.</summary>
        Interrupted,
        /// <summary>The server could not be reached, refused us, or went away while we held no seat.</summary>
        Failed,
        /// <summary>We closed the session.</summary>
        Closed,
    }

    /// <summary>
    /// The client's link to one match server, kept across lost connections: a seat the server gave is remembered
    /// (server and token) and taken back on the next link. Its <see cref="Table"/> always plays the current
    /// connection's game. Everything changes in <see cref="Tick"/>, on the caller's thread.
    /// </summary>
    public sealed class OnlineSession
    {
        public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(2);

        private readonly Func<Uri, TimeSpan, Task<IConnection>> _connect;
        private readonly Func<DataPackage, bool> _storeData;
        private readonly IOnlineMemory _memory;
        private readonly Func<ClientIdentity> _identity;
        private Task<IConnection> _pending;
        private DateTime _retryAt;
        private bool _resume;

        public Uri Server { get; private set; }
        public MatchConnection Connection { get; private set; }
        public OnlineState State { get; private set; } = OnlineState.Offline;
        public OnlineTable Table { get; }
        /// <summary>Why the session failed, when it did.</summary>
        public string Error { get; private set; }

        public OnlineSession(Func<Uri, TimeSpan, Task<IConnection>> connect, Func<DataPackage, bool> storeData,
            IOnlineMemory memory, Func<ClientIdentity> identity, Func<RulesConfig> rules = null)
        {
            _connect = connect;
            _storeData = storeData;
            _memory = memory;
            _identity = identity;
            Table = new OnlineTable(() => Connection, rules);
        }

        /// <summary>Opens a new link to the server, dropping any old one.</summary>
        public void Connect(Uri server)
        {
            Drop();
            Server = server;
            Error = null;
            State = OnlineState.Connecting;
            _pending = _connect(server, ConnectTimeout);
        }

        public void Tick(DateTime now)
        {
            if (_pending is { IsCompleted: true } opened)
            {
                _pending = null;
                if (opened.Status == TaskStatus.RanToCompletion)
                    Connection = new MatchConnection(opened.Result, _identity(), _storeData, true, now);
                else if (State == OnlineState.Interrupted) _retryAt = now + RetryEvery;
                else Fail(opened.Exception?.GetBaseException().Message ?? "the server did not answer in time.");
            }
            if (State == OnlineState.Interrupted && Connection == null && _pending == null && now >= _retryAt)
                _pending = _connect(Server, ConnectTimeout);
            if (Connection == null) return;

            Connection.Tick(now);
            switch (Connection.Stage)
            {
                case ConnectionStage.Ready:
                    if (_resume) { _resume = false; Connection.Reconnect(_memory.Token); }
                    if (Connection.Seat != null && Connection.Seat.Token != _memory.Token)
                    {
                        _memory.Server = Server.ToString();
                        _memory.Token = Connection.Seat.Token;
                    }
                    State = OnlineState.Live;
                    break;
                case ConnectionStage.Rejected:
                    Fail(Connection.Rejection.Reason + " " + Connection.Rejection.Detail);
                    break;
                case ConnectionStage.Closed when State == OnlineState.Interrupted || State == OnlineState.Live && HoldsSeat:
                    Connection = null;
                    _resume = true;
                    _retryAt = now + RetryEvery;
                    State = OnlineState.Interrupted;
                    break;
                case ConnectionStage.Closed:
                    Fail(Connection.LastError ?? "the server closed the connection.");
                    break;
            }
        }

        /// <summary>Whether this server handed us a seat we may take back.</summary>
        public bool HoldsSeat => !string.IsNullOrEmpty(_memory.Token) && _memory.Server == Server?.ToString();

        public void CreateMatch(string deckId, MatchSettings settings) => Connection?.CreateMatch(deckId, settings);

        public void JoinMatch(string code, string deckId) => Connection?.JoinMatch(code, deckId);

        public void SetReady(bool ready) => Connection?.SetReady(ready);

        public void Rematch(bool wanted) => Connection?.Rematch(wanted);

        /// <summary>Takes back the seat this server gave us before.</summary>
        public void Resume()
        {
            if (HoldsSeat) Connection?.Reconnect(_memory.Token);
        }

        /// <summary>Gives the seat up: the server hears it, and the seat is forgotten.</summary>
        public void Leave()
        {
            Connection?.Leave();
            _memory.Token = null;
            if (State == OnlineState.Interrupted)
            {
                Drop();
                State = OnlineState.Offline;
            }
        }

        public void Close()
        {
            Drop();
            State = OnlineState.Closed;
        }

        private void Fail(string why)
        {
            Drop();
            Error = why;
            State = OnlineState.Failed;
        }

        private void Drop()
        {
            Connection?.Close();
            Connection = null;
            _pending = null;
            _resume = false;
        }
    }
}

using System;
using System.Collections.Generic;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using EltaTia.Server;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     A game server in this very process, with an in-process listener in place of a socket: two connections side by
    ///     side, no network and no second program — and yet the same wire protocol and the same match server as an online
    ///     match, reveals and hand prunings included.
    /// </summary>
    public sealed class LocalHost : IDisposable
    {
        /// <summary>The server that hosts the local game.</summary>
        public MatchServer Server { get; }

        /// <summary>The reference data the server plays with.</summary>
        public GameData Data { get; }

        /// <summary>The record store of the host; the hot seat reads its tokens and its record out of it.</summary>
        internal LocalSaveStore Store { get; }

        private readonly InProcessListener _listener = new InProcessListener();
        private readonly List<MatchConnection> _connections = new List<MatchConnection>();

        public LocalHost(GameData data, IAutosaveStore autosave, Func<ulong> seeds = null, LocalSave resume = null)
        {
            Data = data;
            Store = new LocalSaveStore(autosave ?? new MemoryAutosaveStore(), resume);
            Server = new MatchServer(new ServerOptions
                { EnforceLimits = false, AllowComputer = true, Seeds = seeds }, DataCatalog.Single(data), Store);
            Server.Listen(_listener);
        }

        /// <summary>A fresh connection to the local server.</summary>
        public MatchConnection Connect(string name)
        {
            var connection = new MatchConnection(_listener.Connect("local"),
                new ClientIdentity { Name = name, DataVersion = Data.Version, DataHash = Data.Package?.Hash },
                _ => true, false, DateTime.UtcNow);
            _connections.Add(connection);
            return connection;
        }

        /// <summary>Applies everything the server and its connections have in flight; a few rounds when a step is awaited.</summary>
        public void Pump(int rounds = 3)
        {
            var now = DateTime.UtcNow;
            for (var i = 0; i < rounds; i++)
            {
                Server.Tick();
                foreach (var c in _connections) c.Tick(now);
            }
        }

        public void Dispose()
        {
            foreach (var c in _connections) c.Close();
            Pump(1);
        }
    }
}

using System;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Net.Client;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     A match through a server. The connection is a delegate because the session may be replaced while the table
    ///     lives.
    /// </summary>
    public sealed class OnlineTable : GameTable
    {
        private readonly Func<MatchConnection> _connection;
        private readonly Func<RulesConfig> _rules;

        public OnlineTable(Func<MatchConnection> connection, Func<RulesConfig> rules)
        {
            _connection = connection;
            _rules = rules;
        }

        /// <summary>The current connection; the session and with it the connection is replaced when a match starts.</summary>
        public MatchConnection Connection => _connection();

        public override PlayerId? Viewer => Connection?.Game?.Seat;

        protected override ClientGame GameOf(PlayerId seat) => Connection?.Game;

        public override string PlayerName(PlayerId p) => Connection?.Game?.Name(p) ?? p.ToString();

        /// <summary>The rules the server announced; until then the defaults.</summary>
        public override RulesConfig Rules => _rules?.Invoke() ?? RulesConfig.Default;

        public override bool IsOnline => true;

        public override void Tick()
        {
            // Messages arrive with the connection's own pump; the loop has nothing to do here.
        }

        public override void Submit(Command command) => Connection?.Submit(command);
    }
}

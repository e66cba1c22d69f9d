using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Determinism;
using EltaTia.Core.Events;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using EltaTia.Server;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     Both seats of a hot-seat match live in one process, each through its own connection to a local game server — the
    ///     local match goes through the same wire protocol and the same server as an online match. Autosaving and restoring
    ///     use the match record, like a server would. The seat whose decision the board asks for becomes the viewer only
    ///     once the handover is confirmed — the two sides never see each other's hand; a change of decider opens the hidden
    ///     phase, <see cref="ConfirmHandover" /> ends it.
    /// </summary>
    public sealed class HotseatTable : GameTable
    {
        private readonly LocalHost _host;
        private readonly MatchConnection[] _seats;
        private PlayerId? _viewer;
        private string _code;

        public override PlayerId? Viewer => _viewer;

        protected override ClientGame GameOf(PlayerId seat) => _seats[seat.Index].Game;

        public override string PlayerName(PlayerId p) => _seats[0].Game.Name(p);

        public override RulesConfig Rules => _host.Data.Rules;

        /// <summary>The rules engine of the match — the export and the display of a failed game read it.</summary>
        public override GameEngine Engine => _host.Server.EngineOf(_code);

        /// <summary>The local server hosting the match — the computer and the save file go through it.</summary>
        internal LocalHost Host => _host;

        /// <summary>The match's code, as contestants know it.</summary>
        internal string Code => _code;

        private HotseatTable(LocalHost host, MatchConnection[] seats)
        {
            _host = host;
            _seats = seats;
            _host.Server.EngineFailed += (_, bundle) => RaiseFailed(bundle);
        }

        /// <summary>Creates, fills and starts a match on the local server; the first handover is still to be confirmed.</summary>
        /// <exception cref="InvalidOperationException">A step was refused — names, decks and sides were checked before.</exception>
        public static HotseatTable Start(GameData data, IReadOnlyList<string> names, string deck1, string deck2,
            IAutosaveStore autosave, Func<ulong> seeds = null)
        {
            var host = new LocalHost(data, autosave, seeds);
            var seats = new[] { host.Connect(names[0]), host.Connect(names[1]) };
            host.Pump();
            seats[0].CreateMatch(deck1);
            host.Pump();
            Ensure(seats[0].Seat != null, "the first seat", seats[0]);
            seats[1].JoinMatch(seats[0].Seat.Code, deck2);
            host.Pump();
            Ensure(seats[1].Seat != null, "the second seat", seats[1]);
            host.Store.Tokens = new[] { seats[0].Seat.Token, seats[1].Seat.Token };
            seats[0].SetReady(true);
            seats[1].SetReady(true);
            host.Pump();
            Ensure(seats[0].Game != null && seats[1].Game != null, "the start", seats[0]);
            return new HotseatTable(host, seats) { _code = seats[0].Seat.Code };
        }

        /// <summary>Rebuilds the match from the autosave on a local server and restores both seats.</summary>
        /// <exception cref="SaveGameException">The autosave cannot be restored.</exception>
        public static HotseatTable Resume(GameData data, LocalSave save, IAutosaveStore autosave)
        {
            var host = new LocalHost(data, autosave, null, save);
            var seats = new[] { host.Connect(save.Record.Seats[0].Name), host.Connect(save.Record.Seats[1].Name) };
            host.Pump();
            for (var i = 0; i < 2; i++) seats[i].Reconnect(save.Tokens[i]);
            host.Pump();
            if (seats.Any(s => s.Game?.View == null))
                throw new SaveGameException("the saved game cannot be restored" + Refusal(seats[0]));
            return new HotseatTable(host, seats) { _code = save.Record.Code };
        }

        /// <exception cref="InvalidOperationException">The described step was refused.</exception>
        internal static void Ensure(bool ok, string what, MatchConnection c)
        {
            if (!ok) throw new InvalidOperationException("the local server refused " + what + Refusal(c));
        }

        private static string Refusal(MatchConnection c) => c.LastRefusal != null
            ? $": {c.LastRefusal.Error} {c.LastRefusal.Detail}"
            : c.Rejection != null ? $": {c.Rejection.Reason} {c.Rejection.Detail}" : ".";

        /// <summary>The seat whose decision is awaited; the viewer keeps it while it is among the deciding seats.</summary>
        public override PlayerId? Decider
        {
            get
            {
                var game = _seats[0].Game;
                var pending = game.View?.Pending;
                if (game.IsOver || pending == null || pending.Players.Count == 0) return null;
                return _viewer is { } v && pending.Players.Contains(v) ? v : pending.Players[0];
            }
        }

        public override bool HandoverPending => Decider.HasValue && Decider != _viewer;

        public override IReadOnlyList<GameEvent> ConfirmHandover()
        {
            if (!HandoverPending) return Array.Empty<GameEvent>();
            _viewer = Decider;
            var game = Game;
            var events = new List<GameEvent>();
            while (game.TryTakeChange(out var change)) if (change is Played played) events.AddRange(played.Events);
            return events;
        }

        public override void Tick() => _host.Pump(1);

        /// <summary>Sends the command in the decider's name; a concession is in the viewing player's name.</summary>
        /// <exception cref="InvalidOperationException">Nobody may act right now.</exception>
        public override void Submit(Command command)
        {
            if (HandoverPending)
                throw new InvalidOperationException("Confirm the handover before submitting commands.");
            if (_viewer == null)
                throw new InvalidOperationException("Nobody is viewing the game.");
            var actor = command is Concede ? _viewer.Value : Decider ?? _viewer.Value;
            _seats[actor.Index].Submit(command);
            _host.Pump();
        }

        public override void Dispose() => _host.Dispose();
    }
}

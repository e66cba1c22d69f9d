using System;
using System.Linq;
using EltaTia.Bot;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Server;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     A match of one person against the computer. The computer is a seat of the match on the local server — its
    ///     player is driven by the same wire protocol and the same server as any other contestant, reveals and hand prunings
    ///     included.
    /// </summary>
    public sealed class ComputerTable : GameTable
    {
        public override PlayerId? Viewer => _human.Game?.Seat;

        protected override ClientGame GameOf(PlayerId seat) => _human.Game;

        public override string PlayerName(PlayerId p) => _human.Game.Name(p);

        private readonly LocalHost _host;
        private readonly MatchConnection _human;
        private readonly ComputerOpponent _computer;
        private string _code;

        public override ComputerOpponent Computer => _computer;

        public override RulesConfig Rules => _host.Data.Rules;

        private ComputerTable(LocalHost host, MatchConnection human, ComputerOpponent computer)
        {
            _host = host;
            _human = human;
            _computer = computer;
            _host.Server.EngineFailed += (_, bundle) => RaiseFailed(bundle);
        }

        /// <summary>Creates, fills and starts a match against the computer and plays the awaited start through.</summary>
        /// <exception cref="InvalidOperationException">A step was refused — names, decks and level were checked before.</exception>
        public static ComputerTable Start(GameData data, string humanName, string computerName,
            string humanDeck, string computerDeck, BotLevel level, IAutosaveStore autosave, Func<ulong> seeds = null)
        {
            var host = new LocalHost(data, autosave, seeds);
            var human = host.Connect(humanName);
            host.Pump();
            human.CreateMatch(humanDeck, null, level.ToString(), computerDeck, computerName);
            host.Pump();
            HotseatTable.Ensure(human.Seat != null, "the game against the computer", human);
            host.Store.Tokens = new[] { human.Seat.Token, null };
            human.SetReady(true);
            host.Pump();
            HotseatTable.Ensure(human.Game != null, "the start", human);
            return new ComputerTable(host, human, new ComputerOpponent(PlayerId.P2, level)) { _code = human.Seat.Code };
        }

        /// <summary>Rebuilds the match against the computer from the autosave and takes the human's seat back into it.</summary>
        /// <exception cref="SaveGameException">The autosave cannot be restored.</exception>
        public static ComputerTable Resume(GameData data, LocalSave save, IAutosaveStore autosave)
        {
            var cpu = Array.FindIndex(save.Record.Seats, s => s.Computer != null);
            var human = 1 - cpu;
            if (cpu < 0 || !Enum.TryParse(save.Record.Seats[cpu].Computer, out BotLevel level))
                throw new SaveGameException("the saved game has no computer seat.");
            var host = new LocalHost(data, autosave, null, save);
            var c = host.Connect(save.Record.Seats[human].Name);
            host.Pump();
            c.Reconnect(save.Tokens[human]);
            host.Pump();
            if (c.Game?.View == null) throw new SaveGameException("the saved game cannot be restored.");
            return new ComputerTable(host, c, new ComputerOpponent(PlayerId.FromIndex(cpu), level)) { _code = save.Record.Code };
        }

        public override void Tick() => _host.Pump(1);

        /// <summary>Sends the human's command; the match decides the turn of the computer.</summary>
        /// <exception cref="SubmitException">The match refused the command.</exception>
        public override void Submit(Command command)
        {
            _human.Submit(command);
            _host.Pump();
        }

        /// <summary>The engine of the hosted match — export and failed-game display.</summary>
        public override GameEngine Engine => _host.Server.EngineOf(_code);

        /// <summary>The local server hosting the match — the save file goes through it.</summary>
        internal LocalHost Host => _host;

        /// <summary>The match's code, as contestants know it.</summary>
        internal string Code => _code;

        /// <summary>The pause holds the computer; its thinking time stretches with the factor.</summary>
        public override void HoldComputer(bool hold, double pauseFactor)
        {
            _host.Server.SetComputerHold(_code, hold);
            _host.Server.ComputerPauseFactor = pauseFactor;
        }

        public override void Dispose() => _host.Dispose();
    }
}

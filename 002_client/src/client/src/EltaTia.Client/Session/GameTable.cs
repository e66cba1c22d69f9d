using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Events;
using EltaTia.Core.Views;
using EltaTia.Net.Client;

namespace EltaTia.Client.Session
{
    /// <summary>
    ///     The game behind the board, whatever is behind it — another player, a computer or a connection — and thus the
    ///     only thing the boards know about.
    /// </summary>
    public abstract class GameTable : IDisposable
    {
        /// <summary>The seat the local board shows, or nothing while a hot-seat handover is hidden.</summary>
        public abstract PlayerId? Viewer { get; }

        /// <summary>Applies incoming messages.</summary>
        public abstract void Tick();

        /// <summary>Sends a command for the local side.</summary>
        /// <exception cref="SubmitException">The match refused the command.</exception>
        public abstract void Submit(Command command);

        /// <summary>The game of the viewing seat, or nothing while there is no viewer.</summary>
        public ClientGame Game => Viewer.HasValue ? GameOf(Viewer.Value) : null;

        /// <summary>The shared game as seen with the viewer's eyes, or nothing while a handover is hidden.</summary>
        public PlayerView CurrentView => HandoverPending ? null : Game?.View;

        /// <summary>
        ///     The seat whose decision the board asks for — the screen follows it: shared presses such as surrendering or
        ///     ending the turn belong to the seat to move even when the shared view shows the opponent's hand. Nothing
        ///     while there is no decision.
        /// </summary>
        public virtual PlayerId? Decider => null;

        /// <summary>True while the blind switch between the two sides of a hot-seat match has not been confirmed.</summary>
        public virtual bool HandoverPending => false;

        /// <summary>Ends the hidden phase; the events of everything that happened while the shared view was unavailable.</summary>
        public virtual IReadOnlyList<GameEvent> ConfirmHandover() => Array.Empty<GameEvent>();

        /// <summary>The computer seat and its strength, or nothing for a game against another player.</summary>
        public virtual ComputerOpponent Computer => null;

        /// <summary>True when one seat is played by the computer.</summary>
        public bool IsComputerGame => Computer != null;

        /// <summary>True while the computer needs an answer that someone must pass on.</summary>
        public bool ComputerToAct => Game?.View is { } v && Computer != null && !Game.IsOver &&
                                     v.Pending?.Players.Contains(Computer.Seat) == true &&
                                     !v.Pending.Players.Contains(Viewer!.Value);

        /// <summary>True for a match that goes through a server; the rules come from the server then.</summary>
        public virtual bool IsOnline => false;

        /// <summary>The rules the loop draws the board with.</summary>
        public abstract RulesConfig Rules { get; }

        /// <summary>The rules engine of the match, or nothing when it is not hosted here.</summary>
        public virtual GameEngine Engine => null;

        /// <summary>Holds or releases the computer's moves; the factor stretches its thinking time.</summary>
        public virtual void HoldComputer(bool hold, double pauseFactor)
        {
        }

        /// <summary>Reports that the shared game broke.</summary>
        public event Action<string> Failed;

        /// <summary>Reports a failed game on behalf of a descendant.</summary>
        protected void RaiseFailed(string bundle) => Failed?.Invoke(bundle);

        /// <summary>The game as the viewing player receives it.</summary>
        protected abstract ClientGame GameOf(PlayerId seat);

        /// <summary>The display name of a seat, before or during the game.</summary>
        public abstract string PlayerName(PlayerId p);

        public virtual void Dispose()
        {
        }
    }
}

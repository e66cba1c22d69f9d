using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Flow
{
    /// <summary>
    /// The turn stepper: advancing turns and steps, and the per-step actions
    /// (draw, escalation choice).
    /// </summary>
    internal static class TurnFlow
    {
        /// <summary>Hard bound on the <see cref="Advance"/> loop.</summary>
        private const int AdvanceGuard = 100_000;

        // ---------------------------------------------------------------------
        // Advancing: fire triggered abilities, pass priority, auto-advance what
        // has no floor action, and stop the moment a player must act.

        public static void Advance(GameContext ctx)
        {
            GameState s = ctx.State;
            for (int iter = 0; iter < AdvanceGuard; iter++)
            {
                if (s.IsGameOver) return;
                // Triggered abilities come first: while any is due, the next one
                // is taken up (GDD §6.5).
                if (Machine.Step(ctx)) continue;
                if (s.PendingChoice != null) return;   // an effect is waiting on the player (GDD §6.2)
                if (PriorityFlow.TryAutoPass(ctx)) continue;
                if (s.Window != null) return;          // a window awaits a response; do not advance
                if (SetupFlow.TryAdvance(ctx)) continue;
                if (TryAutomaticStep(ctx)) continue;
                return;   // a window is open, or a player owes a command
            }
            throw new InvariantViolationException(new[] { "TurnFlow.Advance did not settle." });
        }

        /// <summary>Steps that require no input are skipped automatically.</summary>
        private static bool TryAutomaticStep(GameContext ctx)
        {
            GameState s = ctx.State;
            if (s.Step == Step.EscalationChoice)
            {
                int rank = TurnRules.EscalationRankDue(s)!.Value;
                // No candidate slots: there is nothing to choose.
                if (TurnRules.EscalationCandidates(s, rank).Count == 0)
                {
                    FinishEscalationChoice(ctx, rank);
                    return true;
                }
            }
            return false;
        }

        // ---------------------------------------------------------------------
        // Turn structure.

        /// <summary>
        /// Begin a turn: expired grants end, proactive expansions land (GDD §6.3 —
        /// the new Spaces are part of the board before the turn's events), then
        /// the escalation choice when due, else Preparation.
        /// </summary>
        public static void StartTurn(GameContext ctx, int turnNumber)
        {
            GameState s = ctx.State;
            PlayerId p = TurnRules.TurnPlayerFor(s, turnNumber);
            ctx.Emit(new TurnStarted(p, turnNumber));

            // Expired grants are gone before the new turn's events happen.
            foreach (Grant g in s.Grants.Where(g => !g.IsLive(s)).ToList())
                ctx.Emit(new GrantExpired(g.Id));

            foreach (int rank in s.Player(p).PendingExpansionRanks.ToList())
                ctx.Emit(new ProactiveExpanded(p, rank));

            if (TurnRules.EscalationRankDue(s) != null)
                ctx.Emit(new StepEntered(Step.EscalationChoice));
            else
                EnterPreparation(ctx);
        }

        public static void ChooseProactiveSlot(GameContext ctx, PlayerId p, ChooseProactiveSlot cmd)
        {
            int rank = TurnRules.EscalationRankDue(ctx.State)!.Value;
            ctx.Emit(new ProactiveSlotChosen(p, cmd.Slot, rank));
            FinishEscalationChoice(ctx, rank);
        }

        private static void FinishEscalationChoice(GameContext ctx, int rank)
        {
            GameState s = ctx.State;
            if (rank == 3)
            {
                // The rank-3 window closes the escalation (GDD §2.6), for the
                // turn player only or for both players depending on the rules.
                var played = s.Rules.Escalation == EscalationRule.Variant
                    ? new List<PlayerId> { s.TurnPlayer }
                    : PlayerId.Both.ToList();
                ctx.Emit(new EscalationEnded(played));
            }
            EnterPreparation(ctx);
        }

        public static void EnterPreparation(GameContext ctx)
        {
            GameState s = ctx.State;
            PlayerId p = s.TurnPlayer;
            PlayerState ps = s.Player(p);

            ctx.Emit(new StepEntered(Step.Preparation));

            // Decked out (GDD §2.1): you cannot draw yet can still act. Each turn
            // a player starts decked out counts up; the game is lost on reaching
            // the configured turn count.
            if (ps.DeckedOutTurns.HasValue)
                ctx.Emit(new DeckedOutTurnCounted(p, ps.DeckedOutTurns.Value + 1));
            else if (ps.Deck.Count == 0)
                ctx.Emit(new PlayerDeckedOut(p));

            SetupFlow.Draw(ctx, p, 1);
        }

        /// <summary>End the current phase (or end Emplacement and thereby the turn).</summary>
        public static void EndPhase(GameContext ctx)
        {
            switch (ctx.State.Step)
            {
                case Step.Preparation:
                    ctx.Emit(new StepEntered(Step.Combat));
                    break;
                case Step.Combat:
                    ctx.Emit(new StepEntered(Step.Emplacement));
                    break;
                case Step.Emplacement:
                    EndTurn(ctx);
                    break;
            }
        }

        private static void EndTurn(GameContext ctx)
        {
            GameState s = ctx.State;
            PlayerState ps = s.Player(s.TurnPlayer);

            // Reaching the configured number of decked-out turns ends the game as a loss (GDD §2.1).
            if (ps.DeckedOutTurns.HasValue &&
                ps.DeckedOutTurns.Value >= s.Rules.DeckedOutTurnsUntilLoss)
            {
                ctx.Emit(new GameEnded(s.TurnPlayer.Opponent, EndReason.DeckedOut));
                return;
            }
            StartTurn(ctx, s.TurnNumber + 1);
        }
    }
}

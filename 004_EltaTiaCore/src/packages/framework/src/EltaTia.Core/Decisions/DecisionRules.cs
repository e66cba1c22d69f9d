using System.Collections.Generic;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Decisions
{
    /// <summary>One pending decision: what's being asked and the player(s) it's asked of.</summary>
    public sealed class PendingDecision
    {
        public DecisionKind Kind { get; }
        public IReadOnlyList<PlayerId> Players { get; }

        public PendingDecision(DecisionKind kind, IReadOnlyList<PlayerId> players)
        {
            Kind = kind;
            Players = players;
        }

        public override string ToString() => $"{Kind} [{string.Join(",", Players)}]";
    }

    /// <summary>
    /// The single rule table mapping game state to "who is due a decision, and of what kind".
    /// </summary>
    public static class DecisionRules
    {
        /// <summary>Null once the game is over or when no decision is due.</summary>
        public static PendingDecision? Compute(GameState s)
        {
            if (s.IsGameOver)
            {
                return null;
            }
            // A choice outranks a window: resolving what produced it comes first.
            Choice? choice = s.PendingChoice;
            if (choice != null)
            {
                return new PendingDecision(KindOf(choice.Kind), new[] { choice.Player });
            }
            if (s.Window != null)
            {
                return new PendingDecision(DecisionKind.Priority, new[] { s.Window.Priority });
            }
            switch (s.Step)
            {
                case Step.LeaderSelection:
                    return Simultaneous(s, DecisionKind.ChooseLeader, p => s.Player(p).LeaderChoice == null);
                case Step.KeepSelection:
                    return Simultaneous(s, DecisionKind.KeepCards, p => !s.Player(p).MulliganSubmitted);
                case Step.Mulligan:
                    return Simultaneous(s, DecisionKind.Mulligan, p => !s.Player(p).MulliganSubmitted);
                case Step.SetupRecruit:
                    return new PendingDecision(DecisionKind.SetupRecruit,
                        new[] { Rules.TurnRules.CurrentSetupRecruiter(s) });
                case Step.EscalationChoice:
                    return new PendingDecision(DecisionKind.EscalationChoice, new[] { s.TurnPlayer });
                case Step.Preparation:
                case Step.Combat:
                case Step.Emplacement:
                    // Without a window the turn player acts; with one, the priority holder does.
                    return s.Window == null
                        ? new PendingDecision(DecisionKind.MainPhase, new[] { s.TurnPlayer })
                        : new PendingDecision(DecisionKind.Priority, new[] { s.Window.Priority });
                default:
                    return null;
            }
        }

        private static DecisionKind KindOf(ChoiceKind kind) => kind switch
        {
            ChoiceKind.OrderEffects => DecisionKind.OrderEffects,
            ChoiceKind.ChooseCards => DecisionKind.ChooseCards,
            ChoiceKind.ChooseSlot => DecisionKind.ChooseSlot,
            ChoiceKind.ChooseNumber => DecisionKind.ChooseNumber,
            _ => DecisionKind.ChooseTarget,
        };

        /// <summary>
        /// Both players owe the same kind of decision, so point at every player still to
        /// answer. Null once both have answered.
        /// </summary>
        private static PendingDecision? Simultaneous(GameState s, DecisionKind kind,
            System.Func<PlayerId, bool> stillPending)
        {
            var pending = new List<PlayerId>();
            foreach (PlayerId player in PlayerId.Both)
            {
                if (stillPending(player))
                {
                    pending.Add(player);
                }
            }
            return pending.Count == 0 ? null : new PendingDecision(kind, pending);
        }
    }
}

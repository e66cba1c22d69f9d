using System.Collections.Generic;
using EltaTia.Core.Data;

namespace EltaTia.Core.Rules
{
    public static class TurnRules
    {
        // Setup recruit order: alternating A, B while either player still
        // has recruits left.
        public static IReadOnlyList<PlayerId> SetupRecruitOrder(GameState s)
        {
            var order = new List<PlayerId>();
            int a = s.Rules.SetupRecruitsPlayerA, b = s.Rules.SetupRecruitsPlayerB;
            while (a > 0 || b > 0)
            {
                if (a > 0) { order.Add(s.PlayerA); a--; }
                if (b > 0) { order.Add(s.PlayerB); b--; }
            }
            return order;
        }

        // The player performing the current setup recruit.
        public static PlayerId CurrentSetupRecruiter(GameState s) =>
            SetupRecruitOrder(s)[s.SetupRecruitIndex];

        public static PlayerId ActingPlayer(GameState s) =>
            s.Step == Step.SetupRecruit && s.LastActionPlayer is { } p
                ? p
                : s.TurnPlayer;

        public static PlayerId TurnPlayerFor(GameState s, int turnNumber) =>
            turnNumber % 2 == 1 ? s.PlayerB : s.PlayerA;

        public static bool IsProactive(GameState s, PlayerId p, SlotId slot)
        {
            var ps = s.Player(p);
            return ps.EscalationDone || ps.SoulSlot(slot).Proactive;
        }

        // Which escalation rank opportunity falls due for the active player at
        // this advance? Rank r (0..3) falls due on turn r+1, counted overall
        // or by the active player's own turns, per the escalation rule.
        public static int? EscalationRankDue(GameState s)
        {
            var ps = s.Player(s.TurnPlayer);
            if (ps.EscalationDone) return null;
            int basis = s.Rules.Escalation == EscalationRule.Overall
                ? s.TurnNumber : ps.OwnTurnsTaken;
            if (basis < 1 || basis > 4) return null;
            return basis - 1;
        }

        public static IReadOnlyList<SlotId> EscalationCandidates(GameState s, int rank)
        {
            var result = new List<SlotId>();
            foreach (var def in s.Layout.SoulSlots)
            {
                if (def.MaxRank != rank) continue;
                if (s.Rules.EscalationSlots == EscalationSlotRule.OccupiedOnly &&
                    !Hierarchy.HasActiveSoul(s, s.TurnPlayer, def.Id)) continue;
                result.Add(def.Id);
            }
            return result;
        }
    }
}

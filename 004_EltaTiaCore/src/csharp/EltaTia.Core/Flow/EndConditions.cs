/*
 * Decides when the game ends, either by concession or by leader capture after battle damage.
 * ProcessCaptures is called from BattleSteps.Capture. It sweeps both players' soul and realm slots
 * for face-up cards at 0 current HP and emits their removal. It then hands off to CheckLeaders,
 * which declares a winner only if no earlier event has already ended the game.
 */
using EltaTia.Core.Data;
using EltaTia.Core.Events;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Flow
{
    internal static class EndConditions
    {
        public static void Concede(GameContext ctx, PlayerId player) =>
            ctx.Emit(new GameEnded(player.Opponent, EndReason.Conceded));

        // Captures every face-up soul and shatters every face-up realm left
        // at 0 HP, the turn player's side first; a captured soul's armament
        // goes to Elysium. Then checks the leaders.
        public static void ProcessCaptures(GameContext ctx)
        {
            var s = ctx.State;
            foreach (var p in new[] { s.TurnPlayer, s.TurnPlayer.Opponent })
            {
                var ps = s.Player(p);
                foreach (var def in s.Layout.SoulSlots)
                {
                    var slot = ps.SoulSlot(def.Id);
                    if (slot.Soul is not { } soulId) continue;
                    var soul = s.Instance(soulId);
                    // Face-down cards are skipped whatever their HP; since CurrentHp is clamped at
                    // 0, a result above 0 is the only survivor test.
                    if (!soul.FaceUp || StatCalculator.CurrentHp(s, soul.Id) > 0)
                        continue;

                    // The armament goes to Elysium before the capture event for its bearer is
                    // emitted.
                    if (slot.Armament is { } arm)
                        ctx.Emit(new CardMovedToElysium(arm));
                    ctx.Emit(new SoulCaptured(soul.Id));
                }
                foreach (var def in s.Layout.RealmSlots)
                {
                    if (ps.RealmSlot(def.Id).Realm is not { } realmId) continue;
                    var realm = s.Instance(realmId);
                    if (!realm.FaceUp || StatCalculator.CurrentHp(s, realm.Id) > 0)
                        continue;
                    ctx.Emit(new RealmShattered(realm.Id));
                }
            }
            CheckLeaders(ctx);
        }

        private static void CheckLeaders(GameContext ctx)
        {
            var s = ctx.State;
            // A game already over, for example by concession, keeps its result.
            if (s.IsGameOver) return;
            var aDown = LeaderCaptured(s, PlayerId.P1);
            var bDown = LeaderCaptured(s, PlayerId.P2);
            // If both leaders are down, the turn player wins.
            if (aDown && bDown)
                ctx.Emit(new GameEnded(
                    s.TurnPlayer, EndReason.SimultaneousLeaderCapture));
            else if (aDown)
                ctx.Emit(new GameEnded(PlayerId.P2, EndReason.LeaderCaptured));
            else if (bDown)
                ctx.Emit(new GameEnded(PlayerId.P1, EndReason.LeaderCaptured));
        }

        private static bool LeaderCaptured(GameState s, PlayerId p)
        {
            var leader = s.Player(p).Leader;
            // A player with no leader set never counts as captured.
            return leader is { } id && Hierarchy.IsCaptured(s.Instance(id));
        }
    }
}

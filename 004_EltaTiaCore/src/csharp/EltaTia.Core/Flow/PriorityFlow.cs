using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Flow
{
    // Window passes and cascade resolution: under BothPlayersPass a window
    // ends after two consecutive passes; otherwise it ends after two passes
    // without a response, or on any pass once a response was added.
    internal static class PriorityFlow
    {
        public static void Pass(GameContext ctx, PlayerId player, bool automatic)
        {
            var s = ctx.State;
            var w = s.Window!;
            var passes = w.ConsecutivePasses + 1;
            var windowEnds = s.Rules.StackBuild == StackBuildRule.BothPlayersPass
                ? passes >= 2
                : w.ResponsesAdded == 0 ? passes >= 2 : true;
            ctx.Emit(new PriorityPassed(player, automatic));
            if (!windowEnds) return;

            s.OfferedTriggerList.Clear();
            ctx.Emit(new WindowClosed());
            Machine.Push(s, new ResolveCascade());
        }

        // Auto-pass shortcut: a player holding priority without any publicly
        // possible response passes automatically. A player WITH a publicly
        // possible response is always asked, so what they choose stays secret.
        public static bool TryAutoPass(GameContext ctx)
        {
            var w = ctx.State.Window;
            if (w is null || HasPubliclyPossibleResponse(ctx.State, w.Priority))
                return false;
            Pass(ctx, w.Priority, automatic: true);
            return true;
        }

        public static bool HasPubliclyPossibleResponse(GameState s, PlayerId p)
        {
            if (s.OfferedTriggers.Any(
                    t => t.Controller == p && t.IsUsable(s) &&
                         !Activation.LimitReached(s, t)))
                return true;
            var ps = s.Player(p);
            foreach (var def in s.Layout.SoulSlots)
            {
                var soul = ps.SoulSlot(def.Id).Soul;
                if (soul is not null && HasFastEffect(s, soul.Value)) return true;
                if (ps.SoulSlot(def.Id).Ambushes.Count > 0 &&
                    Hierarchy.IsFrontLine(s, p, def.Id) &&
                    ps.SoulSlot(def.Id).Ambushes.Any(a => !s.Instance(a).FaceUp))
                    return true;
            }
            foreach (var def in s.Layout.RealmSlots)
            {
                var realm = ps.RealmSlot(def.Id).Realm;
                if (realm is not null && HasFastEffect(s, realm.Value)) return true;
            }
            return false;
        }

        private static bool HasFastEffect(GameState s, InstanceId card)
        {
            if (!Hierarchy.IsActiveOnField(s.Instance(card))) return false;
            var snap = ContinuousEffects.Snapshot(s);
            return snap.EffectsOf(card).Any(
                c => c.Effect.Kind == EffectKind.Activated && c.Effect.Fast);
        }

        // A resolving entry acts only while its card still produces it.
        public static bool ShouldResolve(GameState s, StackEntry entry)
        {
            if (entry.Kind == StackEntryKind.Effect)
            {
                var self = s.Instance(entry.Card);
                return Hierarchy.IsActiveOnField(self) &&
                    (entry.Context is null || self.Timestamp == entry.Context.SelfTimestamp);
            }
            // Card-driven entries: without an associated soul only an ambush
            // resolves; otherwise the soul must still be in place.
            if (entry.AssociatedSoul is not { } soulId)
                return entry.Kind == StackEntryKind.Ambush;
            var soul = s.Instance(soulId);
            return entry.Kind == StackEntryKind.Event
                ? soul.Zone == Zone.SoulSlot && soul.FaceUp
                : soul.Zone != Zone.Hand;
        }
    }
}

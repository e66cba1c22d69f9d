/*
 * Runs attacks from declaration through resolution. Declare records the attacker and target and
 * opens a priority window. The battle steps then run one per stage, each pushing its successor
 * onto the machine, so Fight leads to Capture, Aftermath and End. Fight first re-checks that
 * attacker and target are still where the declaration put them; if not, it cancels and pushes no
 * later stage. Capture delegates to EndConditions to remove anything left at 0 HP and to check for
 * a winner.
 */
using EltaTia.Core.Commands;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Flow
{
    // Attack declaration: emits the declaration and opens a window.
    internal static class CombatFlow
    {
        public static void Declare(GameContext ctx, PlayerId player, DeclareAttack cmd)
        {
            var s = ctx.State;
            var opponent = player.Opponent;
            var attacker = s.Player(player).SoulSlot(cmd.AttackerSlot).Soul!.Value;
            // A soul target is read from the opponent's soul slot with that id, any other kind
            // from the realm slot with that id; the chosen slot must be occupied.
            var target = cmd.TargetKind == TargetKind.Soul
                ? s.Player(opponent).SoulSlot(cmd.TargetSlot).Soul!.Value
                : s.Player(opponent).RealmSlot(cmd.TargetSlot).Realm!.Value;
            ctx.Emit(new AttackDeclared(player, attacker, cmd.AttackerSlot,
                cmd.TargetKind, cmd.TargetSlot, target));
            ctx.Emit(new WindowOpened(WindowKind.AttackDeclared, s.TurnPlayer));
        }
    }

    // Battle stages: Fight → Capture → Aftermath → End.
    internal static class BattleSteps
    {
        // Fight: validity re-check, then battle damage. The counter-damage to
        // the attacker applies only against a realm target.
        public static void Fight(GameContext ctx)
        {
            var s = ctx.State;
            var b = s.Battle;
            // With no battle in progress the step emits and pushes nothing.
            if (b is null) return;
            if (!AttackerStillValid(s, b) || !TargetStillValid(s, b))
            {
                ctx.Emit(new AttackCancelled(b.Attacker));
                return;
            }
            // The stage change is emitted only when the battle is not already in Fight, avoiding a
            // redundant event.
            if (b.Stage != BattleStage.Fight)
                ctx.Emit(new BattleStageChanged(BattleStage.Fight));
            // Pushed before the damage events; the cancel branch above returns first, so a
            // cancelled battle never reaches Capture.
            Machine.Push(s, new BattleCapture());

            var atk = StatCalculator.Effective(s, b.Attacker);
            var tgt = StatCalculator.Effective(s, b.Target);
            var step = s.Rules.DamageStep;
            var ignoresDef = ContinuousEffects.Snapshot(s).IgnoresTargetDef(b.Attacker);
            // When the attacker ignores the target's DEF, 0 is passed in place of the target's
            // Def; a target with DEF 3 is treated as DEF 0.
            var defModifier = ignoresDef ? 0 : tgt.Def;
            var dAtkToTarget = DamageRules.BattleDamage(atk.Atk, defModifier, step);
            // Counter-damage uses the target's ATK against the attacker's DEF with the same damage
            // step; against a soul it is 0 and never emitted.
            var dTgtToAtk = b.TargetKind == TargetKind.Realm
                ? DamageRules.BattleDamage(tgt.Atk, atk.Def, step) : 0;
            // Only the attacker's hit passes b.CountsAsAttack; the counter hit below always passes
            // false, with the realm as its source.
            ctx.Emit(new DamageDealt(b.Target, dAtkToTarget, b.Attacker,
                b.CountsAsAttack));
            if (b.TargetKind == TargetKind.Realm)
                ctx.Emit(new DamageDealt(b.Attacker, dTgtToAtk, b.Target, false));
        }

        public static void Capture(GameContext ctx)
        {
            if (ctx.State.Battle is null) return;
            ctx.Emit(new BattleStageChanged(BattleStage.Capture));
            Machine.Push(ctx.State, new BattleAftermath());
            EndConditions.ProcessCaptures(ctx);
        }

        public static void Aftermath(GameContext ctx)
        {
            if (ctx.State.Battle is null) return;
            Machine.Push(ctx.State, new BattleEnd());
            ctx.Emit(new BattleStageChanged(BattleStage.Aftermath));
        }

        public static void End(GameContext ctx)
        {
            if (ctx.State.Battle is not null)
                ctx.Emit(new BattleEnded(ctx.State.Battle.Attacker));
        }

        // The attacker must still occupy its slot face up; a played attack
        // must also still be possible from its line.
        private static bool AttackerStillValid(GameState s, Battle battle)
        {
            if (s.Player(battle.AttackerPlayer).SoulSlot(battle.AttackerSlot).Soul != battle.Attacker ||
                !s.Instance(battle.Attacker).FaceUp) return false;
            // Effect-driven attacks skip the attack-line and CannotAttack checks; only slot
            // occupancy and face-up status apply.
            if (battle.ViaEffect) return true;
            var c = ContinuousEffects.Snapshot(s);
            return Legality.IsAttackLine(s, battle.AttackerPlayer,
                       battle.AttackerSlot, c.CanAttackFromSecondLine(battle.Attacker)) &&
                   !c.CannotAttack(battle.Attacker);
        }

        private static bool TargetStillValid(GameState s, Battle battle)
        {
            if (battle.TargetKind == TargetKind.Soul)
            {
                var occ = s.Player(battle.TargetPlayer).SoulSlot(battle.TargetSlot).Soul;
                if (occ != battle.Target) return false;
                // A played attack needs the target still in the front line;
                // an effect attack needs it face up.
                return battle.ViaEffect
                    ? s.Instance(battle.Target).FaceUp
                    : Hierarchy.IsFrontLine(s, battle.TargetPlayer, battle.TargetSlot);
            }
            // A realm target needs the same realm still in the slot, face up; no line check
            // applies.
            var realm = s.Player(battle.TargetPlayer).RealmSlot(battle.TargetSlot).Realm;
            return realm == battle.Target && s.Instance(battle.Target).FaceUp;
        }
    }
}

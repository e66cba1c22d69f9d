/*
 * Turns card-play commands into events. Each handler reads the acting player's slot from
 * ctx.State, builds effect data through Activation when the card defines an effect, and emits
 * through ctx.Emit, which applies each event to state as it goes. The handlers differ in how they
 * treat priority windows. Casting an event always opens a fresh window. Ambushes set off and
 * activated effects join an open window as a response, or open one if none is open. Using a
 * trigger always adds a response. Recruit, realm, armament and ambush-lay emit a single event.
 */
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;
using EltaTia.Core.Diagnostics;

namespace EltaTia.Core.Flow
{
    // Card play actions: each emits its event and, where due, opens a
    // priority window or joins the open one.
    internal static class ActionFlow
    {
        // Casting an event opens a window with priority at the turn player.
        public static void CastEvent(GameContext ctx, PlayerId p, CastEvent cmd)
        {
            var s = ctx.State;
            var casterSlot = s.Player(p).SoulSlot(cmd.CasterSlot);
            // The caster slot must hold a soul; an empty slot makes .Value throw.
            var soul = casterSlot.Soul!.Value;
            var effect = Activation.CardEffect(s.Definition(cmd.Card));
            // A card without a card effect can still be cast; the event then carries null data.
            var data = effect is null ? null
                : Activation.ForEvent(effect, p, cmd.Card, soul, cmd.Targets);
            ctx.Emit(new EventCast(p, cmd.Card, cmd.CasterSlot, soul, data));
            ctx.Emit(new WindowOpened(WindowKind.EventCast, s.TurnPlayer));
        }

        public static void Recruit(GameContext ctx, PlayerId p, RecruitSoul cmd) =>
            ctx.Emit(new SoulRecruited(p, cmd.Card, cmd.Slot, 0, true));

        public static void InvokeRealm(GameContext ctx, PlayerId p, InvokeRealm cmd) =>
            ctx.Emit(new RealmInvoked(p, cmd.Card, cmd.RealmSlot));

        public static void EquipArmament(GameContext ctx, PlayerId p, EquipArmament cmd) =>
            ctx.Emit(new ArmamentEquipped(p, cmd.Card, cmd.Slot));

        public static void LayAmbush(GameContext ctx, PlayerId p, LayAmbush cmd)
        {
            var soul = ctx.State.Player(p).SoulSlot(cmd.Slot).Soul!.Value;
            ctx.Emit(new AmbushLaid(p, cmd.Card, cmd.Slot, soul));
        }

        // Set off as a response, the ambush joins the open window; otherwise
        // it opens a new window.
        public static void SetOffAmbush(GameContext ctx, PlayerId p, SetOffAmbush cmd)
        {
            var s = ctx.State;
            var soul = s.Player(p).SoulSlot(cmd.Slot).Soul!.Value;
            // Read before anything is emitted, so the branch at the end reflects the window as it
            // was when the command arrived.
            var inResponse = s.Window is not null;
            var effect = Activation.CardEffect(s.Definition(cmd.Ambush));
            var data = effect is null ? null
                : Activation.ForAmbush(s, effect, p, cmd.Ambush, soul, cmd.Targets);
            ctx.Emit(new AmbushSetOff(p, cmd.Ambush, cmd.Slot, soul, data));
            if (inResponse) ctx.Emit(new ResponseAdded(p));
            else ctx.Emit(new WindowOpened(WindowKind.AmbushSetOff, s.TurnPlayer));
        }

        // Activated effect as a response or proactive action.
        public static void ActivateEffect(GameContext ctx, PlayerId p, ActivateEffect cmd)
        {
            var s = ctx.State;
            var carried = Activation.FindActivated(s, cmd.Source, cmd.EffectKey);
            var card = s.Instance(cmd.Source);
            var inResponse = s.Window is not null;
            // Usage is counted before the activation event, and only for effects with limits; the
            // value from Activation.Next is what UsageCounted records.
            if (Activation.HasLimits(carried.Effect))
                ctx.Emit(new UsageCounted(
                    Activation.Next(s, cmd.Source, carried.Effect.Id)));
            var data = Activation.ForCarried(s, carried, p, cmd.Targets);
            // The source card serves as both the entry's card and its origin; card.Slot must be
            // set, so the source has to sit in a slot.
            ctx.Emit(new EffectActivated(new StackEntry(
                cmd.Source, StackEntryKind.Effect, p, card.Slot!.Value,
                cmd.Source, data, false)));
            if (inResponse) ctx.Emit(new ResponseAdded(p));
            else ctx.Emit(new WindowOpened(WindowKind.EffectActivated, s.TurnPlayer));
        }

        // Uses an offered trigger: it leaves the offer list and goes onto the
        // cascade with the chosen targets.
        public static void UseTrigger(GameContext ctx, PlayerId p, UseTrigger cmd)
        {
            var s = ctx.State;
            // cmd.Index is read before removal; RemoveAt then shifts every later offer down by
            // one, so indexes held for those offers no longer match.
            var trigger = s.OfferedTriggers[cmd.Index];
            s.OfferedTriggerList.RemoveAt(cmd.Index);
            var effect = s.Cards.Effect(trigger.EffectId);
            // Target names come from the effect definition in declaration order and are passed
            // alongside the command's chosen targets.
            var data = trigger.ToContext().WithTargets(
                effect.Targets.Select(t => t.Name).ToList(),
                cmd.Targets.ToList());
            Machine.PutOnCascade(ctx, trigger, data);
            // A response is recorded here whether or not a window is open, unlike SetOffAmbush and
            // ActivateEffect.
            ctx.Emit(new ResponseAdded(p));
        }
    }
}

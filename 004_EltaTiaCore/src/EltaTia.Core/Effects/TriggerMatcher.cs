using EltaTia.Core.Events;
using EltaTia.Core.Flow;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects;

/// <summary>
/// Carrier discovery (§6.2.x): after each event, the carriers whose
/// Trigger names that event's kind are collected and enqueued — instants
/// as pending instant offers, triggers raised by becoming the target of an
/// effect as pending responses (§7.11), and every other Timing into the
/// trigger queue for the §7.4 cascade.
/// </summary>
internal static class TriggerMatcher
{
    public static void Collect(GameContext g, GameEvent evt)
    {
        var battle = g.State.Battle;
        switch (evt)
        {
            case SoulRecruited r:
                Fire(g, r.Card, TriggerEvent.SelfRecruited, null, null,
                    subject: r.Card);
                break;
            case DamageDealt d:
                // Only damage to the battle's current target counts as being attacked; attack
                // damage landing on any other card fires only SelfDamaged below.
                if (d.IsAttack && battle != null && d.Target == battle.Target)
                    Fire(g, d.Target, TriggerEvent.SelfAttacked,
                        battle.Attacker, battle.Target, subject: d.Target);
                // Any damage dealt to this card, attack or otherwise; a zero
                // or negative amount fires nothing.
                if (d.Amount > 0)
                    Fire(g, d.Target, TriggerEvent.SelfDamaged, d.Source, null,
                        subject: d.Target);
                break;
            // Fires only in the Capture stage of a battle aimed at a soul, and never when the
            // attacker captured itself. It fires on the attacker, not on the captured soul.
            case SoulCaptured c
                when battle is { Stage: BattleStage.Capture,
                                 TargetKind: TargetKind.Soul } b
                    && c.Soul == b.Target && b.Attacker != c.Soul:
                Fire(g, b.Attacker, TriggerEvent.SelfCapturedSoulInBattle,
                    b.Attacker, b.Target, subject: c.Soul);
                break;
            case EffectActivated or EventCast or AmbushSetOff:
                // CR 603.2 / 603.3a: "becomes the target" watchers fire the
                // moment the spell/ability is routed onto the stack.
                FireTargeted(g);
                break;
            case BattleStageChanged { Stage: BattleStage.Aftermath }:
                Fire(g, battle.Attacker, TriggerEvent.SelfBattled,
                    battle.Attacker, battle.Target,
                    subject: battle.Attacker);
                // A soul target battles too and fires its own SelfBattled. A realm target, or an
                // attacker that is its own target, fires once.
                if (battle.TargetKind == TargetKind.Soul
                    && battle.Target != battle.Attacker)
                    Fire(g, battle.Target, TriggerEvent.SelfBattled,
                        battle.Attacker, battle.Target,
                        subject: battle.Target);
                break;
        }
    }

    /// <summary>
    /// "Whenever this card becomes the target" carriers (CR 603.2/603.3a)
    /// for the spell/ability that JUST entered the stack: that entry is
    /// the top of the stack, and each card named among its targets fires.
    /// </summary>
    private static void FireTargeted(GameContext g)
    {
        var s = g.State;
        // The entry just routed is the top of the stack. With an empty stack there is nothing to
        // watch for, so nothing fires.
        var top = s.Stack.Count - 1;
        if (top < 0) return;
        var entry = s.Stack[top];
        if (entry.Context is not { } rc) return;
        var eval = new EvalContext(s, entry.Controller, null,
            targets: rc.TargetMap());
        // Targets and names are paired by index. If one list is longer, its extra items are
        // ignored.
        for (var i = 0; i < entry.Targets.Count && i < entry.TargetNames.Count; i++)
        {
            // A spot is not a card, so a spot target does not satisfy
            // "Whenever this card becomes the target".
            if (entry.Targets[i].Kind == TargetSpecKind.SoulSpot) continue;
            var card = Evaluator.ResolveTarget(eval, entry.TargetNames[i], false);
            if (card == null) continue;
            Fire(g, card.Value, TriggerEvent.SelfTargetedByEffect,
                null, null, subject: card.Value,
                triggeringEntry: top);
        }
    }

    /// <param name="triggeringEntry">
    /// Set for a §7.11 reaction offer: the entry under answer.
    /// </param>
    private static void Fire(
        GameContext g, InstanceId card, TriggerEvent trigger,
        InstanceId? attacker, InstanceId? attackTarget, InstanceId? subject,
        int? triggeringEntry = null)
    {
        var s = g.State;
        var c = s.Instance(card);
        // A carrier that is not active on the field fires nothing, even if the event names it.
        if (!Hierarchy.IsActiveOnField(c)) return;
        // Effects are read from the continuous-effects snapshot, so granted effects count as well
        // as printed ones.
        foreach (var carried in ContinuousEffects.Snapshot(s).EffectsOf(card))
        {
            var effect = carried.Effect;
            if (effect.Trigger != trigger) continue;
            if (effect.Kind != EffectKind.Instant && effect.Kind != EffectKind.Timing) continue;
            var p = new PendingTrigger(
                effect.Id, card, c.Timestamp, carried.Source, carried.Controller,
                wielder: null,
                attacker, attackTarget, subject,
                optional: effect.Kind == EffectKind.Timing && effect.Optional,
                triggeringEntry);
            if (!Activation.CanTrigger(s, effect, p)) continue;
            // Forced triggers must pass loop detection before they are queued.
            if (p.Optional || Loops.Allow(g, p))
            {
                // Instants go to the instant offers. Target watchers become responses to the
                // entry. Every other Timing waits in the cascade queue.
                if (effect.Kind == EffectKind.Instant)
                    g.PendingInstants.Add(p);
                else if (trigger == TriggerEvent.SelfTargetedByEffect)
                    g.PendingResponses.Add(p);
                else
                    s.TriggerQueueList.Add(p);
            }
        }
    }
}

/*
 * Runs the game's rules as a last-in-first-out work list. Push appends to the end of
 * GameState.WorkList, and Step removes and executes the last item, so a handler that wants A then
 * B pushes B first. Handlers mostly emit events through GameContext and push follow-up items
 * rather than calling each other. When a handler needs a player decision, TryPick re-pushes that
 * handler's item with an AwaitChoice above it and Step stops. MakeChoice then swaps the
 * AwaitChoice out and reruns the item with the picked option. When the list is empty, Step refills
 * it from the Cascade stack, the trigger queue or a ready battle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using EltaTia.Core.Events;
using EltaTia.Core.Extensions;
using EltaTia.Core.Flow;
using EltaTia.Core.Rules;

namespace EltaTia.Core.Effects;

/// <summary>
/// Holds no fields: all progress lives in GameState.WorkList and the GameContext queues, and one
/// Step call flushes, runs one item or pushes one refill.
/// </summary>
internal static class Machine
{
    /// <summary>
    /// Appends to the end, which is the top, so the item pushed last runs first.
    /// </summary>
    public static void Push(GameState s, WorkItem item) => s.WorkList.Add(item);

    // One step of the machine. False when stopped: game over, or waiting on a
    // MakeChoice (the only exit: every choice the game asks for is ChoiceRequested).
    public static bool Step(GameContext g)
    {
        GameState s = g.State;
        if (s.IsGameOver) return false;

        // A flush that finds anything returns true at once, so the pushed OrderInstants or the
        // offered responses are in place before the next item is popped.
        if (FlushInstants(g)) return true;      // triggered timing: between work items only
        if (FlushResponses(g)) return true;

        if (s.WorkList.Count > 0)
        {
            // Peeks before removing, so an AwaitChoice stays on top and Step keeps returning false
            // until MakeChoice takes it off.
            WorkItem item = s.WorkList[s.WorkList.Count - 1];
            if (item is AwaitChoice) return false;
            s.WorkList.RemoveAt(s.WorkList.Count - 1);
            Execute(g, item);
            // Captures are checked after every executed item, but not after flushes or refills.
            StateChecks(g);
            return true;
        }
        if (s.Window != null) return false;                 // PassWindow comes from outside
        // Refills go in priority order: Cascade resolution, then building a Cascade from queued
        // triggers, then the battle fight. Each refill pushes one item and returns, and the next
        // Step executes it.
        if (s.Stack.Count > 0) { Push(s, new ResolveCascade()); return true; }
        if (s.TriggerQueue.Count > 0) { Push(s, new BuildCascade()); return true; }
        if (s.Battle is { Stage: BattleStage.Ready }) { Push(s, new BattleFight()); return true; }
        return false;
    }

    // Answers the AwaitChoice on top. ChoiceMade reports sign-safe (hidden values masked).
    public static void MakeChoice(GameContext g, PlayerId player, int option)
    {
        var worklist = g.State.WorkList;
        // Needs at least two items: the AwaitChoice on top and, under it, the item that asked,
        // which TryPick pushed in that order.
        if (worklist.Count < 2 || worklist[worklist.Count - 1] is not AwaitChoice pending)
            throw new InvalidOperationException("No choice is pending.");
        if (worklist[worklist.Count - 2] is not IChoiceReceiver parent)
            throw new InvalidOperationException("The pending choice has no receiver.");
        if (player != pending.Choice.Player)
            throw new InvalidOperationException("The pending choice belongs to the other player.");
        if (option < 0 || option >= pending.Choice.Options.Count)
            throw new ArgumentOutOfRangeException(nameof(option));
        // All checks run before anything changes, so a rejected call leaves the work list
        // untouched.
        worklist.RemoveAt(worklist.Count - 1);
        var picked = pending.Choice.Options[option];
        g.Emit(new ChoiceMade(player, option, picked, pending.Choice.Hidden));
        // The asking item is replaced in place with a copy carrying the pick. The next Step pops
        // it, and its handler's TryPick returns the pick instead of asking again.
        worklist[worklist.Count - 1] = parent.WithChoice(picked);
    }

    // Captures without instants in between: the instant pass happens at the end of each item's burst.
    static void StateChecks(GameContext g)
    {
        GameState s = g.State;
        // Captures wait while a battle is in its Fight stage.
        if (!s.IsGameOver && s.Battle is not { Stage: BattleStage.Fight })
            EndConditions.ProcessCaptures(g);
    }

    // The acting player's instants go first; each player orders their own.
    static bool FlushInstants(GameContext g)
    {
        if (g.PendingInstants.Count == 0) return false;
        GameState s = g.State;
        PlayerId first = TurnRules.ActingPlayer(s);
        // The second packet is pushed first, so the acting player's OrderInstants runs first.
        // Instants raised while these resolve are flushed on a later step and pushed above the
        // remaining packets.
        List<PendingTrigger> firstPacket = g.PendingInstants.Where(t => t.Controller == first).ToList();
        List<PendingTrigger> secondPacket = g.PendingInstants.Where(t => t.Controller != first).ToList();
        g.PendingInstants.Clear();
        if (secondPacket.Count > 0) Push(s, new OrderInstants(first.Opponent, secondPacket));
        if (firstPacket.Count > 0) Push(s, new OrderInstants(first, firstPacket));
        return true;
    }

    static bool FlushResponses(GameContext g)
    {
        if (g.PendingResponses.Count == 0) return false;
        GameState s = g.State;
        // Responses only reach OfferedTriggerList while a window is open; otherwise they are
        // cleared and dropped. Those whose carrier left play or whose limit is reached are
        // filtered out.
        if (s.Window != null)
            s.OfferedTriggerList.AddRange(
                g.PendingResponses.Where(t => t.CarrierStillActive(s) && !Activation.LimitReached(s, t)));
        g.PendingResponses.Clear();
        return true;
    }

    static void Execute(GameContext g, WorkItem item)
    {
        GameState s = g.State;
        switch (item)
        {
            case ResolveCascade:
                // Loops by pushing itself under StartEntry. After the top entry's cost, resolve
                // and finish items run, ResolveCascade runs again, and it stops only once the
                // stack is empty.
                if (s.Stack.Count == 0) break;
                Push(s, new ResolveCascade());
                Push(s, new StartEntry());
                break;

            case StartEntry: RunStartEntry(g); break;
            case FinishEntry f: RunFinishEntry(g, f.Resolved); break;
            case RunActions r: RunPlan(g, r); break;

            case ResolveInstant i: RunResolveInstant(g, i.Trigger); break;
            case OrderInstants o: RunOrderInstants(g, o); break;
            case BuildCascade: RunBuildCascade(g); break;
            case PlaceTriggers p: RunPlaceTriggers(g, p); break;
            case ChooseTriggerTargets t: RunChooseTargets(g, t); break;
            case OpenCascadeWindow w: RunOpenWindow(g, w); break;

            case DiscardCards d: RunDiscard(g, d); break;
            case EnlistCards e: RunEnlist(g, e); break;
            case ShuffleDeck sh: SetupFlow.Shuffle(g, sh.Player); break;
            case LookAtTopPick l: RunLookAtTop(g, l); break;
            case TeleportSoul t: RunTeleport(g, t); break;
            case ChooseLoopCount l: RunLoopCount(g, l); break;
            case BattleFight: BattleSteps.Fight(g); break;
            case BattleCapture: BattleSteps.Capture(g); break;
            case BattleAftermath: BattleSteps.Aftermath(g); break;
            case BattleEnd: BattleSteps.End(g); break;

            // Every WorkItem type pushed onto the list needs a case here; an unhandled one throws.
            default: throw new InvalidOperationException($"No handler for work item {item.GetType().Name}.");
        }
    }

    // No choice opens for an empty list, a single option, interchangeable options,
    // or a list where every option is a copy of the same card.
    // Returns false when the choice was pushed and the flow stops until MakeChoice.
    static bool TryPick(GameContext g, WorkItem item, ChoiceOption? chosen, Choice choice,
        bool interchangeable, out ChoiceOption picked)
    {
        // picked only matters when true is returned; the null-forgiving assignment just fills the
        // out parameter.
        picked = chosen!;
        if (chosen != null) return true;                 // resuming after the player chose
        // Returning false without pushing ends the handler and drops its item, so the rest of that
        // action is skipped.
        if (choice.Options.Count == 0) return false;     // nothing qualifies: stop quietly
        if (choice.Options.Count == 1 || interchangeable || SameCards(g.State, choice))
        { picked = choice.Options[0]; return true; }
        // The item goes under the AwaitChoice so that MakeChoice finds its receiver one below the
        // top.
        Push(g.State, item);
        Push(g.State, new AwaitChoice(choice));
        g.Emit(new ChoiceRequested(choice.Player, choice.Kind, choice.Purpose,
            choice.Options.Count, choice.Options, choice.Hidden));
        return false;
    }

    // All options show a copy of the same card: the remaining choice would be decorative.
    static bool SameCards(GameState s, Choice choice)
    {
        if (choice.Kind != ChoiceKind.ChooseCards) return false;
        // Compares each option's card id and zone with the first option's. Two copies of one card
        // in hand make the pick automatic, but one in hand and one in the deck do not.
        CardInstance first = s.Instance(choice.Options[0].Card!.Value);
        return choice.Options.All(o =>
        {
            CardInstance card = s.Instance(o.Card!.Value);
            return card.CardId == first.CardId && card.Zone == first.Zone;
        });
    }

    static IReadOnlyList<ChoiceOption> CardOptions(IEnumerable<InstanceId> cards) =>
        cards.Select(ChoiceOption.ForCard).ToList();

    // Options are positions in the list.
    static IReadOnlyList<ChoiceOption> TriggerOptions(IReadOnlyList<PendingTrigger> triggers) =>
        triggers.Select((t, i) => ChoiceOption.ForNumber(i, t.Carrier)).ToList();

    static List<PendingTrigger> Without(IReadOnlyList<PendingTrigger> list, int index)
    {
        // Works on a copy, so the item's own list stays unchanged.
        var rest = list.ToList();
        rest.RemoveAt(index);
        return rest;
    }

    // Resolution of the top entry: cost first, then resolve, then finish.
    static void RunStartEntry(GameContext g)
    {
        GameState s = g.State;
        StackEntry top = s.Stack[s.Stack.Count - 1];
        EffectDefinition? effect = top.EffectId != null ? s.Cards.Effect(top.EffectId) : null;
        // A negated entry, one PriorityFlow rejects, or one whose cost cannot be paid still gets a
        // FinishEntry, but with resolved set to false.
        bool resolves = !top.Negated && PriorityFlow.ShouldResolve(s, top);
        if (resolves && effect != null && !Costs.CanPay(s, effect, top.Context)) resolves = false;
        Push(s, new FinishEntry(resolves));
        if (!resolves || effect == null) return;
        // Resolve is pushed before cost, so cost runs first. FinishEntry was pushed earliest, so
        // it runs after both.
        if (effect.Resolve.Count > 0) Push(s, new RunActions(top.Context, "resolve", 0));
        if (effect.Cost.Count > 0) Push(s, new RunActions(top.Context, "cost", 0));
    }

    static void RunFinishEntry(GameContext g, bool resolved)
    {
        GameState s = g.State;
        StackEntry top = s.Stack[s.Stack.Count - 1];
        // Only resolved entries go to the extension resolver. StackEntryResolved is emitted either
        // way unless the game ended, and non-effect entries also get CardMovedToElysium.
        if (resolved) g.Extensions.EffectResolver.ResolveStackEntry(top, new EffectContext(g));
        if (s.IsGameOver) return;
        g.Emit(new StackEntryResolved(top.Card, resolved));
        if (top.Kind != StackEntryKind.Effect) g.Emit(new CardMovedToElysium(top.Card));
    }

    // Runs one action of the list and queues the next one.
    static void RunPlan(GameContext g, RunActions r)
    {
        GameState s = g.State;
        EffectDefinition effect = s.Cards.Effect(r.Context.EffectId);
        IReadOnlyList<ActionSpec> actions = ActionPaths.List(effect, r.Path);
        if (r.Index >= actions.Count) return;
        // The next index is pushed before this action executes, so anything the action pushes runs
        // first. With three actions, index 0 pushes index 1 and index 2 pushes nothing; an index
        // past the end just returns.
        if (r.Index + 1 < actions.Count) Push(s, r with { Index = r.Index + 1 });
        ActionRunner.Execute(g, r.Context, effect, r.Path + "/" + r.Index, actions[r.Index]);
    }

    static void RunOrderInstants(GameContext g, OrderInstants o)
    {
        if (o.Triggers.Count == 0) return;
        var choice = new Choice(ChoiceKind.OrderEffects, o.Player, TriggerOptions(o.Triggers), false, "order");
        // If every trigger is SameAs the first, order cannot matter and the first is taken without
        // asking.
        bool same = o.Triggers.All(t => t.SameAs(o.Triggers[0]));
        if (!TryPick(g, o, o.Chosen, choice, same, out var picked)) return;
        List<PendingTrigger> rest = Without(o.Triggers, picked.Number);
        // The rest is pushed under the ResolveInstant, so the picked instant resolves completely
        // before the player orders the next one.
        if (rest.Count > 0) Push(g.State, new OrderInstants(o.Player, rest, null));
        Push(g.State, new ResolveInstant(o.Triggers[picked.Number]));
    }

    static void RunResolveInstant(GameContext g, PendingTrigger t)
    {
        GameState s = g.State;
        if (!t.CarrierStillActive(s)) return;
        EffectDefinition effect = s.Cards.Effect(t.EffectId);
        // Instants skip the Cascade. After the carrier and limit checks, usage is counted before
        // targeting, then either targets are chosen with PlaceOnCascade false or the resolve list
        // runs directly.
        if (Activation.LimitReached(s, t.Carrier, effect)) return;
        if (Activation.HasLimits(effect))
            g.Emit(new UsageCounted(Activation.Next(s, t.Carrier, effect.Id)));
        ResolutionContext context = t.ToContext();
        if (effect.Targets.Count > 0)
        {
            Push(s, new ChooseTriggerTargets(t, context, false, null));
            return;
        }
        if (effect.Resolve.Count > 0) Push(s, new RunActions(context, "resolve", 0));
    }

    // Mandatory triggers are placed by their controllers, the acting player first; optional ones are offered in the window.
    static void RunBuildCascade(GameContext g)
    {
        GameState s = g.State;
        // The queue is copied before it is cleared, so the three pushed items work on a snapshot.
        List<PendingTrigger> queued = s.TriggerQueue.ToList();
        s.TriggerQueueList.Clear();
        PlayerId first = TurnRules.ActingPlayer(s);
        // The run order is reversed from the push order: the acting player's placements, then the
        // opponent's, then the window for optional triggers after all mandatory ones are placed.
        Push(s, new OpenCascadeWindow(queued.Where(t => t.Optional).ToList()));
        Push(s, new PlaceTriggers(first.Opponent,
            queued.Where(t => !t.Optional && t.Controller != first).ToList(), null));
        Push(s, new PlaceTriggers(first,
            queued.Where(t => !t.Optional && t.Controller == first).ToList(), null));
    }

    static void RunPlaceTriggers(GameContext g, PlaceTriggers p)
    {
        GameState s = g.State;
        if (p.Triggers.Count == 0) return;
        var choice = new Choice(ChoiceKind.OrderEffects, p.Player, TriggerOptions(p.Triggers), false, "place");
        bool same = p.Triggers.All(t => t.SameAs(p.Triggers[0]));
        if (!TryPick(g, p, p.Chosen, choice, same, out var picked)) return;
        List<PendingTrigger> rest = Without(p.Triggers, picked.Number);
        // The rest is pushed first, so the picked trigger's targets are chosen before the next
        // placement choice.
        if (rest.Count > 0) Push(s, new PlaceTriggers(p.Player, rest, null));
        PendingTrigger trigger = p.Triggers[picked.Number];
        // A picked trigger whose carrier left play or whose limit is reached is dropped here,
        // while the others still get placed.
        if (!trigger.CarrierStillActive(s)) return;
        EffectDefinition effect = s.Cards.Effect(trigger.EffectId);
        if (Activation.LimitReached(s, trigger.Carrier, effect)) return;
        if (effect.Targets.Count > 0)
        {
            Push(s, new ChooseTriggerTargets(trigger, trigger.ToContext(), true, null));
            return;
        }
        PutOnCascade(g, trigger, trigger.ToContext());
    }

    // Picks targets one at a time; once all are chosen the trigger goes on the Cascade or resolves.
    static void RunChooseTargets(GameContext g, ChooseTriggerTargets c)
    {
        GameState s = g.State;
        EffectDefinition effect = s.Cards.Effect(c.Trigger.EffectId);
        int chosenCount = c.Context.Targets.Count;
        // Targets are filled in the order of effect.Targets. With two specs, the first pass asks
        // for the first one and pushes a copy holding one target. The third pass finds both
        // chosen, then places the trigger or resolves it.
        if (chosenCount >= effect.Targets.Count)
        {
            if (c.PlaceOnCascade)
            {
                PutOnCascade(g, c.Trigger, c.Context);
                return;
            }
            if (effect.Resolve.Count > 0) Push(s, new RunActions(c.Context, "resolve", 0));
            return;
        }
        TargetSpec spec = effect.Targets[chosenCount];
        List<ChoiceOption> options = TargetRules.Candidates(s, c.Context, spec).Select(ChoiceOption.ForTarget).ToList();
        var choice = new Choice(ChoiceKind.ChooseTarget, c.Trigger.Controller, options, false, "target:" + spec.Name);
        // With no legal candidate, TryPick returns false without pushing, so the trigger is
        // neither placed nor resolved.
        if (!TryPick(g, c, c.Chosen, choice, false, out var picked)) return;
        List<string> names = c.Context.TargetNames.Concat(new[] { spec.Name }).ToList();
        List<TargetRef> targets = c.Context.Targets.Concat(new[] { picked.Target }).ToList();
        // Chosen is reset to null so the next spec asks afresh instead of reusing this pick.
        Push(s, new ChooseTriggerTargets(c.Trigger, c.Context.WithTargets(names, targets), c.PlaceOnCascade, null));
    }

    internal static void PutOnCascade(GameContext g, PendingTrigger t, ResolutionContext rc)
    {
        CardInstance carrier = g.State.Instance(t.Carrier);
        EffectDefinition effect = g.State.Cards.Effect(t.EffectId);
        // Usage is counted when the trigger goes on the Cascade. The carrier must sit in a slot,
        // because its slot is part of the entry.
        if (Activation.HasLimits(effect))
            g.Emit(new UsageCounted(Activation.Next(g.State, t.Carrier, effect.Id)));
        g.Emit(new EffectActivated(new StackEntry(t.Carrier, StackEntryKind.Effect, t.Controller,
            carrier.Slot!.Value, t.Carrier, rc, false)));
    }

    static void RunOpenWindow(GameContext g, OpenCascadeWindow w)
    {
        GameState s = g.State;
        // Cleared first so that triggers offered in an earlier window do not carry over.
        s.OfferedTriggerList.Clear();
        s.OfferedTriggerList.AddRange(
            w.Optional.Where(t => t.CarrierStillActive(s) && !Activation.LimitReached(s, t)));
        // With an empty stack and nothing to offer, no window opens; otherwise the acting player
        // gets it and Step waits while s.Window is set.
        if (s.Stack.Count == 0 && s.OfferedTriggers.Count == 0) return;
        g.Emit(new WindowOpened(WindowKind.Cascade, TurnRules.ActingPlayer(s)));
    }

    static void RunDiscard(GameContext g, DiscardCards d)
    {
        GameState s = g.State;
        var action = (DiscardAction)ActionPaths.Action(s.Cards.Effect(d.Context.EffectId), d.ActionPath);
        EvalContext ev = d.Context.ToEval(s);
        // Options are recomputed from the current hand on each pass; a null Filter allows any
        // card.
        IEnumerable<InstanceId> cards = s.Player(d.Player).Hand
            .Where(c => action.Filter == null || Evaluator.Test(ev, action.Filter, c));
        var choice = new Choice(ChoiceKind.ChooseCards, d.Player, CardOptions(cards), true, "discard");
        if (!TryPick(g, d, d.Chosen, choice, false, out var picked)) return;
        // With Remaining 2, the first pass pushes a follow-up with Remaining 1 and discards, then
        // the follow-up discards once more. If no card qualifies, TryPick ends the chain.
        if (d.Remaining > 1)
            Push(s, new DiscardCards(d.Context, d.ActionPath, d.Player, d.Remaining - 1, null));
        g.Emit(new CardDiscarded(d.Player, picked.Card!.Value));
    }

    static void RunEnlist(GameContext g, EnlistCards e)
    {
        GameState s = g.State;
        var action = (EnlistAction)ActionPaths.Action(s.Cards.Effect(e.Context.EffectId), e.ActionPath);
        EvalContext ev = e.Context.ToEval(s);
        IEnumerable<InstanceId> cards = s.Player(e.Player).Deck
            .Where(c => Evaluator.Test(ev, action.Filter, c));
        var choice = new Choice(ChoiceKind.ChooseCards, e.Player, CardOptions(cards), true, "enlist");
        if (!TryPick(g, e, e.Chosen, choice, false, out var picked)) return;
        if (e.Remaining > 1)
            Push(s, new EnlistCards(e.Context, e.ActionPath, e.Player, e.Remaining - 1, null));
        InstanceId card = picked.Card!.Value;
        // Each enlisted card is revealed with its card id before it leaves the deck.
        g.Emit(new CardRevealed(e.Player, card, s.Instance(card).CardId));
        g.Emit(new CardTakenFromDeck(e.Player, card, true));
    }

    // While cards remain to go to the hand they are taken; the rest go to the bottom of the deck.
    static void RunLookAtTop(GameContext g, LookAtTopPick l)
    {
        GameState s = g.State;
        // With three cards and ToHand 1, the first pick goes to the hand and the rest are pushed
        // with ToHand 0. The next two picks go to the bottom in picking order, and the last is
        // taken automatically as a single option.
        bool toHand = l.ToHand > 0;
        var choice = new Choice(ChoiceKind.ChooseCards, l.Player, CardOptions(l.Remaining), true,
            toHand ? "lookAtTop.hand" : "lookAtTop.bottom");
        if (!TryPick(g, l, l.Chosen, choice, false, out var picked)) return;
        InstanceId card = picked.Card!.Value;
        List<InstanceId> rest = l.Remaining.Where(c => c != card).ToList();
        if (rest.Count > 0)
            Push(s, new LookAtTopPick(l.Player, rest, toHand ? l.ToHand - 1 : 0, null));
        if (toHand)
            g.Emit(new CardTakenFromDeck(l.Player, card, false));
        else
            g.Emit(new CardPutOnDeckBottom(l.Player, card));
    }

    static void RunLoopCount(GameContext g, ChooseLoopCount l)
    {
        // The count options come from Loops, and the pick's Number is handed to Loops.Apply.
        var choice = new Choice(ChoiceKind.ChooseNumber, l.Trigger.Controller, Loops.CountOptions(), false, "loop");
        if (!TryPick(g, l, l.Chosen, choice, false, out var picked)) return;
        Loops.Apply(g, l.Trigger, picked.Number);
    }

    static void RunTeleport(GameContext g, TeleportSoul t)
    {
        GameState s = g.State;
        CardInstance soul = s.Instance(t.Soul);
        if (!Hierarchy.IsActiveOnField(soul) || soul.Zone != Zone.SoulSlot) return;   // left the slot
        // Only slots whose MaxRank equals the rank from the soul's definition qualify.
        // CanRecruitTo returning null means recruiting there is allowed.
        int rank = s.Definition(t.Soul).Rank;
        // Candidates: any other slot of the soul's rank that is not beneath the soul's own slot
        // and where the soul's controller can recruit.
        var candidates = s.Layout.SoulSlots
            .Where(d => d.Id != soul.Slot!.Value
                && d.Parent != soul.Slot!.Value && d.MaxRank == rank   // "of suitable rank"
                && Hierarchy.CanRecruitTo(s, soul.Controller, d.Id, rank) == null)
            .Select(d => ChoiceOption.ForSlot(d.Id, soul.Controller)).ToList();
        // The choice belongs to the effect's controller, while each option is tagged with the
        // soul's controller.
        var choice = new Choice(ChoiceKind.ChooseSlot, t.Context.Controller, candidates, false, "teleport");
        if (!TryPick(g, t, t.Chosen, choice, false, out var picked)) return;
        // Reports both the old and the new slot. With no candidate, TryPick stops and the soul
        // stays where it is.
        g.Emit(new SoulTeleported(t.Soul, soul.Slot!.Value, picked.Slot!.Value));
    }
}

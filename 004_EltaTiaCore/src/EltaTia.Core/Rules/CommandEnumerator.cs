/*
 * Builds the list of commands a player may issue right now by generating candidate commands from
 * the current state and keeping only those Legality.Check accepts. Candidates is a lazy generator:
 * an open pending choice cuts off everything else, an open window adds passing and offered-trigger
 * uses, and the current step picks the setup or main-phase commands. Events, ambushes and
 * activated abilities that take targets become one candidate per assignment from
 * TargetRules.Assignments. Candidates pairs cards and slots without checking occupancy, card costs
 * or whose turn it is, so all of that filtering falls to Legality.Check.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Extensions;

namespace EltaTia.Core.Rules;

/// <summary>
/// Enumerates the commands <paramref name="player"/> may legally play now:
/// every candidate that passes the legality check.
/// Target-taking activations enumerate per legal target.
/// </summary>
public static class CommandEnumerator
{
    /// <summary>
    /// One shared empty target list, used by every targetless ActivateEffect.
    /// </summary>
    private static readonly IReadOnlyList<TargetRef> NoTargets = new TargetRef[0];

    /// <summary>
    /// Returns a new list in the same order Candidates yields. The restrictions argument is handed
    /// unchanged to every legality check.
    /// </summary>
    public static IReadOnlyList<Command> Enumerate(GameState s, PlayerId player, IReadOnlyList<IActionRestriction>? restrictions = null)
    {
        var result = new List<Command>();
        // Without this check, Candidates would still yield at least Concede after the game has
        // ended.
        if (s.IsGameOver)
        {
            return result;
        }
        foreach (var c in Candidates(s, player))
        {
            // Only a null result counts as legal; any non-null result drops the candidate.
            if (Legality.Check(s, player, c, restrictions) is null)
            {
                result.Add(c);
            }
        }
        return result;
    }

    /// <summary>
    /// Every path ends with Concede, so a player is never left with no candidates. Yield order is:
    /// choice answers or window commands, then step commands, then Concede.
    /// </summary>
    internal static IEnumerable<Command> Candidates(GameState s, PlayerId player)
    {
        var ps = s.Player(player);

        // A pending choice preempts everything: only the chooser answers, or
        // concedes. Nothing else happens while a question is open.
        var choice = s.PendingChoice;
        if (choice is not null)
        {
            // A non-chooser gets only Concede. For example, a three-option choice gives its
            // chooser MakeChoice(0), MakeChoice(1), MakeChoice(2) and Concede.
            if (choice.Player == player)
            {
                for (var i = 0; i < choice.Options.Count; i++)
                {
                    yield return new MakeChoice(i);
                }
            }
            yield return new Concede();
            yield break;
        }

        // Window commands are added on top of the step's commands rather than replacing them,
        // because the switch below still runs.
        if (s.Window is not null)
        {
            // SetupRecruit's stop is itself a window to pass/concede.
            if (s.Step == Step.SetupRecruit)
            {
                // During SetupRecruit with a window open, both PassPriority and PassSetupRecruit
                // are offered.
                yield return new PassPriority();
            }
            // Trigger selections offered at this cascade close, usable only by
            // their controller.
            for (var t = 0; t < s.OfferedTriggers.Count; t++)
            {
                var pending = s.OfferedTriggers[t];
                if (pending.Controller != player)
                {
                    continue;
                }
                // UseTrigger stores the trigger's index into OfferedTriggers, so the command only
                // makes sense against that list as it stood during enumeration. A trigger with no
                // assignments yields nothing.
                foreach (var targets in TargetRules.Assignments(s, pending.ToContext(), s.Cards.Effect(pending.EffectId)))
                {
                    yield return new UseTrigger(t, targets);
                }
            }
        }

        switch (s.Step)
        {
            case Step.LeaderSelection:
                // Deck composition is public (5.8), so offering the full deck
                // leaks nothing the chooser does not know.
                foreach (var id in ps.Deck)
                {
                    yield return new ChooseLeader(id);
                }
                break;

            case Step.KeepSelection:
            case Step.Mulligan:
                // Offers only hand cards not already picked. MulliganDone is offered even if
                // nothing has been picked.
                foreach (var id in ps.Hand)
                {
                    if (!ps.MulliganChoice.Contains(id))
                    {
                        yield return new MulliganPick(id);
                    }
                }
                yield return new MulliganDone();
                break;

            case Step.SetupRecruit:
                yield return new PassSetupRecruit();
                // Unlike the main phases, this step ignores card type: every hand card is paired
                // with every soul slot. For example, 5 cards and 3 slots give 15 RecruitSoul
                // candidates plus PassSetupRecruit.
                foreach (var id in ps.Hand)
                {
                    foreach (var slot in s.Layout.SoulSlots)
                    {
                        yield return new RecruitSoul(id, slot.Id);
                    }
                }
                break;

            case Step.EscalationChoice:
                foreach (var slot in s.Layout.SoulSlots)
                {
                    yield return new ChooseProactiveSlot(slot.Id);
                }
                break;

            // All three phases share one candidate set; Legality.Check decides what each phase
            // actually allows.
            case Step.Preparation:
            case Step.Combat:
            case Step.Emplacement:
            {
                yield return new PassPriority();
                yield return new EndPhase();

                foreach (var id in ps.Hand)
                {
                    var type = s.Definition(id).Type;
                    if (type == CardType.Realm)
                    {
                        foreach (var slot in s.Layout.RealmSlots)
                        {
                            yield return new InvokeRealm(id, slot.Id);
                        }
                        // Realms are paired with realm slots only, so this skips the soul-slot
                        // loop.
                        continue;
                    }
                    foreach (var slot in s.Layout.SoulSlots)
                    {
                        // Card types not listed here yield nothing for the slot.
                        switch (type)
                        {
                            case CardType.Soul:
                                yield return new RecruitSoul(id, slot.Id);
                                break;
                            case CardType.Event:
                                foreach (var c in EventCandidates(s, player, id, slot.Id))
                                {
                                    yield return c;
                                }
                                break;
                            case CardType.Armament:
                                yield return new EquipArmament(id, slot.Id);
                                break;
                            case CardType.Ambush:
                                yield return new LayAmbush(id, slot.Id);
                                break;
                        }
                    }
                }
                // Ambushes laid in your own slots, then activated abilities on
                // your own faced-up cards.
                foreach (var slot in s.Layout.SoulSlots)
                {
                    // Includes face-down ambushes, because they sit in the player's own slot.
                    foreach (var a in ps.SoulSlot(slot.Id).Ambushes)
                    {
                        foreach (var c in AmbushCandidates(s, player, slot.Id, a))
                        {
                            yield return c;
                        }
                    }
                }
                foreach (var c in ActivationCandidates(s, player))
                {
                    yield return c;
                }
                // Every own soul slot is paired with every soul slot and every realm slot. With 3
                // soul slots and 2 realm slots that is 3 × (3 + 2) = 15 DeclareAttack candidates.
                foreach (var slot in s.Layout.SoulSlots)
                {
                    // Per heir the attacker must pick (command 7.4).
                    foreach (var heir in s.Layout.SoulSlots)
                    {
                        yield return new DeclareAttack(slot.Id, TargetKind.Soul, heir.Id);
                    }
                    foreach (var realm in s.Layout.RealmSlots)
                    {
                        yield return new DeclareAttack(slot.Id, TargetKind.Realm, realm.Id);
                    }
                }
                break;
            }
        }

        // Also reached for steps the switch does not handle, where Concede may be the only
        // candidate.
        yield return new Concede();
    }

    /// <summary>
    /// An event's casts into <paramref name="slot"/>, enumerated per legal
    /// target assignment; a targetless event enumerates once with no targets.
    /// </summary>
    private static IEnumerable<Command> EventCandidates(GameState s, PlayerId p, InstanceId card, SlotId slot)
    {
        // Building a target context needs the soul in the slot. When there is no soul, no effect
        // or no target spec, a single cast with null targets is yielded and left to
        // Legality.Check. If Assignments yields nothing, the event is not offered at all.
        var effect = Activation.CardEffect(s.Definition(card));
        var soul = s.Player(p).SoulSlot(slot).Soul;
        if (effect is null || effect.Targets.Count == 0 || soul is null)
        {
            // No pool to pick from (no effect, no targets, or no soul).
            yield return new CastEvent(card, slot, null);
            yield break;
        }
        var ctx = Activation.ForEvent(effect, p, card, soul.Value, null);
        foreach (var targets in TargetRules.Assignments(s, ctx, effect))
        {
            yield return new CastEvent(card, slot, targets);
        }
    }

    /// <summary>
    /// Works the same way as EventCandidates, but the context is built through Activation.ForAmbush
    /// and the fallback is SetOffAmbush with null targets.
    /// </summary>
    private static IEnumerable<Command> AmbushCandidates(GameState s, PlayerId p, SlotId slot, InstanceId ambush)
    {
        var effect = Activation.CardEffect(s.Definition(ambush));
        var soul = s.Player(p).SoulSlot(slot).Soul;
        if (effect is null || effect.Targets.Count == 0 || soul is null)
        {
            yield return new SetOffAmbush(slot, ambush, null);
            yield break;
        }
        var ctx = Activation.ForAmbush(s, effect, p, ambush, soul.Value, null);
        foreach (var targets in TargetRules.Assignments(s, ctx, effect))
        {
            yield return new SetOffAmbush(slot, ambush, targets);
        }
    }

    /// <summary>An owner's activated abilities on their own faced-up cards,
    /// enumerated per legal use.</summary>
    private static IEnumerable<Command> ActivationCandidates(GameState s, PlayerId p)
    {
        // Skips cards in the universe that p does not control or that Hierarchy reports as not
        // active on the field.
        foreach (var card in Evaluator.Universe(s, p))
        {
            if (s.Instance(card).Controller != p || !Hierarchy.IsActiveOnField(s.Instance(card)))
            {
                continue;
            }
            foreach (var carried in System.Linq.Enumerable.ToList(Activation.ActivatedEffects(s, card)))
            {
                // A targetless ability yields exactly one command, using the shared empty list
                // rather than null, and no context is built for it.
                if (carried.Effect.Targets.Count == 0)
                {
                    yield return new ActivateEffect(card, carried.Effect.Key, NoTargets);
                    continue;
                }
                var ctx = Activation.ForCarried(s, carried, p, null);
                // One command per assignment; an ability with targets but no assignments is not
                // offered.
                foreach (var targets in TargetRules.Assignments(s, ctx, carried.Effect))
                {
                    yield return new ActivateEffect(card, carried.Effect.Key, targets);
                }
            }
        }
    }
}

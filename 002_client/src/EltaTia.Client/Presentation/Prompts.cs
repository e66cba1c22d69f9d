/*
 * Builds the status-line text for one viewer by checking three sources in turn: a pending choice
 * owned by that viewer, then the viewer's in-progress interaction, then the game's pending
 * decision. Each branch maps a kind or purpose to a key in the text table, and the two private
 * helpers convert card-choice purposes and target kinds into such keys.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;
using Interaction = EltaTia.Client.Input.Interaction;
using InteractionStep = EltaTia.Client.Input.InteractionStep;

namespace EltaTia.Client.Presentation;

/// <summary>
/// The status line under the shared zone: names the gate that is waiting, or hints what to pick next mid-flow. Empty when nothing is pending.
/// </summary>
public static class Prompts
{
    public static string For(PlayerView view, PlayerId viewer, Interaction? interaction, TextTable text, IReadOnlyList<string> names, RulesConfig rules)
    {
        // Mid-flow choices take precedence over the waiting line, because the flow is what the viewer can act on.
        ChoiceView? choice = view.PendingChoice;
        // A choice owned by another player falls through, so this viewer gets the interaction hint
        // or the waiting line instead.
        if (choice != null && choice.Player == viewer)
        {
            return choice.Kind switch
            {
                ChoiceKind.OrderEffects => text.Get(choice.Purpose == "place" ? "prompt.placeEffects" : "prompt.orderEffects"),
                ChoiceKind.ChooseNumber => text.Get("prompt.chooseNumber"),
                ChoiceKind.ChooseSlot => text.Get(choice.Purpose == "teleport" ? "prompt.teleport" : "prompt.chooseSlot"),
                ChoiceKind.ChooseTarget => text.Get("prompt.effectTarget"),
                _ => text.Get(CardsPrompt(choice.Purpose)),
            };
        }

        if (interaction != null)
        {
            switch (interaction.Step)
            {
                case InteractionStep.Action:
                    return text.Get("prompt.chooseAction");
                // With an empty path the slot step gives no hint here and falls through to the
                // decision prompts.
                case InteractionStep.Slot when interaction.Path.Count > 0:
                    return text.Get("prompt.chooseSlot");
                case InteractionStep.Target:
                    return text.Get("prompt.chooseTarget", text.Get(TargetKindKey(interaction.TargetKind)));
            }
        }

        PendingDecision? pending = view.Pending;
        if (pending == null)
        {
            return "";
        }

        // Only the first listed player is named, looked up by index, so this assumes the decision
        // lists at least one player and that names covers every player index.
        if (!pending.Players.Contains(viewer))
        {
            return text.Get("prompt.waiting", names[pending.Players[0].Index]);
        }

        // The keep prompt receives the number of cards to give back rather than to keep: drawing 7
        // and keeping 5 passes 2.
        return pending.Kind switch
        {
            DecisionKind.ChooseLeader => text.Get("prompt.chooseLeader"),
            DecisionKind.KeepCards => text.Get("prompt.keep", rules.Section2_3DrawCount - rules.Section2_3KeepCount),
            DecisionKind.Mulligan => text.Get("prompt.mulligan"),
            DecisionKind.SetupRecruit => text.Get("prompt.setupRecruit"),
            DecisionKind.EscalationChoice => text.Get("prompt.escalation", view.EscalationRankDue),
            DecisionKind.Priority => text.Get("prompt.priority"),
            _ => text.Get("prompt.mainPhase"),
        };
    }

    /// <summary>
    /// Any purpose not listed falls back to the generic card-choice prompt.
    /// </summary>
    private static string CardsPrompt(string purpose) => purpose switch
    {
        "discard" => "prompt.discard",
        "enlist" => "prompt.enlist",
        "lookAtTop.hand" => "prompt.lookAtTopHand",
        "lookAtTop.bottom" => "prompt.lookAtTopBottom",
        _ => "prompt.chooseCards",
    };

    /// <summary>
    /// A null or unlisted target kind falls back to the soul wording.
    /// </summary>
    private static string TargetKindKey(TargetSpecKind? kind) => kind switch
    {
        TargetSpecKind.CapturedSoul => "target.capturedSoul",
        TargetSpecKind.SoulSpot => "target.soulSpot",
        TargetSpecKind.Realm => "target.realm",
        _ => "target.soul",
    };
}

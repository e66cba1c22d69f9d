/*
 * Dispatches one player command, by its runtime type, to the matching handler in SetupFlow,
 * TurnFlow, ActionFlow, CombatFlow, PriorityFlow, EndConditions or Machine. For the few commands
 * without a handler, it emits a single event directly. The switch does no legality checking of its
 * own; it only routes. Unknown command types throw.
 */
using System;
using System.Linq;
using EltaTia.Core.Commands;
using EltaTia.Core.Effects;
using EltaTia.Core.Events;

namespace EltaTia.Core.Flow
{
    // Routes one command to its flow handler.
    internal static class CommandDispatcher
    {
        /// <summary>
        /// player is passed through to every handler except EndPhase and EndMatch, which act on
        /// state or command data alone.
        /// </summary>
        public static void Execute(GameContext ctx, PlayerId player, Command command)
        {
            switch (command)
            {
                case Concede:
                    EndConditions.Concede(ctx, player);
                    break;
                case EndMatch em:
                    // The winner and reason come straight from the command, not from the board.
                    ctx.Emit(new GameEnded(em.Winner, em.Reason));
                    break;
                case ChooseLeader cl:
                    SetupFlow.ChooseLeader(ctx, player, cl);
                    break;
                case Mulligan m:
                    SetupFlow.SubmitMulligan(ctx, player, m);
                    break;
                case MulliganPick mp:
                    // Interactive mode: mark a card while reviewing (the full
                    // choice then arrives via MulliganDone).
                    ctx.Emit(new MulliganCardPicked(player, mp.Card));
                    break;
                case MulliganDone _:
                    // ToList copies the player's current MulliganChoice, so the event holds a
                    // snapshot rather than the live collection.
                    ctx.Emit(new MulliganSubmitted(player,
                        ctx.State.Player(player).MulliganChoice.ToList()));
                    break;
                case PassSetupRecruit _:
                    SetupFlow.PassSetupRecruit(ctx, player);
                    break;
                case RecruitSoul r:
                    // The same command means a setup placement during SetupRecruit and a normal
                    // in-play recruit in every other step.
                    if (ctx.State.Step == Step.SetupRecruit)
                        SetupFlow.SetupRecruit(ctx, player, r);
                    else
                        ActionFlow.Recruit(ctx, player, r);
                    break;
                case ChooseProactiveSlot cps:
                    TurnFlow.ChooseProactiveSlot(ctx, player, cps);
                    break;
                case EndPhase _:
                    TurnFlow.EndPhase(ctx);
                    break;
                case CastEvent ce:
                    ActionFlow.CastEvent(ctx, player, ce);
                    break;
                case InvokeRealm ir:
                    ActionFlow.InvokeRealm(ctx, player, ir);
                    break;
                case EquipArmament ea:
                    ActionFlow.EquipArmament(ctx, player, ea);
                    break;
                case LayAmbush la:
                    ActionFlow.LayAmbush(ctx, player, la);
                    break;
                case SetOffAmbush so:
                    ActionFlow.SetOffAmbush(ctx, player, so);
                    break;
                case PassPriority _:
                    // Explicit passes are marked automatic: false, distinguishing them from passes
                    // made by PriorityFlow.TryAutoPass.
                    PriorityFlow.Pass(ctx, player, automatic: false);
                    break;
                case DeclareAttack da:
                    CombatFlow.Declare(ctx, player, da);
                    break;
                case ActivateEffect ae:
                    ActionFlow.ActivateEffect(ctx, player, ae);
                    break;
                case UseTrigger ut:
                    ActionFlow.UseTrigger(ctx, player, ut);
                    break;
                case MakeChoice mc:
                    Machine.MakeChoice(ctx, player, mc.Option);
                    break;
                default:
                    // Any command type not listed throws with its type name, so a new command
                    // fails loudly until a case is added.
                    throw new InvalidOperationException(
                        "No handler for " + command.GetType().Name + ".");
            }
        }
    }
}

/*
 * Kinds of decision a player may face, from setup to in-play choices.
 */
namespace EltaTia.Core.Decisions
{
    public enum DecisionKind
    {
        ChooseLeader, KeepCards, Mulligan, SetupRecruit, EscalationChoice, MainPhase, Priority,
        OrderEffects, ChooseCards, ChooseSlot, ChooseNumber, ChooseTarget
    }
}

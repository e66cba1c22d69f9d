/*
 * Reasons a command can be turned away, listed alphabetically; members are numbered by position,
 * so inserting a name renumbers every one after it.
 */
namespace EltaTia.Core.Diagnostics
{
    public enum RejectionCode
    {
        /// <summary>
        /// AlreadyAttacked is 0, so an unset RejectionCode reads as it.
        /// </summary>
        AlreadyAttacked, AlreadyRecruitedThisTurn, AlreadySubmitted, AmbushAlreadySetOff, AmbushLimit, ArmamentLimit,
        BattleInProgress, CannotAttackYet, ChoicePending, ConditionNotMet, DuplicateCard, EventSlotOccupied, GameOver,
        InvalidCardSelection, InvalidSelection, InvalidSlot, InvalidTarget, InvalidTargets, LimitReached, NoActiveSoul,
        NoActiveSuperior, NoChoicePending, NoPriority, NoWindow, NotALeader, NotAnAmbushHere, NotFastTiming, NotInDeck,
        NotInFrontLine, NotInHand, NotProactive, NotRespondable, NotYourCard, NotYourChoice, NotYourTurn, RankTooHigh,
        Restricted, ServerOnly, SlotOccupied, SourceRequirementNotMet, TriggerNotAvailable, UnknownCard, UnknownCommand,
        /// <summary>
        /// WrongStep closes the list as the 49th member, value 48.
        /// </summary>
        UnknownEffect, UnknownSlot, WindowOpen, WrongCardCount, WrongCardType, WrongStep
    }
}

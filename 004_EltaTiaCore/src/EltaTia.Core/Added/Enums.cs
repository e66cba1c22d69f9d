namespace EltaTia.Core
{
    public enum Zone { Deck, Hand, Elysium, Exile, EventSlot, SoulSlot, Armament, Ambush, RealmSlot }

    /// <summary>The step the game is in; LeaderSelection is the first.</summary>
    public enum Step { LeaderSelection, KeepSelection, Mulligan, SetupRecruit, EscalationChoice, Preparation, Combat, Emplacement }

    public enum EndReason { Conceded, LeaderCaptured, SimultaneousLeaderCapture, DeckedOut, Disconnected, Aborted }

    public enum WindowKind { Cascade, EventCast, AmbushSetOff, EffectActivated, AttackDeclared }

    public enum TargetKind { Soul, Realm }

    public enum BattleStage { Declared, Ready, Fight, Capture, Aftermath }

    public enum StackEntryKind { Effect, Event, Ambush }
}

namespace EltaTia.Core.Data
{
    public enum CardType { Soul, Event, Realm, Armament, Ambush }

    public enum CardAttribute { Light, Dark }

    public enum DataDocumentKind { Cards, Deck, Keywords }

    public enum SetupVariant { ClassicChallenge, Section2_3 }

    public enum LineRule { OnePlusMaxOfUnderlings, OnePlusMinOfUnderlings }

    public enum EscalationRule { Overall, Variant }

    public enum EscalationSlotRule { OccupiedOnly, AnySlot }

    public enum StackBuildRule { BothPlayersPass, OnePassAfterResponse }
}

namespace EltaTia.Core.Diagnostics
{
    public enum RejectionCode
    {
        AlreadyAttacked, AlreadyRecruitedThisTurn, AlreadySubmitted, AmbushAlreadySetOff, AmbushLimit, ArmamentLimit,
        BattleInProgress, CannotAttackYet, ChoicePending, ConditionNotMet, DuplicateCard, EventSlotOccupied, GameOver,
        InvalidCardSelection, InvalidSelection, InvalidSlot, InvalidTarget, InvalidTargets, LimitReached, NoActiveSoul,
        NoActiveSuperior, NoChoicePending, NoPriority, NoWindow, NotALeader, NotAnAmbushHere, NotFastTiming, NotInDeck,
        NotInFrontLine, NotInHand, NotProactive, NotRespondable, NotYourCard, NotYourChoice, NotYourTurn, RankTooHigh,
        Restricted, ServerOnly, SlotOccupied, SourceRequirementNotMet, TriggerNotAvailable, UnknownCard, UnknownCommand,
        UnknownEffect, UnknownSlot, WindowOpen, WrongCardCount, WrongCardType, WrongStep
    }
}

namespace EltaTia.Core.Decisions
{
    public enum DecisionKind
    {
        ChooseLeader, KeepCards, Mulligan, SetupRecruit, EscalationChoice, MainPhase, Priority,
        OrderEffects, ChooseCards, ChooseSlot, ChooseNumber, ChooseTarget
    }
}

namespace EltaTia.Core.Effects
{
    public enum ChoiceKind { OrderEffects, ChooseCards, ChooseSlot, ChooseNumber, ChooseTarget }

    public enum EffectKind { Activated, Instant, Timing, Static }

    public enum TriggerEvent { SelfRecruited, SelfAttacked, SelfBattled, SelfCapturedSoulInBattle, SelfDamaged, SelfTargetedByEffect }

    public enum TargetSpecKind { Soul, Realm, CapturedSoul, SoulSpot }

    public enum TargetSide { Any, Own, Opponent }

    public enum EffectDuration { WhileOnField, ThisTurn, UntilEndOfOpponentsNextTurn, WhileSourceActive }

    public enum ImmunityKind { Instant, Static, Targeting }

    public enum PlayerRef { You, Opponent }

    public enum CompareOp { Less, LessOrEqual, Equal, GreaterOrEqual, Greater }
}

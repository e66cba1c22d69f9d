/*
 * Option sets used by effect definitions, targets, durations and player choices; each is numbered
 * from 0 in declared order.
 */
namespace EltaTia.Core.Effects
{
    public enum ChoiceKind { OrderEffects, ChooseCards, ChooseSlot, ChooseNumber, ChooseTarget }

    public enum EffectKind { Activated, Instant, Timing, Static }

    public enum TriggerEvent { SelfRecruited, SelfAttacked, SelfBattled, SelfCapturedSoulInBattle, SelfDamaged, SelfTargetedByEffect }

    public enum TargetSpecKind { Soul, Realm, CapturedSoul, SoulSpot }

    /// <summary>
    /// Any comes first, so it is the default side.
    /// </summary>
    public enum TargetSide { Any, Own, Opponent }

    /// <summary>
    /// WhileOnField comes first, so an unset EffectDuration holds it.
    /// </summary>
    public enum EffectDuration { WhileOnField, ThisTurn, UntilEndOfOpponentsNextTurn, WhileSourceActive }

    public enum ImmunityKind { Instant, Static, Targeting }

    public enum PlayerRef { You, Opponent }

    public enum CompareOp { Less, LessOrEqual, Equal, GreaterOrEqual, Greater }
}

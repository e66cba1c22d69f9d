/*
 * Rule ids that BlockContext.Holds switches on; blocks, field visibility and per-choice
 * requirements refer to rules by these strings, so an id outside this list makes Holds throw. Each
 * value matches its constant's name.
 */
namespace EltaTia.Creator.Catalog;

/// <summary>The ids of the context rules <see cref="BlockContext.Holds"/> answers.</summary>
public static class ContextRules
{
    /// <summary>
    /// Holds for Soul, Armament or Realm cards.
    /// </summary>
    public const string CardHasStats = "CardHasStats";
    public const string CardIsSoul = "CardIsSoul";
    public const string CardIsEvent = "CardIsEvent";
    public const string CardIsAmbush = "CardIsAmbush";
    public const string CardIsArmament = "CardIsArmament";
    public const string CardNotAmbush = "CardNotAmbush";
    public const string KindActivatedAllowed = "KindActivatedAllowed";
    public const string KindStaticAllowed = "KindStaticAllowed";
    public const string KindTimingAllowed = "KindTimingAllowed";
    public const string KindInstantAllowed = "KindInstantAllowed";
    public const string FastSelectable = "FastSelectable";
    /// <summary>
    /// Needs a Timing effect, and a SelfTargetedByEffect trigger only passes on an Ambush card.
    /// </summary>
    public const string OptionalSelectable = "OptionalSelectable";
    public const string KindHasTrigger = "KindHasTrigger";
    public const string KindHasCost = "KindHasCost";
    /// <summary>
    /// False when no kind is set yet, not only for Static.
    /// </summary>
    public const string KindNotStatic = "KindNotStatic";
    public const string KindIsStatic = "KindIsStatic";
    public const string HasTrigger = "HasTrigger";
    public const string CombatTrigger = "CombatTrigger";
    public const string InCost = "InCost";
    public const string HasTargets = "HasTargets";
    public const string HasSoulSpotTarget = "HasSoulSpotTarget";
    public const string InKeywordTemplate = "InKeywordTemplate";
}

using System.Collections.Generic;
using EltaTia.Core.Data;
using EltaTia.Core.Decisions;
using EltaTia.Core.Effects;

namespace EltaTia.Core.Views;

public sealed class VisibleCard
{
    public InstanceId Id { get; init; }

    public CardId CardId { get; init; }

    public PlayerId Owner { get; init; }

    public PlayerId Controller { get; init; }

    public Zone Zone { get; init; }

    /// <summary>
    /// This is nullable, so a card can exist in the view without any slot.
    /// </summary>
    public SlotId? Slot { get; init; }

    public bool FaceUp { get; init; }

    public int Damage { get; init; }

    /// <summary>Stats are only carried by cards in a Soul Slot (Soul/Armament).</summary>
    public StatLine? Stats { get; init; }

    /// <summary>Effective Stamina for Soul Slot cards, i.e. recognition plus ⊕/⊖ (A1-07).</summary>
    public int? CurrentHp { get; init; }

    /// <summary>
    /// Keyword/bonus/lock overlay for Soul Slot cards (inherent + spot-time + continuously active grants),
    /// without which a canon "Rush"/"Lifesteal" Soul reads a bare base sheet in game-view while the rules
    /// grant it — null for cards without a spot (Armaments) and empty cards.
    /// </summary>
    public CardStatusView Status { get; init; }
}

/// <summary>The keyword/bonus/lock layer over a slot's base (A1-06/07); inert when empty.</summary>
public sealed class CardStatusView
{
    public IReadOnlyList<string> Keywords { get; init; }

    /// <summary>The variable part from ⊕/⊖-type modifiers only (additions and virtual stamp math are not included).</summary>
    public StatLine Bonus { get; init; }

    public bool CannotAttack { get; init; }

    public bool CannotRecruitUnderlings { get; init; }

    public bool Negated { get; init; }

    public IReadOnlyList<GrantView> Grants { get; init; }
}

/// <summary>
/// One spot-time stat/keyword grant visible to the viewer — spot-time because only it has wording to
/// describe; stepped `ContinuousModifier` terms (e.g. per-attendance stamp) and one-turn upkeep
/// grants are deliberately excluded from this view.
/// </summary>
public sealed class GrantView
{
    public string Keyword { get; init; }

    public StatLine Stats { get; init; }

    public bool CannotAttack { get; init; }

    public bool CannotRecruitUnderlings { get; init; }

    public EffectDuration Duration { get; init; }

    public int ExpiresAfterTurn { get; init; }

    public bool OnSpot { get; init; }

    public PlayerId Controller { get; init; }
}

/// <summary>Only alive in a cascade—gone the moment it leaves (ARCH §10.1).</summary>
public sealed class CascadeEntryView
{
    public VisibleCard Card { get; init; }

    public StackEntryKind Kind { get; init; }

    public PlayerId Controller { get; init; }

    public string EffectId { get; init; }

    /// <summary>
    /// Canonical key for the entry's ability effect (the wording's apostrophized, abbreviation-expanded
    /// translation) — a client maps this to its own description text, since ability texts are
    /// client-localized (ARCH §10.1).
    /// </summary>
    public string EffectKey { get; init; }

    public IReadOnlyList<TargetRef> Targets { get; init; }

    /// <summary>Negated by action ④: cannot be negated, and its effect is skipped (cost stands).</summary>
    public bool Negated { get; init; }
}

public sealed class SoulSlotView
{
    public SlotId Slot { get; init; }

    /// <summary>Recognition value (designer range limit); effective cap is rank − 1 (A1-10).</summary>
    public int MaxRank { get; init; }

    public bool Proactive { get; init; }

    public bool FrontLine { get; init; }

    public VisibleCard Soul { get; init; }

    public VisibleCard Armament { get; init; }

    /// <summary>Own side only: null in the opponent's view (ambushes are face-down).</summary>
    public IReadOnlyList<VisibleCard> Ambushes { get; init; }

    /// <summary>
    /// This is a plain number alongside the Ambushes list. It is not derived from that list here.
    /// </summary>
    public int HiddenAmbushCount { get; init; }

    public IReadOnlyList<GrantView> SpotGrants { get; init; }
}

public sealed class RealmSlotView
{
    public SlotId Slot { get; init; }

    /// <summary>Recognition value (designer range limit); effective cap is rank − 2 (A1-10).</summary>
    public int MaxRank { get; init; }

    public VisibleCard Realm { get; init; }
}

public sealed class PlayerSideView
{
    public PlayerId Player { get; init; }

    public int DeckCount { get; init; }

    public int HandCount { get; init; }

    /// <summary>Own side only: null in the opponent's view.</summary>
    public IReadOnlyList<VisibleCard> Hand { get; init; }

    public IReadOnlyList<VisibleCard> Elysium { get; init; }

    public IReadOnlyList<VisibleCard> Exile { get; init; }

    /// <summary>
    /// This is null when the event slot holds no card. AllVisibleCards skips it then.
    /// </summary>
    public VisibleCard EventSlot { get; init; }

    public IReadOnlyList<SoulSlotView> SoulSlots { get; init; }

    public IReadOnlyList<RealmSlotView> RealmSlots { get; init; }

    /// <summary>Setup: whether this side has completed the Vow override.</summary>
    public bool HasChosenLeader { get; init; }

    /// <summary>Setup: a pending declaration, face-down toward the game-view client (only ...LeaderChoice definitions reveal it).</summary>
    public VisibleCard LeaderChoice { get; init; }

    /// <summary>Setup: whether this side has taken the mulligan.</summary>
    public bool HasSubmittedMulligan { get; init; }

    /// <summary>Own side only during setup: candidates a mulligan put face-up; empty in the opponent's view.</summary>
    public IReadOnlyList<VisibleCard> MulliganChoice { get; init; }

    public int? DeckedOutTurns { get; init; }

    public bool EscalationDone { get; init; }

    public bool RecruitedThisTurn { get; init; }
}

public sealed class ChoiceView
{
    public ChoiceKind Kind { get; init; }

    /// <summary>Who the choice is presented to (ARCH §12.2); its answer is then submitted as that actor — a
    /// friend's choosable Quest trigger asks the friend, though it registered under the controller.</summary>
    public PlayerId Player { get; init; }

    public string Purpose { get; init; }

    public int OptionCount { get; init; }

    /// <summary>The candidate on an Option choice's option i, or null for non-Option choices — exposed here so
    /// a side-blind client can offer a choosable Quest trigger without guessing from purpose text that doesn't
    /// carry the controller's refusal semantics (ARCH §12.2).</summary>
    public IReadOnlyList<ChoiceOption> Options { get; init; }

    /// <summary>Per pick kind: the candidate card behind each option, null where the pick names no card.</summary>
    public IReadOnlyList<VisibleCard> OptionCards { get; init; }
}

public sealed class WindowView
{
    public WindowKind Kind { get; init; }

    public PlayerId Priority { get; init; }

    public int ConsecutivePasses { get; init; }

    public int ResponsesAdded { get; init; }
}

/// <summary>The attack in flight while its ABR window is open (ARCH §9.3.5), so a capability client can
/// show who is attacking what during the post-battle response window.</summary>
public sealed class BattleView
{
    public InstanceId Attacker { get; init; }

    public PlayerId AttackerPlayer { get; init; }

    public SlotId AttackerSlot { get; init; }

    public TargetKind TargetKind { get; init; }

    public PlayerId TargetPlayer { get; init; }

    public SlotId TargetSlot { get; init; }

    /// <summary>The struck card: null on a direct-damage hit (no card to show).</summary>
    public InstanceId Target { get; init; }

    /// <summary>The battle window's sub-phase, so a client can show where in the split windows the
    /// attack currently is (a deploy-time trigger lands in <see cref="BattleStage.Clash"/>).</summary>
    public BattleStage Stage { get; init; }

    /// <summary>Whether the clash happens at all (false inside a Negate window or for non-battle-style attacks).</summary>
    public bool CountsAsAttack { get; init; }

    public bool ViaEffect { get; init; }
}

/// <summary>An offered window ability, usable when the carrier is itself a known card.</summary>
public sealed class TriggerView
{
    public string EffectId { get; init; }

    public InstanceId Carrier { get; init; }

    public PlayerId Controller { get; init; }

    public bool Usable { get; init; }
}

/// <summary>
/// One player's projection—no hidden draw/opponent-hand/ambush information, never the same object as
/// another player's (ARCH §12.4).
/// </summary>
public sealed class PlayerView
{
    public PlayerId Viewer { get; init; }

    public Step Step { get; init; }

    public int TurnNumber { get; init; }

    public PlayerId TurnPlayer { get; init; }

    public PlayerId? PlayerA { get; init; }

    public PendingDecision Pending { get; init; }

    public PlayerId? Winner { get; init; }

    public EndReason? EndReason { get; init; }

    /// <summary>Announced own escalation rank, or null (ARCH §12.4 UI alert).</summary>
    public int? EscalationRankDue { get; init; }

    /// <summary>What the side showing Last Act Indicator just played (ARCH §12.4/§12.5 legible state change):
    /// actions 6+ clear each other's indicator, and an attack/recruit/mill-first is deliberately unmarked.</summary>
    public PlayerId? LastActionPlayer { get; init; }

    /// <summary>The indicated action's display name, or null when no indicator is shown.</summary>
    public string LastActionKind { get; init; }

    public PlayerSideView Self { get; init; }

    public PlayerSideView Opponent { get; init; }

    public IReadOnlyList<VisibleCard> Stack { get; init; }

    public IReadOnlyList<CascadeEntryView> Cascade { get; init; }

    public WindowView Window { get; init; }

    public BattleView Battle { get; init; }

    public ChoiceView PendingChoice { get; init; }

    public IReadOnlyList<TriggerView> OfferedTriggers { get; init; }

    /// <summary>
    /// Every card this projection exposes (cascade only while alive), for the game-view's card-definition
    /// bundle assembly (ARCH §12.1/§12.4): enumerates only what the filter already decided to show, so
    /// it never widens the information the filter allows.
    /// </summary>
    public IEnumerable<VisibleCard> AllVisibleCards()
    {
        // Yield order is fixed: the stack, then the pending choice's option cards, then Self's
        // zones, then Opponent's. Nothing here filters or deduplicates, so a card listed in two
        // places is yielded once for each place.
        foreach (var card in Stack)
        {
            yield return card;
        }
        // Both PendingChoice and its OptionCards can be null, with no choice pending or a choice
        // that carries no card list. Either one skips this block.
        if (PendingChoice?.OptionCards != null)
        {
            foreach (var card in PendingChoice.OptionCards)
            {
                yield return card;
            }
        }
        // Both sides are walked in the same zone order. What one viewer's output holds beyond
        // another's comes only from what each side view already carries.
        foreach (var side in new[] { Self, Opponent })
        {
            // This follows the zone order Hand, Elysium, Exile, MulliganChoice, EventSlot,
            // LeaderChoice, Soul Slots, Realm Slots. A consumer that relies on position sees that
            // order.
            foreach (var card in side.Hand)
            {
                yield return card;
            }
            foreach (var card in side.Elysium)
            {
                yield return card;
            }
            foreach (var card in side.Exile)
            {
                yield return card;
            }
            foreach (var card in side.MulliganChoice)
            {
                yield return card;
            }
            // EventSlot is a single card, not a list. Null means the slot is empty, and nothing is
            // yielded for it.
            if (side.EventSlot != null)
            {
                yield return side.EventSlot;
            }
            // FaceUp is never consulted in this method. Whether a card is hidden is decided when
            // the view is built, and anything present here is yielded.
            if (side.LeaderChoice != null)
            {
                yield return side.LeaderChoice;
            }
            foreach (var slot in side.SoulSlots)
            {
                // Soul and Armament are each checked for null on their own. An empty spot yields
                // nothing for that position.
                if (slot.Soul != null)
                {
                    yield return slot.Soul;
                }
                if (slot.Armament != null)
                {
                    yield return slot.Armament;
                }
                // Every listed ambush is yielded. HiddenAmbushCount is a bare count with no cards,
                // so it adds nothing to this enumeration.
                foreach (var ambush in slot.Ambushes)
                {
                    yield return ambush;
                }
            }
            foreach (var slot in side.RealmSlots)
            {
                // A Realm slot contributes only its card. The slot itself and its MaxRank are
                // never yielded.
                if (slot.Realm != null)
                {
                    yield return slot.Realm;
                }
            }
        }
    }
}

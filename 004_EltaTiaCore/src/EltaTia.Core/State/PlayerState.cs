using System.Collections.Generic;
using EltaTia.Core.Data;

namespace EltaTia.Core;

/// <summary>One side of the Dominions. Internal—only GameState mutates.</summary>
public sealed class PlayerState
{
    private readonly Dictionary<SlotId, SoulSlotState> _soulSlots = new();
    private readonly Dictionary<SlotId, RealmSlotState> _realmSlots = new();

    internal List<InstanceId> DeckList { get; } = new();
    internal List<InstanceId> HandList { get; } = new();
    internal List<InstanceId> ElysiumList { get; } = new();
    internal List<InstanceId> ExileList { get; } = new();
    internal List<InstanceId> MulliganChoiceList { get; } = new();
    internal List<int> PendingExpansionRankList { get; } = new();

    internal PlayerState(PlayerId id, BoardLayout layout)
    {
        Id = id;
        foreach (var soul in layout.SoulSlots)
        {
            _soulSlots.Add(soul.Id, new SoulSlotState(soul.Id));
        }

        foreach (var realm in layout.RealmSlots)
        {
            _realmSlots.Add(realm.Id, new RealmSlotState(realm.Id));
        }
    }

    private PlayerState(PlayerState other)
    {
        Id = other.Id;
        DeckList.AddRange(other.DeckList);
        HandList.AddRange(other.HandList);
        ElysiumList.AddRange(other.ElysiumList);
        ExileList.AddRange(other.ExileList);
        MulliganChoiceList.AddRange(other.MulliganChoiceList);
        PendingExpansionRankList.AddRange(other.PendingExpansionRankList);
        foreach (var slot in other._soulSlots)
        {
            _soulSlots.Add(slot.Key, slot.Value.Clone());
        }

        foreach (var slot in other._realmSlots)
        {
            _realmSlots.Add(slot.Key, slot.Value.Clone());
        }

        EventSlot = other.EventSlot;
        Leader = other.Leader;
        RecruitedThisTurn = other.RecruitedThisTurn;
        DeckedOutTurns = other.DeckedOutTurns;
        LeaderChoice = other.LeaderChoice;
        MulliganSubmitted = other.MulliganSubmitted;
        EscalationDone = other.EscalationDone;
        OwnTurnsTaken = other.OwnTurnsTaken;
    }

    internal PlayerState Clone() => new(this);

    public PlayerId Id { get; }

    public IReadOnlyList<InstanceId> Deck => DeckList;

    public IReadOnlyList<InstanceId> Hand => HandList;

    public IReadOnlyList<InstanceId> Elysium => ElysiumList;

    public IReadOnlyList<InstanceId> Exile => ExileList;

    /// <summary>The element (id) slot: holds one card, only ever in someone's hand.</summary>
    public InstanceId? EventSlot { get; internal set; }

    /// <summary>The current Leader, once chosen.</summary>
    public InstanceId? Leader { get; internal set; }

    /// <summary>Recruited with the once-per-turn special action (cleared before own turn).</summary>
    public bool RecruitedThisTurn { get; internal set; }

    /// <summary>Own turns taken since the deck ran dry (null while there are cards).</summary>
    public int? DeckedOutTurns { get; internal set; }

    /// <summary>A declared Leader that has been submitted but not yet revealed (choose-and-reveal).</summary>
    public InstanceId? LeaderChoice { get; internal set; }

    /// <summary>
    /// The setup mulligan has been taken and kept (explicitly or by the decision timing out). Without
    /// this flag a wholesale-all mulligan is indistinguishable from "not mulliganed yet" and leaves the
    /// opponent waiting on a side that already went.
    /// </summary>
    public bool MulliganSubmitted { get; internal set; }

    /// <summary>
    /// At 1 point, after the first escalation 20s has elapsed (once only). Set when realm growth actually
    /// fires — whether on its own turn or via deck-out/mill reaching the 1-point threshold early.
    /// </summary>
    public bool EscalationDone { get; internal set; }

    /// <summary>
    /// Own turn start steps this player has completed. EscalationDone is only allowed to fire strictly
    /// later than this counter, matching "At the start of your... second... turn" — a deck-out or mill
    /// that crosses the 1-point threshold inside the opponent's turn therefore waits for the *next* own
    /// turn instead of jumping the gun. Only the eventual realm growth itself is blocked; odd points
    /// (which never grow their realms) and the next escalation rank are unaffected.
    /// </summary>
    public int OwnTurnsTaken { get; internal set; }

    public IReadOnlyList<InstanceId> MulliganChoice => MulliganChoiceList;

    public IReadOnlyList<int> PendingExpansionRanks => PendingExpansionRankList;

    public SoulSlotState SoulSlot(SlotId id) => _soulSlots[id];

    public RealmSlotState RealmSlot(SlotId id) => _realmSlots[id];
}

using System.Collections.Generic;

namespace EltaTia.Core;

/// <summary>The new slot: Soul Enhancement + Ambush (0–2).</summary>
public sealed class SoulSlotState
{
    internal List<InstanceId> AmbushList { get; }

    internal SoulSlotState(SlotId id)
    {
        Id = id;
        AmbushList = new List<InstanceId>();
    }

    internal SoulSlotState Clone()
    {
        var copy = new SoulSlotState(Id)
        {
            Soul = Soul,
            Armament = Armament,
            Proactive = Proactive,
        };
        copy.AmbushList.AddRange(AmbushList);
        return copy;
    }

    public SlotId Id { get; }

    /// <summary>The soul placed here (may also be a Vow card).</summary>
    public InstanceId? Soul { get; internal set; }

    /// <summary>Enhancement (Armament); there can be at most one among Enhancement/Rank Up.</summary>
    public InstanceId? Armament { get; internal set; }

    /// <summary>Ambush face-down under the slot, placed in the MP timing—at most 2.</summary>
    public IReadOnlyList<InstanceId> Ambushes => AmbushList;

    /// <summary>Proactive: active outside your turn if set this turn (cleared during ⑦).</summary>
    public bool Proactive { get; internal set; }
}

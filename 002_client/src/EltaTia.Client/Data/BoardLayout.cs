using System.Collections.Generic;
using EltaTia.Core;

namespace EltaTia.Client.Data;

/// <summary>
/// The board's slot and pile centres in the client's board space, as seen from the own
/// side. The opponent's side is the same layout turned half a turn.
/// </summary>
public sealed class BoardPositions
{
    private readonly Dictionary<SlotId, Vec2> _slots;
    private readonly Dictionary<ClientZone, Vec2> _zones;

    public string Name { get; }
    public Vec2 CardSize { get; }

    internal BoardPositions(string name, Vec2 cardSize,
                          Dictionary<SlotId, Vec2> slots, Dictionary<ClientZone, Vec2> zones)
    {
        Name = name;
        CardSize = cardSize;
        _slots = slots;
        _zones = zones;
    }

    /// <summary>The slots the layout covers.</summary>
    public IEnumerable<SlotId> Slots => _slots.Keys;

    public bool HasSlot(SlotId slot) => _slots.ContainsKey(slot);
    public bool HasZone(ClientZone zone) => _zones.ContainsKey(zone);

    /// <summary>Own-facing cell centre. Throws for a slot the layout does not cover.</summary>
    public Vec2 Own(SlotId slot) => _slots[slot];

    /// <summary>Own-facing pile centre. Throws for an uncovered zone.</summary>
    public Vec2 Own(ClientZone zone) => _zones[zone];

    /// <summary>The cell seen from the far side: turned half a turn.</summary>
    public Vec2 Opponent(SlotId slot) => _slots[slot].Rotated180;
    public Vec2 Opponent(ClientZone zone) => _zones[zone].Rotated180;

    /// <summary>The own position when the viewer is the owner, otherwise the opponent's.</summary>
    public Vec2 For(PlayerId owner, PlayerId viewer, SlotId slot) =>
        owner == viewer ? Own(slot) : Opponent(slot);
    public Vec2 For(PlayerId owner, PlayerId viewer, ClientZone zone) =>
        owner == viewer ? Own(zone) : Opponent(zone);
}

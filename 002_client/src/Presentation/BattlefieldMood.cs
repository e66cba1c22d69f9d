using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Views;

namespace EltaTia.Client.Presentation;

/// <summary>
/// Everything the field's light can be made of, worked out once from the view.
/// It never reads private information it was not handed: the leader's attribute
/// is asked of the catalogue by card id, and an empty leader slot gives no
/// attribute at all.
/// </summary>
public sealed class BattlefieldMood
{
    private BattlefieldMood(
        Dictionary<PlayerId, HalfLight> lights,
        RiftStrength rift,
        HashSet<(PlayerId, SlotId)> occupied,
        HashSet<(PlayerId, SlotId)> withCard,
        HashSet<(PlayerId, LeyLine)> litLines)
    {
        _lights = lights;
        Rift = rift;
        _occupied = occupied;
        _withCard = withCard;
        _litLines = litLines;
    }

    private readonly Dictionary<PlayerId, HalfLight> _lights;
    private readonly HashSet<(PlayerId, SlotId)> _occupied;
    private readonly HashSet<(PlayerId, SlotId)> _withCard;
    private readonly HashSet<(PlayerId, LeyLine)> _litLines;

    public RiftStrength Rift { get; }

    public HalfLight LightOf(PlayerId player) =>
        _lights.TryGetValue(player, out var l) ? l : HalfLight.Twilight;

    public bool IsOccupied(PlayerId player, SlotId slot) => _occupied.Contains((player, slot));

    public bool HasCard(PlayerId player, SlotId slot) => _withCard.Contains((player, slot));

    public bool IsLit(PlayerId player, LeyLine line) => _litLines.Contains((player, line));

    /// <summary>Every slot in play, either side, by id.</summary>
    public IEnumerable<(PlayerId Player, SlotId Slot)> Occupied => _occupied;

    public static HalfLight LightFor(CardAttribute? leader) => leader switch
    {
        CardAttribute.Light => HalfLight.Morning,
        CardAttribute.Dark => HalfLight.Night,
        _ => HalfLight.Twilight
    };

    public static RiftStrength RiftFor(HalfLight a, HalfLight b)
    {
        if (a == HalfLight.Twilight || b == HalfLight.Twilight) return RiftStrength.Faint;
        return a == b ? RiftStrength.Weak : RiftStrength.Strong;
    }

    /// <summary>
    /// A slot is occupied once anything lies on it; it only has a card, and only
    /// lights a lane, once that card is face up. A lane is lit when both of its
    /// ends have a card.
    /// </summary>
    public static BattlefieldMood From(PlayerView view, BoardLayout layout,
        System.Func<CardId, CardAttribute?> attributeOf)
    {
        var lights = new Dictionary<PlayerId, HalfLight>();
        var occupied = new HashSet<(PlayerId, SlotId)>();
        var withCard = new HashSet<(PlayerId, SlotId)>();
        var litLines = new HashSet<(PlayerId, LeyLine)>();
        var lines = LeyLines.From(layout);

        foreach (var side in new[] { view.Self, view.Opponent })
        {
            var player = side.Player;
            foreach (var soul in side.SoulSlots)
            {
                if (soul.Soul is null) continue;
                occupied.Add((player, soul.Slot));
                if (soul.Soul.FaceUp) withCard.Add((player, soul.Slot));
            }
            foreach (var realm in side.RealmSlots)
            {
                if (realm.Realm is null) continue;
                occupied.Add((player, realm.Slot));
                if (realm.Realm.FaceUp) withCard.Add((player, realm.Slot));
            }

            // The leader's slot is the soul slot named in the layout; the
            // attribute is looked up on the card itself.
            var leaderView = side.SoulSlots.FirstOrDefault(s => s.Slot == layout.LeaderSlot)?.Soul;
            lights[player] = LightFor(leaderView is null ? null : attributeOf(leaderView.CardId));

            foreach (var line in lines)
                if (withCard.Contains((player, line.From)) && withCard.Contains((player, line.To)))
                    litLines.Add((player, line));
        }

        return new BattlefieldMood(lights,
            RiftFor(lights[view.Self.Player], lights[view.Opponent.Player]),
            occupied, withCard, litLines);
    }

    /// <summary>
    /// The table as seen before anyone is read.
    /// </summary>
    public static readonly BattlefieldMood Twilight =
        new(new(), RiftStrength.Faint, new(), new(), new());
}

using System.Collections.Generic;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;

namespace EltaTia.Client.Presentation;

/// <summary>
/// What the eye is held on, worked out once from the view: the effect being
/// resolved and the slots it is pointed at, and the two sides of a battle.
///
/// `Card` on a cascade entry is the *source* card, hence `Source`.
/// Cheap enough to build once a frame; holds no state between frames.
/// </summary>
public sealed class BoardFocus
{
    public InstanceId? Source { get; private set; }
    public InstanceId? Attacker { get; private set; }
    public InstanceId? Defender { get; private set; }
    public List<(PlayerId Player, SlotId Slot)> Targets { get; } = new();
    public bool IsEmpty => Source is null && Targets.Count == 0 && Attacker is null && Defender is null;

    public static BoardFocus For(PlayerView view)
    {
        var f = new BoardFocus();

        // The effect being resolved, and where it is pointed.
        var cascade = view.Cascade;
        if (cascade is { Count: > 0 })
        {
            var top = cascade[cascade.Count - 1];
            f.Source = top.Card?.Id;
            foreach (var t in top.Targets ?? new TargetRef[0])
                if (!f.Targets.Contains((t.Player, t.Slot))) f.Targets.Add((t.Player, t.Slot));
        }

        // The battle line — both contenders, whichever side each is on.
        if (view.Battle is { } b)
        {
            f.Attacker = b.Attacker;
            f.Defender = b.Target;
        }

        return f;
    }
}

/*
 * Answers hierarchy questions about one player's soul slots on the layout tree: whether a slot is
 * occupied or holds a face-up soul, which slots sit above or below it, its line value, and whether
 * a soul may be recruited there. Upward queries walk Layout.PathToLeader and filter each slot.
 * Downward queries recurse over Layout.Children. CanRecruitTo combines slot checks, the parent's
 * soul and a continuous-effects snapshot taken over Superiors.
 */
using System.Collections.Generic;
using EltaTia.Core.Data;
using EltaTia.Core.Diagnostics;
using EltaTia.Core.Effects;


namespace EltaTia.Core.Rules;

/// <summary>
/// 上下関係づくり (§3.5) の判定。
/// </summary>
public static class Hierarchy
{
    /// 場（ソルまたは現実のスロット）にある表向きカードか。
    public static bool IsActiveOnField(CardInstance c)
        => c.FaceUp && (c.Zone == Zone.SoulSlot || c.Zone == Zone.RealmSlot);

    /// ソルのスロットに裏向きで置かれている（捕らえられている）か。
    public static bool IsCaptured(CardInstance c) => c.Zone == Zone.SoulSlot && !c.FaceUp;

    /// 現実のスロットに裏向きで置かれている（壊れている）か。
    public static bool IsShattered(CardInstance c) => c.Zone == Zone.RealmSlot && !c.FaceUp;

    /// <summary>
    /// Any soul counts as occupying the slot, including a face-down captured one.
    /// </summary>
    public static bool IsOccupied(GameState s, PlayerId p, SlotId slot)
        => s.Player(p).SoulSlot(slot).Soul is not null;

    /// <summary>
    /// Requires the slot to be occupied and its soul face up, so a captured soul does not count.
    /// </summary>
    public static bool HasActiveSoul(GameState s, PlayerId p, SlotId slot)
        => s.Player(p).SoulSlot(slot).Soul is { } c && s.Instance(c).FaceUp;

    /// 下位の占有スロット全て（直下かどうかを問わない）
    public static IReadOnlyList<SlotId> Underlings(GameState s, PlayerId p, SlotId slot)
    {
        var list = new List<SlotId>();
        // CollectAll keeps descending past occupied slots, so every occupied descendant is listed
        // in depth-first order.
        CollectAll(s, p, slot, list);
        return list;
    }

    /// 上位の占有スロット全て（リーダーへ向かう順）。
    public static IReadOnlyList<SlotId> Superiors(GameState s, PlayerId p, SlotId slot)
    {
        var list = new List<SlotId>();
        // Only occupancy is checked here, so captured face-down superiors are included.
        foreach (var c in s.Layout.PathToLeader(slot))
            if (IsOccupied(s, p, c)) list.Add(c);
        return list;
    }

    /// 直近の占有された上位スロット
    public static SlotId? NearestOccupiedAbove(GameState s, PlayerId p, SlotId slot)
    {
        foreach (var c in s.Layout.PathToLeader(slot))
            if (IsOccupied(s, p, c)) return c;
        return null;
    }

    /// 最も近い上位のソル（直属上司）
    public static SlotId? DirectSuperior(GameState s, PlayerId p, SlotId slot)
    {
        // Unlike NearestOccupiedAbove, this skips slots holding a captured face-down soul as well
        // as empty slots.
        foreach (var c in s.Layout.PathToLeader(slot))
            if (HasActiveSoul(s, p, c)) return c;
        return null;
    }

    /// 最も近い下位のソル（直属部下）
    public static IReadOnlyList<SlotId> DirectUnderlings(GameState s, PlayerId p, SlotId slot)
    {
        var result = new List<SlotId>();
        // Each branch stops at its first face-up soul. Empty or captured slots in between are
        // looked through.
        CollectBelow(s, p, slot, result, child => HasActiveSoul(s, p, child));
        return result;
    }

    /// ライン値 (§3.5)。直属の部下がいなければ 1、いれば 1 + 部下のライン値の最大または最小（ルール設定による）。
    public static int Line(GameState s, PlayerId p, SlotId slot)
    {
        var under = DirectUnderlings(s, p, slot);
        if (under.Count == 0) return 1;
        // Any other LineRule setting takes the minimum.
        bool useMax = s.Rules.Lines == LineRule.OnePlusMaxOfUnderlings;
        // under is non-empty here, so the seed is always replaced by the first underling's value.
        int agg = useMax ? int.MinValue : int.MaxValue;
        foreach (var u in under)
        {
            int v = Line(s, p, u);
            agg = useMax ? System.Math.Max(agg, v) : System.Math.Min(agg, v);
        }
        return 1 + agg;
    }

    /// 最前線（ライン値 1 の表向きソル）か
    public static bool IsFrontLine(GameState s, PlayerId p, SlotId slot)
        => HasActiveSoul(s, p, slot) && Line(s, p, slot) == 1;

    /// ソル配置の可否。埋まっているスロットに新しいソルを重ねて出せない（§3.5 細則）。
    /// ランクの上限はスロットごと。
    public static RejectionCode? CanRecruitTo(GameState s, PlayerId p, SlotId slot, int soulRank)
    {
        if (!s.Layout.IsSoulSlot(slot)) return RejectionCode.UnknownSlot;
        if (IsOccupied(s, p, slot)) return RejectionCode.SlotOccupied;
        if (s.Layout.GetSoulSlot(slot).MaxRank < soulRank) return RejectionCode.RankTooHigh;
        var parent = s.Layout.GetSoulSlot(slot).Parent;
        // Only the immediate parent slot is checked, not the nearest superior. A slot with no
        // parent is always rejected.
        if (parent is null || !HasActiveSoul(s, p, parent.Value)) return RejectionCode.NoActiveSuperior;
        // 上位のソルが部下の配置を禁じる効果を受けているとき、配置できない。
        var snap = ContinuousEffects.Snapshot(s);
        foreach (var sup in Superiors(s, p, slot))
            if (snap.CannotRecruitUnderlings(s.Player(p).SoulSlot(sup).Soul!.Value))
                return RejectionCode.Restricted;
        return null;
    }

    static void CollectBelow(GameState s, PlayerId p, SlotId slot, List<SlotId> result,
                             System.Func<SlotId, bool> stopAt)
    {
        foreach (var child in s.Layout.Children(slot))
        {
            // A child matching stopAt ends the descent on that branch.
            if (stopAt(child)) result.Add(child);
            else CollectBelow(s, p, child, result, stopAt);
        }
    }

    static void CollectAll(GameState s, PlayerId p, SlotId slot, List<SlotId> result)
    {
        foreach (var child in s.Layout.Children(slot))
        {
            if (IsOccupied(s, p, child)) result.Add(child);
            // Recursion runs whether or not the child is occupied, so empty slots do not hide
            // deeper ones.
            CollectAll(s, p, child, result);
        }
    }
}

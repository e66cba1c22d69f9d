using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Core;
using EltaTia.Net.Client;
using EltaTia.Core.Views;

namespace EltaTia.Client.Presentation;

/// <summary>A lane between a slot and the slot it upholds.</summary>
public readonly record struct LeyLine(SlotId From, SlotId To);

/// <summary>How strongly the rift between the halves shows.</summary>
public enum RiftStrength { Faint, Weak, Strong }

/// <summary>The marks a keyword badge can wear.</summary>
public enum BadgeKind { Printed, Gained, Hindering }

/// <summary>How hard a card lands; indexes the four-entry tables of <see cref="LandingImpact"/>.</summary>
public enum LandingWeight { Light = 0, Medium = 1, Heavy = 2, Leader = 3 }

/// <summary>How much of the effects is shown; the settings list them in this order.</summary>
public enum EffectsLevel { Full = 0, Subtle = 1, Off = 2 }

/// <summary>The view a board starts in: the table angle or straight down.</summary>
public enum CameraView { Table, TopDown }

/// <summary>The rectangle both sides' slots and piles cover, hands aside, padded by half a card.</summary>
public sealed class BoardBounds
{
    public float MinX { get; }
    public float MaxX { get; }
    public float MinY { get; }
    public float MaxY { get; }
    public float CenterX => (MinX + MaxX) / 2f;
    public float CenterY => (MinY + MaxY) / 2f;

    private BoardBounds(float minX, float maxX, float minY, float maxY)
    {
        MinX = minX; MaxX = maxX; MinY = minY; MaxY = maxY;
    }

    public static BoardBounds From(BoardPositions positions)
    {
        var own = positions.Slots.Select(positions.Own).Concat(Enum.GetValues(typeof(ClientZone)).Cast<ClientZone>()
            .Where(z => z != ClientZone.Hand && positions.HasZone(z)).Select(positions.Own)).ToList();
        var all = own.Concat(own.Select(p => p.Rotated180)).ToList();
        var w = positions.CardSize.X / 2f;
        var h = positions.CardSize.Y / 2f;
        return new BoardBounds(all.Min(p => p.X) - w, all.Max(p => p.X) + w, all.Min(p => p.Y) - h, all.Max(p => p.Y) + h);
    }
}

/// <summary>
/// Where the board camera stands, as state: Tilt 0 is straight down, 1 the table angle; Zoom 0 shows the
/// whole board, 1 is the closest; the focus is the board point looked at.
/// </summary>
public readonly record struct CameraState(float Tilt, float Zoom, float FocusX, float FocusY)
{
    public const float ZoomStep = 0.1f;
    public const float TiltStep = 0.1f;

    public CameraState WithZoomStep(int notches) => this with { Zoom = Clamp01(Zoom + notches * ZoomStep) };

    public CameraState WithTiltStep(int notches) => this with { Tilt = Clamp01(Tilt + notches * TiltStep) };

    public CameraState WithFocus(float x, float y) => this with { FocusX = x, FocusY = y };

    /// <summary>The focus kept on the board: the whole board shows at no zoom, so it may stray from the
    /// centre only as far as the zoom allows.</summary>
    public CameraState ClampedTo(BoardBounds bounds)
    {
        if (bounds == null) return this;
        var rx = (bounds.MaxX - bounds.CenterX) * Zoom;
        var ry = (bounds.MaxY - bounds.CenterY) * Zoom;
        return WithFocus(Math.Clamp(FocusX, bounds.CenterX - rx, bounds.CenterX + rx),
            Math.Clamp(FocusY, bounds.CenterY - ry, bounds.CenterY + ry));
    }

    /// <summary>The other of the two views: straight down from the table angle and back.</summary>
    public CameraState ToggleTarget(BoardBounds bounds) =>
        For(Tilt >= 0.5f ? CameraView.TopDown : CameraView.Table, bounds);

    public static CameraState For(CameraView view, BoardBounds bounds) =>
        new CameraState(view == CameraView.Table ? 1f : 0f, 0f, bounds?.CenterX ?? 0f, bounds?.CenterY ?? 0f);

    public static CameraState Lerp(CameraState a, CameraState b, float t) => new CameraState(
        a.Tilt + (b.Tilt - a.Tilt) * t, a.Zoom + (b.Zoom - a.Zoom) * t,
        a.FocusX + (b.FocusX - a.FocusX) * t, a.FocusY + (b.FocusY - a.FocusY) * t);

    private static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
}

/// <summary>What the board marks: the pickable cards and slots, the marked and the selected card, and the focus.</summary>
public sealed class BoardHighlights
{
    public BoardFocus Focus { get; set; }
    public HashSet<InstanceId> Cards { get; } = new();
    public HashSet<InstanceId> Marked { get; } = new();
    public HashSet<(PlayerId, SlotId)> Slots { get; } = new();
    public InstanceId? Selected { get; set; }
}

/// <summary>
/// What the viewer knows of the cards an event batch names: their faces from the card book, owners and
/// controllers from the view after the batch.
/// </summary>
public sealed class CardFacts
{
    private readonly CardBook _book;
    private readonly Dictionary<InstanceId, VisibleCard> _shown = new();

    private CardFacts(CardBook book) => _book = book;

    public static CardFacts From(CardBook book, PlayerView view)
    {
        var facts = new CardFacts(book);
        if (view != null)
            foreach (var c in view.AllVisibleCards()) facts._shown[c.Id] = c;
        return facts;
    }

    public CardId? Face(InstanceId id) =>
        _book?.CardIdOf(id) ?? (_shown.TryGetValue(id, out var c) && c.CardId.Value != null ? c.CardId : null);

    public PlayerId? Owner(InstanceId id) => _shown.TryGetValue(id, out var c) ? c.Owner : null;

    public PlayerId? Controller(InstanceId id) => _shown.TryGetValue(id, out var c) ? c.Controller : null;

    /// <summary>Whether the card is out of the viewer's sight now: the view shows it nowhere.</summary>
    public bool HiddenNow(PlayerId viewer, InstanceId id) => !_shown.ContainsKey(id);
}

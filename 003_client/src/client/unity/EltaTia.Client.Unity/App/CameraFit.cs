using UnityEngine;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// Viewport fitting: the half height that keeps the board's width visible
/// between the side panels, the panel scale against the reference screen,
/// and the hands' resting heights.
/// </summary>
public static class CameraFit
{
    public const float SideReservePixels = 240f;
    public const float OwnHandVisible = 0.6f;
    public const float OpponentHandVisible = 0.4f;
    public const float BoardWidth = 14.4f;

    /// <summary>Smallest half height ever returned.</summary>
    const float MinHalfHeight = 7.1f;

    public static readonly Vector2 Reference = new(1920f, 1080f);

    /// <summary>Panel scale relative to the reference screen area.</summary>
    public static float PanelScale(int width, int height)
        => Mathf.Sqrt(width / Reference.x * (height / Reference.y));

    /// <summary>Half height that fits the board width into the space left
    /// between both side reserves.</summary>
    public static float SizeFor(int width, int height)
    {
        if (width <= 0 || height <= 0) return MinHalfHeight;
        var boardPixels = width - 2f * SideReservePixels * PanelScale(width, height);
        if (boardPixels <= 1f) return MinHalfHeight;
        var size = BoardWidth / 2f * height / boardPixels;
        return Mathf.Max(MinHalfHeight, size);
    }

    /// <summary>Resting y of a hand: the own hand below, the opponent's
    /// above, each showing its visible share of the card.</summary>
    public static float HandRestY(bool own, float halfHeight, float cardHeight)
    {
        var visible = (own ? OwnHandVisible : OpponentHandVisible) * cardHeight;
        var y = halfHeight - visible + cardHeight / 2f;
        return own ? -y : y;
    }
}

using EltaTia.Client.Presentation;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// The surface the slots rest on: a soft band of deeper colour under the
    /// grid, so which cells belong together is readable at a glance.
    /// </summary>
    public static class TableSurface
    {
        /// <summary>How much wider than the grid the surface reaches.</summary>
        public const float Margin = 1.9f;

        public static readonly Color Color = Color.Lerp(Palette.Background, Color.white, 0.06f);

        /// <summary>The table, sized to <paramref name="bounds"/>.</summary>
        public static SpriteRenderer Create(Transform parent, BoardBounds bounds)
        {
            var go = new GameObject("Table");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(bounds.CenterX, bounds.CenterY, 0.01f);
            go.transform.localScale = new Vector3(
                (bounds.MaxX - bounds.MinX) * Margin,
                (bounds.MaxY - bounds.MinY) * Margin, 1f);
            // A soft-edged glow: the band runs off the grid instead of ending
            // on a hard rectangle.
            var surface = go.AddComponent<SpriteRenderer>();
            surface.sprite = SpriteFactory.Glow;
            surface.color = Color;
            surface.sortingOrder = -10;   // under the slots
            return surface;
        }
    }
}

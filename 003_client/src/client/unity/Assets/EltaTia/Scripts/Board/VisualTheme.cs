using EltaTia.Client.Data;
using EltaTia.Core.Data;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// The client's drawing palette. Each value names a topic, and the art of
    /// the project maps its hand onto the topic once.
    /// </summary>
    public static class Palette
    {
        // --- Scene ---

        /// <summary>Far behind everything, night around the grid.</summary>
        public static readonly Color Background = new Color32(14, 11, 18, 255);

        /// <summary>Marks what a filled slot rests on.</summary>
        public static readonly Color Slot = new Color32(58, 58, 70, 255);

        /// <summary>The frame of a slot.</summary>
        public static readonly Color SlotFrame = new Color32(98, 98, 116, 255);

        /// <summary>Marks the front line.</summary>
        public static readonly Color FrontLine = new Color32(217, 180, 90, 255);

        // --- States ---

        /// <summary>Offered as a target.</summary>
        public static readonly Color Highlight = new Color32(235, 208, 138, 255);

        /// <summary>Waiting selection.</summary>
        public static readonly Color Selected = new Color32(207, 224, 255, 255);

        /// <summary>What handles a card.</summary>
        public static readonly Color FocusSource = new Color32(232, 145, 58, 255);

        /// <summary>What it lands on.</summary>
        public static readonly Color FocusTarget = new Color32(217, 72, 59, 255);

        // --- Card dress ---

        /// <summary>The card back.</summary>
        public static readonly Color CardBack = new Color32(46, 52, 78, 255);

        /// <summary>The card back's pattern.</summary>
        public static readonly Color CardBackPattern = new Color32(78, 86, 124, 255);

        /// <summary>Light text.</summary>
        public static readonly Color Text = new Color32(244, 238, 219, 255);

        /// <summary>Dark text, for light chips.</summary>
        public static readonly Color TextDark = new Color32(20, 20, 26, 255);

        // --- Marks ---

        public static readonly Color Captured = new Color32(70, 70, 78, 255);

        public static readonly Color Damage = new Color32(224, 90, 78, 255);

        public static readonly Color Heal = new Color32(127, 203, 142, 255);

        /// <summary>Vitality bar.</summary>
        public static readonly Color HpBar = new Color32(96, 200, 110, 255);

        public static readonly Color HpBarBack = new Color32(40, 40, 46, 255);

        // --- Attributes ---

        /// <summary>The light attribute's colour.</summary>
        public static readonly Color Light = new Color32(250, 226, 140, 255);

        /// <summary>The dark attribute's colour.</summary>
        public static readonly Color Dark = new Color32(150, 110, 210, 255);

        /// <summary>The card type's chip colour.</summary>
        public static Color ForType(CardType type)
        {
            switch (type)
            {
                case CardType.Soul: return new Color32(60, 88, 128, 255);
                case CardType.Ambush: return new Color32(132, 72, 72, 255);
                case CardType.Event: return new Color32(112, 96, 64, 255);
                case CardType.Armament: return new Color32(84, 112, 72, 255);
                case CardType.Realm: return new Color32(138, 90, 60, 255);
            }
            // Any card type not listed above falls back to the slot colour.
            return Slot;
        }

        /// <summary>The attribute's colour.</summary>
        public static Color ForAttribute(CardAttribute a) => a == CardAttribute.Light ? Light : Dark;

        /// <summary>The rank chip's colour.</summary>
        public static Color ForRank(int rank)
        {
            switch (rank)
            {
                case 3: return new Color32(110, 52, 52, 255);     // big: battle red
                case 2: return new Color32(93, 93, 102, 255);     // middle: neutral
                case 1: return new Color32(61, 90, 128, 255);     // small: journey blue
                // Ranks outside 1 to 3 get a neutral grey rather than failing.
                default: return new Color32(110, 110, 118, 255);
            }
        }
    }

    /// <summary>
    /// Makes textures out of code. Primitives are enough for the first pass;
    /// hand art replaces the flat quads later.
    /// </summary>
    public static class SpriteFactory
    {
        /// <summary>
        /// Each sprite is built once on first access. Unity's null check also reports a destroyed
        /// sprite as null, so a destroyed sprite is rebuilt on the next access.
        /// </summary>
        static Sprite _filled;
        static Sprite _outline;
        static Sprite _circle;

        /// <summary>Pixels per unit the shapes are drawn at.</summary>
        public const float PixelsPerUnit = 64f;

        /// <summary>A 4×4 white square: a flat mark, a pip, a bar.</summary>
        static Sprite _square;

        static Sprite _glow;

        /// <summary>Full white, used to tint everything.</summary>
        public static Sprite Filled => _filled != null ? _filled : (_filled = Make(false));

        /// <summary>A border that keeps its corners, for highlights and focus.</summary>
        public static Sprite Outline => _outline != null ? _outline : (_outline = Make(true));

        public static Sprite Circle => _circle != null ? _circle : (_circle = MakeCircle());

        /// <summary>A flat 4×4 white square, stretched to size by the tint.</summary>
        public static Sprite Square => _square != null ? _square : (_square = MakeSquare());

        static Sprite MakeSquare()
        {
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px);
            tex.Apply();
            // Four pixels per unit make the square one world unit across.
            return Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f,
                0, SpriteMeshType.FullRect);
        }

        /// <summary>A soft round glow, centre to edge: light, magic, selection.</summary>
        public static Sprite Glow => _glow != null ? _glow : (_glow = MakeGlow());

        static Sprite MakeGlow()
        {
            const int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[size * size];
            float center = size / 2f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Distance in a rounded square (squircle) so the glow ends at the
                // edge of the sprite instead of cutting a circle out of it.
                var dx = Mathf.Abs(x - center + 0.5f) / center;
                var dy = Mathf.Abs(y - center + 0.5f) / center;
                // The exponent 4 makes the shape squarer than a circle but still rounded.
                var r = Mathf.Pow(Mathf.Pow(dx, 4) + Mathf.Pow(dy, 4), 0.25f); // squircle
                // Full in the middle, fading to the edge with a smoothed falloff.
                var normalized = r; // 0 at center, 1 at edge
                // Opaque out to r = 0.6, then a smooth fall to zero at r = 1. For example, r = 0.8
                // gives InverseLerp 0.5, SmoothStep 0.5 and alpha 127. InverseLerp clamps, so the
                // texture corners (r > 1) stay clear.
                var fade = 1.0f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.6f, 1.0f, normalized));
                px[y * size + x] = new Color32(255, 255, 255, (byte)(fade * 255));
            }
            tex.SetPixels32(px);
            tex.Apply();
            // Pixels per unit equal to the texture size make the glow one world unit across.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        }

        static Sprite Make(bool outline)
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[size * size];
            // The 14 px corner curve plus its one-pixel ramp stays inside the 16 px slice border,
            // so stretching the sprite never bends the curve.
            const float radius = 14f;
            const float thickness = 4f;

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Rounded-rectangle distance at the pixel centre, negative inside. For size 64 and
                // radius 14 the flat sides run 18 px either side of the centre, so a pixel centre
                // at (0.5, 32.5) gives d = -0.5 and full alpha.
                float d = SignedDistance(x + 0.5f, y + 0.5f, size, radius);
                // A one-pixel ramp across the edge: d = 0 gives alpha 0.5 (byte 127), d <= -0.5 is
                // opaque and d >= 0.5 is clear.
                float alpha = Mathf.Clamp01(0.5f - d);
                if (outline)
                {
                    // Keep only the ring inside the edge.
                    alpha = Mathf.Min(alpha, Mathf.Clamp01(d + thickness + 0.5f));
                }
                px[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
            }

            tex.SetPixels32(px);
            tex.Apply();
            // 16 px of the 64 are fixed corner: the sprite stretches to any
            // size without the corners changing.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), PixelsPerUnit,
                0, SpriteMeshType.FullRect, new Vector4(16, 16, 16, 16));
        }

        static Sprite MakeCircle()
        {
            const int size = 64;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[size * size];
            var c = new Vector2(size / 2f, size / 2f);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Subtracting size/2 - 1 gives a radius of 31 px, so the one-pixel soft rim stays
                // inside the 64 px texture.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c) - size / 2f + 1f;
                px[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(0.5f - d) * 255));
            }
            tex.SetPixels32(px);
            tex.Apply();
            // Pixels per unit equal to the texture size make the circle one world unit across.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        }

        static float SignedDistance(float x, float y, int size, float r)
        {
            float h = size / 2f - r;
            float dx = Mathf.Abs(x - size / 2f) - h;
            float dy = Mathf.Abs(y - size / 2f) - h;
            var outside = new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude;
            var inside = Mathf.Min(Mathf.Max(dx, dy), 0);
            // The outside part is zero inside the box and the inside part is zero outside it, so
            // the sum is a continuous distance on both sides.
            return outside + inside - r;
        }

        /// <summary>A tinted box, the unit every card and slot is built from.</summary>
        public static SpriteRenderer Box(Transform parent, string name, Vector2 size, Color color, int order, bool outline = false)
        {
            var go = new GameObject(name);
            // The false keeps the local position, rotation and scale at their defaults, so the box
            // sits at its parent's origin.
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = outline ? Outline : Filled;
            // Sliced (corners fixed): the same box at any size stays clean.
            sr.drawMode = SpriteDrawMode.Sliced;
            // The size drives the drawn size only in sliced or tiled mode, which is why the draw
            // mode is set first.
            sr.size = size;
            sr.color = color;
            sr.sortingOrder = order;
            return sr;
        }
    }
}

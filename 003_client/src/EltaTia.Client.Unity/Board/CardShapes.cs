using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>Sliced rounded-rect sprites: a shape is the card's outline,
    /// a glow a feathered ring around it.</summary>
    public static class CardShapes
    {
        /// <summary>Sliced outline scaled so its corner matches the given
        /// corner radius.</summary>
        public static SpriteRenderer Shape(Transform parent, string name,
            Vector2 size, float corner, Color color, int order)
        {
            var r = Renderer(parent, name, order);
            // Each sprite is built once and then shared by every later call.
            r.sprite = _shape ? _shape : (_shape = Make(0));
            // Scale so the sprite's 16-pixel corner at 100 pixels per unit lands on the requested
            // radius. For example, a corner of 0.08 gives a scale of 0.5.
            r.transform.localScale = Vector3.one * (corner * 100f / Radius);
            // Sliced size is in unscaled local units, so divide by the scale to keep the world
            // size as asked. At scale 0.5, a 1.2×1.6 card needs 2.4×3.2.
            r.size = size / r.transform.localScale.x;
            r.color = color;
            return r;
        }

        /// <summary>The hover/selection glow: a feathered ring outside the
        /// outline, drawn with a glow material when one is available.</summary>
        public static SpriteRenderer Glow(Transform parent, string name,
            Vector2 size, float corner, float spread, Color color, int order)
        {
            var r = Renderer(parent, name, order);
            var lit = GlowMaterials.For(1.7f);
            if (lit != null)
            {
                r.sharedMaterial = lit;
            }
            r.sprite = _glow ? _glow : (_glow = Make(Feather));
            // Map the 32-pixel feather onto the given spread.
            float scale = spread / Feather * 100f;
            r.transform.localScale = Vector3.one * scale;
            // Grow by the spread on every side so the ring sits outside the outline.
            r.size = (size + Vector2.one * 2f * spread) / scale;
            r.color = color;
            return r;
        }

        const int Radius = 16;
        const int Feather = 32;
        static Sprite _shape, _glow;

        static SpriteRenderer Renderer(Transform parent, string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<SpriteRenderer>();
            r.sharedMaterial = CardParts.Shared.Material;
            r.drawMode = SpriteDrawMode.Sliced;
            r.sortingOrder = order;
            return r;
        }

        /// <summary>A rounded square drawn from a signed distance: hard-edged
        /// without feather, else fading out over the feather.</summary>
        static Sprite Make(int feather)
        {
            // The slice border covers the corner plus the feather, so neither stretches.
            int inset = Radius + feather;
            // The four extra pixels form the stretchable middle of the slice.
            int size = inset * 2 + 4;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[size * size];
            float center = size / 2f;
            float half = center - feather;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The signed distance to the rounded square is negative inside it.
                    float dx = Mathf.Abs(x + .5f - center) - (half - Radius);
                    float dy = Mathf.Abs(y + .5f - center) - (half - Radius);
                    float d = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                              + Mathf.Min(Mathf.Max(dx, dy), 0f) - Radius;
                    // Hard edge for a shape, a falloff over the feather for a glow.
                    float coverage = feather == 0
                        ? Mathf.Clamp01(.5f - d)
                        : Mathf.Pow(1f - Mathf.Clamp01(d / feather), 2.5f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(inset, inset, inset, inset));
        }
    }
}

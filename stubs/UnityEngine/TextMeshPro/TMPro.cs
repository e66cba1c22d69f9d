// Stand-in for the Unity engine API (TextMesh Pro text and fonts); not the engine. The text keeps its
// values and is measured plainly, never drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, BottomLeft = 1025 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum AtlasPopulationMode { Static, Dynamic }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        public Font sourceFontFile { get; private set; }
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        /// <summary>
        /// Every argument but the font is ignored and no glyph atlas is built: the asset only
        /// records the font and takes its name, whereas TextMesh Pro builds an atlas from these
        /// settings.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
            int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport) =>
            font == null ? null : new TMP_FontAsset { sourceFontFile = font, name = font.name };
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    /// <summary>Text measured with a plain estimate (no glyphs): each character half the font's em wide,
    /// lines 1.2 em high, one em being fontSize / 10 units.</summary>
    public abstract class TMP_Text : Behaviour
    {
        private const float Advance = 0.5f, LineHeight = 1.2f;

        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public bool richText { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        public bool isTextOverflowing { get; private set; }
        public Bounds textBounds { get; private set; }

        internal override void OnAttached()
        {
            gameObject.UseRectTransform().sizeDelta = new Vector2(20f, 5f);
        }

        /// <summary>Lays the text out in the rect (shrinking it between the auto sizes when auto-sizing)
        /// and sets <see cref="textBounds"/> and <see cref="isTextOverflowing"/>.</summary>
        public void ForceMeshUpdate()
        {
            var box = rectTransform.sizeDelta;
            float width = box.x - margin.x - margin.z, height = box.y - margin.y - margin.w;
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            Vector2 used = Measure(size, width);
            while (enableAutoSizing && size > fontSizeMin && (used.x > width || used.y > height))
            {
                size = Mathf.Max(fontSizeMin, size * 0.95f);
                used = Measure(size, width);
            }
            if (enableAutoSizing) fontSize = size;
            isTextOverflowing = used.y > height + 1e-4f || (textWrappingMode == TextWrappingModes.NoWrap && used.x > width + 1e-4f);
            textBounds = new Bounds(Vector3.zero, new Vector3(used.x, used.y, 0f));
        }

        // Width of the widest line and height of all lines, at this size.
        private Vector2 Measure(float size, float width)
        {
            float em = size / 10f, advance = Advance * em + characterSpacing * em / 100f;
            int lines = 0;
            float widest = 0f;
            // Rich text tags are counted as plain characters even when richText is true, and
            // fontStyle and alignment play no part, unlike TextMesh Pro, where tags are parsed out
            // of the measured text and styles change glyph widths.
            foreach (var paragraph in (text ?? "").Split('\n'))
            {
                int perLine = textWrappingMode == TextWrappingModes.Normal && advance > 0f
                    ? Math.Max(1, (int)(width / advance)) : int.MaxValue;
                int count = 0, wrapped = 1;
                foreach (var word in paragraph.Split(' '))
                {
                    int needed = count == 0 ? word.Length : count + 1 + word.Length;
                    if (needed > perLine && count > 0) { wrapped++; count = word.Length; }
                    else count = needed;
                    widest = Mathf.Max(widest, Math.Min(count, perLine) * advance);
                }
                lines += wrapped;
            }
            return new Vector2(widest, lines * LineHeight * em);
        }
    }

    public sealed class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA = 4165 }
}

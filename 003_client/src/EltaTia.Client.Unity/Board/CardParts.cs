using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// The card layout every face is drawn from: the trimmed size and corner in millimetres, the
    /// slots (art window, texts, icons) per attribute, the colours per type and attribute, and
    /// the images: frames, symbols, crowns, keyword icons and the back.
    ///
    /// The built-in layout ("standard") is defined here. Its images come from the shared card
    /// images, and failing those are drawn here, so frames, symbols and crowns are never missing.
    /// </summary>
    public sealed class CardParts
    {
        public const string BuiltIn = "standard";
        public const string Root = "EltaTia/Cards/";
        public const string MaterialPath = Root + "card-unlit";

        /// <summary>Pixels per millimetre of the frames and backs drawn here.</summary>
        public const float DrawnPixelsPerMm = 8f;

        private static CardParts _shared;

        /// <summary>The layout in use, for every face on the screen.</summary>
        public static CardParts Shared => _shared ??= new CardParts();

        private readonly Dictionary<string, LayoutDef> _layouts = new Dictionary<string, LayoutDef>();
        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();
        private LayoutDef _current;
        private Material _material;
        private bool _materialLoaded;

        public CardParts()
        {
            _layouts[BuiltIn] = LayoutDef.Premium();
            Layouts = _layouts.Keys.ToList();
            _current = _layouts[BuiltIn];
        }

        /// <summary>Every layout that can be picked, the built-in one first.</summary>
        public IReadOnlyList<string> Layouts { get; }

        /// <summary>The layout's name; null, empty or unknown picks the built-in one.</summary>
        public string Layout
        {
            get => _current.Name;
            set => _current = value != null && _layouts.TryGetValue(value, out var def) ? def : _layouts[BuiltIn];
        }

        /// <summary>The trimmed card's size in millimetres.</summary>
        public Vector2 Trim => _current.Trim;

        /// <summary>The corner radius in millimetres.</summary>
        public float Corner => _current.Corner;

        /// <summary>Whether the type line is printed only on cards without a stat row.</summary>
        public bool TypeLineOnlyWithoutStats => _current.TypeLineOnlyWithoutStats;

        /// <summary>Whether the type icon keeps its own slot rather than sitting beside the caption.</summary>
        public bool TypeIconFixed => _current.TypeIconFixed;

        /// <summary>What card sprites are drawn with; null leaves the renderer's default.</summary>
        public Material Material
        {
            get
            {
                if (!_materialLoaded)
                {
                    _material = Resources.Load<Material>(MaterialPath);
                    _materialLoaded = true;
                }
                return _material;
            }
        }

        /// <summary>A slot of the layout for an attribute: its own slot if the layout gives one, else the shared one.</summary>
        public CardSlot Slot(CardAttribute attribute, string id)
        {
            return _current.Slot(attribute, id) ?? _layouts[BuiltIn].Slot(attribute, id)
                ?? throw new ArgumentException("card layout: no slot '" + id + "'", nameof(id));
        }

        /// <summary>The colours of a face: the attribute's, with the bar tinted by the type.</summary>
        public CardColors Colors(CardType type, CardAttribute attribute)
        {
            var a = _current.Colors[attribute];
            var bar = Color.Lerp(a.Bar, Palette.ForType(type), 0.35f);
            return new CardColors
            {
                Bar = bar, BarDeep = Color.Lerp(bar, Color.black, 0.45f), BarText = a.BarText,
                Field = a.Field, Text = a.Text, Disc = a.Disc, Symbol = a.Symbol, Border = a.Border,
            };
        }

        /// <summary>The frame over the whole card, in millimetres.</summary>
        public Sprite Frame(CardType type, CardAttribute attribute)
        {
            var name = "frame-" + Lower(type) + "-" + Lower(attribute);
            return Cached(name, () => CardImage(Image(name, "frames/"), () => DrawFrame(type, attribute)));
        }

        /// <summary>The card back, in millimetres.</summary>
        public Sprite Back => Cached("back", () => CardImage(Image("back", ""), DrawBack));

        /// <summary>A symbol by name (sigils, the sigil disc, stat and type icons).</summary>
        public Sprite Symbol(string name)
        {
            return Cached("symbol:" + name, () => Icon(Image(name, "symbols/")) ?? SpriteFactory.Circle);
        }

        /// <summary>The leader's crown for an attribute.</summary>
        public Sprite Crown(CardAttribute attribute)
        {
            var name = "crown-" + Lower(attribute);
            return Cached(name, () => Icon(Image(name, "symbols/")) ?? DrawCrown());
        }

        /// <summary>A keyword's icon, or null when the keyword has none.</summary>
        public Sprite KeywordIcon(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Cached("keyword:" + id, () => Icon(Image(id, "keywords/")));
        }

        public static string SigilSymbol(CardAttribute attribute) =>
            attribute == CardAttribute.Light ? "sigil-ethereal" : "sigil-nefarious";

        public static string TypeSymbol(CardType type) => "type-" + Lower(type);

        /// <summary>The contrast ratio of two colours (1 to 21), from their relative luminance.</summary>
        public static float Contrast(Color a, Color b)
        {
            float la = Luminance(a), lb = Luminance(b);
            return (Mathf.Max(la, lb) + 0.05f) / (Mathf.Min(la, lb) + 0.05f);
        }

        private static float Luminance(Color c)
        {
            static float Channel(float v) => v <= 0.03928f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f);
            return 0.2126f * Channel(c.r) + 0.7152f * Channel(c.g) + 0.0722f * Channel(c.b);
        }

        private static string Lower(object value) => value.ToString().ToLowerInvariant();

        private Sprite Cached(string key, Func<Sprite> make)
        {
            key = _current.Name + "/" + key;
            if (!_sprites.TryGetValue(key, out var sprite))
            {
                sprite = _sprites[key] = make();
            }
            return sprite;
        }

        /// <summary>An image of the shared card images.</summary>
        private static Texture2D Image(string name, string sharedFolder) => Resources.Load<Texture2D>(Root + sharedFolder + name);

        private static Sprite Icon(Texture2D texture) => texture == null ? null
            : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);

        /// <summary>A card-sized image, scaled so its bounds are the trim in millimetres.</summary>
        private Sprite CardImage(Texture2D texture, Func<Sprite> draw) => texture == null ? draw()
            : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f),
                texture.width / Trim.x, 0, SpriteMeshType.FullRect);

        // ---- drawn images ----------------------------------------------------------

        /// <summary>The frame drawn from the layout: the field inside a border, with bars under the name, type and stats.</summary>
        private Sprite DrawFrame(CardType type, CardAttribute attribute)
        {
            var colors = Colors(type, attribute);
            var bars = (CardFaceData.HasStatTab(type) ? new[] { "text-name", "text-type", "text-atk" } : new[] { "text-name", "text-type" })
                .Select(id => Slot(attribute, id).Mm)
                .Select(r => new Rect(Mathf.Min(r.x, 3f), r.y - 0.5f, Trim.x - 2f * Mathf.Min(r.x, 3f), r.height + 1f))
                .ToArray();
            var art = Slot(attribute, "art-window").Mm;
            return DrawCard((x, y) =>
            {
                if (Inside(art, x, y)) return Color.clear;
                foreach (var bar in bars)
                {
                    if (Inside(bar, x, y)) return colors.Bar;
                }
                return EdgeDistance(x, y) < 1.2f ? colors.Border : colors.Field;
            });
        }

        private Sprite DrawBack() => DrawCard((x, y) =>
        {
            float edge = EdgeDistance(x, y);
            if (edge < 2f) return Palette.CardBackPattern;
            // A lattice of diagonals inside the border.
            return Mathf.Repeat(x + y, 6f) < 0.6f || Mathf.Repeat(x - y, 6f) < 0.6f ? Palette.CardBackPattern : Palette.CardBack;
        });

        /// <summary>A card-sized sprite with rounded corners; <paramref name="ink"/> gives the colour at a point in millimetres from the top left.</summary>
        private Sprite DrawCard(Func<float, float, Color> ink)
        {
            int w = Mathf.RoundToInt(Trim.x * DrawnPixelsPerMm), h = Mathf.RoundToInt(Trim.y * DrawnPixelsPerMm);
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[w * h];
            for (int py = 0; py < h; py++)
            {
                for (int px = 0; px < w; px++)
                {
                    float x = (px + 0.5f) / DrawnPixelsPerMm, y = Trim.y - (py + 0.5f) / DrawnPixelsPerMm;
                    float outside = -EdgeDistance(x, y);
                    var c = ink(x, y);
                    c.a *= Mathf.Clamp01(0.5f - outside * DrawnPixelsPerMm);
                    pixels[py * w + px] = c;
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), DrawnPixelsPerMm, 0, SpriteMeshType.FullRect);
        }

        /// <summary>Millimetres from a point to the rounded card edge: positive inside.</summary>
        private float EdgeDistance(float x, float y)
        {
            float r = Corner;
            float dx = Mathf.Abs(x - Trim.x / 2f) - (Trim.x / 2f - r);
            float dy = Mathf.Abs(y - Trim.y / 2f) - (Trim.y / 2f - r);
            float outside = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f);
            return r - outside;
        }

        private static bool Inside(Rect r, float x, float y) => x >= r.xMin && x <= r.xMax && y >= r.yMin && y <= r.yMax;

        /// <summary>A plain crown: a band with three points, white to be tinted.</summary>
        private static Sprite DrawCrown()
        {
            const int w = 64, h = 40;
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The band fills the lower third; each of three teeth narrows to its tip at the top.
                    float tooth = Mathf.Abs(Mathf.Repeat(x + 0.5f, w / 3f) - w / 6f) / (w / 6f);
                    bool on = y < h / 3 || y < h / 3 + (1f - tooth) * (h * 2 / 3f);
                    pixels[y * w + x] = on ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        }

        // ---- layout descriptions ---------------------------------------------------

        /// <summary>One layout as described: size, corner, flags, slots and colours.</summary>
        private sealed class LayoutDef
        {
            public string Name;
            public Vector2 Trim;
            public float Corner;
            public bool TypeLineOnlyWithoutStats, TypeIconFixed;
            public readonly Dictionary<(CardAttribute?, string), CardSlot> Slots = new Dictionary<(CardAttribute?, string), CardSlot>();
            public readonly Dictionary<CardAttribute, CardColors> Colors = new Dictionary<CardAttribute, CardColors>();

            public CardSlot Slot(CardAttribute attribute, string id) =>
                Slots.TryGetValue((attribute, id), out var own) ? own : Slots.TryGetValue((null, id), out var any) ? any : null;

            /// <summary>The built-in layout on the standard 63 × 88 mm card.</summary>
            public static LayoutDef Premium()
            {
                var def = new LayoutDef { Name = BuiltIn, Trim = new Vector2(63f, 88f), Corner = 3f };
                void Add(string id, string kind, float x, float y, float w, float h, string style = null) =>
                    def.Slots[(null, id)] = new CardSlot { Id = id, Kind = kind, Mm = new Rect(x, y, w, h), Style = style };
                Add("text-rank", "text", 3f, 3f, 9f, 9f);
                Add("sigil", "icon", 51f, 3f, 9f, 9f);
                Add("crown", "icon", 26.5f, 0.6f, 10f, 5f);
                Add("text-name", "text", 13f, 4f, 37f, 7f);
                Add("art-window", "window", 4f, 13f, 55f, 38f);
                Add("type-icon", "icon", 6f, 52.5f, 4f, 4f);
                Add("text-type", "text", 10f, 52f, 43f, 5f);
                Add("text-rules", "text", 5f, 58.5f, 53f, 17f);
                Add("text-flavor", "text", 5f, 75.5f, 53f, 5f);
                string[] stats = { "atk", "def", "hp" };
                for (int i = 0; i < 3; i++)
                {
                    Add("icon-" + stats[i], "icon", 6f + 19f * i, 81.5f, 4f, 4f);
                    Add("text-" + stats[i], "text", 10.5f + 19f * i, 81f, 8f, 5f, "left");
                }
                def.Colors[CardAttribute.Light] = new CardColors
                {
                    Field = new Color(0.93f, 0.89f, 0.78f), Text = new Color(0.15f, 0.12f, 0.10f),
                    Bar = new Color(0.55f, 0.42f, 0.20f), BarText = new Color(0.98f, 0.95f, 0.86f),
                    Disc = new Color(0.98f, 0.93f, 0.78f), Symbol = new Color(0.62f, 0.45f, 0.12f),
                    Border = new Color(0.78f, 0.64f, 0.33f),
                };
                def.Colors[CardAttribute.Dark] = new CardColors
                {
                    Field = new Color(0.16f, 0.13f, 0.20f), Text = new Color(0.92f, 0.90f, 0.95f),
                    Bar = new Color(0.36f, 0.25f, 0.50f), BarText = new Color(0.96f, 0.93f, 1f),
                    Disc = new Color(0.12f, 0.10f, 0.16f), Symbol = new Color(0.73f, 0.54f, 0.94f),
                    Border = new Color(0.45f, 0.35f, 0.60f),
                };
                return def;
            }
        }
    }
}

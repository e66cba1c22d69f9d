using System;
using System.Globalization;
using System.Linq;
using EltaTia.Core;
using EltaTia.Core.Data;
using TMPro;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// One card face, drawn from the layout: a frame, sigil, stat row,
    /// art window and name bar, with text that shrinks into its slot.
    ///
    /// Art is the face's own child, reused across rebuilds, and is clipped to
    /// the window with a SpriteMask so its aspect is never distorted. Without
    /// art the window shows the attribute placeholder.
    /// </summary>
    public sealed class CardFace : MonoBehaviour
    {
        /// <summary>Multiplier from typographic points to TextMeshPro font size in the card's millimetre space.</summary>
        public const float Point = 3.5277777f;

        // Draw order. Art sits at the back so every symbol and caption reads over it.
        public const int OrderArt = 0, OrderPlaceholderSymbol = 1, OrderFrame = 2, OrderSigilDisc = 3;
        public const int OrderSymbols = 4, OrderCrown = 5;
        public const int OrderText = 6, OrderTop = OrderText;

        // Maximum and minimum point sizes; text auto-sizes between them
        private const float RankMax = 20f, RankMin = 10f;
        private const float NameMax = 10f, NameMin = 6f;
        private const float RulesMax = 10f, RulesMin = 7f;
        private const float FlavorMax = 8f, FlavorMin = 6f;
        private const float StatMax = 8f, StatMin = 5f;

        /// <summary>Type-line caption sizes.</summary>
        private const float TypeLineMax = 6.5f, TypeLineMin = 5f;

        /// <summary>Gap between the type-line icon and its caption.</summary>
        private const float TypeIconGapMm = 0.6f;

        /// <summary>Opacity of rules text that is only a suggestion.</summary>
        private const float SuggestionAlpha = 0.55f;

        /// <summary>Opacity of the flavor line.</summary>
        private const float FlavorAlpha = 0.85f;

        private const float NamePaddingMm = 1f;
        private const float ArtOverlapMm = 0.5f;

        private CardParts _parts;
        private SpriteRenderer _art, _placeholderSymbol, _frame, _sigilDisc, _sigil, _typeIcon, _crown;
        private SpriteRenderer[] _statIcons;
        private TMPro.TextMeshPro _rank, _name, _rules, _flavor, _typeName;
        private TMPro.TextMeshPro[] _statValues;
        private SpriteMask _mask;
        private Sprite _artSprite;
        private Texture2D _artSource;
        private float _artRatio;
        private string _layout;

        public CardFaceData Data { get; private set; }

        /// <summary>True when the rules or flavor text was cut off.</summary>
        public bool TextOverflow { get; private set; }

        /// <summary>The card's trimmed size.</summary>
        public Vector2 Size => _parts.Trim;

        // The texts, for callers that recolor them.
        internal TMPro.TextMeshPro RankText => _rank;
        internal TMPro.TextMeshPro NameText => _name;
        internal TMPro.TextMeshPro RulesText => _rules;
        internal TMPro.TextMeshPro FlavorText => _flavor;
        internal TMPro.TextMeshPro TypeNameText => _typeName;
        internal TMPro.TextMeshPro[] StatTexts => _statValues;

        // Their renderers, same reason.
        internal SpriteRenderer ArtRenderer => _art;
        internal SpriteRenderer FrameRenderer => _frame;
        internal SpriteRenderer CrownRenderer => _crown;
        internal SpriteRenderer SigilDiscRenderer => _sigilDisc;

        public static CardFace Create(Transform parent, string name = "Face")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var f = go.AddComponent<CardFace>();
            f.Build(CardParts.Shared);
            return f;
        }

        private void Build(CardParts parts)
        {
            _parts = parts;

            _art = Sprite("Art", OrderArt);
            // The art is clipped to the window by the mask below rather than
            // stretched into the window, which would distort its aspect.
            _art.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            _placeholderSymbol = Sprite("PlaceholderSymbol", OrderPlaceholderSymbol);
            _placeholderSymbol.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            var maskTransform = new GameObject("ArtMask").transform;
            maskTransform.SetParent(transform, false);
            _mask = maskTransform.gameObject.AddComponent<SpriteMask>();
            _mask.sprite = SpriteFactory.Square;
            _mask.isCustomRangeActive = true;
            // The custom range runs from just behind OrderArt up to OrderPlaceholderSymbol, so the
            // mask clips only the art and the placeholder. The frame, symbols and text draw
            // unclipped. Renumbering the Order constants would move renderers into or out of this
            // range.
            _mask.backSortingOrder = OrderArt - 1;
            _mask.frontSortingOrder = OrderPlaceholderSymbol;
            _frame = Sprite("Frame", OrderFrame);
            _sigilDisc = Sprite("SigilDisc", OrderSigilDisc);
            _sigil = Sprite("Sigil", OrderSymbols);
            _typeIcon = Sprite("TypeIcon", OrderSymbols);
            _crown = Sprite("Crown", OrderCrown);
            _statIcons = new[] { Sprite("IconAtk", OrderSymbols), Sprite("IconDef", OrderSymbols), Sprite("IconHp", OrderSymbols) };
            _rank = Text("Rank", CardFonts.Title, RankMax, RankMin, TextAlignmentOptions.Center);
            _name = Text("Name", CardFonts.Title, NameMax, NameMin, TextAlignmentOptions.Center);
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _name.margin = new Vector4(NamePaddingMm, 0, NamePaddingMm, 0);
            _rules = Text("Rules", CardFonts.Rules, RulesMax, RulesMin, TextAlignmentOptions.TopLeft, wrap: true);
            _rules.overflowMode = TextOverflowModes.Ellipsis;
            _flavor = Text("Flavor", CardFonts.Flavor, FlavorMax, FlavorMin, TextAlignmentOptions.BottomLeft, wrap: true);
            _flavor.overflowMode = TextOverflowModes.Ellipsis;
            _typeName = Text("TypeLine", CardFonts.Title, TypeLineMax, TypeLineMin, TextAlignmentOptions.Center);
            _typeName.characterSpacing = 4;
            _statValues = new[]
            {
                Text("Atk", CardFonts.Title, StatMax, StatMin, TextAlignmentOptions.Left),
                Text("Def", CardFonts.Title, StatMax, StatMin, TextAlignmentOptions.Left),
                Text("Hp",  CardFonts.Title, StatMax, StatMin, TextAlignmentOptions.Left)
            };
        }

        private SpriteRenderer Sprite(string name, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sharedMaterial = _parts.Material;
            sr.sortingOrder = order;
            return sr;
        }

        private TMPro.TextMeshPro Text(string name, TMPro.TMP_FontAsset font, float maxPt, float minPt,
            TextAlignmentOptions alignment, bool wrap = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var t = go.AddComponent<TMPro.TextMeshPro>();
            t.font = font;
            t.fontSize = maxPt * Point;
            // Auto-sizing is turned on only when there is a range to shrink through. With equal
            // limits, the size stays fixed at the maximum.
            t.enableAutoSizing = maxPt > minPt;
            t.fontSizeMax = maxPt * Point;
            t.fontSizeMin = minPt * Point;
            t.alignment = alignment;
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.margin = Vector4.zero;
            // All text shares one order above every sprite, including the crown.
            t.sortingOrder = OrderTop;
            // Card text is shown literally, so a '<' in it never starts a tag.
            t.richText = false;
            return t;
        }

        /// <summary>
        /// Applies a face; skipped when the data and the layout are unchanged.
        /// </summary>
        public void Show(CardFaceData d)
        {
            // A change of layout forces a full redraw even when the data is the same.
            if (d.SameAs(Data) && _layout == _parts.Layout)
            {
                return;
            }
            Data = d;
            _layout = _parts.Layout;
            var colors = _parts.Colors(d.Type, d.Attribute);

            // The frame covers the whole card.
            _frame.sprite = _parts.Frame(d.Type, d.Attribute);
            _frame.transform.localPosition = Vector3.zero;

            // The window art fills, clipped by the mask rather than squashed
            // into a non-square window.
            var window = _parts.Slot(d.Attribute, "art-window");
            // The art is drawn 0.5 mm larger than the window on every side, so it is 1 mm larger
            // overall. The mask is only 0.25 mm larger, so the mask's edge sets the visible border
            // and the art's own edge never shows.
            var windowRect = new Rect(window.Mm.x - ArtOverlapMm, window.Mm.y - ArtOverlapMm,
                window.Mm.width + ArtOverlapMm * 2, window.Mm.height + ArtOverlapMm * 2);
            var windowCenter = Center(window.Mm);
            FitSquare(_mask.transform, windowCenter, window.Mm.size + Vector2.one * 0.25f);
            ShowArt(d, colors, windowRect.size, windowCenter);

            // The attribute's sigil, centered in the disc slot.
            Place(_sigilDisc, _parts.Symbol("sigil-disc"), Slot(d, "sigil"), colors.Disc);
            Place(_sigil, _parts.Symbol(CardParts.SigilSymbol(d.Attribute)), Slot(d, "sigil"), colors.Symbol);

            // The crown is hidden rather than cleared, so a non-leader keeps its last sprite,
            // which is not drawn.
            _crown.gameObject.SetActive(d.Leader);
            if (d.Leader)
            {
                Place(_crown, _parts.Crown(d.Attribute), Slot(d, "crown"), Color.white);
            }

            SetText(_rank, Slot(d, "text-rank"), d.Rank, colors.Text);
            SetText(_name, Slot(d, "text-name"), d.Name, colors.BarText);

            // The type line shows unless the layout keeps it for cards without stats only.
            bool showTypeLine = !_parts.TypeLineOnlyWithoutStats || !d.Stats.HasValue;
            _typeName.gameObject.SetActive(showTypeLine);
            if (showTypeLine)
            {
                SetText(_typeName, Slot(d, "text-type"), d.TypeLine, colors.BarText);
            }

            var rulesBox = Slot(d, "text-rules");
            var flavorBox = Slot(d, "text-flavor");
            bool hasFlavor = !string.IsNullOrEmpty(d.Flavor);
            // Without flavor, rules get the whole block instead of an empty flavor line reserved for nothing.
            var rulesSlot = hasFlavor ? rulesBox : Rect.MinMaxRect(rulesBox.xMin, rulesBox.yMin, rulesBox.xMax, flavorBox.yMax);

            // Suggested rules are drawn fainter.
            var rulesColor = colors.Text;
            if (d.RulesIsSuggestion)
            {
                rulesColor.a = SuggestionAlpha;
            }
            SetText(_rules, rulesSlot, d.Rules ?? "", rulesColor);

            // Flavor reads slightly lighter than the rules above it.
            var flavorColor = colors.Text;
            flavorColor.a = FlavorAlpha;
            _flavor.gameObject.SetActive(hasFlavor);
            if (hasFlavor)
            {
                SetText(_flavor, flavorBox, d.Flavor, flavorColor);
            }

            bool showStats = d.Stats.HasValue;
            var statKinds = new[] { "atk", "def", "hp" };
            var iconIds = new[] { "icon-atk", "icon-def", "icon-hp" };
            for (int i = 0; i < 3; i++)
            {
                _statIcons[i].gameObject.SetActive(showStats);
                _statValues[i].gameObject.SetActive(showStats);
                if (!showStats)
                {
                    continue;
                }
                var line = d.Stats.Value;
                int stat = i == 0 ? line.Atk : i == 1 ? line.Def : line.Hp;
                var numberSlot = _parts.Slot(d.Attribute, "text-" + statKinds[i]);
                // Icons over the art are always white, whatever the attribute colors are.
                var iconColor = numberSlot.OnArt ? Color.white : colors.BarText;
                Place(_statIcons[i], _parts.Symbol(iconIds[i]), Slot(d, "icon-" + statKinds[i]), iconColor);
                _statValues[i].alignment = numberSlot.LeftAligned ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
                var ink = numberSlot.OnArt ? Color.black : colors.BarDeep;
                // Without base stats, the base is the stat itself. Only the Hurt flag can then
                // color a number, and that flag affects Hp alone.
                int baseStat = d.BaseStats is StatLine b ? (i == 0 ? b.Atk : i == 1 ? b.Def : b.Hp) : stat;
                // Hurt Hp or a stat below its base reads as hurt, one above its base as buffed.
                var selfColor = d.Hurt && i == 2 ? HurtColor(ink)
                    : stat < baseStat ? HurtColor(ink)
                    : stat > baseStat ? BuffColor(ink)
                    : iconColor;
                SetText(_statValues[i], numberSlot.Mm, stat.ToString(CultureInfo.InvariantCulture), selfColor);
            }

            // Bring every visible text's bounds up to date now, so overflow and
            // the caption width below can be read.
            var allTexts = new TMPro.TextMeshPro[] { _rank, _name, _rules, _flavor, _typeName }.Concat(_statValues);
            foreach (var text in allTexts)
            {
                if (text.gameObject.activeSelf)
                {
                    text.ForceMeshUpdate();
                }
            }

            // && binds tighter than ||, so the flavor text counts only when it is shown.
            TextOverflow = _rules.isTextOverflowing || hasFlavor && _flavor.isTextOverflowing;

            // The type icon sits at its own slot when the layout fixes it;
            // otherwise it sits just left of the centered caption.
            var typeSlot = Slot(d, "text-type");
            var typeIconSlot = Slot(d, "type-icon");
            var typeIconRect = typeIconSlot;
            if (!_parts.TypeIconFixed)
            {
                // The caption width is capped at the slot width so that an overflowing caption
                // cannot push the icon out of the slot. For example, with a slot center of 30, a
                // caption of 20 and an icon 3 wide, the icon's x is 30 − 10 − 0.6 − 3 = 16.4.
                float captionWidth = Mathf.Min(_typeName.textBounds.size.x, typeSlot.width);
                typeIconRect = new Rect(typeSlot.center.x - captionWidth / 2 - TypeIconGapMm - typeIconSlot.width,
                    typeIconSlot.y, typeIconSlot.width, typeIconSlot.height);
            }
            Place(_typeIcon, _parts.Symbol(CardParts.TypeSymbol(d.Type)), typeIconRect, colors.BarText);
        }

        /// <summary>
        /// Ink for a lowered or hurt stat, dark or light to contrast with the field.
        /// </summary>
        public static Color HurtColor(Color field) =>
            CardParts.Contrast(field, Color.white) < CardParts.Contrast(field, Color.black)
                ? new Color(0.6f, 0.06f, 0.06f) : new Color(1f, 0.52f, 0.5f);

        /// <summary>Ink for a raised stat, dark or light to contrast with the field.</summary>
        public static Color BuffColor(Color field) =>
            CardParts.Contrast(field, Color.white) < CardParts.Contrast(field, Color.black)
                ? new Color(0.05f, 0.42f, 0.13f) : new Color(0.55f, 0.94f, 0.56f);

        private Rect Slot(CardFaceData d, string id) => _parts.Slot(d.Attribute, id).Mm;

        /// <summary>
        /// A slot rectangle's offset from the face center; slot y runs downward
        /// from the top edge of the trimmed card.
        /// </summary>
        private Vector2 Center(Rect mm) =>
            new Vector2(mm.x + mm.width / 2 - _parts.Trim.x / 2, _parts.Trim.y / 2 - (mm.y + mm.height / 2));

        /// <summary>
        /// A sprite drawn into a slot: the renderer's own transform scales so the
        /// sprite lands exactly on the slot rectangle.
        /// </summary>
        private void Place(SpriteRenderer sr, Sprite sprite, Rect mm, Color color)
        {
            sr.sprite = sprite;
            sr.color = color;
            var px = sprite.bounds.size;
            sr.transform.localPosition = Center(mm);
            // The scale maps the sprite's own bounds onto the slot, so sprites of any pixel size
            // land exactly on the rectangle.
            sr.transform.localScale = new Vector3(mm.width / px.x, mm.height / px.y, 1);
        }

        private static void FitSquare(Transform t, Vector2 center, Vector2 size)
        {
            t.localPosition = center;
            // This sets the scale directly to the size in millimetres, so it expects a one-unit
            // sprite.
            t.localScale = new Vector3(size.x, size.y, 1);
        }

        private void SetText(TMPro.TextMeshPro text, Rect mm, string value, Color color)
        {
            text.rectTransform.sizeDelta = mm.size;
            text.transform.localPosition = Center(mm);
            text.color = color;
            text.text = value ?? "";
        }

        /// <summary>
        /// The face's art: the loaded texture or, when absent, a plain backdrop
        /// with the attribute's sigil at a low alpha.
        /// </summary>
        private void ShowArt(CardFaceData d, CardColors colors, Vector2 size, Vector2 center)
        {
            _art.transform.localPosition = center;
            var texture = d.Art;
            if (texture != null)
            {
                // The cropped sprite is rebuilt only when the texture or the window ratio changes.
                // Otherwise the existing sprite is reused across Show calls.
                if (_artSource != texture || _artRatio != size.x / size.y)
                {
                    SetArtSprite(texture, size.x / size.y);
                }
                _art.color = Color.white;
                var px = _art.sprite.bounds.size;
                _art.transform.localScale = new Vector3(size.x / px.x, size.y / px.y, 1);
                _placeholderSymbol.gameObject.SetActive(false);
                return;
            }

            // This frees the cropped sprite and clears the cache, so the next texture always
            // rebuilds. It must run before the Square sprite is assigned, because DestroySprite
            // leaves _art pointing at a destroyed sprite.
            SetArtSprite(null, 1);
            _art.sprite = SpriteFactory.Square;
            _art.color = d.Attribute == CardAttribute.Light
                ? new Color(0.36f, 0.31f, 0.22f)
                : new Color(0.11f, 0.09f, 0.13f);
            _art.transform.localScale = new Vector3(size.x, size.y, 1);

            _placeholderSymbol.gameObject.SetActive(true);
            _placeholderSymbol.sprite = _parts.Symbol(CardParts.SigilSymbol(d.Attribute));
            var sigilColor = colors.Symbol;
            sigilColor.a = 0.18f;
            _placeholderSymbol.color = sigilColor;
            // The placeholder sigil is 55% of the window height, and it is scaled the same on both
            // axes so it stays round.
            var diameter = size.y * 0.55f;
            var symbolPx = _placeholderSymbol.sprite.bounds.size;
            _placeholderSymbol.transform.localPosition = center;
            _placeholderSymbol.transform.localScale = new Vector3(diameter / symbolPx.x, diameter / symbolPx.y, 1);
        }

        /// <summary>
        /// A sprite for the texture at this display ratio, cropped centrally to the
        /// window's ratio, never stretching one into another.
        /// </summary>
        private void SetArtSprite(Texture2D texture, float ratio)
        {
            // A new sprite is made on every change, so the previous one is destroyed first to stop
            // sprites from piling up.
            DestroySprite();
            _artSprite = null;
            _artSource = texture;
            _artRatio = ratio;
            if (texture == null)
            {
                return;
            }
            float w = texture.width, h = texture.height;
            // This crops the centre of the texture to the window ratio. For example, a 1000x500
            // texture with a ratio of 1.25 is wider than the window, so it keeps the columns from
            // 187.5 across a width of 625 at full height.
            var rect = w / h > ratio
                ? new Rect((w - h * ratio) / 2, 0, h * ratio, h)
                : new Rect(0, (h - w / ratio) / 2, w, w / ratio);
            _artSprite = UnityEngine.Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            _artSprite.name = texture.name;
            _art.sprite = _artSprite;
        }

        private void DestroySprite()
        {
            if (_artSprite == null)
            {
                return;
            }
            // Destroy is not allowed outside play mode, so edit-time faces use DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(_artSprite);
            }
            else
            {
                DestroyImmediate(_artSprite);
            }
            _artSprite = null;
        }

        private void OnDestroy()
        {
            DestroySprite();
        }
    }

    /// <summary>The four font assets card text is set in, created on first use.</summary>
    public static class CardFonts
    {
        public const string ResourceRoot = "EltaTia/Fonts/";
        public const string TitleFile = "AlegreyaSansSC-Bold";
        public const string RulesFile = "CrimsonPro-Medium";
        public const string FlavorFile = "CrimsonPro-MediumItalic";
        public const string CinzelFile = "Cinzel";

        private static TMPro.TMP_FontAsset _title, _rules, _flavor, _cinzel;

        public static TMPro.TMP_FontAsset Title { get { Ensure(); return _title; } }
        public static TMPro.TMP_FontAsset Rules { get { Ensure(); return _rules; } }
        public static TMPro.TMP_FontAsset Flavor { get { Ensure(); return _flavor; } }
        public static TMPro.TMP_FontAsset Cinzel { get { Ensure(); return _cinzel; } }

        private static void Ensure()
        {
            // Unity's bool test treats destroyed assets as missing, so if any one font is missing,
            // all four are rebuilt.
            if (_title && _rules && _flavor && _cinzel)
            {
                return;
            }
            _title = Make(TitleFile);
            _rules = Make(RulesFile);
            _flavor = Make(FlavorFile);
            _cinzel = Make(CinzelFile);
            // Each face falls back to the others for glyphs it lacks.
            SetFallbacks(_title, _rules, _flavor, _cinzel);
            SetFallbacks(_rules, _flavor, _title, _cinzel);
            SetFallbacks(_flavor, _rules, _title, _cinzel);
            SetFallbacks(_cinzel, _title, _rules, _flavor);
        }

        private static void SetFallbacks(TMPro.TMP_FontAsset asset, params TMPro.TMP_FontAsset[] fallbacks)
        {
            asset.fallbackFontAssetTable = new System.Collections.Generic.List<TMPro.TMP_FontAsset>(fallbacks);
            if (TMPro.TMP_Settings.defaultFontAsset)
            {
                // The default font catches glyphs none of the card fonts have.
                asset.fallbackFontAssetTable.Add(TMPro.TMP_Settings.defaultFontAsset);
            }
        }

        private static TMPro.TMP_FontAsset Make(string file)
        {
            var source = Resources.Load<Font>(ResourceRoot + file);
            // A missing font throws here, so no face is ever built with a null font.
            if (!source)
            {
                throw new InvalidOperationException("card font missing: Resources/" + ResourceRoot + file);
            }
            // The font is sampled at 90 with a padding of 9, on a 1024 atlas that populates
            // dynamically. The final true lets the asset add further atlases as glyphs fill it.
            var asset = TMPro.TMP_FontAsset.CreateFontAsset(source, 90,
                9, UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA, 1024, 1024, TMPro.AtlasPopulationMode.Dynamic, true);
            asset.name = file + " (dynamic)";
            return asset;
        }
    }
}

/*
 * Builds and drives the visuals of one card on a 2D board: a face or back sprite, glow rings, a
 * veil, a flash, a pile counter, a keyword badge row and a click collider, all children under one
 * SortingGroup. Create is the entry point, because it runs Build before any other call touches
 * those parts. Show and ShowPile choose what is visible from the card's zone and facing. Update
 * animates the highlight pulse and any fading flash every frame. SetZoom saves the home position,
 * scale and order so it can restore them later, and keeps the collider on the home footprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.UI;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Views;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// One card on the board: the printed face or the back, with its veils,
    /// rings, pile count and keyword badges around it.
    /// </summary>
    public sealed class CardView : MonoBehaviour
    {
        /// <summary>Cards are 1.1 units tall.</summary>
        public const float Height = 1.1f;

        /// <summary>
        /// Margin of the selected and highlight rings beyond the footprint; Build also uses it as
        /// the gap between the bottom edge and the focus label.
        /// </summary>
        public const float HighlightSpread = 0.11f;
        /// <summary>
        /// Alpha range the highlight ring is lerped across by the shared pulse value.
        /// </summary>
        public const float HighlightAlphaLow = 0.50f;
        public const float HighlightAlphaHigh = 1f;
        /// <summary>
        /// At pulse 1 the highlight ring is scaled to 1.02 times its built size.
        /// </summary>
        public const float HighlightGrow = 0.02f;
        /// <summary>
        /// Badge diameter; neighbouring badge centres sit BadgeSize + BadgeGap = 0.29 apart.
        /// </summary>
        public const float BadgeSize = 0.26f;
        public const float BadgeGap = 0.03f;
        /// <summary>
        /// The badge row's centre sits this far above the card's top edge.
        /// </summary>
        public const float BadgeRise = 0.10f;
        /// <summary>
        /// Absolute localScale set on zoom; it is not multiplied by the home scale.
        /// </summary>
        public const float ZoomScale = 1.9f;

        /// <summary>
        /// Computed lazily on first read and cached. A trim of 63 by 88 would give a width of 1.1 *
        /// 63 / 88 ≈ 0.79.
        /// </summary>
        static Vector2? _size;
        /// <summary>Footprint in world units: the printed trim at Height.
        /// The glow ring, selection and colliders all sit on this box.</summary>
        public static Vector2 Size =>
            _size ?? (_size = new Vector2(Height * CardParts.Shared.Trim.x
                                              / CardParts.Shared.Trim.y,
                                          Height)).Value;

        /// <summary>Art millimetres to world units.</summary>
        public static float FaceScale =>
            Height / CardParts.Shared.Trim.y;

        /// <summary>
        /// Opening alpha of every flash, which replaces the caller's alpha; Update fades it from
        /// here to zero.
        /// </summary>
        const float FlashAlpha = 0.55f;

        /// <summary>
        /// Sorting orders are relative inside this card's SortingGroup. The negative glows draw
        /// under the back (order 2), then come the veil, flash and counter; badge parts in NewBadge
        /// use 17 to 19.
        /// </summary>
        const int OrderFocus = -12;
        const int OrderSelected = -11;
        const int OrderHighlight = -10;
        const int OrderVeil = 10;
        const int OrderFlash = 14;
        const int OrderCountBack = 15;
        const int OrderCount = 16;
        const int OrderLabels = 17;

        /// <summary>
        /// Replaceable static loader. Show calls it only for a non-empty ArtRef, and a null loader
        /// gives the face no art texture.
        /// </summary>
        public static Func<string, Texture2D> ArtLoader = CardDetailView.LoadArtFromResources;

        /// <summary>
        /// Set once in Create. Id, Visible and Definition are set by each Show.
        /// </summary>
        public string Key { get; private set; }
        public InstanceId? Id { get; private set; }
        public VisibleCard Visible { get; private set; }
        public CardDefinition Definition { get; private set; }
        /// <summary>
        /// Keyed only on Visible. A card given data but no definition still draws its back, yet is
        /// not IsBack.
        /// </summary>
        public bool IsBack => Visible == null;

        public CardFace Face => _face;

        // Test hooks.
        internal TextMeshPro CountText => _count;
        internal SpriteRenderer BackRenderer => _back;
        internal SpriteRenderer VeilRenderer => _death.Veil;
        public DeathVeil Death => _death;
        internal SpriteRenderer FlashRenderer => _flash;
        internal SpriteRenderer HighlightRenderer => _highlight;
        internal SortingGroup Group => _group;

        CardFace _face;
        SpriteRenderer _back, _highlight, _selected, _focus, _flash, _countBack;
        DeathVeil _death;
        TextMeshPro _count, _focusLabel;
        Transform _badgeRow;
        BoxCollider2D _collider;
        SortingGroup _group;
        /// <summary>
        /// Mirrors the group's sorting order; SetZoom saves it so it can be restored.
        /// </summary>
        int _baseOrder;

        /// <summary>
        /// Saved by SetZoom(true) and read back on unzoom and by FootprintContains; they only mean
        /// something while Zoomed.
        /// </summary>
        Vector3 _zoomHomePosition;
        Vector3 _zoomHomeScale;
        int _zoomHomeOrder;

        /// <summary>
        /// Build is called only from here, so a CardView added to an object any other way has no
        /// parts and would throw on use.
        /// </summary>
        public static CardView Create(Transform parent, string key)
        {
            var go = new GameObject("Card " + key);
            go.transform.SetParent(parent, false);
            var card = go.AddComponent<CardView>();
            card.Key = key;
            card.Build();
            return card;
        }

        /// <summary>
        /// Creates every child part once. The closing SetHighlight, SetSelected and SetFocus calls
        /// need all parts in place, and leave every ring and the focus label hidden.
        /// </summary>
        void Build()
        {
            var card = transform;
            _group = gameObject.AddComponent<SortingGroup>();
            var parts = CardParts.Shared;
            // Corner radius converted from art millimetres to world units for the glow and veil
            // shapes.
            float corner = parts.Corner * FaceScale;

            _face = CardFace.Create(card, "Face");
            // The face is laid out in millimetres and scaled down to world units here.
            _face.transform.localScale = Vector3.one * FaceScale;

            var backGo = new GameObject("Back");
            backGo.transform.SetParent(card, false);
            backGo.transform.localScale = Vector3.one * FaceScale;
            _back = backGo.AddComponent<SpriteRenderer>();
            _back.sprite = parts.Back;
            _back.sharedMaterial = parts.Material;
            // Order 2 puts the back above the negative-order glows and below the veil.
            _back.sortingOrder = 2;

            _focus = CardShapes.Glow(card, "Focus", Size, corner, 0.16f, Palette.FocusTarget, OrderFocus);
            _selected = CardShapes.Glow(card, "Selected", Size, corner, HighlightSpread, Palette.Selected, OrderSelected);
            _highlight = CardShapes.Glow(card, "Highlight", Size, corner, HighlightSpread, Palette.Highlight, OrderHighlight);
            // Captured before any pulse runs, so PulseHighlight always scales from the built size
            // rather than compounding its own changes.
            _highlightScale = _highlight.transform.localScale;
            _death = DeathVeil.Create(card, Size, corner, OrderVeil);
            _flash = CardShapes.Shape(card, "Flash", Size, corner, Color.clear, OrderFlash);
            // Stays hidden until Flash turns it on.
            _flash.gameObject.SetActive(false);
            _countBack = SpriteFactory.Box(card, "CountBack", new Vector2(0.34f, 0.22f),
                new Color(0.05f, 0.04f, 0.07f, 0.80f), OrderCountBack, false);

            _badgeRow = new GameObject("Badges").transform;
            _badgeRow.SetParent(card, false);
            // Centred horizontally, with BadgeRise of clearance above the top edge.
            _badgeRow.localPosition = new Vector3(0f, Size.y / 2f + BadgeRise, 0f);
            // Sits at the card centre by default; ShowPile moves it over the art.
            _count = Text("Count", Vector2.zero, new Vector2(Size.x, 0.40f), 2.6f, OrderCount);
            _count.fontStyle = FontStyles.Bold;
            // Placed below the bottom edge by the ring margin; its font size reuses Height.
            _focusLabel = Text("FocusLabel", new Vector2(0f, -Size.y / 2f - HighlightSpread),
                new Vector2(1.20f, 0.20f), Height, OrderLabels);
            _focusLabel.fontStyle = FontStyles.Bold;

            _collider = gameObject.AddComponent<BoxCollider2D>();
            // Matches the footprint; SetZoom and ResetCollider later change its size and offset.
            _collider.size = Size;

            SetHighlight(false);
            SetSelected(false);
            SetFocus(null, null);
        }

        /// <summary>
        /// Makes a centred child label with no wrapping and overflow allowed, so long text spills
        /// past its box instead of breaking.
        /// </summary>
        TextMeshPro Text(string name, Vector2 pos, Vector2 size, float fontSize, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = pos;
            var tmp = go.AddComponent<TextMeshPro>();
            tmp.rectTransform.sizeDelta = size;
            tmp.fontSize = fontSize;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Palette.Text;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.sortingOrder = order;
            return tmp;
        }

        // ---- Content ----------------------------------------------------

        public void Show(VisibleCard visible, CardDefinition definition)
        {
            // Three cases show the face: face up or in hand or deck; face-down in SoulSlot
            // (captured); face-down in Ambush (screened). Anything else, or a missing visible card
            // or definition, shows the back.
            Visible = visible;
            Definition = definition;
            Id = visible?.Id;
            bool hasData = visible != null && definition != null;
            // Your own deck is printed below: you see its face.
            bool shown = hasData && (visible.FaceUp
                || visible.Zone == Zone.Hand
                || visible.Zone == Zone.Deck);
            bool consumed = hasData && visible.Zone == Zone.SoulSlot && !visible.FaceUp;
            bool screen = hasData && visible.Zone == Zone.Ambush && !visible.FaceUp;
            bool face = shown || consumed || screen;

            // Each Show clears the pile counter, so a plain Show after ShowPile drops the count;
            // ShowPile sets it again after calling Show.
            _count.text = "";
            _countBack.gameObject.SetActive(false);

            _face.gameObject.SetActive(face);
            _back.gameObject.SetActive(!face);
            // Face-down captured and screened cards show their face under a veil.
            _death.Show(consumed ? DeathLook.Captured
                : screen ? DeathLook.Shattered : DeathLook.None,
                hasData ? definition.Attribute : CardAttribute.Light);
            // Badges are built even when the back is drawn. Missing data clears them.
            ShowBadges(hasData
                ? KeywordBadges.For(visible.Status, definition.Keywords)
                : Array.Empty<KeywordBadge>());
            // For the back, the face keeps its previous content but stays hidden.
            if (!face)
            {
                return;
            }
            // Art is loaded only for a non-empty ArtRef; otherwise the face gets null art.
            _face.Show(CardFaceData.From(definition, visible,
                string.IsNullOrEmpty(definition.ArtRef) ? null : ArtLoader?.Invoke(definition.ArtRef)));
        }

        /// <summary>A stack face-up: the top card with its count beside it.</summary>
        public void ShowPile(int count, VisibleCard top, CardDefinition topDefinition)
        {
            // A top card needs both the visible card and its definition; otherwise the pile shows
            // a back.
            bool has = top != null && topDefinition != null;
            if (has)
            {
                Show(top, topDefinition);
            }
            else
            {
                Show(null, null);
            }
            // Inside the art window over a top card, else centred.
            _count.transform.localPosition = has ? ArtCenter() : Vector3.zero;
            // Over art the number is smaller and in the highlight colour; on a back it is larger
            // and plain.
            _count.fontSize = has ? 1.5f : 2.6f;
            _count.color = has ? Palette.Highlight : Palette.Text;
            // A count of 0 or 1 shows no number. With a top card and a count of 3, "3" appears
            // over the art on a dark box; without a top card it is centred on the back with no
            // box.
            _count.text = count > 1 ? count.ToString() : "";
            _countBack.gameObject.SetActive(has && count > 1);
            _countBack.transform.localPosition = _count.transform.localPosition;
        }

        /// <summary>The printed art window's centre, card-local.</summary>
        Vector2 ArtCenter()
        {
            // Converts the art window's centre from trim millimetres (origin top-left, y down) to
            // card-local world units (origin centre, y up). With a 60 by 90 trim, a centre at (30,
            // 30) maps to (0, 15) * FaceScale.
            var parts = CardParts.Shared;
            // With no definition, the Light attribute's layout is used.
            var art = parts.Slot(Definition?.Attribute ?? CardAttribute.Light, "art-window").Mm;
            return new Vector2(art.center.x - parts.Trim.x / 2f,
                parts.Trim.y / 2f - art.center.y) * FaceScale;
        }

        /// <summary>One-shot flash over the card that fades out over the given
        /// seconds; the colour's alpha is replaced by the opening strength.</summary>
        public void Flash(Color color, float seconds)
        {
            // Zero or negative durations do nothing, which also keeps Update from dividing by
            // zero.
            if (seconds <= 0f)
            {
                return;
            }
            color.a = FlashAlpha;
            _flash.color = color;
            _flash.gameObject.SetActive(true);
            // Unscaled time keeps the flash running when the game's time scale is changed. A new
            // Flash restarts the timer and replaces any running one.
            _flashStart = UnityEngine.Time.unscaledTime;
            _flashSeconds = seconds;
        }

        /// <summary>
        /// A negative start time means no flash is running.
        /// </summary>
        float _flashStart = -1f, _flashSeconds;

        void Update()
        {
            // The pulse is applied only while the ring is visible.
            if (_highlight.gameObject.activeSelf)
            {
                PulseHighlight(HighlightPulse.Value);
            }
            if (_flashStart < 0f)
            {
                return;
            }
            // Fraction of the flash elapsed. For a 0.5 s flash, 0.25 s in gives t = 0.5 and alpha
            // 0.55 * 0.25 ≈ 0.14.
            float t = (UnityEngine.Time.unscaledTime - _flashStart) / _flashSeconds;
            if (t >= 1f)
            {
                _flashStart = -1f;
                _flash.gameObject.SetActive(false);
                return;
            }
            // Fades out quadratically.
            var c = _flash.color;
            c.a = FlashAlpha * (1f - t) * (1f - t);
            _flash.color = c;
        }

        /// <summary>
        /// Badge views are pooled: added on demand, never destroyed, and any beyond the current
        /// count are hidden.
        /// </summary>
        readonly List<BadgeView> _badgeViews = new List<BadgeView>();
        /// <summary>
        /// Holds the badges actually drawn as icons; on overflow, only the first four.
        /// </summary>
        IReadOnlyList<KeywordBadge> _shownBadges = Array.Empty<KeywordBadge>();
        internal IReadOnlyList<KeywordBadge> ShownBadges => _shownBadges;
        internal int BadgePlaces => _badgeViews.Count(v => v.Root.gameObject.activeSelf);
        /// <summary>The ring colours of the keyword icons: red hinders, green
        /// gains, white is printed.</summary>
        public static Color BadgeColor(BadgeKind kind) => kind switch
        {
            BadgeKind.Hindering => BadgeHindering,
            BadgeKind.Gained => BadgeGained,
            _ => BadgePrinted,
        };
        internal SpriteRenderer BadgeIcon(int place) => _badgeViews[place].Icon;
        internal SpriteRenderer BadgeRing(int place) => _badgeViews[place].Ring;
        internal TextMeshPro BadgeLabel(int place) => _badgeViews[place].Label;
        internal void ShowBadgesForTests(IReadOnlyList<KeywordBadge> badges) => ShowBadges(badges);

        /// <summary>The captured veil: the card's near-black backdrop.</summary>
        public static readonly Color CapturedVeil = new Color(14f / 255f, 11f / 255f, 18f / 255f, 0.96f);

        /// <summary>The screen tint: same near-black family, redder.</summary>
        public static readonly Color ShatteredVeil = new Color(0.16f, 0.05f, 0.04f, 0.90f);

        /// <summary>The printed (white) ring.</summary>
        public static readonly Color BadgePrinted = Palette.Highlight;
        /// <summary>
        /// Ring colours for gained and hindering badges.
        /// </summary>
        public static readonly Color BadgeGained = new Color(0.47f, 0.86f, 0.50f);
        public static readonly Color BadgeHindering = new Color(0.93f, 0.38f, 0.33f);
        /// <summary>
        /// Dark disc behind each glyph, and the glyph tint shared by icons and text.
        /// </summary>
        static readonly Color BadgeDisc = new Color(0.07f, 0.06f, 0.09f, 0.95f);
        static readonly Color BadgeGlyph = new Color(0.97f, 0.94f, 0.87f);

        /// <summary>
        /// Child renderers that make up one badge place in the row.
        /// </summary>
        sealed class BadgeView
        {
            public Transform Root;
            public SpriteRenderer Ring, Disc, Icon;
            public TextMeshPro Label;
        }

        void ShowBadges(IReadOnlyList<KeywordBadge> badges)
        {
            // At most five places are drawn.
            int places = Mathf.Min(badges.Count, 5);
            bool overflow = badges.Count > 5;
            _shownBadges = overflow ? badges.Take(4).ToList() : badges;
            while (_badgeViews.Count < places)
            {
                _badgeViews.Add(NewBadge(_badgeViews.Count));
            }
            for (int i = 0; i < _badgeViews.Count; i++)
            {
                var v = _badgeViews[i];
                v.Root.gameObject.SetActive(i < places);
                if (i >= places)
                {
                    continue;
                }
                // Centres the row on the card. With three places, x is -0.29, 0 and 0.29.
                v.Root.localPosition = new Vector3(
                    (i - (places - 1) / 2f) * (BadgeSize + BadgeGap), 0f, 0f);
                // With seven badges, places 0 to 3 get icons and place 4 reads "+3".
                if (overflow && i == places - 1)
                {
                    // Four keywords shown, the fifth place says by how many more.
                    SetBadge(v, null, $"+{badges.Count - 4}", Palette.Text);
                }
                else
                {
                    var badge = badges[i];
                    SetBadge(v, CardParts.Shared.KeywordIcon(badge.Icon),
                        badge.Label, BadgeColor(badge.Kind));
                }
            }
        }

        static void SetBadge(BadgeView v, Sprite icon, string label, Color ring)
        {
            v.Ring.color = ring;
            // A badge shows either its icon or its text label, never both; a null icon selects the
            // label.
            v.Icon.gameObject.SetActive(icon != null);
            v.Label.gameObject.SetActive(icon == null);
            if (icon != null)
            {
                v.Icon.sprite = icon;
                const float glyph = BadgeSize * 0.58f;
                // Each axis is scaled to 58% of BadgeSize (about 0.15 units), so the glyph fills a
                // square whatever the sprite's aspect.
                v.Icon.transform.localScale = new Vector3(glyph / icon.bounds.size.x, glyph / icon.bounds.size.y, 1f);
            }
            else
            {
                v.Label.text = label ?? "";
            }
        }

        BadgeView NewBadge(int index)
        {
            var root = new GameObject("Badge" + index).transform;
            root.SetParent(_badgeRow, false);
            // Ring and disc share this one sprite, scaled by its width to each diameter.
            var disc = CardParts.Shared.Symbol("sigil-disc");
            SpriteRenderer Round(string name, float diameter, Color color, int order)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root, false);
                var r = go.AddComponent<SpriteRenderer>();
                r.sharedMaterial = CardParts.Shared.Material;
                r.sprite = disc;
                r.color = color;
                r.sortingOrder = order;
                go.transform.localScale = Vector3.one * (diameter / disc.bounds.size.x);
                return r;
            }
            // The disc at 82% size and order 18 covers the ring's middle, leaving the order-17
            // ring visible as a band; icon and label at 19 draw on top.
            var view = new BadgeView
            {
                Root = root,
                Ring = Round("Ring", BadgeSize, BadgePrinted, OrderLabels),
                Disc = Round("Disc", 0.82f * BadgeSize, BadgeDisc, 18),
            };
            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(root, false);
            view.Icon = iconGo.AddComponent<SpriteRenderer>();
            view.Icon.sharedMaterial = CardParts.Shared.Material;
            view.Icon.color = BadgeGlyph;
            view.Icon.sortingOrder = 19;
            view.Label = Text("Label", Vector2.zero, new Vector2(BadgeSize, BadgeSize * 0.6f), 0.55f, 19);
            // Text parents the label to the card, so it is moved under the badge root and
            // recentred.
            view.Label.transform.SetParent(root, false);
            view.Label.transform.localPosition = Vector3.zero;
            view.Label.font = CardFonts.Title;
            view.Label.color = BadgeGlyph;
            return view;
        }

        /// <summary>The hover zoom: scale and rise applied together.</summary>
        public bool Zoomed { get; private set; }

        public void SetZoom(bool on, float rise)
        {
            // Repeated calls do nothing, so a second zoom cannot overwrite the saved home state
            // with zoomed values.
            if (on == Zoomed)
            {
                return;
            }
            Zoomed = on;
            if (on)
            {
                _zoomHomePosition = transform.localPosition;
                _zoomHomeScale = transform.localScale;
                _zoomHomeOrder = _baseOrder;
                transform.localPosition = _zoomHomePosition + new Vector3(0f, rise, 0f);
                // Order 260 lifts the zoomed card above others in the parent's sorting.
                transform.localScale = Vector3.one * ZoomScale;
                SetOrder(260);
                // The collider keeps the home footprint: scaled back down
                // and offset against the rise.
                float unscaled = _zoomHomeScale.x / ZoomScale;
                _collider.size = Size * unscaled;
                _collider.offset = new Vector2(0f, -rise / ZoomScale);
                return;
            }
            transform.localPosition = _zoomHomePosition;
            transform.localScale = _zoomHomeScale;
            SetOrder(_zoomHomeOrder);
            ResetCollider();
        }

        /// <summary>A card that left the screen owns no more zoom; the hover
        /// can outlive the view.</summary>
        public void ForgetZoom()
        {
            // Clears the flag and collider only; position, scale and order stay as they are, so
            // the home values are not restored.
            Zoomed = false;
            ResetCollider();
        }

        void ResetCollider()
        {
            _collider.size = Size;
            _collider.offset = Vector2.zero;
        }

        /// <summary>Un-actionable cards refuse the mouse instead of faking it.</summary>
        public void SetPickable(bool on)
        {
            _collider.enabled = on;
        }

        /// <summary>True when a point in the parent's space lands on the
        /// card's home footprint, ignoring any zoom.</summary>
        public bool FootprintContains(Vector2 point)
        {
            // While zoomed, the saved home position and scale are used. The x scale sizes both
            // axes: at home scale 1, the point (0.3, 0) from a card at the origin is inside, since
            // 0.3 is within Size.x / 2 for a Size.x of at least 0.6.
            var pos = Zoomed ? _zoomHomePosition : transform.localPosition;
            float scale = Zoomed ? _zoomHomeScale.x : transform.localScale.x;
            return Mathf.Abs(point.x - pos.x) <= Size.x * scale / 2f
                && Mathf.Abs(point.y - pos.y) <= Size.y * scale / 2f;
        }

        /// <summary>
        /// The SortingGroup order last set through SetOrder.
        /// </summary>
        public int Order => _baseOrder;

        /// <summary>A pulsing ring following the shared pulse: alpha .5 to 1,
        /// scale 1 to 1.02.</summary>
        public void SetHighlight(bool on)
        {
            _highlight.gameObject.SetActive(on);
            if (on)
            {
                PulseHighlight(HighlightPulse.Value);
            }
        }

        Vector3 _highlightScale;

        /// <summary>
        /// p comes from the shared HighlightPulse, so all highlighted cards pulse in step. At p =
        /// 0.5, alpha is 0.75 and the scale is 1.01 times the built size.
        /// </summary>
        void PulseHighlight(float p)
        {
            var color = _highlight.color;
            color.a = Mathf.Lerp(HighlightAlphaLow, HighlightAlphaHigh, p);
            _highlight.color = color;
            _highlight.transform.localScale = _highlightScale * (1f + HighlightGrow * p);
        }

        public void SetSelected(bool on)
        {
            _selected.gameObject.SetActive(on);
        }

        /// <summary>Your choices come in your colour; everyone else's in theirs.</summary>
        public void SetFocus(Color? color, string label = null)
        {
            // A null colour hides both the ring and the label. The label shows only when it has
            // text.
            _focus.gameObject.SetActive(color.HasValue);
            _focusLabel.gameObject.SetActive(color.HasValue && !string.IsNullOrEmpty(label));
            if (!color.HasValue)
            {
                return;
            }
            _focus.color = color.Value;
            _focusLabel.color = color.Value;
            _focusLabel.text = label ?? "";
        }

        /// <summary>
        /// Sets the whole card's order among other renderers. SetZoom records it and restores it on
        /// unzoom.
        /// </summary>
        public void SetOrder(int baseOrder)
        {
            _baseOrder = baseOrder;
            _group.sortingOrder = baseOrder;
        }
    }
}

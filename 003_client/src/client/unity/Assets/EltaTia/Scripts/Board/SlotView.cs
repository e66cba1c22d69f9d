using EltaTia.Client.Unity.Battlefield;
using EltaTia.Core;
using TMPro;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// One slot of the grid, drawn as a board of the chosen battlefield. A place
    /// holds stacked cards, so no card is placed here — <see cref="CardView"/> are
    /// the parents of the cards in its column.
    /// </summary>
    public sealed class SlotView : MonoBehaviour
    {
        SpriteRenderer _highlight;
        SpriteRenderer _focus;
        TextMeshPro _spot;
        TextMeshPro _focusLabel;
        ISlotLook _look;

        public PlayerId Owner { get; private set; }
        public SlotId Slot { get; private set; }

        /// <summary>The board look under this slot, plain or a battlefield.</summary>
        public global::EltaTia.Client.Unity.Battlefield.ISlotLook Look => _look;

        /// <summary>
        /// <paramref name="look"/> is how a battlefield wants the slot drawn —
        /// given the card area's transform, built its meshes and markers under it
        /// and hands back the look. Left out, the slot keeps the plain look.
        /// </summary>
        public static SlotView Create(Transform parent, PlayerId owner, SlotId slot,
            int maxRank, bool realm, Vector3 position,
            System.Func<Transform, global::EltaTia.Client.Unity.Battlefield.ISlotLook> look = null)
        {
            var go = new GameObject($"Slot {owner}.{slot.Value}");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            var view = go.AddComponent<SlotView>();
            view.Owner = owner;
            view.Slot = slot;
            view.Build(maxRank, realm, look);
            return view;
        }

        void Build(int maxRank, bool realm, System.Func<Transform, global::EltaTia.Client.Unity.Battlefield.ISlotLook> look)
        {
            var cell = CardView.Size + new Vector2(0.06f, 0.06f);

            // The board the battlefield draws, or the plain marker meshes.
            _look = look != null
                ? look(transform)
                : new global::EltaTia.Client.Unity.Battlefield.PlainSlotLook(transform, maxRank, realm, realm ? Slot.Value : maxRank.ToString());

            _highlight = SpriteFactory.Box(transform, "Highlight",
                cell + new Vector2(0.16f, 0.16f), Palette.Highlight, 20, outline: true);
            _focus = SpriteFactory.Box(transform, "Focus", cell + new Vector2(0.22f, 0.22f), Palette.FocusTarget, 19, outline: true);

            // Spot effect label, below the card, out of the way.
            var spotGo = new GameObject("SpotEffect");
            spotGo.transform.SetParent(transform, false);
            spotGo.transform.localPosition = new Vector3(0, -0.66f, 0);
            _spot = spotGo.AddComponent<TextMeshPro>();
            _spot.rectTransform.sizeDelta = new Vector2(1.2f, 0.2f);
            _spot.alignment = TextAlignmentOptions.Center;
            _spot.fontSize = 1.1f;
            _spot.color = Palette.Highlight;
            _spot.sortingOrder = 21;

            var focusGo = new GameObject("FocusLabel");
            focusGo.transform.SetParent(transform, false);
            focusGo.transform.localPosition = new Vector3(0, -0.66f, 0);
            _focusLabel = focusGo.AddComponent<TextMeshPro>();
            _focusLabel.rectTransform.sizeDelta = new Vector2(1.2f, 0.2f);
            _focusLabel.alignment = TextAlignmentOptions.Center;
            _focusLabel.fontSize = 1.1f;
            _focusLabel.fontStyle = FontStyles.Bold;
            _focusLabel.sortingOrder = 21;

            // Clicks land on the slot as a whole, an empty column included.
            gameObject.AddComponent<BoxCollider2D>().size = cell;

            SetHighlight(false);
            SetFocus(null, null);
            SetFrontLine(false, false);
        }

        /// <summary>Marks a valid target.</summary>
        public void SetHighlight(bool on)
        {
            var built = _look.SetHighlight(on);
            // A battlefield cell is its drawing; the frame is for the plain table.
            _highlight.gameObject.SetActive(on && !built);
        }

        internal SpriteRenderer HighlightFrame => _highlight;

        void Update()
        {
            if (!_highlight.gameObject.activeSelf) return;
            // Without the breath it is a single flat colour: "come here".
            var c = _highlight.color;
            c.a = Mathf.Lerp(0.45f, 1f, HighlightPulse.Value);
            _highlight.color = c;
        }

        /// <summary>Relevance colour and its label; no colour hides both.</summary>
        public void SetFocus(Color? color, string label = null)
        {
            _focus.gameObject.SetActive(color != null);
            _focusLabel.gameObject.SetActive(color != null && !string.IsNullOrEmpty(label));
            if (color == null) return;
            _focus.color = color.Value;
            _focusLabel.color = color.Value;
            _focusLabel.text = label ?? "";
        }

        public void SetFrontLine(bool frontLine, bool facesUp) => _look.SetFrontLine(frontLine, facesUp);

        /// <summary>The column's commander: out ahead of the others, on this board.</summary>
        public void SetProactive(bool proactive) => _look.SetProactive(proactive);

        public void SetSpotText(string text) => _spot.text = text ?? "";
    }
}

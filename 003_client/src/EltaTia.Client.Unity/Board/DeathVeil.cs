using EltaTia.Core.Data;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// The veil a card's end leaves over its face: near-black for a capture, with the attribute's
    /// sigil as the defeat mark; redder and without a mark for a shattering. <see cref="Show"/> puts
    /// a look up at once; <see cref="Begin"/> and <see cref="Progress"/> draw it in over an animation.
    /// </summary>
    public sealed class DeathVeil : MonoBehaviour
    {
        /// <summary>How much of the veil's own alpha the defeat mark shows with.</summary>
        public const float MarkAlpha = 0.55f;

        /// <summary>The mark's width against the card's.</summary>
        public const float MarkWidth = 0.55f;

        /// <summary>The mark starts this much larger and settles as the veil closes.</summary>
        public const float MarkGrow = 0.4f;

        private SpriteRenderer _veil, _mark;
        private Vector2 _size;
        private DeathLook _look;
        private Color _color;
        private float _progress;

        public SpriteRenderer Veil => _veil;
        public DeathLook Look => _look;

        public static DeathVeil Create(Transform parent, Vector2 size, float corner, int order)
        {
            var go = new GameObject("Death");
            go.transform.SetParent(parent, false);
            var death = go.AddComponent<DeathVeil>();
            death._size = size;
            death._veil = CardShapes.Shape(go.transform, "Veil", size, corner, Color.clear, order);
            var mark = new GameObject("Mark");
            mark.transform.SetParent(go.transform, false);
            death._mark = mark.AddComponent<SpriteRenderer>();
            death._mark.sharedMaterial = CardParts.Shared.Material;
            death._mark.sortingOrder = order + 1;
            death.Show(DeathLook.None, CardAttribute.Light);
            return death;
        }

        /// <summary>The look as it stands once the card is done: fully drawn, or none.</summary>
        public void Show(DeathLook look, CardAttribute attribute)
        {
            Begin(look, attribute);
            Progress = 1f;
        }

        /// <summary>Sets the look up undrawn; <see cref="Progress"/> then draws it in.</summary>
        public void Begin(DeathLook look, CardAttribute attribute)
        {
            _look = look;
            _color = look == DeathLook.Shattered ? CardView.ShatteredVeil : CardView.CapturedVeil;
            _veil.gameObject.SetActive(look != DeathLook.None);
            _mark.gameObject.SetActive(look == DeathLook.Captured);
            if (look == DeathLook.Captured)
            {
                _mark.sprite = CardParts.Shared.Symbol(CardParts.SigilSymbol(attribute));
                _mark.color = Palette.ForAttribute(attribute);
            }
            Progress = 0f;
        }

        /// <summary>How far the veil is drawn, from 0 (not yet) to 1 (done); eased out.</summary>
        public float Progress
        {
            get => _progress;
            set
            {
                _progress = Mathf.Clamp01(value);
                float eased = 1f - (1f - _progress) * (1f - _progress);
                _veil.color = new Color(_color.r, _color.g, _color.b, _color.a * eased);
                if (!_mark.gameObject.activeSelf || _mark.sprite == null)
                {
                    return;
                }
                var tint = _mark.color;
                tint.a = MarkAlpha * eased;
                _mark.color = tint;
                float width = _size.x * MarkWidth * (1f + MarkGrow * (1f - eased));
                var px = _mark.sprite.bounds.size;
                _mark.transform.localScale = new Vector3(width / px.x, width / px.y, 1f);
            }
        }
    }
}

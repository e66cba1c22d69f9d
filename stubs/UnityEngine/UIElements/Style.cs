// Stand-in for the Unity engine API (UIElements style values); not the engine; values are kept as set, nothing is laid out.
using System;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum LengthUnit { Pixel, Percent }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(new Length(v));
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;
        public StyleBackground(Texture2D v) { value = new Background { texture = v }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Sprite v) { value = new Background { sprite = v }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        /// <summary>A null texture clears the background (keyword None).</summary>
        public static implicit operator StyleBackground(Texture2D v) => v == null ? new StyleBackground(StyleKeyword.None) : new StyleBackground(v);
    }

    public struct Rotate
    {
        /// <summary>
        /// The angle is a bare float here, while Unity's Rotate holds an Angle value that carries
        /// its own unit.
        /// </summary>
        public float angle;
        public Rotate(float angle) { this.angle = angle; }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 scale) { value = scale; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
    }

    public struct StyleRotate
    {
        public Rotate value;
        public StyleKeyword keyword;
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleScale
    {
        public Scale value;
        public StyleKeyword keyword;
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
    }

    /// <summary>The element's inline style; a value not set reads as <see cref="StyleKeyword.Null"/>.</summary>
    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength maxWidth { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
    }

    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
    }

    /// <summary>Values as set inline (no style sheets, no layout; a set value has the keyword Undefined): a width or height is known only
    /// when set in pixels or as a percentage of a known parent; the panel's tree and a document's
    /// root take the screen's size; visibility is inherited.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        public ResolvedStyle(VisualElement e) => _e = e;

        public float width => Size(_e.style.width, Screen.width, p => p.resolvedStyle.width);
        public float height => Size(_e.style.height, Screen.height, p => p.resolvedStyle.height);

        /// <summary>
        /// No layout runs, so an unset or Auto size reads NaN rather than a flex-computed size; for
        /// example, 50% under a document root on a 1920-wide screen gives 960, but under an unset
        /// parent it gives NaN.
        /// </summary>
        private float Size(StyleLength l, float screen, Func<VisualElement, float> parentSize)
        {
            if (l.keyword != StyleKeyword.Undefined) return _e.fillsScreen ? screen : float.NaN;
            if (l.value.unit == LengthUnit.Pixel) return l.value.value;
            return _e.parent == null ? float.NaN : parentSize(_e.parent) * l.value.value / 100f;
        }

        public DisplayStyle display => _e.style.display.keyword == StyleKeyword.Undefined ? _e.style.display.value : DisplayStyle.Flex;

        public Visibility visibility
        {
            get
            {
                for (var e = _e; e != null; e = e.parent)
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }
    }
}

// Stand-in for the Unity engine API (UIElements controls); not the engine; they keep their values and send their events.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum SelectionType { None, Single, Multiple }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) => this.text = text;
    }

    /// <summary>A click (a <see cref="ClickEvent"/> sent to it) on an enabled button calls <see cref="clicked"/>.</summary>
    public class Button : TextElement
    {
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            focusable = true;
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(_ => clicked?.Invoke());
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>A field: setting <see cref="value"/> to a new value sends a <see cref="ChangeEvent{T}"/>.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;

        protected BaseField() => focusable = true;

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                var evt = ChangeEvent<TValueType>.GetPooled(previous, _value);
                evt.target = this;
                SendEvent(evt);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    /// <summary>A text input: <see cref="text"/> is what is typed, <see cref="BaseField{T}.value"/> the
    /// committed value. A delayed field commits the text on Enter or when it loses the focus; another
    /// commits as it is typed.</summary>
    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        private sealed class Edition : ITextEdition
        {
            public string placeholder { get; set; } = "";
            public bool hidePlaceholderOnFocus { get; set; } = true;
        }

        private string _text = "";

        protected TextInputBaseField()
        {
            RegisterCallback<KeyDownEvent>(e =>
            {
                // Enter commits here even in a multiline TextField, and keys never change the
                // text, which is set only through the text property; in Unity, Enter in a
                // multiline field inserts a new line and typed keys edit the text.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Commit();
            });
        }

        public bool isDelayed { get; set; }
        public ITextEdition textEdition { get; } = new Edition();

        public string text
        {
            get => _text;
            set
            {
                _text = Typed(value ?? "");
                if (!isDelayed) Commit();
            }
        }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            base.SetValueWithoutNotify(newValue);
            _text = ToText(newValue);
        }

        internal override void OnBlurred() => Commit();

        private void Commit()
        {
            if (_text != ToText(value) && TryParse(_text, out var parsed)) value = parsed;
        }

        internal virtual string Typed(string text) => text;
        internal abstract string ToText(TValueType v);
        internal abstract bool TryParse(string text, out TValueType v);
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() => SetValueWithoutNotify("");
        public bool multiline { get; set; }
        /// <summary>Longest text; -1 for no limit.</summary>
        public int maxLength { get; set; } = -1;
        internal override string Typed(string text) => maxLength >= 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
        internal override string ToText(string v) => v ?? "";
        internal override bool TryParse(string text, out string v) { v = text; return true; }
    }

    public class IntegerField : TextInputBaseField<int>
    {
        public IntegerField() => SetValueWithoutNotify(0);
        internal override string ToText(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        internal override bool TryParse(string text, out int v) =>
            int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v);
    }

    /// <summary>A dropdown: its value is one of <see cref="choices"/>; <see cref="index"/> is its place there.</summary>
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : this(new List<string>(), -1) { }

        public DropdownField(List<string> choices, int defaultIndex)
        {
            this.choices = choices ?? new List<string>();
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
        }

        public List<string> choices { get; set; }

        public int index
        {
            get => value == null ? -1 : choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    /// <summary>A click on an enabled toggle flips its value.</summary>
    public class Toggle : BaseField<bool>
    {
        public Toggle() => RegisterCallback<ClickEvent>(_ => value = !value);
        public string text { get; set; }
    }

    public class SliderInt : BaseField<int>
    {
        public SliderInt(int start, int end)
        {
            lowValue = start;
            highValue = end;
            SetValueWithoutNotify(start);
        }

        public int lowValue { get; set; }
        public int highValue { get; set; }
        public bool showInputField { get; set; }

        public override void SetValueWithoutNotify(int newValue) =>
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue)));
    }

    /// <summary>A scroll view: children go into its <see cref="contentContainer"/>.</summary>
    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            AddToHierarchy(_content);
        }

        public ScrollViewMode mode { get; set; }
        /// <summary>
        /// The offset is kept as set, with no clamping to the scrollable range, unlike Unity, whose
        /// ScrollView limits it to what its content allows.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
        public override VisualElement contentContainer => _content;

        /// <summary>Scrolls so the child's top (by its style offsets) is at the top.</summary>
        public void ScrollTo(VisualElement child)
        {
            var offset = child.worldBound.position - _content.worldBound.position;
            scrollOffset = new Vector2(scrollOffset.x, Mathf.Max(0f, offset.y));
        }
    }

    /// <summary>A list: one row per item of <see cref="itemsSource"/>, made by <see cref="makeItem"/> and
    /// bound by <see cref="bindItem"/> (all rows, none virtualised), inside a scroll view.</summary>
    public class ListView : VisualElement
    {
        private readonly ScrollView _scroll = new ScrollView();
        private readonly List<VisualElement> _rows = new List<VisualElement>();

        public ListView(IList itemsSource, float itemHeight, Func<VisualElement> makeItem, Action<VisualElement, int> bindItem)
        {
            fixedItemHeight = itemHeight;
            this.makeItem = makeItem;
            this.bindItem = bindItem;
            Add(_scroll);
            this.itemsSource = itemsSource;
            RefreshItems();
        }

        public IList itemsSource { get; set; }
        public Func<VisualElement> makeItem { get; set; }
        public Action<VisualElement, int> bindItem { get; set; }
        public float fixedItemHeight { get; set; }
        /// <summary>
        /// The selection type is only stored: clicking a row selects nothing and no selection is
        /// tracked, unlike Unity's ListView, which selects rows on click.
        /// </summary>
        public SelectionType selectionType { get; set; } = SelectionType.Single;

        /// <summary>Makes rows up to the item count, drops the rest, and binds each.</summary>
        public void RefreshItems()
        {
            int count = itemsSource?.Count ?? 0;
            while (_rows.Count < count)
            {
                var row = makeItem();
                _rows.Add(row);
                _scroll.Add(row);
            }
            while (_rows.Count > count)
            {
                _rows[_rows.Count - 1].RemoveFromHierarchy();
                _rows.RemoveAt(_rows.Count - 1);
            }
            for (int i = 0; i < count; i++) bindItem?.Invoke(_rows[i], i);
        }

        public void ScrollToItem(int index) =>
            _scroll.scrollOffset = new Vector2(_scroll.scrollOffset.x, Mathf.Max(0, index) * fixedItemHeight);
    }
}

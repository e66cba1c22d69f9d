// Stand-in for the Unity engine API (UIElements element tree, callbacks, focus, queries); not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<(Type type, Delegate callback, TrickleDown phase)> _callbacks =
            new List<(Type, Delegate, TrickleDown)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (!_callbacks.Any(c => c.callback.Equals(callback) && c.phase == useTrickleDown))
                _callbacks.Add((typeof(TEventType), callback, useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() =>
            _callbacks.RemoveAll(c => c.callback.Equals(callback) && c.phase == useTrickleDown);

        internal bool Has<TEventType>() => _callbacks.Any(c => c.type == typeof(TEventType));

        internal void Invoke(EventBase evt, TrickleDown phase)
        {
            foreach (var c in _callbacks.ToList())
            {
                if (evt.stopped) return;
                if (c.phase != phase || c.type != evt.GetType()) continue;
                // A callback that throws is logged and the dispatch goes on, as in the engine.
                try { c.callback.DynamicInvoke(evt); }
                catch (System.Reflection.TargetInvocationException x) { Debug.LogException(x.InnerException); }
            }
        }

        public abstract void SendEvent(EventBase e);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public abstract void Focus();
        public abstract void Blur();
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _style = new InlineStyle();
        private bool _enabledSelf = true;

        public VisualElement()
        {
            schedule = new Scheduler(this);
            resolvedStyle = new ResolvedStyle(this);
        }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; } = "";
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle { get; }
        public IVisualElementScheduler schedule { get; }
        public VisualElement parent { get; private set; }
        public IPanel panel => Panel;
        internal Panel Panel { get; private set; }
        // The panel's tree and a document's root fill the screen.
        internal bool fillsScreen;

        /// <summary>Where Add puts children: the element itself, or an inner element (ScrollView).</summary>
        public virtual VisualElement contentContainer => this;

        public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? _children[index] : contentContainer[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToList() : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            if (contentContainer != this) contentContainer.Insert(index, child);
            else InsertPhysical(index, child);
        }

        /// <summary>Adds below this element itself, whatever its content container.</summary>
        internal void AddToHierarchy(VisualElement child) => InsertPhysical(_children.Count, child);

        private void InsertPhysical(int index, VisualElement child)
        {
            if (child.parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child.parent = this;
            child.SetPanel(Panel);
        }

        public void Remove(VisualElement child)
        {
            if (contentContainer != this) { contentContainer.Remove(child); return; }
            if (child?.parent != this) throw new ArgumentException("This VisualElement is not my child");
            child.RemoveFromHierarchy();
        }

        public void RemoveAt(int index) => Remove(this[index]);

        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (var child in _children.ToList()) child.RemoveFromHierarchy();
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent._children.Remove(this);
            parent = null;
            SetPanel(null);
        }

        internal IEnumerable<VisualElement> HierarchyChildren => _children;

        private void SetPanel(Panel p)
        {
            if (Panel == p) return;
            var old = Panel;
            Panel = p;
            foreach (var child in _children.ToList()) child.SetPanel(p);
            if (old != null)
            {
                old.Detached(this);
                if (Has<DetachFromPanelEvent>()) SendEvent(new DetachFromPanelEvent());
            }
            // Joining a panel sends no AttachToPanelEvent here, unlike Unity, which sends one to
            // the element and to each descendant. The panel hears of the element only when it has
            // a GeometryChangedEvent callback registered.
            if (p != null && Has<GeometryChangedEvent>()) p.Attached(this);
        }

        internal void AttachAsRoot(Panel p) => SetPanel(p);

        // --- class list ---
        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string cls) => _classes.Contains(cls);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        // --- enabled state ---
        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);
        /// <summary>
        /// Only the element's own flag changes here. Unity's SetEnabled also sets the disabled
        /// pseudo-state on the element and its children, so styles that react to it never change in
        /// this stub.
        /// </summary>
        public void SetEnabled(bool value) => _enabledSelf = value;

        // --- focus ---
        public override void Focus()
        {
            if (focusable && Panel != null && enabledInHierarchy) Panel.focusController.SetFocus(this);
        }

        public override void Blur()
        {
            if (Panel != null && Panel.focusController.focusedElement == this) Panel.focusController.SetFocus(null);
        }

        /// <summary>Runs when the element loses the focus.</summary>
        internal virtual void OnBlurred() { }

        // --- events ---
        public override void SendEvent(EventBase e)
        {
            // Dispatch runs at once, even for an element with no panel. In Unity, SendEvent hands
            // the event to the element's panel, so an element outside any panel gets nothing.
            e.target ??= this;
            if (e.needsEnabledTarget && !enabledInHierarchy) return;
            var path = new List<VisualElement>();
            for (var p = parent; p != null; p = p.parent) path.Insert(0, p);
            foreach (var ancestor in path)
                if (!e.stopped) ancestor.Invoke(e, TrickleDown.TrickleDown);
            if (!e.stopped) Invoke(e, TrickleDown.TrickleDown);
            if (!e.stopped) Invoke(e, TrickleDown.NoTrickleDown);
            if (e.bubbles)
                for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) path[i].Invoke(e, TrickleDown.NoTrickleDown);
        }

        // --- geometry: no layout is computed; positions come from the style's left/top ---
        public Rect worldBound
        {
            get
            {
                float x = 0f, y = 0f;
                for (var e = this; e != null; e = e.parent)
                {
                    x += Px(e.style.left);
                    y += Px(e.style.top);
                }
                float w = resolvedStyle.width, h = resolvedStyle.height;
                return new Rect(x, y, float.IsNaN(w) ? 0f : w, float.IsNaN(h) ? 0f : h);
            }
        }

        private static float Px(StyleLength l) => l.keyword == StyleKeyword.Undefined && l.value.unit == LengthUnit.Pixel ? l.value.value : 0f;

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;

        /// <summary>
        /// The body is empty, so nothing is marked or redrawn, unlike Unity, which flags the
        /// element for repainting on the next panel update.
        /// </summary>
        public void MarkDirtyRepaint() { }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = parent; p != null; p = p.parent)
                if (p is T t) return t;
            return null;
        }

        public override string ToString() => $"{GetType().Name} {name}";
    }

    /// <summary>Element queries: the element itself and all below it, in tree order.</summary>
    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            e.Query<VisualElement>(name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);
    }

    public struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name, _class;
        private readonly Func<T, bool> _where;

        internal UQueryBuilder(VisualElement root, string name, string className, Func<T, bool> where = null)
        {
            _root = root;
            _name = name;
            _class = className;
            _where = where;
        }

        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate)
        {
            var before = _where;
            return new UQueryBuilder<T>(_root, _name, _class, before == null ? selectorPredicate : e => before(e) && selectorPredicate(e));
        }

        public T First() => this.FirstOrDefault();
        public List<T> ToList() => Enumerable.ToList(this);

        public void ForEach(Action<T> action)
        {
            foreach (var e in ToList()) action(e);
        }

        public IEnumerator<T> GetEnumerator()
        {
            var found = new List<T>();
            Walk(_root, found);
            return found.GetEnumerator();
        }

        private void Walk(VisualElement e, List<T> found)
        {
            if (e is T t && (_name == null || e.name == _name) && (_class == null || e.ClassListContains(_class))
                && (_where == null || _where(t))) found.Add(t);
            foreach (var child in e.HierarchyChildren) Walk(child, found);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

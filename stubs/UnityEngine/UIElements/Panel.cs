// Stand-in for the Unity engine API (UIElements panel, focus, scheduler, UIDocument); not the engine; draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    public sealed class FocusController
    {
        public Focusable focusedElement { get; private set; }

        /// <summary>
        /// Only the old element's blur hook runs; no focus or blur events are sent to either
        /// element, unlike Unity, which dispatches focus-out, blur, focus-in and focus events.
        /// </summary>
        internal void SetFocus(Focusable element)
        {
            if (ReferenceEquals(element, focusedElement)) return;
            var old = focusedElement as VisualElement;
            focusedElement = element;
            old?.OnBlurred();
        }
    }

    /// <summary>A panel: its tree and focus; <see cref="EngineLoop.RunFrame"/> runs its scheduled items.</summary>
    internal sealed class Panel : IPanel
    {
        private static readonly List<Panel> All = new List<Panel>();
        private readonly List<VisualElement> _newlyAttached = new List<VisualElement>();

        public Panel()
        {
            visualTree = new VisualElement { name = "panel-root", fillsScreen = true };
            visualTree.AttachAsRoot(this);
            All.Add(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        /// <summary>The topmost shown element that takes the pointer and whose box holds the point (panel space);
        /// children are above their parent, later siblings above earlier ones.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        private static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            foreach (var child in e.HierarchyChildren.Reverse())
            {
                var hit = Pick(child, point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible
                && e.worldBound.Contains(point) ? e : null;
        }

        internal void Attached(VisualElement e) => _newlyAttached.Add(e);

        internal void Detached(VisualElement e)
        {
            if (ReferenceEquals(focusController.focusedElement, e)) focusController.SetFocus(null);
        }

        internal void Dispose()
        {
            All.Remove(this);
            visualTree.AttachAsRoot(null);
        }

        /// <summary>Runs due scheduled items, then tells newly attached elements their geometry is set.</summary>
        internal static void UpdateAll()
        {
            Scheduler.RunDue();
            foreach (var panel in All.ToList())
            {
                // GeometryChangedEvent goes out once, on the first update after an element is
                // attached, and not again when its size changes, whereas Unity sends it after each
                // layout that changes the element's geometry.
                var attached = panel._newlyAttached.ToList();
                panel._newlyAttached.Clear();
                foreach (var e in attached)
                    if (e.Panel == panel) e.SendEvent(new GeometryChangedEvent());
            }
        }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        void ExecuteLater(long delayMs);
        void Pause();
        void Resume();
    }

    /// <summary>Items run on the frames' clock (<see cref="Time.realtimeSinceStartupAsDouble"/>), only
    /// while their element is in a panel.</summary>
    internal sealed class Scheduler : IVisualElementScheduler
    {
        private static readonly List<Item> Items = new List<Item>();
        private readonly VisualElement _element;

        public Scheduler(VisualElement element) => _element = element;

        private static double Now => Time.realtimeSinceStartupAsDouble * 1000.0;

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new Item(_element, updateEvent);
            item.Resume();
            return item;
        }

        internal static void RunDue()
        {
            foreach (var item in Items.ToList())
            {
                if (!item.isActive || item.element.panel == null || Now < item.due) continue;
                if (item.interval > 0) item.due = Now + item.interval;
                else item.Pause();
                try { item.action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            public readonly Action action;
            public long interval, delay;
            public double due;

            public Item(VisualElement element, Action action)
            {
                this.element = element;
                this.action = action;
            }

            public VisualElement element { get; }
            public bool isActive => Items.Contains(this);

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                interval = intervalMs;
                return this;
            }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                delay = delayMs;
                due = Now + delayMs;
                return this;
            }

            public void ExecuteLater(long delayMs)
            {
                StartingIn(delayMs);
                if (!isActive) Items.Add(this);
            }

            public void Pause() => Items.Remove(this);

            public void Resume()
            {
                due = Now + delay;
                if (!isActive) Items.Add(this);
            }
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Panels are not scaled: a screen point (top left origin) is a panel point.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public sealed class PanelSettings : ScriptableObject { }

    /// <summary>A document: its own panel, with <see cref="rootVisualElement"/> under the panel's tree.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        private Panel _panel;

        public PanelSettings panelSettings { get; set; }
        public VisualElement rootVisualElement { get; private set; }

        internal override void OnAttached()
        {
            base.OnAttached();
            // Each document gets a panel of its own, and PanelSettings has no members, whereas in
            // Unity documents sharing one PanelSettings share a single panel that scales with
            // those settings.
            _panel = new Panel();
            rootVisualElement = new VisualElement { name = gameObject.name + "-container", fillsScreen = true };
            _panel.visualTree.Add(rootVisualElement);
        }

        internal override void DestroyNow()
        {
            _panel.Dispose();
            base.DestroyNow();
        }
    }

    public static class GenericDropdownMenu
    {
        public static readonly string ussClassName = "unity-base-dropdown";
    }
}

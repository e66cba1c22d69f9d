// Stand-in for the Unity engine API (UIElements events and their dispatch); not the engine.
using System;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>An event sent with <see cref="CallbackEventHandler.SendEvent"/>: it trickles down from
    /// the root to its target, then bubbles back up if it bubbles.</summary>
    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        internal bool stopped;
        internal virtual bool bubbles => true;
        // Pointer, click and key events do not reach a disabled element.
        internal virtual bool needsEnabledTarget => false;

        public void StopPropagation() => stopped = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public class ClickEvent : EventBase<ClickEvent>
    {
        internal override bool needsEnabledTarget => true;
    }

    public class PointerDownEvent : EventBase<PointerDownEvent>
    {
        internal override bool needsEnabledTarget => true;
    }

    public class PointerEnterEvent : EventBase<PointerEnterEvent>
    {
        internal override bool bubbles => false;
        internal override bool needsEnabledTarget => true;
    }

    public class PointerLeaveEvent : EventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
        internal override bool needsEnabledTarget => true;
    }

    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        /// <summary>Set by the sender (the player) for the key it sends.</summary>
        public KeyCode keyCode { get; set; }
        internal override bool needsEnabledTarget => true;
    }

    public class NavigationCancelEvent : EventBase<NavigationCancelEvent> { }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        internal override bool bubbles => false;
    }

    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool bubbles => false;
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
}

// Stand-in for the Unity engine API (object model: Object, GameObject, Component, Behaviour); not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }

        private static bool Alive(Object o) => o is not null && !o.destroyed;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>Destroys at the end of the current frame (as the engine does).</summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) EngineLoop.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;

        public static T FindAnyObjectByType<T>() where T : Object
        {
            // Components on inactive objects are returned too in this stub, unlike Unity, whose
            // default skips inactive objects; a GameObject or ScriptableObject is never found
            // here, since only components are searched.
            foreach (var go in GameObject.All.ToList())
                foreach (var c in go.components)
                    if (c is T t && Alive(c)) return t;
            return null;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = type.Name;
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here, while Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.OnAttached();
            if (c is Behaviour b && activeInHierarchy) b.Awaken();
            return c;
        }

        // Text components carry a RectTransform in place of the plain Transform.
        internal RectTransform UseRectTransform()
        {
            if (transform is RectTransform rect) return rect;
            var old = transform;
            rect = new RectTransform();
            rect.CopyFrom(old);
            components[components.IndexOf(old)] = rect;
            rect.gameObject = this;
            old.destroyed = true;
            transform = rect;
            return rect;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components)
                if (c is T typed && !c.destroyed) found.Add(typed);
            foreach (var child in t.children.ToList()) Collect(child, includeInactive, found);
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.HierarchyActiveChanged(!was);
        }

        // Active state of this object's own behaviours changed because of the hierarchy.
        internal void OwnActiveChanged(bool nowActive)
        {
            foreach (var c in components.ToList())
            {
                if (c is not Behaviour b || b.destroyed) continue;
                if (nowActive) b.Awaken();
                else b.Deactivated();
            }
        }

        internal override void DestroyNow()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) if (!c.destroyed) c.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Runs right after the component is added to its object.</summary>
        internal virtual void OnAttached() { }

        internal override void DestroyNow()
        {
            // The Transform is removed like any other component here, whereas Unity refuses to
            // destroy a Transform and logs an error.
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;
        internal bool enabledCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!awoken || !gameObject.activeInHierarchy) return;
                if (value) CallEnable();
                else CallDisable();
            }
        }

        public bool isActiveAndEnabled => _enabled && awoken && !destroyed && gameObject.activeInHierarchy;

        internal void Awaken()
        {
            if (!awoken)
            {
                awoken = true;
                OnAwake();
            }
            if (_enabled) CallEnable();
        }

        internal void Deactivated()
        {
            if (enabledCalled) CallDisable();
            OnDeactivated();
        }

        private void CallEnable()
        {
            if (enabledCalled) return;
            enabledCalled = true;
            OnEnabled();
        }

        private void CallDisable()
        {
            if (!enabledCalled) return;
            enabledCalled = false;
            OnDisabled();
        }

        internal virtual void OnAwake() { }
        internal virtual void OnEnabled() { }
        internal virtual void OnDisabled() { }
        internal virtual void OnDeactivated() { }
        internal virtual void OnDestroyed() { }

        internal override void DestroyNow()
        {
            if (enabledCalled) CallDisable();
            OnDeactivated();
            if (awoken) OnDestroyed();
            base.DestroyNow();
        }
    }
}

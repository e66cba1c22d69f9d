// Stand-in for the Unity engine API (MonoBehaviour: lifecycle messages and coroutines); not the engine.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // The engine finds its messages by name, whatever their visibility.
        private sealed class Messages
        {
            public MethodInfo Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy;
        }

        private static readonly ConcurrentDictionary<Type, Messages> Cache = new ConcurrentDictionary<Type, Messages>();
        private readonly Messages _messages;
        internal bool started;

        public MonoBehaviour()
        {
            _messages = Cache.GetOrAdd(GetType(), t => new Messages
            {
                Awake = Find(t, "Awake"), Start = Find(t, "Start"), Update = Find(t, "Update"),
                LateUpdate = Find(t, "LateUpdate"), OnEnable = Find(t, "OnEnable"),
                OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
            });
        }

        private static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        internal override void OnAttached() => EngineLoop.Register(this);
        internal override void OnAwake() => Call(_messages.Awake);
        internal override void OnEnabled() => Call(_messages.OnEnable);
        internal override void OnDisabled() => Call(_messages.OnDisable);
        internal override void OnDeactivated() => StopAllCoroutines();
        internal override void OnDestroyed() => Call(_messages.OnDestroy);

        internal void RunStart()
        {
            started = true;
            // A Start that returns IEnumerator is only invoked here, so its body never runs; Unity
            // starts such a Start as a coroutine.
            Call(_messages.Start);
        }

        internal void RunUpdate() => Call(_messages.Update);
        internal void RunLateUpdate() => Call(_messages.LateUpdate);

        // A message that throws is logged and the frame goes on, as in the engine.
        private void Call(MethodInfo m)
        {
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineLoop.StartCoroutine(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.Stop();
        }

        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }
}

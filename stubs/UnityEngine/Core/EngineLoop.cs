// Stand-in for the Unity engine API (the player loop and Time); not the engine.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>The frame loop the player calls, once per frame.</summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        internal static void Register(MonoBehaviour b) => Behaviours.Add(b);

        internal static void QueueDestroy(Object obj)
        {
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        internal static void StartCoroutine(Coroutine co)
        {
            co.Step();
            if (!co.done) Coroutines.Add(co);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var co in Coroutines) if (ReferenceEquals(co.owner, owner)) co.Stop();
        }

        /// <summary>One frame: advances Time; runs Start, Update, coroutines, the UI panels'
        /// scheduled items, LateUpdate; then destroys what was destroyed and ends the input frame.
        /// The player sets the input state for the frame before calling it.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var list = Behaviours.ToList();
            foreach (var b in list) if (!b.started && b.isActiveAndEnabled) b.RunStart();
            foreach (var b in list) if (b.started && b.isActiveAndEnabled) b.RunUpdate();
            foreach (var co in Coroutines.ToList()) if (co.Ready) co.Step();
            Coroutines.RemoveAll(co => co.done);
            Panel.UpdateAll();
            foreach (var b in list) if (b.started && b.isActiveAndEnabled) b.RunLateUpdate();
            ParticleSystem.EndFinished();
            foreach (var obj in PendingDestroy.ToList()) Object.DestroyImmediate(obj);
            PendingDestroy.Clear();
            Behaviours.RemoveAll(b => b.destroyed);
            InputDevices.EndFrame();
        }

        /// <summary>Ends the scene, as loading another would: every object is destroyed at once
        /// (OnDisable, OnDestroy), running coroutines end and loaded assets are forgotten.</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.All.ToList())
                if (go != null && go.transform.parent == null) Object.DestroyImmediate(go);
            Coroutines.Clear();
            PendingDestroy.Clear();
            Behaviours.Clear();
            Resources.UnloadUnusedAssets();
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>Time of the frames run so far (the stand-in's clock moves with the frames).</summary>
        public static double realtimeSinceStartupAsDouble { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            realtimeSinceStartupAsDouble += dt;
        }
    }
}

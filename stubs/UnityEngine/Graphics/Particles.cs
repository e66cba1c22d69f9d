// Stand-in for the Unity engine API (ParticleSystem and its modules); not the engine; keeps the values set, draws nothing.
// A played system that does not loop ends after its duration and longest start lifetime.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5, Circle = 10 }
    public enum ParticleSystemAnimationMode { Grid, Sprites }
    public enum ParticleSystemAnimationType { WholeSheet, SingleRow }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
    }

    /// <summary>Module values, by module and property name.</summary>
    internal sealed class ModuleValues
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public T Get<T>(T fallback = default, [CallerMemberName] string key = null) => _values.TryGetValue(key, out var v) ? (T)v : fallback;
        public void Set(object value, [CallerMemberName] string key = null) => _values[key] = value;
    }

    public sealed class ParticleSystem : Component
    {
        private static readonly List<ParticleSystem> Playing = new List<ParticleSystem>();
        private readonly Dictionary<string, ModuleValues> _modules = new Dictionary<string, ModuleValues>();
        private float _startedAt;

        internal ModuleValues Module(string name) =>
            _modules.TryGetValue(name, out var m) ? m : _modules[name] = new ModuleValues();

        internal override void OnAttached() => gameObject.AddComponent<ParticleSystemRenderer>();

        public bool isPlaying => Playing.Contains(this);

        /// <summary>
        /// Plays only this system; Unity's Play takes withChildren, true by default, and also
        /// starts the child systems.
        /// </summary>
        public void Play()
        {
            _startedAt = main.useUnscaledTime ? Time.unscaledTime : Time.time;
            if (!isPlaying) Playing.Add(this);
        }

        /// <summary>
        /// Both arguments are required here, while Unity gives them defaults. stopBehavior is
        /// ignored, so StopEmitting and StopEmittingAndClear act alike, unlike Unity, where only
        /// StopEmittingAndClear removes the particles already alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Playing.Remove(this);
            if (withChildren)
                foreach (var child in GetComponentsInChildren<ParticleSystem>(true))
                    if (child != this) child.Stop(false, stopBehavior);
        }

        /// <summary>Ends systems whose time is over; run once a frame.</summary>
        internal static void EndFinished()
        {
            foreach (var ps in Playing.ToArray())
            {
                if (ps.destroyed) { Playing.Remove(ps); continue; }
                var m = ps.main;
                float now = m.useUnscaledTime ? Time.unscaledTime : Time.time;
                // simulationSpeed is not applied, and only the constant start lifetime counts, so
                // a curve-mode lifetime adds 0, unlike Unity. For example, duration 5 with
                // startLifetime between 1 and 3 ends the system 8 seconds after Play.
                if (m.loop || now - ps._startedAt < m.duration + m.startLifetime.Max) continue;
                Playing.Remove(ps);
                // Only Destroy is acted on; Disable and Callback do nothing here, whereas Unity
                // deactivates the GameObject for Disable and sends OnParticleSystemStopped for
                // Callback.
                if (m.stopAction == ParticleSystemStopAction.Destroy) Destroy(ps.gameObject);
            }
        }

        public MainModule main => new MainModule(Module("main"));
        public EmissionModule emission => new EmissionModule(Module("emission"));
        public ShapeModule shape => new ShapeModule(Module("shape"));
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(Module("velocity"));
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(Module("limit"));
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(Module("force"));
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(Module("color"));
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(Module("size"));
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(Module("rotation"));
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(Module("sheet"));
        public NoiseModule noise => new NoiseModule(Module("noise"));

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            internal float Max => Mathf.Max(constantMin, constantMax);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            private readonly ModuleValues v;
            internal MainModule(ModuleValues v) => this.v = v;
            /// <summary>
            /// Stored only: nothing plays the system when it is added or activated, unlike Unity,
            /// which starts it by itself when this is true.
            /// </summary>
            public bool playOnAwake { get => v.Get(true); set => v.Set(value); }
            public bool loop { get => v.Get(true); set => v.Set(value); }
            public float duration { get => v.Get(5f); set => v.Set(value); }
            public MinMaxCurve startLifetime { get => v.Get(new MinMaxCurve(5f)); set => v.Set(value); }
            public MinMaxCurve startSpeed { get => v.Get(new MinMaxCurve(5f)); set => v.Set(value); }
            public MinMaxCurve startSize { get => v.Get(new MinMaxCurve(1f)); set => v.Set(value); }
            public MinMaxCurve startRotation { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public MinMaxGradient startColor { get => v.Get(new MinMaxGradient(Color.white)); set => v.Set(value); }
            public ParticleSystemSimulationSpace simulationSpace { get => v.Get<ParticleSystemSimulationSpace>(); set => v.Set(value); }
            public ParticleSystemScalingMode scalingMode { get => v.Get(ParticleSystemScalingMode.Local); set => v.Set(value); }
            public ParticleSystemStopAction stopAction { get => v.Get<ParticleSystemStopAction>(); set => v.Set(value); }
            public float simulationSpeed { get => v.Get(1f); set => v.Set(value); }
            public int maxParticles { get => v.Get(1000); set => v.Set(value); }
            public bool useUnscaledTime { get => v.Get<bool>(); set => v.Set(value); }
        }

        public struct EmissionModule
        {
            private readonly ModuleValues v;
            internal EmissionModule(ModuleValues v) => this.v = v;
            public MinMaxCurve rateOverTime { get => v.Get(new MinMaxCurve(10f)); set => v.Set(value); }
            public void SetBursts(Burst[] bursts) => v.Set(bursts, "bursts");
        }

        public struct ShapeModule
        {
            private readonly ModuleValues v;
            internal ShapeModule(ModuleValues v) => this.v = v;
            /// <summary>
            /// Sphere is the default here, while a new system in Unity emits from a cone.
            /// </summary>
            public ParticleSystemShapeType shapeType { get => v.Get(ParticleSystemShapeType.Sphere); set => v.Set(value); }
            public float radius { get => v.Get(1f); set => v.Set(value); }
            public float radiusThickness { get => v.Get(1f); set => v.Set(value); }
            public float randomDirectionAmount { get => v.Get<float>(); set => v.Set(value); }
            public Vector3 rotation { get => v.Get<Vector3>(); set => v.Set(value); }
            public Vector3 scale { get => v.Get(Vector3.one); set => v.Set(value); }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ModuleValues v;
            internal VelocityOverLifetimeModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public ParticleSystemSimulationSpace space { get => v.Get<ParticleSystemSimulationSpace>(); set => v.Set(value); }
            public MinMaxCurve x { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public MinMaxCurve y { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public MinMaxCurve z { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ModuleValues v;
            internal LimitVelocityOverLifetimeModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public MinMaxCurve limit { get => v.Get(new MinMaxCurve(1f)); set => v.Set(value); }
            public float dampen { get => v.Get(1f); set => v.Set(value); }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ModuleValues v;
            internal ForceOverLifetimeModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public ParticleSystemSimulationSpace space { get => v.Get<ParticleSystemSimulationSpace>(); set => v.Set(value); }
            public MinMaxCurve x { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public MinMaxCurve y { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public MinMaxCurve z { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ModuleValues v;
            internal ColorOverLifetimeModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public MinMaxGradient color { get => v.Get(new MinMaxGradient(Color.white)); set => v.Set(value); }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ModuleValues v;
            internal SizeOverLifetimeModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public MinMaxCurve size { get => v.Get(new MinMaxCurve(1f)); set => v.Set(value); }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ModuleValues v;
            internal RotationOverLifetimeModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public MinMaxCurve z { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ModuleValues v;
            internal TextureSheetAnimationModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public ParticleSystemAnimationMode mode { get => v.Get<ParticleSystemAnimationMode>(); set => v.Set(value); }
            public ParticleSystemAnimationType animation { get => v.Get<ParticleSystemAnimationType>(); set => v.Set(value); }
            public int numTilesX { get => v.Get(1); set => v.Set(value); }
            public int numTilesY { get => v.Get(1); set => v.Set(value); }
            public MinMaxCurve frameOverTime { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public MinMaxCurve startFrame { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
        }

        public struct NoiseModule
        {
            private readonly ModuleValues v;
            internal NoiseModule(ModuleValues v) => this.v = v;
            public bool enabled { get => v.Get<bool>(); set => v.Set(value); }
            public MinMaxCurve strength { get => v.Get(new MinMaxCurve(1f)); set => v.Set(value); }
            public MinMaxCurve frequency { get => v.Get(new MinMaxCurve(0.5f)); set => v.Set(value); }
            public MinMaxCurve scrollSpeed { get => v.Get<MinMaxCurve>(); set => v.Set(value); }
            public ParticleSystemNoiseQuality quality { get => v.Get(ParticleSystemNoiseQuality.High); set => v.Set(value); }
        }
    }
}

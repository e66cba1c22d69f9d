// Stand-in for the Unity engine API (render pipeline: volumes, post effects, 2D lights, camera data); not the
// engine. Keeps the values set, draws nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        /// <summary>
        /// Only the value is kept; Unity's volume parameters also carry an override state, which
        /// this stub has no trace of.
        /// </summary>
        public T value { get; set; }
        public VolumeParameter(T value) => this.value = value;
    }

    public sealed class FloatParameter : VolumeParameter<float> { public FloatParameter(float v) : base(v) { } }
    public sealed class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v) : base(v) { } }
    public sealed class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }

    public abstract class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored here; in Unity, passing true marks every parameter of
        /// the new component as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.OfType<T>().Any()) throw new InvalidOperationException($"Component already exists in the volume: {typeof(T).Name}");
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public FloatParameter threshold { get; } = new FloatParameter(0.9f);
        public FloatParameter intensity { get; } = new FloatParameter(0f);
        public FloatParameter scatter { get; } = new FloatParameter(0.7f);
        public ColorParameter tint { get; } = new ColorParameter(Color.white);
        public BoolParameter highQualityFiltering { get; } = new BoolParameter(false);
    }

    public sealed class Vignette : VolumeComponent
    {
        public FloatParameter intensity { get; } = new FloatParameter(0f);
        public FloatParameter smoothness { get; } = new FloatParameter(0.2f);
        public ColorParameter color { get; } = new ColorParameter(Color.black);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter contrast { get; } = new FloatParameter(0f);
        public FloatParameter saturation { get; } = new FloatParameter(0f);
    }

    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's render data, added to its object the first time.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class Light2D : Behaviour
    {
        public enum LightType { Parametric, Freeform, Sprite, Point, Global }
        public enum NormalMapQuality { Disabled = 2, Fast = 0, Accurate = 1 }

        // Set by the project through reflection, as the engine keeps them private.
        private NormalMapQuality m_NormalMapQuality = NormalMapQuality.Disabled;
        private float m_NormalMapDistance = 3f;

        public LightType lightType { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float pointLightInnerRadius { get; set; }
        public float pointLightOuterRadius { get; set; } = 1f;
        public float falloffIntensity { get; set; } = 0.5f;
        public int[] targetSortingLayers { get; set; } = Array.Empty<int>();
    }
}

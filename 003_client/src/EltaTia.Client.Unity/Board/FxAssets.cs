using EltaTia.Client.Presentation;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// The effect settings the board's effects read (effects level, camera shake, and what the
    /// graphics tier allows), and the particle materials they draw with.
    /// </summary>
    public static class FxAssets
    {
        public const string SmokePath = "EltaTia/Effects/smoke-particles";
        public const string ShardPath = "EltaTia/Effects/shard-particles";

        private static Material _smoke, _shards;
        private static bool _loaded;

        /// <summary>How much of the effects play: all, the subtle ones, or none.</summary>
        public static EffectsLevel Level { get; set; } = EffectsLevel.Full;

        /// <summary>Whether heavy landings may shake the camera.</summary>
        public static bool CameraShake { get; set; } = true;

        /// <summary>Whether the graphics tier allows the rich layers (particles beyond the basic ones).</summary>
        public static bool Rich { get; set; } = true;

        /// <summary>Whether the graphics tier allows the distortion ring.</summary>
        public static bool Distortion { get; set; } = true;

        /// <summary>Rich particles play at the full effects level on a tier that allows them.</summary>
        public static bool RichParticles => Rich && Level == EffectsLevel.Full;

        /// <summary>The smoke puffs' material; null when effects are off or the material is missing.</summary>
        public static Material SmokeParticles => Level == EffectsLevel.Off ? null : Load().smoke;

        /// <summary>The stone shards' material; null when effects are off or the material is missing.</summary>
        public static Material ShardParticles => Level == EffectsLevel.Off ? null : Load().shards;

        /// <summary>A burst's particle count at the current level: full, reduced, or none.</summary>
        public static int Puffs(int full, int reduced) => Level switch
        {
            EffectsLevel.Full => full,
            EffectsLevel.Subtle => reduced,
            _ => 0,
        };

        private static (Material smoke, Material shards) Load()
        {
            if (!_loaded)
            {
                _smoke = Resources.Load<Material>(SmokePath);
                _shards = Resources.Load<Material>(ShardPath);
                _loaded = true;
            }
            return (_smoke, _shards);
        }
    }

    /// <summary>
    /// Additive glow materials at a given brightness. With HDR on (post-processing running) the
    /// brightness goes above one so bloom picks the glow up; without it every glow is drawn at one.
    /// </summary>
    public static class GlowMaterials
    {
        public const string GlowPath = "EltaTia/Effects/glow";
        public const string ParticlePath = "EltaTia/Effects/glow-particles";
        private const string Intensity = "_Intensity";

        private static readonly System.Collections.Generic.Dictionary<float, Material> Sprites =
            new System.Collections.Generic.Dictionary<float, Material>();
        private static readonly System.Collections.Generic.Dictionary<(float, Texture2D), Material> Particles =
            new System.Collections.Generic.Dictionary<(float, Texture2D), Material>();
        private static bool _hdr = true;

        /// <summary>Whether glows may exceed full brightness; applied to every material already made.</summary>
        public static bool Hdr
        {
            get => _hdr;
            set
            {
                _hdr = value;
                foreach (var pair in Sprites) pair.Value.SetFloat(Intensity, Brightness(pair.Key));
                foreach (var pair in Particles) pair.Value.SetFloat(Intensity, Brightness(pair.Key.Item1));
            }
        }

        /// <summary>The sprite glow at this brightness; null when the glow material is missing.</summary>
        public static Material For(float intensity)
        {
            if (Sprites.TryGetValue(intensity, out var made)) return made;
            var source = Resources.Load<Material>(GlowPath);
            if (source == null) return null;
            made = new Material(source) { name = "Glow " + intensity };
            made.SetFloat(Intensity, Brightness(intensity));
            return Sprites[intensity] = made;
        }

        /// <summary>The particle glow at this brightness drawing this texture; null when the material is missing.</summary>
        public static Material ForParticles(float intensity, Texture2D texture)
        {
            if (Particles.TryGetValue((intensity, texture), out var made)) return made;
            var source = Resources.Load<Material>(ParticlePath);
            if (source == null) return null;
            made = new Material(source) { name = "Glow particles " + intensity, mainTexture = texture };
            made.SetFloat(Intensity, Brightness(intensity));
            return Particles[(intensity, texture)] = made;
        }

        private static float Brightness(float intensity) => _hdr ? intensity : 1f;
    }

    /// <summary>The one pulse every highlight on the board follows, so they all breathe together.</summary>
    public static class HighlightPulse
    {
        /// <summary>Seconds for one breath.</summary>
        public const float Period = 1.4f;

        /// <summary>The pulse now, from 0 to 1.</summary>
        public static float Value => 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / Period);
    }
}

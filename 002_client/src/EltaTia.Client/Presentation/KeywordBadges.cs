using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Client.Presentation
{
    /// <summary>
    /// One small keyword mark on a card: its icon, its reading, and its kind.
    /// </summary>
    public readonly struct KeywordBadge
    {
        /// <summary>Stable icon id; the renderer maps it into the icon font.</summary>
        public readonly string Icon;

        /// <summary>English reading, used as fallback and accessible name.</summary>
        public readonly string Label;

        public readonly BadgeKind Kind;

        public KeywordBadge(string icon, string label, BadgeKind kind)
        {
            Icon = icon;
            Label = label;
            Kind = kind;
        }

        public override string ToString() => $"{Icon} ({Kind})";
    }

    /// <summary>
    /// The keyword marks a card wears on the battlefield.
    /// </summary>
    public static partial class KeywordBadges
    {
        /// <summary>At most this many badges are shown.</summary>
        public const int MaxShown = 5;

        public const string CannotAttack = "cannot-attack";
        public const string Negated = "negated";

        /// <summary>
        /// Keywords that hinder the card rather than help it; they get no keyword badge.
        /// </summary>
        static readonly HashSet<string> HinderingKeywords = new HashSet<string> { "Frozen" };

        /// <summary>Stable id of a keyword's icon: spaces removed, lower-cased.</summary>
        public static string IconId(string keyword) => (keyword ?? "").Replace(" ", "").ToLowerInvariant();

        /// <summary>
        /// The marks a card's current status calls for; printed keywords come before granted ones.
        /// No status means no marks.
        /// </summary>
        public static IReadOnlyList<KeywordBadge> For(Core.Views.CardStatusView? status, IReadOnlyCollection<string>? printed)
        {
            if (status == null) return Array.Empty<KeywordBadge>();
            return For(
                status.Keywords,
                status.CannotAttack,
                status.Negated,
                printed);
        }

        public static string Short(string keyword) => keyword switch
        {
            "DualWielding" => "2×",
            "Berserk" => "BRS",
            "Reinforcement" => "RNF",
            "Precision" => "PRC",
            "Taunt" => "TNT",
            "Defiance" => "DEF!",
            "Moral" => "MRL",
            "Unyielding" => "UNY",
            "Range" => "RNG",
            "Frozen" => "FRZ",
            _ => keyword.Length <= 3 ? keyword : keyword[..3].ToUpperInvariant(),
        };
    }

    public sealed class LandingPlan
    {
        public LandingWeight Weight { get; internal set; }
        /// <summary>Whether anything is shown for the landing at all.</summary>
        public bool Any { get; internal set; }
        public bool Drop { get; internal set; }
        public float Dip { get; internal set; }

        /// <summary>Shockwave intensity; 0 for a card that does not wave.</summary>
        public float Wave { get; internal set; }
        public float WaveReach { get; internal set; }
        public bool SecondWave { get; internal set; }
        public float Flash { get; internal set; }
        public int Sparks { get; internal set; }
        public int Shards { get; internal set; }
        public float Distortion { get; internal set; }
        public bool LeyFlare { get; internal set; }
        public bool RiftFlare { get; internal set; }
        public bool Sigil { get; internal set; }
        public float Shake { get; internal set; }

        /// <summary>Nothing shown: effects are off.</summary>
        public static readonly LandingPlan None = new();
    }

    /// <summary>
    /// How a card's arrival on the field is shown: its weight, the plan of effects, and the easing
    /// curves the renderer samples while the landing plays.
    /// </summary>
    public static class LandingImpact
    {
        /// <summary>The whole arrival, until the card is at rest (~350 ms).</summary>
        public const float DipSeconds = 0.35f;

        /// <summary>The expanding wave ring (~600 ms).</summary>
        public const float WaveSeconds = 0.6f;

        /// <summary>The flash (~350 ms).</summary>
        public const float FlashSeconds = 0.35f;

        /// <summary>The second wave trails the first by this much.</summary>
        public const float SecondWaveDelay = 0.12f;

        /// <summary>Ley flare (~400 ms).</summary>
        public const float LeySeconds = 0.4f;

        /// <summary>Rift flicker (~500 ms).</summary>
        public const float RiftSeconds = 0.5f;

        /// <summary>Camera shake, for heavier cards only (~250 ms).</summary>
        public const float ShakeSeconds = 0.25f;

        /// <summary>The leader's sigil (~600 ms).</summary>
        public const float SigilSeconds = 0.6f;

        /// <summary>The closing share of the drop curve, in which it falls back to rest.</summary>
        public const float DropShare = 0.25f;

        public const float DropGrow = 0.12f;

        /// <summary>An opponent's landing is dimmed by this factor.</summary>
        public const float OpponentDim = 0.6f;

        /// <summary>Wave and flash strength at the reduced setting.</summary>
        public const float SubtleWave = 0.7f;

        /// <summary>The landing an arrival earns, or <see cref="LandingWeight.Light"/>.</summary>
        public static LandingWeight WeightOf(int? rank, bool faceUp) =>
            !faceUp || rank is not > 1 ? LandingWeight.Light :
            rank == 2 ? LandingWeight.Medium :
            LandingWeight.Heavy;

        /// <summary>
        /// What a landing shows for this weight and setting. The reduced setting keeps only the drop,
        /// wave, flash and sigil; the full setting adds the rest, each gated by its own switch. An
        /// opponent's landing is dimmed.
        /// </summary>
        public static LandingPlan Plan(LandingWeight weight, bool opponent, EffectsLevel level, bool cameraShake, bool particles, bool distortion)
        {
            if (level == EffectsLevel.Off) return LandingPlan.None;
            var full = level == EffectsLevel.Full;
            var heavy = weight is LandingWeight.Heavy or LandingWeight.Leader;
            var dim = opponent ? OpponentDim : 1f;
            var grade = (int)weight;
            var plan = new LandingPlan
            {
                Weight = weight,
                Any = true,
                Drop = true,
                Dip = weight switch
                {
                    LandingWeight.Medium => 0.06f,
                    LandingWeight.Light => 0.04f,
                    _ => 0.09f,
                },
                Wave = (full ? 1f : SubtleWave) * dim,
                WaveReach = new[] { 2.2f, 2.6f, 3.2f, 3.6f }[grade],
                Flash = new[] { 0.6f, 0.8f, 1f, 1f }[grade] * (full ? 1f : SubtleWave) * dim,
                // Only a leader leaves its sigil.
                Sigil = weight == LandingWeight.Leader,
            };
            // The reduced setting stops here: no second wave, particles, distortion, flares or shake.
            if (!full) return plan;

            plan.SecondWave = heavy;
            if (particles)
            {
                plan.Sparks = new[] { 8, 16, 26, 34 }[grade];
                plan.Shards = new[] { 0, 0, 10, 12 }[grade];
            }

            if (distortion) plan.Distortion = new[] { 0.004f, 0.007f, 0.011f, 0.014f }[grade] * dim;
            plan.LeyFlare = weight != LandingWeight.Light;
            plan.RiftFlare = heavy;
            if (cameraShake && heavy)
            {
                // A little stronger for a leader.
                plan.Shake = (weight == LandingWeight.Leader ? 0.12f : 0.08f) * dim;
            }

            return plan;
        }

        /// <summary>Drop curve at progress <paramref name="k"/>: rises to 1, then falls back to 0.</summary>
        public static float DropSize(float k)
        {
            k = Clamp01(k);
            const float share = 1f - DropShare;
            if (k <= share) return (float)Math.Sin(k / share * Math.PI / 2);

            var grown = (k - share) / DropShare;
            return 1f - grown * grown;
        }
        static readonly double DipPeak = PeakOfDip();

        /// <summary>Displacement of the fall, unit peak: the card dips, then settles.</summary>
        public static float Dip(float t)
        {
            if (t <= 0f || t >= 1f) return 0f;
            return (float)(Math.Exp(-6f * t) * Math.Sin(9.42477796076938 * t) / DipPeak);
        }

        static double PeakOfDip()
        {
            // Maximum of exp(-6t)·sin(3π·t) on (0, 1): found at tan(3π·t) = π/2.
            var t = Math.Atan(Math.PI / 2.0) / (3.0 * Math.PI);
            return Math.Exp(-6.0 * t) * Math.Sin(3.0 * Math.PI * t);
        }

        /// <summary>Camera offset for the single restrained shake — zero once it has settled.</summary>
        public static (float x, float y) Shake(float t)
        {
            t = Clamp01(t);
            var fade = (1f - t) * (1f - t);
            return ((float)(fade * Math.Sin(12.0 * Math.PI * t)),
                    (float)(fade * 0.8 * Math.Sin(9.0 * Math.PI * t)));
        }

        /// <summary>How far the shockwave has run by <paramref name="t"/>: 1 − (1 − t)².</summary>
        public static float WaveRun(float t)
        {
            t = Clamp01(t);
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>Wave alpha: quick swell, slow fade (0.08/1.3).</summary>
        public static float WaveAlpha(float t) => Swell(t, 0.08f, 1.3f);

        /// <summary>Flash alpha: longer held, slow fade (0.15/2.0).</summary>
        public static float FlashAlpha(float t) => Swell(t, 0.15f, 2f);

        static float Swell(float t, float rise, float fade)
        {
            if (t <= 0f || t >= 1f) return 0f;
            if (t < rise) return t / rise;
            return (float)Math.Pow(1f - (t - rise) / (1f - rise), fade);
        }

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }

    /// <summary>
    /// The idle bob of an occupied battlefield platform, with a period and phase fixed per key so
    /// that platforms do not move in step.
    /// </summary>
    public static class PlatformMotion
    {
        /// <summary>A stable value in [0, 1) for a key (FNV-1a, low 24 bits).</summary>
        public static float Hash01(string key)
        {
            uint hash = 2166136261u;
            foreach (var ch in key ?? "")
            {
                hash ^= ch;
                hash *= 16777619u;
            }

            return (hash & 0xFFFFFFu) / 16777216f;
        }

        /// <summary>The key's bob period, between the motion's minimum and maximum.</summary>
        public static float Period(string key, EltaTia.Client.Data.BattlefieldMotion m) =>
            m.BobPeriodMin + (m.BobPeriodMax - m.BobPeriodMin) * Hash01(key + "#period");

        /// <summary>Vertical lift at <paramref name="time"/>; none once the platform has settled.</summary>
        public static float Lift(string key, float time, float settle, EltaTia.Client.Data.BattlefieldMotion m)
        {
            var weight = 1f - Clamp01(settle);
            if (weight <= 0f || m.Bob <= 0f) return 0f;

            double phase = time / Period(key, m) + Hash01(key);
            return (float)(m.Bob * weight * Math.Sin(2.0 * Math.PI * phase));
        }

        /// <summary>Moves the settle value toward 1 when occupied, toward 0 otherwise, over <paramref name="duration"/>.</summary>
        public static float Step(float settle, bool occupied, float dt, float duration)
        {
            var target = occupied ? 1f : 0f;
            if (duration <= 0f) return target;

            var delta = dt / duration;
            return settle < target ? Math.Min(target, settle + delta) : Math.Max(target, settle - delta);
        }

        /// <summary>Smoothstep: t²(3 − 2t).</summary>
        public static float Ease(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    }

    public sealed class PlayerPlate
    {
        /// <summary>The seat this plate belongs to.</summary>
        public Core.PlayerId Player;

        /// <summary>The seat's hand count.</summary>
        public int HandCount;

        public string Name = "";
        public EltaTia.Client.Data.HalfLight Light;

        /// <summary>It is this seat's turn.</summary>
        public bool AtTurn;

        /// <summary>The seat holds priority.</summary>
        public bool HasPriority;
    }

    public static class PlayerPlates
    {
        /// <summary>Both plates of a match frame: the viewer's own first, then the opponent's.</summary>
        public static (PlayerPlate self, PlayerPlate opponent) For(
            Core.Views.PlayerView view, BattlefieldMood mood, Core.PlayerId? turnPlayer, Core.PlayerId? priority,
            Func<Core.PlayerId, string> name)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            if (mood == null) throw new ArgumentNullException(nameof(mood));

            PlayerPlate Make(Core.Views.PlayerSideView side) => new()
            {
                Player = side.Player,
                Name = name(side.Player) ?? "",
                // Only the viewer's own hand is listed; the other side is a count.
                HandCount = side.Hand != null && side.Player == view.Viewer ? side.Hand.Count : side.HandCount,
                Light = mood.LightOf(side.Player),
                AtTurn = turnPlayer == side.Player,
                HasPriority = priority == side.Player,
            };

            return (Make(view.Self), Make(view.Opponent));
        }
    }
}

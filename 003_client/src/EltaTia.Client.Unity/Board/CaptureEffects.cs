using System;
using System.Collections;
using EltaTia.Core.Data;
using EltaTia.Core.Events;
using UnityEngine;

namespace EltaTia.Client.Unity.Board;

/// <summary>
/// The play for one card's capture. A smoke burst is spawned on the card's own footprint, beside
/// the card under the same parent. A Shattered look gets a dust tint and, with rich particles on,
/// a stone-shard kick. The card's own death animation is driven alongside the burst.
/// </summary>
public static class CaptureEffects {
    /// <summary>How long the capture's own animation is meant to take.</summary>
    public const float Seconds = 1.2f;

    /// <summary>The death burst's particle sorting order.</summary>
    public const int OrderParticles = 300;

    /// <summary>The general burst's puff count at full quality. The Shattered shard spray keeps its own full count.</summary>
    public const int SmokePuffs = 30;

    /// <summary>The general burst's puff count at reduced quality.</summary>
    public const int SmokePuffsLow = 8;

    /// <summary>One dark and one light grey — the contrast a smoke reads as (the per-particle blend lands between).</summary>
    public static readonly Color SmokeDark = new Color32(0x3a, 0x36, 0x40, 216);
    public static readonly Color SmokeLight = new Color32(0x6E, 0x68, 0x74, 200);

    /// <summary>The Shattered look's dust pair, brownish instead of grey.</summary>
    public static readonly Color DustDark = new Color32(0x48, 0x3e, 0x38, 216);
    public static readonly Color DustLight = new Color32(0x7a, 0x6c, 0x62, 200);

    /// <summary>The shatter's own stone-chunk tint.</summary>
    public static readonly Color Stone = new Color32(0x7c, 0x74, 0x6c, 255);

    /// <summary>The shard burst's count on a Shattered (these keep their own full count).</summary>
    public const int Shards = 12;

    public static IEnumerator Play(CardView card, DeathLook look, float seconds,
        Func<bool> skipped, Action<GameObject> spawned) {
        if (card == null || look == DeathLook.None) yield break;
        // A card with no definition dies with the Light attribute.
        CardAttribute attribute = card.Definition?.Attribute ?? CardAttribute.Light;
        GameObject burst = Burst(card, look);
        // The caller only hears of a burst that exists.
        if (burst != null) spawned?.Invoke(burst);
        card.Death.Begin(look, attribute);
        // This is unscaled time, like the particles, so the death plays on while timeScale is 0.
        float start = Time.unscaledTime;
        // A null skip callback means the animation is never skipped.
        while (card != null && !(skipped?.Invoke() ?? false)) {
            // A zero or negative duration finishes in one step. With 1.2 s and 0.6 s elapsed, t is
            // 0.5.
            float t = seconds <= 0 ? 1f : Mathf.Clamp01((Time.unscaledTime - start) / seconds);
            card.Death.Progress = t;
            if (t >= 1f) break;
            yield return null;
        }
        // This is also reached after a skip, so the card always ends at full death progress.
        if (card != null) card.Death.Progress = 1f; // never leave the corpse hanging
    }

    /// <summary>The death burst on the card's own footprint: smoke puffs (dust-tinted for a
    /// Shattered, plus a shard kick when rich particles are on), sortingOrder 300, placed beside
    /// the card under its parent. Returns null when effects are off or the material is missing.</summary>
    public static GameObject Burst(CardView card, DeathLook look) {
        Material smokeMat = FxAssets.SmokeParticles;
        int puffs = FxAssets.Puffs(SmokePuffs, SmokePuffsLow);
        // A puff count of zero from FxAssets means effects are off, and no burst is made.
        if (smokeMat == null || puffs == 0) return null; // off, or no material

        var go = new GameObject("Death " + look);
        // The burst is a sibling rather than a child, so destroying the card doesn't take it
        // along. worldPositionStays is false, so the copied local position and scale land it on
        // the card's footprint.
        go.transform.SetParent(card.transform.parent, false);
        go.transform.localPosition = card.transform.localPosition;
        go.transform.localScale = card.transform.localScale;

        bool shattered = look == DeathLook.Shattered;
        var smoke = go.AddComponent<ParticleSystem>();
        Smoke(smoke, shattered ? DustDark : SmokeDark, shattered ? DustLight : SmokeLight, puffs);
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = smokeMat;

        if (shattered && FxAssets.RichParticles && FxAssets.ShardParticles != null) {
            // The kick-up — its own child of the burst.
            var shardsGo = new GameObject("Shards");
            shardsGo.transform.SetParent(go.transform, false);
            var shards = shardsGo.AddComponent<ParticleSystem>();
            ShardSpray(shards);
            shards.GetComponent<ParticleSystemRenderer>().sharedMaterial = FxAssets.ShardParticles;
            shards.Play();
        }
        smoke.Play();
        return go;
    }

    /// <summary>The general smoke burst: emitted over ~0.3 s and long-lived (some puffs out to
    /// ~2.2 s), fading as it wanes. Small sizes between the dark and light colour, sortingOrder
    /// 300 (<see cref="OrderParticles"/>), simulated in local space so the puffs move with the parent.</summary>
    static void Smoke(ParticleSystem ps, Color dark, Color light, int puffs) {
        // A freshly added ParticleSystem may already be playing, and Unity won't change the
        // duration of a playing system, so it is stopped and cleared first.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 0.6f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.18f, 0.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        main.startColor = new ParticleSystem.MinMaxGradient(dark, light);
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // Must stay at or above SmokePuffs, or the extra puffs are silently dropped.
        main.maxParticles = 64;
        // The burst's GameObject destroys itself once the smoke is done, so nothing else has to
        // clean it up. The shards' child, at most 0.2 + 0.9 s, ends before the smoke's 0.6 + 2.2 s
        // and goes with it.
        main.stopAction = ParticleSystemStopAction.Destroy;
        main.useUnscaledTime = true;

        var emission = ps.emission; // three staggered bursts, no continuous rate
        emission.rateOverTime = 0f;
        // With 30 puffs the bursts are 17, 9 and 4. With 8 they are 5, 3 and 0. The ceilings can
        // use up the whole count, so the third burst is clamped at zero.
        int first = Mathf.CeilToInt(puffs * 0.55f), second = Mathf.CeilToInt(puffs * 0.3f);
        emission.SetBursts(new[] {
            new ParticleSystem.Burst(0.00f, (short)first),
            new ParticleSystem.Burst(0.15f, (short)second),
            new ParticleSystem.Burst(0.32f, (short)Mathf.Max(0, puffs - first - second)),
        });

        var shape = ps.shape; // a flat box over the card's footprint, with some random direction
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(CardView.Size.x * 0.85f, CardView.Size.y * 0.85f, 0.01f);
        // The box is flipped to emit along local -z, the same way the negative z velocity drifts.
        shape.rotation = new Vector3(180f, 0f, 0f);
        shape.randomDirectionAmount = 0.55f;

        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(-0.05f, 0.05f);
        vel.y = new ParticleSystem.MinMaxCurve(0.04f, 0.16f);
        vel.z = new ParticleSystem.MinMaxCurve(-0.25f, -0.12f);
        var limit = ps.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = 0.5f;
        limit.dampen = 0.08f;

        var col = ps.colorOverLifetime; // soft pop in, long fade out
        col.enabled = true;
        var cg = new Gradient();
        // Alpha peaks at 20% of life, which is 0.44 s for a 2.2 s puff.
        cg.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.2f), new GradientAlphaKey(0.5f, 0.55f), new GradientAlphaKey(0f, 1f) });
        col.color = cg;

        // Gradual growth over the life, from 0.8 to 1.9 of the start size.
        var size = ps.sizeOverLifetime;
        size.enabled = true;
        // Each puff ends at 1.9 times its start size, so a 0.85 puff grows to about 1.6.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.8f, 1f, 1.9f));

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

        var sheet = ps.textureSheetAnimation;
        sheet.enabled = true;
        sheet.mode = ParticleSystemAnimationMode.Grid;
        sheet.numTilesX = 2;
        sheet.numTilesY = 2;
        // Per-puff variety via the start-frame range below; a zero frame-over-time keeps each puff on its cell.
        sheet.animation = ParticleSystemAnimationType.WholeSheet;
        sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        // The range stops at 3.99 so each start frame stays within the four 2×2 tiles, 0 to 3.
        sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);

        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.sortingOrder = OrderParticles;
        r.sortMode = ParticleSystemSortMode.YoungestInFront; // the youngest puff drawn in front
    }

    /// <summary>The Shattered-only shard kick: small stone chunks thrown out in one burst, pushed
    /// by a constant local force, spinning and fading near the end of their short life.</summary>
    static void ShardSpray(ParticleSystem ps) {
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.075f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
        main.startColor = Stone;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // Tied to the burst count, so changing Shards changes both together.
        main.maxParticles = Shards;
        main.useUnscaledTime = true;

        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Shards) }); // a hard one-shot, never a trickle

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = new Vector3(CardView.Size.x * 0.5f, CardView.Size.y * 0.5f, 0.01f);
        shape.rotation = new Vector3(180f, 0f, 0f);
        shape.randomDirectionAmount = 0.75f;

        var force = ps.forceOverLifetime; // a constant push along the local z axis
        force.enabled = true;
        force.space = ParticleSystemSimulationSpace.Local;
        force.x = new ParticleSystem.MinMaxCurve(0f);
        force.y = new ParticleSystem.MinMaxCurve(0f);
        // Pushes against the flipped launch direction, so the shards fly out and are pulled back.
        force.z = new ParticleSystem.MinMaxCurve(4f);

        var col = ps.colorOverLifetime;
        col.enabled = true;
        var cg = new Gradient();
        cg.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = cg;

        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-9f, 9f);

        var shardSheet = ps.textureSheetAnimation;
        shardSheet.enabled = true;
        shardSheet.mode = ParticleSystemAnimationMode.Grid;
        shardSheet.numTilesX = 2;
        shardSheet.numTilesY = 2;
        shardSheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
        shardSheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f); // a different chunk per shard

        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        // Kept at OrderParticles + 1, so a change to OrderParticles needs this one changed too.
        r.sortingOrder = 301; // just above the smoke puffs
    }
}

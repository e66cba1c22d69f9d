/*
 * Builds and runs the one-off visual burst shown when a card lands in a board slot. Play reads a
 * LandingPlan, nudges the platform, battlefield flares and camera, then hangs a "Landing" object
 * under the slot holding up to two expanding wave rings, a flash, an attribute sigil and spark and
 * shard particle systems. Each part starts fully transparent; the attached LandingFx component
 * animates them every frame on unscaled time and destroys the whole object once the Lifetime
 * computed by Play has passed. Ring and glow-dot sprites and the distortion shader are created or
 * loaded once and kept in static fields.
 */
using System.Collections.Generic;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Battlefield;
using EltaTia.Core;
using EltaTia.Core.Data;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// 着陆特效的工厂：<b>凡涉及时间的振幅都走 <see cref="LandingImpact"/></b>，
    /// 本类只把 0..1 的进度转成材质与尺寸。
    /// </summary>
    public static class LandingEffects
    {
        /// <summary>有地块时冲击波环的排序。</summary>
        public const int OrderWave = -5;
        /// <summary>无地块时冲击波环的排序。</summary>
        public const int OrderWavePlain = 4;
        /// <summary>火花与碎片的排序。</summary>
        public const int OrderParticles = -4;
        /// <summary>
        /// Sorting order for sparks and shards when there is no platform; sparks draw one above
        /// this, shards at it.
        /// </summary>
        public const int OrderParticlesPlain = 5;
        /// <summary>征服符印的排序。</summary>
        public const int OrderSigil = -6;

        /// <summary>符印扫过时宽度倍数（相对牌宽）的起止。</summary>
        public const float SigilFlare = 3f;
        /// <summary>
        /// Width multiple the sigil settles to at the end of its sweep.
        /// </summary>
        public const float SigilRest = 1.6f;
        /// <summary>符印满幅时的最大不透明度。</summary>
        public const float SigilAlpha = 0.85f;

        /// <summary>冲击波环起点（板宽×0.7）。</summary>
        public const float WaveStart = 0.7f;
        /// <summary>白色闪光的尺寸（板宽×1.5）。</summary>
        public const float FlashSize = 1.5f;
        /// <summary>第二道波的份额：火花先发比例与波的伸展比例。</summary>
        public const float SecondWaveShare = 0.65f;
        /// <summary>第二道波的不透明度倍率。</summary>
        public const float SecondWaveAlpha = 0.45f;
        /// <summary>冲击波环的自旋速度（度/秒），方向随机。</summary>
        public const float WaveSpin = 30f;

        /// <summary>气流失真层名：该排序层不存在时不画失真层。</summary>
        public const string DistortionLayer = "Fx";

        /// <summary>气流失真着色器：Resources 下的运行时加载。</summary>
        public const string DistortionShader = "EltaTia/Effects/landing-distortion";
        /// <summary>
        /// Cached shader plus a flag, so a missing shader is looked up only once and not on every
        /// landing.
        /// </summary>
        private static Shader _distortion;
        private static bool _distortionLoaded;

        /// <summary>气流环的贴图边长。</summary>
        private const int WaveTexture = 256;
        private static Sprite _wave;
        private static Sprite _bend;
        private static Sprite _glowDot;

        /// <summary>在槽位上播放着陆特效。<paramref name="factor"/> 缩放各段时长与强度；
        /// 无可播内容时返回 null。</summary>
        public static GameObject Play(BoardView board, PlayerId owner, SlotId slotId, LandingPlan plan, CardAttribute? sigil, float factor, BoardCamera camera)
        {
            // Nothing is built when there is nothing to play or the scale is zero or negative;
            // callers must handle the null result.
            if (board == null || plan == null || !plan.Any || factor <= 0f) return null;
            SlotView slot = board.FindSlot(owner, slotId);
            if (slot == null) return null;
            BattlefieldView field = board.Battlefield;
            // look is null both when the board has no battlefield and when LookOf finds no
            // platform; targeted tracks that choice for sizes and sort orders.
            PlatformLook look = field != null ? field.LookOf(owner, slotId) : null;
            bool targeted = look != null;
            // Platform, battlefield and camera reactions use the plan values with durations-like
            // arguments multiplied by factor.
            look?.Impact(plan.Dip, 0.35f * factor, plan.Flash);   // 地块反应
            field?.Flare(owner, plan.LeyFlare, plan.RiftFlare, 0.4f * factor, 0.5f * factor);
            if (plan.Shake > 0f && camera != null) camera.Shake(plan.Shake, 0.25f * factor);
            // plate is the larger side of the platform when there is one, else of a card, so every
            // ring and burst size scales with it.
            Vector2 size = targeted ? look.Size : CardView.Size;
            float plate = Mathf.Max(size.x, size.y);
            Color accent = field != null ? field.Accent(owner) : Palette.Highlight;
            // With a platform the ring draws at a negative order and without one at a positive
            // order; the sigil keeps its own order either way.
            int waveOrder = targeted ? OrderWave : OrderWavePlain;

            // 冲击波挂在 Slot 下，排序用绝对的 sortingOrder。
            GameObject go = new GameObject("Landing");
            go.transform.SetParent(slot.transform, false);
            LandingFx fx = go.AddComponent<LandingFx>();
            fx.Accent = accent;
            fx.Look = look;
            fx.Field = field;
            fx.Camera = camera;

            // live collects the latest end time of all parts in seconds; each branch raises it
            // with Mathf.Max.
            float live = 0f;
            if (plan.Wave > 0f)
            {
                float span = 0.6f * factor;
                // The first ring grows from 0.7 plates to WaveReach plates over 0.6×factor seconds
                // with no delay.
                fx.Waves.Add(Wave(go.transform, "Wave", accent, waveOrder, plan.Wave, plan.Distortion, plate, plate * WaveStart, plate * plan.WaveReach, 0f, span));
                live = span;
                if (plan.SecondWave)
                {
                    float delay = 0.12f * factor;
                    // The second ring is weaker (alpha and distortion ×0.45), reaches only 0.65 of
                    // the first ring's reach, starts 0.12×factor later and lasts 0.85 as long.
                    fx.Waves.Add(Wave(go.transform, "Wave 2", accent, waveOrder, plan.Wave * SecondWaveAlpha, plan.Distortion * SecondWaveAlpha, plate, plate * WaveStart, plate * plan.WaveReach * SecondWaveShare, delay, span * 0.85f));
                    // For factor 1 the second ring ends at 0.12 + 0.51 = 0.63 s, later than the
                    // first ring's 0.6 s.
                    live = Mathf.Max(live, delay + span * 0.85f);
                }
            }
            if (plan.Flash > 0f)
            {
                fx.Flash = Flash(go.transform, accent, waveOrder, plate * FlashSize);
                fx.FlashAlpha = plan.Flash;
                fx.FlashSeconds = 0.35f * factor;
                live = Mathf.Max(live, fx.FlashSeconds);
            }
            if (plan.Sigil && sigil.HasValue)
            {
                // Sigil may return null when the symbol sprite is missing; the sigil time still
                // counts toward live, and LandingFx skips the null renderer.
                fx.Sigil = Sigil(go.transform, sigil.Value, accent);
                fx.SigilSeconds = 0.6f * factor;
                fx.SigilWidth = CardView.Size.x; // 符印取牌宽、不取板宽
                live = Mathf.Max(live, fx.SigilSeconds);
            }
            if (plan.Sparks > 0 || plan.Shards > 0)
            {
                // Particles returns the time its last particle can still be alive, so live also
                // covers the particle tails.
                live = Mathf.Max(live, Particles(go.transform, plan, plate, accent, targeted ? OrderParticles : OrderParticlesPlain, factor));
            }
            // For factor 1 with sparks and a second ring, live is (1.1 + 0.12) = 1.22 s, so the
            // object is destroyed after 1.27 s.
            fx.Lifetime = live + 0.05f;
            return go;
        }

        // ==== 冲击波环 ==========================================================
        private static LandingFx.WaveParts Wave(Transform parent, string name, Color accent, int order, float alpha, float strength, float plate, float from, float to, float delay, float seconds)
        {
            // Builds one ring: a glow sprite at the given order and, when the shader and layer
            // exist, a distortion child; both start invisible and LandingFx drives them.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.003f);
            // 花纹是确定性的，每次随机摆一个起始角度：
            go.transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));

            var glow = go.AddComponent<SpriteRenderer>();
            glow.sprite = WaveSprite;
            glow.sortingOrder = order;               // 绝对数
            // Glow materials are shared; if GlowMaterials has none, the card's shared material is
            // used instead.
            Material mat = GlowMaterials.For(1.7f);
            glow.sharedMaterial = mat != null ? mat : CardParts.Shared.Material;
            glow.color = new Color(accent.r, accent.g, accent.b, 0f);

            var part = new LandingFx.WaveParts
            {
                Root = go.transform,
                Glow = glow,
                Alpha = alpha,
                From = from,
                To = to,
                Delay = delay,
                Seconds = seconds,
                Spin = Random.value < 0.5f ? -WaveSpin : WaveSpin, // 固定速率
                BendFrom = to > from ? Mathf.Clamp01((plate * 1.45f - from) / (to - from)) : 1f,
            };
            // A zero distortion strength skips the shader entirely, so weak rings never get a
            // distortion layer.
            Shader shader = strength > 0f ? DistortionShaderAsset : null;
            // The distortion child is made only when the shader loaded and NameToID gives a
            // nonzero ID for the layer name.
            if (shader != null && SortingLayer.NameToID(DistortionLayer) != 0)
            {
                var bendGo = new GameObject("Bend");
                bendGo.transform.SetParent(go.transform, false);
                var bend = bendGo.AddComponent<SpriteRenderer>();
                bend.sprite = BendSprite;
                bend.sortingLayerName = DistortionLayer;
                // Each ring gets its own material instance so its _Strength does not affect other
                // rings; LandingFx.OnDestroy destroys it.
                part.BendMaterial = new Material(shader) { name = "Landing distortion" };
                part.BendMaterial.SetFloat("_Strength", strength);
                bend.sharedMaterial = part.BendMaterial;
                bend.color = new Color(1f, 1f, 1f, 0f);
                part.Bend = bend;
            }
            // The ring sprite is one unit wide, so a scale of from makes it exactly from units
            // across at start.
            go.transform.localScale = Vector3.one * from;
            return part;
        }

        /// <summary>气流失真着色器：找不到或不受支持时为 null，冲击波恢复无失真的形态。</summary>
        private static Shader DistortionShaderAsset
        {
            get
            {
                // The flag is set even when Load returns null, so a missing shader is not searched
                // for again.
                if (!_distortionLoaded)
                {
                    _distortion = Resources.Load<Shader>(DistortionShader);
                    _distortionLoaded = true;
                }
                // isSupported is checked on every access, and an unsupported shader is treated
                // like a missing one.
                return _distortion != null && _distortion.isSupported ? _distortion : null;
            }
        }

        /// <summary>亮环贴图与折射环贴图，首次使用时生成。</summary>
        internal static Sprite WaveSprite => _wave == null ? _wave = MakeWave(false) : _wave;
        /// <summary>
        /// Both ring sprites are generated lazily; Unity's null check also treats a destroyed
        /// sprite as missing, so it is rebuilt.
        /// </summary>
        internal static Sprite BendSprite => _bend == null ? _bend = MakeWave(true) : _bend;

        /// <summary>波前的半径归一化值：0.88 ± 0.03，由三个正弦叠加出起伏。</summary>
        internal static float Front(float angle)
        {
            // The three sine amplitudes sum to 1 + 0.7 + 0.45 = 2.15, so dividing by it keeps the
            // wobble within ±0.03 and the front radius between 0.85 and 0.91.
            return 0.88f + 0.03f * (Mathf.Sin(3f * angle + 1.3f) + 0.7f * Mathf.Sin(5f * angle + 0.4f) + 0.45f * Mathf.Sin(9f * angle + 2.1f)) / 2.15f;
        }

        /// <summary>生成环形贴图：亮环是窄波前加背后的短尾，折射环是较宽的高斯环；
        /// 两者在贴图边缘前褪尽。</summary>
        private static Sprite MakeWave(bool bend)
        {
            var tex = new Texture2D(WaveTexture, WaveTexture, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[WaveTexture * WaveTexture];
            // Pixel centres are mapped to −1..1 around the texture centre, so r = 1 at the middle
            // of each edge and above 1 in the corners.
            float c = WaveTexture * 0.5f;
            for (int y = 0; y < WaveTexture; y++)
            {
                for (int x = 0; x < WaveTexture; x++)
                {
                    float dx = (x + 0.5f - c) / c;
                    float dy = (y + 0.5f - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx);
                    // off is the signed distance from the wavy front: negative inside the ring,
                    // positive outside.
                    float off = r - Front(angle);
                    float v;
                    if (bend)
                    {
                        // The distortion ring is a Gaussian band about 0.05 wide around the front.
                        v = Mathf.Exp(-off * off / (0.05f * 0.05f));
                    }
                    else
                    {
                        float band = Mathf.Exp(-off * off / (0.022f * 0.022f));
                        // The trailing glow exists only inside the front, starting at 0.45 at the
                        // front and fading with a 0.09 length scale toward the centre.
                        float tail = off < 0f ? SecondWaveAlpha * Mathf.Exp(off / 0.09f) : 0f;
                        v = Mathf.Max(band, tail);
                        // Seventeen angular ripples modulate brightness between 0.6 and 1.0 of the
                        // band value.
                        v *= 0.80f + 0.20f * Mathf.Sin(17f * angle + 1.7f);
                    }
                    // Alpha is forced to zero from r = 0.96 to 1 and beyond, so the ring never
                    // touches the texture's clamped border.
                    v *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.96f, 1f, r)); // 出框前褪尽
                    // Only alpha carries the shape; colour stays white so the renderer's colour
                    // tints it.
                    pixels[y * WaveTexture + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(v) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // pixelsPerUnit equals the texture size, making the sprite one world unit across at
            // scale 1.
            return Sprite.Create(tex, new Rect(0f, 0f, WaveTexture, WaveTexture),
                new Vector2(0.5f, 0.5f), WaveTexture, 0, SpriteMeshType.FullRect);
        }

        // ==== 光点 ==============================================================
        internal static Sprite GlowDot => _glowDot == null ? _glowDot = MakeGlowDot() : _glowDot;

        private static Sprite MakeGlowDot()
        {
            const int n = 64;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var pixels = new Color32[n * n];
            float c = n * 0.5f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f - c) / c;
                    float dy = (y + 0.5f - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // A Gaussian dot, exp(−5r²), already near 0.007 at r = 1, additionally
                    // smoothed to zero between r = 0.85 and 1.
                    float o = Mathf.Exp(-r * r * 5f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.85f, 1f, r)));
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(o) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, n, n), new Vector2(0.5f, 0.5f), n, 0, SpriteMeshType.FullRect);
        }

        // ==== 白色闪光 ==========================================================
        private static SpriteRenderer Flash(Transform parent, Color accent, int order, float width)
        {
            var go = new GameObject("Flash");
            go.transform.SetParent(parent, false);
            // Flash and sigil sit at a local Z of −0.004, just past the rings at −0.003; particle
            // emitters use −0.01.
            go.transform.localPosition = new Vector3(0f, 0f, -0.004f);
            // The glow dot is one unit wide, so width is the flash diameter: 1.5 plates.
            go.transform.localScale = Vector3.one * width;
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = GlowDot;
            renderer.sortingOrder = order;
            Material mat = GlowMaterials.For(2.2f);
            renderer.sharedMaterial = mat != null ? mat : CardParts.Shared.Material;
            // The flash is the accent colour pushed a quarter of the way toward white; alpha
            // starts at zero and is driven by LandingFx.
            Color tint = Color.Lerp(accent, Color.white, 0.25f);
            renderer.color = new Color(tint.r, tint.g, tint.b, 0f);
            return renderer;
        }

        // ==== 征服符印 ==========================================================
        private static SpriteRenderer Sigil(Transform parent, CardAttribute attribute, Color accent)
        {
            Sprite symbol = CardParts.Shared.Symbol(CardParts.SigilSymbol(attribute));
            // No sigil object is made when the attribute has no symbol sprite.
            if (symbol == null) return null;
            var go = new GameObject("Sigil");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.004f);
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = symbol;
            renderer.sortingOrder = OrderSigil;
            Material mat = GlowMaterials.For(1.25f);
            renderer.sharedMaterial = mat != null ? mat : CardParts.Shared.Material;
            renderer.color = new Color(accent.r, accent.g, accent.b, 0f);
            return renderer;
        }

        // ==== 火花与碎片 ========================================================
        private static float Particles(Transform parent, LandingPlan plan, float plate, Color accent, int order, float factor)
        {
            // Unity particles run on their own clock, so durations are scaled by simulation speed
            // instead: factor 0.5 gives speed 2; the 0.05 floor caps speed at 20.
            float speed = 1f / Mathf.Max(0.05f, factor); // 时长缩放换成模拟速度
            float live = 0f;
            // Sparks are skipped entirely when no particle glow material is available; shards
            // likewise need ShardParticles.
            Material glow = GlowMaterials.ForParticles(2.8f, GlowDot.texture);
            if (plan.Sparks > 0 && glow != null)
            {
                // Sparks emit from a ring 0.55 plates across, one sort order above the shards.
                ParticleSystem ps = Emitter(parent, "Sparks", plate * 0.55f, glow, order + 1, speed, false);
                var main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.50f, 1.10f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.90f, 2.00f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
                main.startColor = new ParticleSystem.MinMaxGradient(accent, Color.Lerp(accent, Color.white, 0.6f));
                // maxParticles equals the total spark count, so the two bursts together exactly
                // fill the system.
                main.maxParticles = plan.Sparks;
                // With a second ring the sparks split into two bursts; e.g. 10 sparks give
                // ceil(6.5) = 7 at once and 3 after 0.12 s of simulation time, matching the second
                // ring's delay at factor 1.
                int first = plan.SecondWave ? Mathf.CeilToInt(plan.Sparks * SecondWaveShare) : plan.Sparks;
                var emission = ps.emission;
                emission.SetBursts(plan.SecondWave
                    ? new[] { new ParticleSystem.Burst(0f, (short)first), new ParticleSystem.Burst(0.12f, (short)(plan.Sparks - first)) }
                    : new[] { new ParticleSystem.Burst(0f, (short)first) });
                // 超过限速的部分按比例衰减。
                var drag = ps.limitVelocityOverLifetime;
                drag.enabled = true;
                drag.limit = 0.25f;
                drag.dampen = 0.12f;
                // 沿 -Z 方向漂移。
                var drift = ps.velocityOverLifetime;
                drift.enabled = true;
                drift.space = ParticleSystemSimulationSpace.Local;
                drift.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                drift.y = new ParticleSystem.MinMaxCurve(0f, 0f);
                drift.z = new ParticleSystem.MinMaxCurve(-0.45f, -0.15f);
                // 低频噪声让轨迹抖动。
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.25f;
                noise.frequency = 2f;
                noise.scrollSpeed = 1f;
                noise.quality = ParticleSystemNoiseQuality.Low;
                // 出生淡入，随后淡出熄灭。
                var fade = ps.colorOverLifetime;
                fade.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.05f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
                fade.color = gradient;
                // 尺寸跟随寿命：火花在途中缩小。
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Particle size shrinks linearly to 30% of its start size over its life.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
                ps.Play();
                // 火花的最晚死亡 = 第二批的起点 + 1.1 s 寿命。
                live = Mathf.Max(live, (1.1f + (plan.SecondWave ? 0.12f : 0f)) * factor);
            }
            if (plan.Shards > 0 && FxAssets.ShardParticles != null)
            {
                // Shards use the texture-sheet option, emit from a ring half a plate across and
                // get the stone colour from CaptureEffects.
                ParticleSystem ps = Emitter(parent, "Shards", plate * 0.5f, FxAssets.ShardParticles, order, speed, true);
                var main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.40f, 0.70f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.80f, FlashSize);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.13f);
                main.startColor = CaptureEffects.Stone;
                main.maxParticles = plan.Shards;
                var emission = ps.emission;
                // All shards leave in one burst at time zero; 0.7 s is their longest start
                // lifetime, so 0.7×factor is returned as their end.
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)plan.Shards) });
                // 碎片先沿 -Z 飞出，再被 +Z 的力拉回。
                var drift = ps.velocityOverLifetime;
                drift.enabled = true;
                drift.space = ParticleSystemSimulationSpace.Local;
                drift.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                drift.y = new ParticleSystem.MinMaxCurve(0f, 0f);
                drift.z = new ParticleSystem.MinMaxCurve(-0.9f, -0.5f);
                var lift = ps.forceOverLifetime;
                lift.enabled = true;
                lift.space = ParticleSystemSimulationSpace.Local;
                lift.x = new ParticleSystem.MinMaxCurve(0f);
                lift.y = new ParticleSystem.MinMaxCurve(0f);
                // A constant +Z force of 4 outweighs the initial −Z drift of 0.5 to 0.9 within a
                // fraction of a second, pulling shards back.
                lift.z = new ParticleSystem.MinMaxCurve(4f);
                var spin = ps.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(-9f, 9f);
                // 碎片不闪：前半程满亮、末段渐隐。
                var fade = ps.colorOverLifetime;
                fade.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.5f), new GradientAlphaKey(0f, 1f) });
                fade.color = gradient;
                ps.Play();
                live = Mathf.Max(live, 0.7f * factor);
            }
            // Returns 0 when neither emitter was created.
            return live;
        }

        private static ParticleSystem Emitter(Transform parent, string name, float diameter, Material material, int order, float speed, bool sheet)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing; stopping and clearing it first lets
            // duration and the other main settings be changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            // Emission comes only from bursts at 0 and 0.12 s, so a short, non-looping 0.2 s
            // duration covers them.
            main.duration = 0.2f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // simulationSpeed applies the factor computed in Particles; useUnscaledTime matches
            // LandingFx's unscaled clock so all parts stay in step when time is paused or slowed.
            main.simulationSpeed = speed;
            main.useUnscaledTime = true;
            var emission = ps.emission;
            emission.rateOverTime = 0f; // 只靠 bursts 喷发
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.5f;
            shape.radiusThickness = 0f; // 从边缘喷发
            // A circle of radius 0.5 scaled by diameter gives an emission ring of exactly that
            // diameter.
            shape.scale = new Vector3(diameter, diameter, 1f);
            if (sheet)
            {
                var anim = ps.textureSheetAnimation;
                anim.enabled = true;
                anim.mode = ParticleSystemAnimationMode.Grid;
                anim.numTilesX = 2;
                anim.numTilesY = 2;
                anim.frameOverTime = new ParticleSystem.MinMaxCurve(0f); // 每颗随机一帧
                // The start frame is drawn from 0..3.99, picking one of the four tiles of the 2×2
                // grid, and frameOverTime 0 holds it.
                anim.startFrame = new ParticleSystem.MinMaxCurve(0f, 3.99f);
            }
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            // Particles use a fixed sortingOrder, as the rings do, rather than one relative to the
            // slot.
            renderer.sortingOrder = order;
            return ps;
        }
    }

    /// <summary>驱动着陆特效的各部分，时限到即销毁；<see cref="End"/> 立刻收尾。</summary>
    public sealed class LandingFx : MonoBehaviour
    {
        /// <summary>
        /// Renderers and timings filled in by LandingEffects.Play before the first frame; a null
        /// Flash or Sigil means that part is absent.
        /// </summary>
        internal SpriteRenderer Flash, Sigil;
        internal float FlashAlpha, FlashSeconds;
        internal float SigilSeconds, SigilWidth;
        /// <summary>
        /// Seconds after the first frame at which the object destroys itself.
        /// </summary>
        internal float Lifetime;
        internal Color Accent;
        /// <summary>
        /// References kept only so End can stop their reactions early; any of them may be null.
        /// </summary>
        internal PlatformLook Look;
        internal BattlefieldView Field;
        internal BoardCamera Camera;
        internal readonly List<WaveParts> Waves = new List<WaveParts>();
        /// <summary>
        /// −1 marks "not started"; Update also starts the clock if it runs before Start.
        /// </summary>
        private float _start = -1f;

        /// <summary>
        /// Per-ring settings and renderers; Bend and BendMaterial are null when no distortion layer
        /// was made.
        /// </summary>
        internal sealed class WaveParts
        {
            public Transform Root;
            public SpriteRenderer Glow, Bend;
            public Material BendMaterial;
            public float Alpha, From, To, Delay, Seconds;
            /// <summary>自旋速度，度/秒。</summary>
            public float Spin;
            /// <summary>进度到此时折射层开始浮现。</summary>
            public float BendFrom;
        }

        private void Start() { _start = Time.unscaledTime; }

        private void Update()
        {
            if (_start < 0f) _start = Time.unscaledTime;
            float elapsed = Time.unscaledTime - _start;
            foreach (WaveParts w in Waves)
            {
                // t is the ring's own 0..1 progress after its delay; a ring with no duration jumps
                // straight to the end.
                float t = w.Seconds <= 0f ? 1f : Mathf.Clamp01((elapsed - w.Delay) / w.Seconds);
                // Before the delay the ring is hidden, although its scale is still set from t = 0.
                float alpha = elapsed < w.Delay ? 0f : w.Alpha * LandingImpact.WaveAlpha(t);
                float run = LandingImpact.WaveRun(t);
                // Amplitude and growth curves come from LandingImpact; this only maps run onto the
                // from..to scale range.
                w.Root.localScale = Vector3.one * Mathf.Lerp(w.From, w.To, run);
                // 缓慢自旋，逐帧累加。
                w.Root.localRotation = Quaternion.Euler(0f, 0f, w.Root.localEulerAngles.z + w.Spin * Time.unscaledDeltaTime);
                w.Glow.color = new Color(Accent.r, Accent.g, Accent.b, alpha);
                // 折射层在 BendFrom 之后浮现，并随亮环一起淡出。
                float twist = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(w.BendFrom, w.BendFrom + 0.15f, run));
                // The distortion fades in over 0.15 of run after BendFrom and follows the glow's
                // relative fade; the 1e-3 floor avoids dividing by a zero ring alpha.
                if (w.Bend != null) w.Bend.color = new Color(1f, 1f, 1f, twist * Mathf.Clamp01(alpha / Mathf.Max(w.Alpha, 1e-3f)));
            }
            if (Flash != null)
            {
                // The flash runs on elapsed time from the start with no delay; a zero duration
                // shows its end value at once.
                float t = FlashSeconds <= 0f ? 1f : Mathf.Clamp01(elapsed / FlashSeconds);
                Color c = Flash.color;
                Flash.color = new Color(c.r, c.g, c.b, FlashAlpha * LandingImpact.FlashAlpha(t));
            }
            if (Sigil != null && Sigil.sprite != null)
            {
                float u = SigilSeconds <= 0f ? 1f : Mathf.Clamp01(elapsed / SigilSeconds);
                // Sigil alpha rises linearly over the first 20% of its time, then falls linearly
                // to zero; at u = 0.6 it is 1 − 0.4/0.8 = 0.5.
                float alpha = u < 0.2f ? u / 0.2f : 1f - (u - 0.2f) / 0.8f;
                // 符印宽度从牌宽的 3.0 倍收到 1.6 倍。
                float width = SigilWidth * Mathf.Lerp(LandingEffects.SigilFlare, LandingEffects.SigilRest, u);
                // Dividing by the sprite's own width makes the on-screen width independent of the
                // symbol's size; at u = 0.5 it is 2.3 card widths.
                Sigil.transform.localScale = Vector3.one * (width / Sigil.sprite.bounds.size.x);
                Color c = Sigil.color;
                Sigil.color = new Color(c.r, c.g, c.b, LandingEffects.SigilAlpha * Mathf.Clamp01(alpha));
            }
            // Destruction at Lifetime does not call End, so the platform, flares and shake are not
            // stopped from here.
            if (elapsed >= Lifetime)
            {
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            foreach (WaveParts w in Waves)
            {
                // Only the per-ring distortion materials are destroyed; glow materials are shared
                // and left alone.
                if (w.BendMaterial != null) Destroy(w.BendMaterial); // 每道波自建的失真材质随特效销毁。
            }
        }

        /// <summary>
        /// Cuts the landing short: stops the platform reaction, battlefield flares and camera
        /// shake, then destroys the effect object without waiting for Lifetime.
        /// </summary>
        public void End()
        {
            Look?.EndImpact();
            Field?.EndFlares();
            if (Camera != null) Camera.StopShake();
            Destroy(gameObject);
        }
    }
}

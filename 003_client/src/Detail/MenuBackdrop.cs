/*
 * Builds a full-screen decorative menu background from stacked VisualElements and animates it
 * about 30 times a second. The constructor adds the layers in draw order (painting, rays, shimmer,
 * fog, motes, sparks, optional dim, vignette) and seeds each particle's parameters. Apply places
 * every layer purely from a time value, so the same t always gives the same frame. Tick passes
 * unscaled time into Apply unless FreezeTime has pinned a time or the backdrop is not visible;
 * when motion is off it settles once on the t = 0 pose. Dispose only pauses the scheduler.
 */
using System;
using System.Collections.Generic;
using EltaTia.Client.Unity.Battlefield;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.UI
{
    // 菜单级的场景氛围：后方全屏铺底，仅随用户动效偏好暂停时间。
    public sealed class MenuBackdrop
    {
        public VisualElement Root => _root;

        private readonly VisualElement _root;
        private readonly List<VisualElement> _fogs = new List<VisualElement>();
        private readonly List<VisualElement> _rays = new List<VisualElement>();
        private readonly VisualElement _shimmer;
        private readonly List<VisualElement> _motes = new List<VisualElement>();
        private readonly List<VisualElement> _sparks = new List<VisualElement>();
        private readonly IVisualElementScheduledItem _tick;
        /// <summary>
        /// Non-null while FreezeTime has pinned a time; Tick then skips updates entirely.
        /// </summary>
        private float? _frozen;
        /// <summary>
        /// The motion setting seen on the last processed tick, which lets Tick apply the still pose
        /// only once when motion turns off.
        /// </summary>
        private bool _motion = true;

        // 每多一个 VisualElement 都是每帧的固定开销。
        public const int MoteCount = 20;
        public const int SparkCount = 14;

        public MenuBackdrop(VisualElement parent, float dim = 0f)
        {
            _root = Ui.Deco("backdrop", parent);
            Ui.Deco("backdrop-layer menu-painting", _root);
            for (var i = 0; i < 3; i++) _rays.Add(Ui.Deco("backdrop-ray", _root));
            _shimmer = Ui.Deco("backdrop-shimmer", _root);
            for (var i = 0; i < 2; i++) _fogs.Add(Ui.Deco("backdrop-fog", _root));
            // A fixed seed gives the same particle layout on every construction.
            var rng = new System.Random(7);
            for (var i = 0; i < MoteCount; i++)
            {
                var m = Ui.Deco("backdrop-mote", _root);
                // x is the horizontal position as a fraction of the width, y offsets the rise
                // phase, and z in 0.5..1.5 sets both the cycle length (26*z seconds, so 13 to 39)
                // and the scale.
                m.userData = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), 0.5f + (float)rng.NextDouble());
                _motes.Add(m);
            }

            // 火星：向上飘散的细小光点。
            for (var i = 0; i < SparkCount; i++)
            {
                var s = Ui.Deco("backdrop-mote backdrop-spark", _root);
                // Same layout as the motes, but z is in 0.6..1.4, so a spark rises in 5.5*z
                // seconds, 3.3 to 7.7.
                s.userData = new Vector3((float)rng.NextDouble(), (float)rng.NextDouble(), 0.6f + 0.8f * (float)rng.NextDouble());
                _sparks.Add(s);
            }
            if (dim > 0f)
                Ui.Deco("backdrop-dim", _root).style.backgroundColor = new StyleColor(new Color(14f / 255f, 11f / 255f, 18f / 255f, dim));
            Ui.Deco("vignette-layer vignette", _root);
            // Puts everything in the t = 0 pose before the first tick fires.
            Apply(0f);
            // Runs every 33 ms, about 30 updates per second.
            _tick = _root.schedule.Execute(Tick).Every(33);
        }

        private void Tick()
        {
            var motion = BattlefieldView.MotionEnabled;
            // A frozen or hidden backdrop returns before _motion is updated, so a motion change
            // made in the meantime is handled on the first visible tick.
            if (_frozen != null || !Shown()) return;
            if (motion) Apply(Time.unscaledTime);
            else if (_motion) Apply(0f);
            _motion = motion;
        }

        public void FreezeTime(float? time)
        {
            _frozen = time;
            if (time != null) Apply(time.Value);
        }

        internal void Apply(float t)
        {
            // 布局尚未定型时尺寸无效；回落 16:9 默认值，否则首帧全屏会淌成一条。
            var w = Mathf.Max(1f, float.IsNaN(_root.resolvedStyle.width) ? 1920f : _root.resolvedStyle.width);
            var h = Mathf.Max(1f, float.IsNaN(_root.resolvedStyle.height) ? 1080f : _root.resolvedStyle.height);
            // Max already lifts 0 to 1, so this catches zero or negative sizes and uses the same
            // defaults.
            if (w <= 1f) w = 1920f;
            if (h <= 1f) h = 1080f;

            for (var i = 0; i < _fogs.Count; i++)
            {
                var period = i == 0 ? 55f : 42f;
                // Fog 1 is offset by 0.45 of a cycle so the two banks don't cross the screen
                // together.
                var phase = Mathf.Repeat(t / period + i * 0.45f, 1f);
                var f = _fogs[i];
                // Slides from 2400 px off the left edge to the right edge; with w = 1920, phase
                // 0.5 gives left = -240.
                f.style.left = -2400f + phase * (w + 2400f);
                f.style.top = h * (i == 0 ? 0.56f : 0.68f);
                // The sine of the phase fades each bank in and out at the ends of its pass,
                // peaking mid-screen.
                f.style.opacity = (i == 0 ? 0.32f : 0.24f) * Mathf.Sin(phase * Mathf.PI);
                f.style.unityBackgroundImageTintColor = new StyleColor(
                    i == 0 ? new Color(0.85f, 0.8f, 0.95f) : new Color(0.75f, 0.6f, 0.95f));
            }

            for (var i = 0; i < _rays.Count; i++)
            {
                var r = _rays[i];
                r.style.left = w * (0.03f + 0.09f * i);
                r.style.top = -h * 0.25f;
                r.style.rotate = new Rotate(-28f + 6f * i);
                // Pulses between 0.06 and 0.30 with periods of 8, 10 and 12 seconds; positions and
                // angles stay fixed.
                r.style.opacity = 0.18f + 0.12f * Mathf.Sin(t * 2f * Mathf.PI / (8f + 2f * i) + i);
            }

            // Oscillates between 0.3 and 0.8 every 7 seconds.
            _shimmer.style.opacity = 0.55f + 0.25f * Mathf.Sin(t * 2f * Mathf.PI / 7f);

            Sparks(t, w, h);

            foreach (var m in _motes)
            {
                var p = (Vector3)m.userData;
                var ph = Mathf.Repeat(p.y + t / (26f * p.z), 1f);   // 从下往上飘
                m.style.left = w * p.x + 18f * Mathf.Sin(t / 3f + p.x * 10f);
                // ph 0 puts the mote just below the bottom edge (1.02 h) and ph 1 at 0.27 h, where
                // it wraps; the opacity sine hides the jump.
                m.style.top = h * (1.02f - ph * 0.75f);
                m.style.opacity = 0.5f * Mathf.Sin(ph * Mathf.PI);
                // Scale runs from 0.9 to 1.5 depending on z.
                m.style.scale = new Scale(Vector3.one * (0.6f + p.z * 0.6f));
                m.style.unityBackgroundImageTintColor = new StyleColor(
                    p.x < 0.5f ? new Color(1f, 0.88f, 0.6f) : new Color(0.8f, 0.65f, 1f));
            }
        }

        // 常驻层的每一帧都在排布；面板切走时算下来的是没人看的帧。
        private bool Shown()
        {
            // A null panel means the element is detached from any panel.
            if (_root.panel == null || _root.resolvedStyle.visibility == Visibility.Hidden) return false;
            // Walks up through the ancestors, because display none on any of them hides the
            // backdrop without changing its own resolved display.
            for (VisualElement e = _root; e != null; e = e.parent)
                if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        // 从屏幕中下方向上飘，越飞越散；左侧偏金，右侧偏紫。
        private void Sparks(float t, float w, float h)
        {
            foreach (var s in _sparks)
            {
                var p = (Vector3)s.userData;
                var ph = Mathf.Repeat(p.y + t / (5.5f * p.z), 1f);
                var d = p.x - 0.5f;
                // d in -0.5..0.5 spreads the sparks out from the centre: the offset grows from
                // d*70 at ph 0 to d*230 at ph 1, so up to ±115 px, plus an 8 px wobble.
                s.style.left = w * 0.5f + d * 70f + d * 160f * ph + 8f * Mathf.Sin(t * 3f + p.x * 20f);
                // Rises from 0.62 h to 0.12 h over one cycle.
                s.style.top = h * (0.62f - 0.5f * ph);
                // Fades in and out over the cycle and also weakens as it rises, ending 40% dimmer.
                s.style.opacity = 0.85f * Mathf.Sin(ph * Mathf.PI) * (1f - ph * 0.4f);
                // Shrinks from 0.8 to 0.35 as it rises.
                s.style.scale = new Scale(Vector3.one * (0.35f + 0.45f * (1f - ph)));
                s.style.unityBackgroundImageTintColor = new StyleColor(
                    d < 0f ? new Color(1f, 0.85f, 0.5f) : new Color(0.78f, 0.6f, 1f));
            }
        }

        internal IEnumerable<float> LayerStateForTests()
        {
            // Yields fog left and opacity pairs, then ray opacities, the shimmer opacity and the
            // mote tops; sparks are not included.
            foreach (var f in _fogs) { yield return f.style.left.value.value; yield return f.style.opacity.value; }
            foreach (var r in _rays) yield return r.style.opacity.value;
            yield return _shimmer.style.opacity.value;
            foreach (var m in _motes) yield return m.style.top.value.value;
        }

        public void Dispose()
        {
            // Stops the scheduled Tick; the elements stay in the parent.
            _tick.Pause();
        }
    }
}

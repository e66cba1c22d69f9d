using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.Board;
using EltaTia.Core;
using EltaTia.Core.Data;
using UnityEngine;
using Rendering = UnityEngine.Rendering.Universal;

namespace EltaTia.Client.Unity.Battlefield
{
    /// <summary>The face of the board: table, rift, dividing light, ley lines, atmosphere.</summary>
    /// <remarks>
    /// Everything here is <b>derived</b> from the mood the board hands over, never stored in it: which
    /// light each half shows, how strongly the rift glows, which slots are occupied. Replaying a match
    /// re-derives all of it. The only state the view keeps is what is animated <em>between</em> two
    /// derived values — the light in mid-transition, a platform half way to its lifted height — and the
    /// targets of those come from the mood, the progress from the clock.
    /// </remarks>
    public sealed class BattlefieldView : MonoBehaviour
    {
        // Draw order within the board root.
        public const int OrderGround = -40, OrderRift = -32, OrderLey = -30,
            OrderAmbient = -29, OrderMotes = -28, OrderProps = -27;

        private BattlefieldDefinition _def;
        private BoardPositions _positions;
        private BoardLayout _layout;
        private PlayerId _viewer = PlayerId.P1;
        private float _time;
        private float? _frozen;                 // review freezes the clock; move with it, never ahead
        private Func<float> _durationFactor = () => 1f;   // the feel slider

        // ---- built ----
        private bool _built;
        private SpriteRenderer _table;
        private SpriteRenderer _rift;
        private SpriteRenderer _riftGlowOwn, _riftGlowOpp;
        private Transform _leyRoot, _propRoot;

        private sealed class Half
        {
            public Transform Root;
            public readonly Dictionary<HalfLight, SpriteRenderer> Ground = new Dictionary<HalfLight, SpriteRenderer>();
            public HalfLight From, To;
            public float Progress = 1f, Duration;
            public float Weight(HalfLight l) =>
                (To == l ? Progress : 0f) + (From == l ? 1f - Progress : 0f);
        }

        private sealed class Ambient
        {
            public PlayerId Owner;
            public HalfLight Light;
            public SpriteRenderer Sr;
            public float Alpha, Speed, Phase, Span, Y, Twinkle;
            public Color Color;
            public Rendering.Light2D Light2D;
        }

        private readonly Dictionary<PlayerId, Half> _halves = new Dictionary<PlayerId, Half>();
        private readonly List<PlatformLook> _looks = new List<PlatformLook>();
        private readonly Dictionary<(PlayerId, SlotId), PlatformLook> _slotLooks =
            new Dictionary<(PlayerId, SlotId), PlatformLook>();
        private readonly List<(PlayerId Owner, LeyLine Line, SpriteRenderer Sr, float Depth)> _leyLines =
            new List<(PlayerId, LeyLine, SpriteRenderer, float)>();
        private readonly List<(PlayerId, SpriteRenderer, Transform)> _props =
            new List<(PlayerId, SpriteRenderer, Transform)>();
        private readonly List<Ambient> _ambient = new List<Ambient>();
        private BattlefieldMood _mood = BattlefieldMood.Twilight;
        private readonly Dictionary<PlayerId, (float, float)> _leyFlares = new Dictionary<PlayerId, (float, float)>();
        private Vector2 _riftGlowSize = Vector2.one;
        private bool Relief => _def.Lighting == BattlefieldLighting.Relief;

        // How bright the ground is drawn under relief lighting: below full, so the field's lights read over it.
        private const float ReliefGround = 0.85f;

        private readonly Color[] _tints = new Color[3], _accents = new Color[3], _banners = new Color[3];
        private static readonly HalfLight[] AllLights = { HalfLight.Twilight, HalfLight.Morning, HalfLight.Night };

        private readonly List<(bool Own, Rendering.Light2D Light)> _riftLights =
            new List<(bool, Rendering.Light2D)>();

        /// <summary>
        /// Whether the world moves at all: its motes drift, its light pulses, its platforms bob.
        /// Off is the reduced-motion default — the board still shows <i>where</i> things are,
        /// which is all the information; what we withhold is only the rest of the ceremony.
        /// </summary>
        public static bool MotionEnabled = true;

        private const float RiftGlowHeight = 0.38f;
        private float _riftLevel, _riftTarget;     // how strongly the rift glows right now

        /// <summary>The rift's flare: seconds left and its whole length.</summary>
        private (float Remaining, float Total) _riftFlare;

        /// <summary>Which field was last built; a different one releases the cached sprites.</summary>
        private static string _lastBuiltId;
        public BattlefieldDefinition Definition => _def;
        public bool IsScene => _def != null && _def.Kind == BattlefieldKind.Scene;
        public BattlefieldMood Mood => _mood;
        /// <summary>For the layout checks: where the field put things.</summary>
        public IReadOnlyList<PlatformLook> Looks => _looks;

        public static BattlefieldView Create(Transform board, BattlefieldDefinition def,
            BoardPositions positions, BoardLayout layout, PlayerId viewer)
        {
            // A different field than the one last built: what it would draw is not in what it holds, so
            // it is dropped before anything asks for a sprite.
            if (_lastBuiltId != null && _lastBuiltId != def.Id) BattlefieldAssets.ReleaseSprites();
            _lastBuiltId = def.Id;

            var go = new GameObject("Battlefield " + def.Id);
            go.transform.SetParent(board, false);   // local: rotating the Board flips the world's seat
            var view = go.AddComponent<BattlefieldView>();
            view._def = def; view._positions = positions; view._layout = layout; view._viewer = viewer;
            view.Build();
            return view;
        }

        /// <summary>The feel slider, resolved for the timings that are feel rather than law.</summary>
        public void SetDurationFactor(Func<float> durationFactor) =>
            _durationFactor = durationFactor ?? (() => 1f);

        /// <summary>Freeze the world's clock (review step mode); null unfreezes. Repr-neutral.</summary>
        public void FreezeTime(float? time)
        {
            _frozen = time;
            if (time.HasValue) _time = time.Value;
        }

        private void Build()
        {
            var bounds = BoardBounds.From(_positions);

            if (!IsScene)
            {
                _table = TableSurface.Create(transform, bounds);
                return;
            }

            float depth = _def.HoverDepth;

            foreach (var light in AllLights)
            {
                _tints[(int)light] = BattlefieldAssets.ToColor(_def.Light(light).Tint, 1f);
                _accents[(int)light] = BattlefieldAssets.ToColor(_def.Light(light).Accent, 1f);
                _banners[(int)light] = BattlefieldAssets.ToColor(_def.Light(light).Banner, 1f);
            }

            // One half for each player. Rotating the board turns the halves with it.
            foreach (PlayerId owner in PlayerId.Both)
            {
                var h = new Half { Root = new GameObject("Half " + owner).transform };
                h.Root.SetParent(transform, false);
                h.Root.localPosition = new Vector3(0f, 0f, depth);

                foreach (var light in AllLights)
                {
                    // As wide as the half, hanging down from its top edge.
                    var ground = BattlefieldAssets.Sprite(_def, _def.Ground[light], _def.HalfSize.X,
                        new Vector2(0.5f, 1f));
                    var sr = Sprite(h.Root, "Ground " + light, ground, Vector3.zero, OrderGround + (int)light,
                        BattlefieldAssets.Stone(_def));
                    h.Ground[light] = sr;
                }
                _halves[owner] = h;
            }

            var riftSc = _def.Part("rift");
            var rift = BattlefieldAssets.Part(_def, riftSc);
            _rift = Sprite(transform, "Rift", rift, new Vector3(0f, 0f, depth - 0.004f), OrderRift);
            _rift.transform.localScale = new Vector3(1f, BattlefieldAssets.PartScaleY(rift, riftSc), 1f);

            var glow = BattlefieldAssets.Part(_def, _def.Part("leyLine"));
            _riftGlowSize = glow != null ? (Vector2)glow.bounds.size : Vector2.one;
            _riftGlowOwn = Sprite(transform, "RiftGlow own", glow, new Vector3(0f, -0.08f, depth - 0.005f), OrderLey - 1,
                GlowMaterials.For(1.7f));
            _riftGlowOpp = Sprite(transform, "RiftGlow opponent", glow, new Vector3(0f, 0.08f, depth - 0.005f), OrderLey - 1,
                GlowMaterials.For(1.7f));
            UpdateRiftPulse(0f);

            if (Relief)
            {
                foreach (var own in new[] { true, false })
                    for (int i = 0; i < 5; i++)
                    {
                        var l = BattlefieldAssets.PointLight(transform, $"RiftLight {(own ? "own" : "opponent")} {i}",
                            distance: 3f, radius: 1.5f);
                        l.transform.localPosition = new Vector3(-12f + 6f * i, own ? -0.4f : 0.4f, depth - 0.01f);
                        _riftLights.Add((own, l));
                    }
            }

            _leyRoot = new GameObject("LeyLines").transform;
            _leyRoot.SetParent(transform, false);
            _propRoot = new GameObject("Props").transform;
            _propRoot.SetParent(transform, false);

            BuildAmbient();

            _built = true;
            SetViewer(_viewer);
            ApplyLights();
        }

        private SpriteRenderer Sprite(Transform parent, string name, Sprite sprite, Vector3 position,
            int order, Material material = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = order;
            // Unlit unless told otherwise: the field's light is painted, not cast.
            var mat = material != null ? material : BattlefieldAssets.Unlit;
            if (mat != null) sr.sharedMaterial = mat;
            return sr;
        }

        private void BuildAmbient()
        {
            float depth = _def.HoverDepth - 0.006f;
            float halfW = _def.HalfSize.X / 2f;
            var ray = BattlefieldAssets.Part(_def, _def.Part("lightRay"));
            var fog = BattlefieldAssets.Part(_def, _def.Part("fog"));
            var mote = BattlefieldAssets.Part(_def, _def.Part("mote"));
            var dawnTint = BattlefieldAssets.ToColor(_def.Light(HalfLight.Morning).Accent, 1f);
            var duskTint = BattlefieldAssets.ToColor(_def.Light(HalfLight.Night).Accent, 1f);

            foreach (PlayerId owner in PlayerId.Both)
            {
                // Light rays: a slow stripe of brightness across the dawn half — tinted gold, and
                // visible only while that half is the one showing dawn.
                for (int i = 0; i < 4; i++)
                {
                    var r = Sprite(transform, $"Ray {owner} {i}", ray, Vector3.zero, OrderAmbient);
                    r.transform.localRotation = Quaternion.Euler(0, 0, 28);
                    _ambient.Add(new Ambient
                    {
                        Owner = owner, Light = HalfLight.Morning, Sr = r,
                        Alpha = 0.045f, Speed = 1f / 26f, Phase = i / 4f + 0.13f * i, Span = halfW * 2,
                        Y = -3f - 1.6f * i, Color = Color.Lerp(dawnTint, Color.white, 0.4f),
                    });
                }
                // Fog: drifting slowly over the dusk half.
                for (int i = 0; i < 3; i++)
                {
                    var f = Sprite(transform, $"Fog {owner} {i}", fog, Vector3.zero, OrderAmbient);
                    _ambient.Add(new Ambient
                    {
                        Owner = owner, Light = HalfLight.Night, Sr = f,
                        Alpha = 0.06f, Speed = 1f / 40f, Phase = i / 3f, Span = halfW * 2,
                        Y = -1.8f - 2.6f * i, Color = Color.Lerp(duskTint, new Color(0.62f, 0.62f, 0.68f), 0.75f),
                    });
                }
                // Motes: a handful of tiny glowing points, each on its own slow path, on dawn.
                for (int i = 0; i < 16; i++)
                {
                    var s = Sprite(transform, $"Mote {owner} {i}", mote, Vector3.zero, OrderMotes,
                        GlowMaterials.For(2.8f));
                    float phase = PlatformMotion.Hash01($"mote{owner}{i}");
                    float height = PlatformMotion.Hash01($"moteY{owner}{i}");
                    _ambient.Add(new Ambient
                    {
                        Owner = owner, Light = HalfLight.Morning, Sr = s,
                        Alpha = 0.5f, Speed = 1f / (30f + 20f * height), Phase = phase, Span = halfW * 1.6f,
                        Y = -0.6f - 9f * height, Twinkle = 2f + 3f * phase,
                        Color = Color.Lerp(dawnTint, Color.white, 0.6f),
                    });
                }
            }

            foreach (var a in _ambient)
                a.Sr.transform.localPosition = new Vector3(0, 0, depth);

            // Relief only: each light ray carries a point light of its own.
            if (Relief)
            {
                foreach (var a in _ambient.Where(a => a.Twinkle <= 0f && a.Light == HalfLight.Morning))
                {
                    a.Light2D = BattlefieldAssets.PointLight(a.Sr.transform, "Light",
                        distance: 3.4f, radius: 2f);
                    a.Light2D.color = Color.Lerp(dawnTint, Color.white, 0.5f);
                }
            }
        }

        /// <summary>Re-orient the field to the seat seen at the bottom. Repr-neutral.</summary>
        public void SetViewer(PlayerId viewer)
        {
            _viewer = viewer;
            if (!_built) return;

            foreach (var (owner, half) in _halves)
                half.Root.localRotation = Quaternion.Euler(0, 0, owner == viewer ? 0f : 180f);

            foreach (var l in _leyLines) Destroy(l.Sr.gameObject);
            _leyLines.Clear();
            foreach (var p in _props) Destroy(p.Item3.gameObject);
            _props.Clear();

            var leySc = _def.Part("leyLine");
            var leySprite = BattlefieldAssets.Part(_def, leySc);
            var lines = LeyLines.From(_layout);

            foreach (var owner in PlayerId.Both)
            {
                foreach (var line in lines)
                {
                    var a = _positions.For(owner, viewer, line.From);
                    var b = _positions.For(owner, viewer, line.To);
                    var pa = new Vector2(a.X, a.Y);
                    var pb = new Vector2(b.X, b.Y);

                    var sr = Sprite(_leyRoot, $"Ley {owner} {line}", leySprite, Vector3.zero, OrderLey,
                        GlowMaterials.For(1.7f));
                    float len = (pb - pa).magnitude;
                    sr.transform.localPosition = new Vector3((pa.x + pb.x) / 2f, (pa.y + pb.y) / 2f, _def.HoverDepth - 0.001f);
                    sr.transform.localRotation = Quaternion.Euler(0, 0,
                        Mathf.Atan2(pb.y - pa.y, pb.x - pa.x) * Mathf.Rad2Deg);
                    // Stretched end to end along its length; its height is left as drawn.
                    float n = leySprite != null ? leySprite.bounds.size.x : 1f;
                    sr.transform.localScale = new Vector3(len / n, 1f, 1f);
                    _leyLines.Add((owner, line, sr, Depth(line.To)));
                }

                foreach (var prop in _def.Props)
                {
                    // A prop belongs to its half. Facing away from the viewer, it stands at the
                    // point turned half a turn about the middle.
                    var at = owner == viewer ? prop.At : prop.At.Rotated180;
                    // The root faces back at the camera as the board tips (see Update): a prop is a
                    // picture of something, and must be legible whatever the board is doing.
                    var pivot = new GameObject($"Prop {prop.Texture}").transform;
                    pivot.SetParent(_propRoot, false);
                    pivot.localPosition = new Vector3(at.X, at.Y, _def.HoverDepth - 0.002f);
                    // A prop is positioned by its base, not its middle.
                    var tex = BattlefieldAssets.Texture(_def, prop.Texture);
                    float width = tex == null ? 1f : prop.Height * tex.width / tex.height;
                    var sprite = BattlefieldAssets.Sprite(_def, prop.Texture, width, new Vector2(0.5f, 0f));
                    var sr = Sprite(pivot, "Image", sprite, Vector3.zero, OrderProps, BattlefieldAssets.Stone(_def));
                    _props.Add((owner, sr, pivot));
                }
            }
            ApplyLights();
        }

        /// <summary>How many parents a slot has in the layout.</summary>
        private float Depth(SlotId slot)
        {
            int depth = 0;
            SlotId? p = _layout.GetSoulSlot(slot).Parent;
            while (p.HasValue) { depth++; p = _layout.GetSoulSlot(p.Value).Parent; }
            return depth;
        }

        // ---- looks -----------------------------------------------------------------------

        /// <summary>The platform (or, classically, the plain token) a game slot sits on.</summary>
        public ISlotLook CreateSlotLook(Transform slot, PlayerId owner, SlotId id, int maxRank,
            bool realm, bool leader)
        {
            if (!IsScene) return new PlainSlotLook(slot, maxRank, realm, realm ? id.Value : maxRank.ToString());

            var part = leader ? "leaderAltar" : realm ? "outpost" : "platform" + Mathf.Clamp(maxRank, 0, 3);
            var look = new PlatformLook(slot, _def, _def.Part(part), $"{owner}.{id.Value}", owner,
                true, false, maxRank.ToString(), realm, 3f, false);
            Register(look);
            _slotLooks[(owner, id)] = look;
            return look;
        }

        /// <summary>The ritual circle, Veil rift, pedestal or shrine behind a zone.</summary>
        public void CreateZoneLook(Transform zone, PlayerId owner, ClientZone kind, string label)
        {
            if (!IsScene) { PlainZoneLook.Create(zone, label); return; }

            string part; bool glow = false;
            switch (kind)
            {
                case ClientZone.Hand: part = "pedestal"; break;
                case ClientZone.Elysium: part = "ritualCircle"; glow = true; break;
                case ClientZone.Deck: part = "shrine"; break;
                default: part = "veilRift"; glow = true; break;          // the abyss
            }
            var look = new PlatformLook(zone, _def, _def.Part(part), $"{owner}.{kind}", owner,
                false, glow, label, false, 1.2f, true);
            Register(look);
        }

        private void Register(PlatformLook look)
        {
            _looks.Add(look);
            var half = _halves[look.Owner];
            look.SetLight(TintOf(half), AccentOf(half), BannerOf(half));
        }

        public void ClearLooks() { _looks.Clear(); _slotLooks.Clear(); }   // owned by the slots' own teardown

        /// <summary>The colour allegiance should read in, where that light asks.</summary>
        public Color Accent(PlayerId owner) => IsScene && _halves.TryGetValue(owner, out var h)
            ? AccentOf(h) : Palette.Highlight;

        /// <summary>Light up an owner's ley lines and/or the rift for a while, fading out.</summary>
        public void Flare(PlayerId owner, bool ley, bool rift, float leySeconds, float riftSeconds)
        {
            if (!IsScene) return;
            if (ley && leySeconds > 0f) _leyFlares[owner] = (leySeconds, leySeconds);
            if (rift && riftSeconds > 0f) _riftFlare = (riftSeconds, riftSeconds);
        }

        /// <summary>Cut every flare short.</summary>
        public void EndFlares()
        {
            _leyFlares.Clear();
            if (_riftFlare.Item1 > 0f)
            {
                _riftFlare = default;
                ApplyLights();
            }
        }

        /// <summary>What is left of a flare: 1 when it starts, 0 when it is over.</summary>
        private static float FlareOf((float, float) f) =>
            f.Item2 <= 0f ? 0f : Mathf.Clamp01(f.Item1 / f.Item2);

        // ---- derived state -----------------------------------------------------------------

        /// <summary>Point each half's light at where the field now is, and let it glide there.</summary>
        public void Apply(BattlefieldMood mood, bool animate)
        {
            _mood = mood ?? BattlefieldMood.Twilight;
            if (!IsScene) return;
            float scale = Mathf.Max(0f, _durationFactor());

            foreach (var (owner, h) in _halves)
            {
                var target = _mood.LightOf(owner);
                float duration = _def.Motion.LightChange * scale;
                if (!animate || duration <= 0f) { h.From = h.To = target; h.Progress = 1f; continue; }
                if (target != h.To)
                {
                    h.From = h.Progress >= 0.5f ? h.To : h.From;   // nearly there already → go the short way
                    h.To = target; h.Progress = 0f; h.Duration = duration;
                }
            }

            _riftTarget = RiftLevel(_mood.Rift);
            if (!animate || scale <= 0f) _riftLevel = _riftTarget;

            foreach (var (key, look) in _slotLooks)
            {
                bool occ = _mood.IsOccupied(key.Item1, key.Item2);
                look.SetOccupied(occ);
                look.HasCard = _mood.HasCard(key.Item1, key.Item2);
                if (!animate || scale <= 0f) look.Settle = occ ? 1f : 0f;
            }
            ApplyLights();
        }

        private static float RiftLevel(RiftStrength s) => s switch
        {
            RiftStrength.Faint => 0.2f, RiftStrength.Weak => 0.45f, _ => 1f,
        };

        /// <summary>One light's read, over the half's lights weighted by where it is.</summary>
        private static Color Mix(Half half, Color[] byLight)
        {
            var c = new Color(0, 0, 0, 0);
            foreach (var l in AllLights)
            {
                float w = half.Weight(l);
                if (w > 0f) c += byLight[(int)l] * w;
            }
            return c;
        }
        private Color TintOf(Half half) => Mix(half, _tints);

        /// <summary>The colour a row of lit platforms is brighter in.</summary>
        private Color AccentOf(Half half) => Mix(half, _accents);
        private Color BannerOf(Half half) => Mix(half, _banners);

        private void ApplyLights()
        {
            if (!IsScene || !_built) return;

            foreach (var (owner, h) in _halves)
            foreach (var (light, sr) in h.Ground)
            {
                bool shown = light == h.To, leaving = light == h.From && h.Progress < 1f;
                sr.gameObject.SetActive(shown || leaving);
                // The one being put away lies over the one being revealed and fades off it.
                // It changes opacity, not the light it casts.
                sr.sortingOrder = OrderGround + (shown ? 0 : 1);
                float wash = Relief ? ReliefGround : 1f;
                sr.color = new Color(wash, wash, wash, shown ? 1f : 1f - h.Progress);
            }

            foreach (var l in _looks)
            {
                var half = _halves[l.Owner];
                l.SetLight(TintOf(half), AccentOf(half), BannerOf(half));
            }

            // Props colour like the ground beside them.
            foreach (var (owner, sr, _) in _props) sr.color = TintOf(_halves[owner]);

            var own = _halves[_viewer];
            var opp = _halves[_viewer.Opponent];
            float level = Mathf.Clamp01(_riftLevel + 0.7f * FlareOf(_riftFlare));
            _rift.color = Color.Lerp(new Color(0.55f, 0.55f, 0.6f), Color.white, level);
            // The glow takes its half's accent as far as that half has turned from its base light.
            _riftGlowOwn.color = WithAlpha(Color.Lerp(Color.white, AccentOf(own), Strength(own)), 0.05f + 0.22f * level);
            _riftGlowOpp.color = WithAlpha(Color.Lerp(Color.white, AccentOf(opp), Strength(opp)), 0.05f + 0.22f * level);

            foreach (var (isOwn, light) in _riftLights)
            {
                var half = isOwn ? own : opp;
                light.color = Color.Lerp(Color.white, AccentOf(half), Strength(half));
                light.intensity = 0.25f + 0.9f * level * Strength(half);
            }
        }

        /// <summary>0 where a half shows its base light, 1 where it has fully turned to another.</summary>
        private static float Strength(Half half) => 1f - half.Weight(HalfLight.Twilight);
        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        // ---- motion --------------------------------------------------------------------

        private void Update()
        {
            if (!IsScene || !_built) return;
            float dt = Time.deltaTime;
            if (!_frozen.HasValue) _time += dt;
            bool moving = MotionEnabled && !_frozen.HasValue;
            bool lightMoved = false;

            foreach (var h in _halves.Values)
                if (h.Progress < 1f)
                {
                    h.Progress = h.Duration <= 0f ? 1f : Mathf.Min(1f, h.Progress + dt / h.Duration);
                    if (h.Progress >= 1f) h.From = h.To;
                    lightMoved = true;
                }

            if (!Mathf.Approximately(_riftLevel, _riftTarget))
            {
                float duration = _def.Motion.LightChange * Mathf.Max(0f, _durationFactor());
                _riftLevel = duration <= 0f ? _riftTarget : Mathf.MoveTowards(_riftLevel, _riftTarget, dt / duration);
                lightMoved = true;
            }

            if (_riftFlare.Item1 > 0f)
            {
                _riftFlare.Item1 = Mathf.Max(0f, _riftFlare.Item1 - dt);
                lightMoved = true;
            }
            foreach (var key in _leyFlares.Keys.ToList())
            {
                var f = _leyFlares[key]; f.Item1 -= dt;
                if (f.Item1 <= 0f) _leyFlares.Remove(key); else _leyFlares[key] = f;
            }
            if (lightMoved) ApplyLights();

            // Settling is feel too, so the slider scales it.
            float settleFactor = Mathf.Max(0f, _durationFactor());
            // How far the camera is tipped; the looks and the props turn back toward it.
            float pitch = CameraPitch();
            foreach (var l in _looks)
            {
                if (l.Bobs) l.Settle = PlatformMotion.Step(l.Settle, l.Occupied, dt,
                    _def.Motion.Settle * settleFactor);
                else l.Settle = 1f;
                float lift = l.Bobs && MotionEnabled
                    ? PlatformMotion.Lift(l.Key, _time, PlatformMotion.Ease(l.Settle), _def.Motion)
                    : 0f;
                if (l.HasCard && !l.Occupied) lift = -Mathf.Abs(lift);   // a card not seated pulls it down, not up
                l.Tick(lift, _time, dt, moving, pitch);
            }

            foreach (var (_, _, pivot) in _props)
                pivot.localRotation = Quaternion.Euler(-pitch, 0, 0);

            UpdateLeyLines();
            UpdateAmbient(MotionEnabled ? _time : 0f);
            UpdateRiftPulse(MotionEnabled ? _time : 0f);
        }

        /// <summary>The camera's tilt from straight down, in degrees; 45 when there is no camera.</summary>
        private static float CameraPitch()
        {
            var cam = Camera.main;
            return cam == null ? 45f : Vector3.Angle(cam.transform.forward, Vector3.forward);
        }

        private void UpdateLeyLines()
        {
            float t = MotionEnabled ? _time : 0f;
            Color own = AccentOf(_halves[_viewer]), opp = AccentOf(_halves[_viewer.Opponent]);
            foreach (var (owner, line, sr, depth) in _leyLines)
            {
                var color = owner == _viewer ? own : opp;
                bool lit = _mood.IsLit(owner, line);
                // A pulse travels out along the lines every 9s, reaching the deeper ones later.
                float travel = Mathf.Max(0f, 1f - Mathf.Abs(Mathf.Repeat(t / 9f, 1f) * 9f - depth * 0.6f) / 0.6f);
                float alpha = (lit ? 0.75f : 0.28f) + 0.2f * travel * (MotionEnabled ? 1f : 0f);
                if (_leyFlares.TryGetValue(owner, out var flare)) alpha = Mathf.Min(1f, alpha + 0.6f * FlareOf(flare));
                sr.color = WithAlpha(color, alpha);
            }
        }

        private void UpdateAmbient(float t)
        {
            foreach (var a in _ambient)
            {
                // Each fades in as far as its half shows the light it belongs to.
                float w = _halves[a.Owner].Weight(a.Light);
                a.Sr.gameObject.SetActive(w > 0.01f);
                if (w <= 0.01f) continue;

                float x = (Mathf.Repeat(t * a.Speed + a.Phase, 1f) - 0.5f) * a.Span;
                float y = a.Y;
                // Mirror about the middle for the far half, which is turned the other way.
                if (a.Owner != _viewer) { x = -x; y = -y; }
                float twinkle = a.Twinkle > 0f ? 0.5f + 0.5f * Mathf.Sin(t * a.Twinkle + a.Phase * 6.28f) : 1f;
                float fade = Mathf.Clamp01((0.5f - Mathf.Abs(x / a.Span)) * 6f);   // soft at the edges of the field

                var p = a.Sr.transform.localPosition;
                a.Sr.transform.localPosition = new Vector3(x, y, p.z);
                a.Sr.color = WithAlpha(a.Color, a.Alpha * w * twinkle * fade);
                if (a.Light2D != null) a.Light2D.intensity = 0.9f * w * fade;
            }
        }

        /// <summary>The rift glow breathes ±18% over 7s, and swells further while the rift flares.</summary>
        private void UpdateRiftPulse(float t)
        {
            float pulse = (1f + 0.18f * Mathf.Sin(t * Mathf.PI * 2f / 7f)) * (1f + 0.6f * FlareOf(_riftFlare));
            // Width spans the half; _riftGlowSize is the sprite's size in board units.
            var scale = new Vector3(_def.HalfSize.X / _riftGlowSize.x, RiftGlowHeight * pulse / _riftGlowSize.y, 1f);
            _riftGlowOwn.transform.localScale = scale;
            _riftGlowOpp.transform.localScale = scale;
        }

        // ---- tests ---------------------------------------------------------------------

        internal PlatformLook LookOf(PlayerId owner, SlotId slot) =>
            _slotLooks.TryGetValue((owner, slot), out var l) ? l : null;

        /// <summary>The light an owner's half is heading for.</summary>
        internal HalfLight LightShown(PlayerId owner) => _halves.TryGetValue(owner, out var h) ? h.To : HalfLight.Twilight;
        internal bool LightChanging(PlayerId owner) => _halves.TryGetValue(owner, out var h) && h.Progress < 1f;
        internal int AmbientCount => _ambient.Count;
        internal SpriteRenderer Table => _table;
        internal Transform HalfRoot(PlayerId owner) => _halves.TryGetValue(owner, out var h) ? h.Root : null;
        internal IEnumerable<Transform> PropPivots => _props.Select(p => p.Item3);

        /// <summary>Every Light2D under the board.</summary>
        internal IEnumerable<Rendering.Light2D> Lights => GetComponentsInChildren<Rendering.Light2D>(true);
    }
}

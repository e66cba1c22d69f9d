using System.Collections.Generic;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.Board;
using EltaTia.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace EltaTia.Client.Unity.Battlefield;

/// <summary>
/// The platform worn by a creature or an item: a stone block whose top deck
/// IS the card, stacked side layers below it, a heat shadow and a warm glow
/// behind it, a numeral on the deck and optionally a banner off one side.
/// </summary>
/// <remarks>
/// Highlight rims and the mark are parts of the LOOK: screen overlays over a
/// pure 3D card would have to know camera geometry to land on its canvas.
/// </remarks>
public sealed class PlatformLook : ISlotLook
{
    /// <summary>Sorting order of the heat shadow.</summary>
    public const int OrderShadow = -24;
    /// <summary>Sorting order of the warm glow - BELOW the platform.</summary>
    public const int OrderGlow = -23;
    /// <summary>Sorting order of the surface debris.</summary>
    public const int OrderDebris = -22;
    /// <summary>Base sorting order of the depth layers.</summary>
    public const int OrderLayers = -17;
    /// <summary>Sorting order of the top deck.</summary>
    public const int OrderTop = -10;
    /// <summary>Sorting order of the attack lines on top of the deck.</summary>
    public const int OrderMarks = -9;
    /// <summary>Sorting order of the banner.</summary>
    public const int OrderBanner = -8;
    /// <summary>Sorting order of the highlight rim.</summary>
    public const int OrderRim = -6;

    /// <summary>Whether the highlight shows the rim outline as well as the glow.</summary>
    public static bool ShowRim;
    private const float RimAlphaLow = 0.55f, RimAlphaHigh = 1f;
    private const float RimGrowLow = 0.05f, RimGrowHigh = 0.11f;
    private const float MarkGrow = 0.1f;
    /// <summary>Intensity of the front line and of the highlight's pulse light.</summary>
    private const float HighLightIntensity = 0.9f;
    /// <summary>Depth of the stacked side layers below the deck.</summary>
    public const float Thickness = 0.07f;
    private const int Layers = 4;
    private const float SideShade = 0.5f;
    private const float NumeralAlpha = 0.55f;
    /// <summary>Alpha of the warm glow BEHIND the platform, tinted with the accent.</summary>
    private const float GlowAlpha = 0.13f;
    /// <summary>Alpha of the stone's own heat-shadow.</summary>
    private const float ShadowAlpha = 0.55f;

    private readonly SpriteRenderer _top, _shadow, _glow, _highGlow, _front, _banner, _rim;
    private bool _highlighted;
    private Vector3 _highGlowScale;
    private readonly TMPro.TextMeshPro _mark;
    private readonly Transform _bannerPivot;
    private readonly bool _flat;
    private readonly Light2D _pulseLight;
    private readonly Material _stone;
    private float _impactSeconds;
    private float _impactDepth;
    private float _impactFlash;

    /// <inheritdoc />
    public string Key { get; }

    /// <inheritdoc />
    public PlayerId Owner { get; }

    /// <inheritdoc />
    public bool Bobs { get; }

    /// <inheritdoc />
    public float Settle { get; set; }

    /// <inheritdoc />
    public bool Occupied { get; private set; }

    /// <inheritdoc />
    public bool HasCard { get; set; }

    /// <inheritdoc />
    public Vector2 Size { get; }

    /// <inheritdoc />
    public Transform Root { get; }

    /// <summary>Every layer whose tint follows the light.</summary>
    private readonly List<SpriteRenderer> _sides = new();

    /// <summary>The surface debris and the height each one's jitter climbs above.</summary>
    private readonly List<(Transform Transform, float Phase, float Height)> _debris = new();

    /// <summary>The same debris sprites, tinted along with the layers.</summary>
    private readonly List<SpriteRenderer> _debrisRenderers = new();

    /// <summary>Whether the slot is proactively engaged: a passive one's glow and numeral go dim.</summary>
    private bool _proactive = true;

    /// <summary>How far the current blow is in; &lt;0 while at rest.</summary>
    private float _impactTime = -1f;

    private Color _accent = Color.white;

    public PlatformLook(Transform slot, BattlefieldDefinition battlefield, PartSpec part, string key,
        PlayerId owner, bool bobs, bool flat, string mark, bool banner, float markSize = 3f,
        bool markBelow = false)
    {
        Key = key;
        Owner = owner;
        // The floor shares the ground: no independent phase to de-phase.
        Bobs = bobs && !flat;
        _flat = flat;

        var root = new GameObject("Platform").transform;
        root.SetParent(slot, false);
        Root = root;

        float hoverDepth = battlefield.HoverDepth;
        _stone = BattlefieldAssets.Stone(battlefield);

        var slabSprite = BattlefieldAssets.Part(battlefield, part);
        float partScaleY = BattlefieldAssets.PartScaleY(slabSprite, part);
        Size = BattlefieldAssets.PartSize(slabSprite, part);

        // The deck IS the card: the bare sprite, depth-scaled, on top.
        _top = Renderer(root, "Top", slabSprite, new Vector3(0f, 0f, 0f), partScaleY, OrderTop, _stone);

        if (!flat)
        {
            for (int layer = Layers; layer >= 1; layer--)
                _sides.Add(Renderer(root, "Side" + layer,
                    slabSprite,
                    new Vector3(0f, 0f, Thickness * layer / Layers),
                    partScaleY, OrderLayers - layer,
                    _stone));

            _shadow = Renderer(slot, "Shadow", SpriteFactory.Glow, new Vector3(0.03f, -0.05f, hoverDepth - 0.002f), 1f, OrderShadow);
            _shadow.transform.localScale = new Vector3(Size.x * 1.08f, Size.y * 1.06f, 1f);
            _shadow.color = new Color(0f, 0f, 0f, ShadowAlpha);

            _glow = Renderer(slot, "Glow", SpriteFactory.Glow, new Vector3(0f, 0f, hoverDepth - 0.003f), 1f, OrderGlow,
                GlowMaterials.For(1.25f));
            _glow.transform.localScale = new Vector3(Size.x * 1.35f, Size.y * 1.25f, 1f);

            _highGlow = CardShapes.Glow(root, "HighlightGlow", Size, 0f, RimGrowHigh,
                Palette.Highlight, OrderGlow);
            _highGlow.transform.localPosition = new Vector3(0f, 0f, 0.001f);
            _highGlowScale = _highGlow.transform.localScale;
            _highGlow.gameObject.SetActive(false);

            // The surface débris: a handful of rock fragments scattered
            // over the deck, in the slab's own stone.
            int rocks = part.Width > 1.2f ? 4 : 3;
            for (int i = 0; i < rocks; i++)
            {
                var sprite = BattlefieldAssets.Sprite(battlefield,
                    string.Format("{0}-{1}", battlefield.Part("debris").Texture, i % 4),
                    battlefield.Part("debris").Width);
                if (sprite == null) break;
                float px = PlatformMotion.Hash01(key + "#rock" + i), py = PlatformMotion.Hash01(key + "#rockY" + i);
                float x = (px - 0.5f) * Size.x * 0.9f;
                float y = (py - 0.5f) * Size.y * 0.8f;
                // Between the side layers and the hover depth.
                float height = Thickness + (hoverDepth - Thickness) * (0.35f + 0.4f * py);
                var rock = Renderer(root, "Debris" + i, sprite, new Vector3(x, y, height),
                    1f, OrderDebris, _stone);
                _debris.Add((rock.transform, px * 10f, height));
                _debrisRenderers.Add(rock);
            }
        }

        // The front line: a glowing bar on the deck's edge, hidden until set.
        _front = Renderer(root, "FrontLine", SpriteFactory.Glow, new Vector3(0f, 0f, -0.002f), 1f, OrderMarks,
            GlowMaterials.For(1.7f));
        _front.transform.localScale = new Vector3(Size.x * 0.75f, Thickness, 1f);
        _front.gameObject.SetActive(false);

        if (!string.IsNullOrEmpty(mark))
        {
            // Below the deck, the numeral moves to the side away from the
            // board's centre line; otherwise it sits on the deck.
            float nudge = markBelow
                ? (slot.localPosition.y < 0 ? -1f : 1f) * (Size.y / 2f + MarkGrow)
                : 0f;
            _mark = SlotText.Create(root, "Mark",
                new Vector3(0f, nudge, -0.001f),
                new Vector2(Mathf.Max(Size.x, 1.2f), 0.3f), markSize, OrderMarks);
            _mark.font = CardFonts.Cinzel;
            _mark.text = mark;
        }

        // The highlight rim, just in front of the deck.
        _rim = Renderer(root, "Rim", SpriteFactory.Outline,
            new Vector3(0f, 0f, -0.004f), 1f, OrderRim,
            GlowMaterials.For(2.2f));
        _rim.drawMode = SpriteDrawMode.Sliced;
        _rim.size = Size;
        _rim.gameObject.SetActive(false);

        if (battlefield.Lighting == BattlefieldLighting.Relief)
            _pulseLight = BattlefieldAssets.PointLight(root, "PulseLight",
                Mathf.Max(Size.x, Size.y) * 1.3f, 1.2f);

        if (banner)
        {
            // The pennant hangs off the side wall facing away from the
            // board's centre, clear of the deck.
            var bannerPart = battlefield.Part("banner");
            var pennant = BattlefieldAssets.Part(battlefield, bannerPart, new Vector2(0.5f, 0f));
            if (pennant != null)
            {
                float side = slot.localPosition.x < 0 ? -1f : 1f;
                _bannerPivot = new GameObject("BannerPivot").transform;
                _bannerPivot.SetParent(root, false);
                _bannerPivot.localPosition = new Vector3(side * (Size.x / 2f + bannerPart.Width * 0.35f),
                    Size.y * MarkGrow, 0f);
                _banner = Renderer(_bannerPivot, "Banner", pennant, Vector3.zero, 1f, OrderBanner, _stone);
            }
        }
    }

    private static SpriteRenderer Renderer(Transform parent, string name, Sprite sprite, Vector3 position,
        float scaleY, int order, Material material = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.transform.localScale = new Vector3(1f, scaleY, 1f);
        var renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.sortingOrder = order;
        var shared = material != null ? material : BattlefieldAssets.Unlit;
        if (shared != null) renderer.sharedMaterial = shared;
        return renderer;
    }

    /// <inheritdoc />
    public void SetLight(Color tint, Color accent, Color bannerColor)
    {
        _accent = accent;
        // A flat platform keeps the card art nearly white.
        _top.color = _flat ? Color.Lerp(Color.white, tint, 0.15f) : tint;

        var sideColor = new Color(tint.r * SideShade, tint.g * SideShade, tint.b * SideShade, 1f);
        foreach (var side in _sides) side.color = sideColor;
        // The debris stone shades with the slabs.
        foreach (var rock in _debrisRenderers) rock.color = sideColor;
        if (_banner != null) _banner.color = bannerColor;

        ApplyAccent();
    }

    /// <summary>Paints the accent into the front line, the glow and the numeral.</summary>
    private void ApplyAccent()
    {
        _front.color = new Color(_accent.r, _accent.g, _accent.b, HighLightIntensity);
        // A passive slot's glow and numeral go dim.
        float strength = _proactive ? 1f : 0.4f;
        if (_glow != null)
            _glow.color = new Color(_accent.r, _accent.g, _accent.b, GlowAlpha * strength);

        if (_highlighted) return;
        if (_mark != null) _mark.color = new Color(_accent.r, _accent.g, _accent.b, NumeralAlpha * strength);
    }

    /// <inheritdoc />
    public void SetFrontLine(bool frontLine, bool facesUp)
    {
        _front.gameObject.SetActive(frontLine);
        _front.transform.localPosition = new Vector3(0f,
            (facesUp ? 1f : -1f) * (Size.y / 2f - 0.02f), -0.002f);
    }

    /// <inheritdoc />
    public void SetProactive(bool proactive)
    {
        _proactive = proactive;
        ApplyAccent();
    }

    /// <inheritdoc />
    public bool SetHighlight(bool on)
    {
        if (on == _highlighted) return true;
        _highlighted = on;
        _rim.gameObject.SetActive(on && ShowRim);
        if (_highGlow != null)
        {
            _highGlow.gameObject.SetActive(on);
        }
        if (on)
        {
            ShowHighlight(HighlightPulse.Value);
        }
        else
        {
            if (_mark != null)
                _mark.transform.localScale = Vector3.one;
            if (_pulseLight != null && _impactTime < 0f) _pulseLight.intensity = 0f;
            ApplyAccent();
        }
        return true;
    }

    private void ShowHighlight(float p)
    {
        var color = Palette.Highlight;
        _rim.color = new Color(color.r, color.g, color.b, Mathf.Lerp(RimAlphaLow, RimAlphaHigh, p));
        _rim.size = Size + Vector2.one * Mathf.Lerp(RimGrowLow, RimGrowHigh, p);
        if (_highGlow != null)
        {
            _highGlow.color = new Color(color.r, color.g, color.b, Mathf.Lerp(0.5f, 1f, p));
            _highGlow.transform.localScale = _highGlowScale * (1f + 0.02f * p);
        }
        if (_mark != null)
        {
            var tint = Color.Lerp(color, Color.white, 0.25f + 0.45f * p);
            _mark.color = new Color(tint.r, tint.g, tint.b, Mathf.Lerp(0.8f, 1f, p));
            _mark.transform.localScale = Vector3.one * (1f + MarkGrow * p);
        }
        if (_pulseLight != null && _impactTime < 0f)
        {
            _pulseLight.color = color;
            _pulseLight.intensity = HighLightIntensity * (0.4f + 0.6f * p);
        }
    }

    /// <summary>Whether the highlight is up right now.</summary>
    internal bool Highlighted => _highlighted;

    /// <summary>The highlight rim.</summary>
    internal SpriteRenderer Rim => _rim;

    /// <summary>The warm glow behind the platform.</summary>
    internal SpriteRenderer Glow => _glow;

    /// <summary>The highlight glow.</summary>
    internal SpriteRenderer HighlightGlow => _highGlow;

    /// <summary>The numeral.</summary>
    internal TMPro.TextMeshPro Mark => _mark;

    /// <inheritdoc />
    public void SetOccupied(bool occupied) => Occupied = occupied;

    /// <inheritdoc />
    public void Impact(float depth, float seconds, float flash)
    {
        if (seconds <= 0f || depth <= 0f) return;
        _impactTime = 0f;
        _impactSeconds = seconds;
        _impactDepth = depth;
        _impactFlash = flash;
    }

    /// <inheritdoc />
    public void EndImpact()
    {
        if (_impactTime < 0f) return;
        _impactTime = -1f;
        // No Tick follows to inherit the transient: back to the rest height.
        var position = Root.localPosition;
        Root.localPosition = new Vector3(position.x, position.y,
            Mathf.Min(position.z, 0f));
        if (_pulseLight != null && !_highlighted) _pulseLight.intensity = 0f;
    }

    /// <inheritdoc />
    public void Tick(float lift, float time, float dt, bool motion, float cameraPitch)
    {
        float transient = 0f;

        if (_impactTime >= 0f)
        {
            _impactTime += dt;
            float phase = _impactTime / _impactSeconds;
            if (phase >= 1f)
            {
                _impactTime = -1f;
                if (_pulseLight != null && !_highlighted) _pulseLight.intensity = 0f;
            }
            else
            {
                transient = _impactDepth * LandingImpact.Dip(phase);
                if (_pulseLight != null)
                {
                    _pulseLight.color = _accent;
                    _pulseLight.intensity = 1.4f * _impactFlash * (1f - phase);
                }
            }
        }

        var position = Root.localPosition;
        Root.localPosition = new Vector3(position.x, position.y, -lift + transient);

        if (motion)
            foreach (var (tr, phase, height) in _debris)
            {
                var p = tr.localPosition;
                tr.localPosition = new Vector3(p.x, p.y,
                    height + 0.012f * Mathf.Sin((time + phase) * 1.3f));
            }

        // The banner is pitched against the camera.
        if (_bannerPivot != null)
            _bannerPivot.localRotation = Quaternion.Euler(-cameraPitch, 0f, 0f);

        // Keep the pulse alive while something is selected.
        if (_highlighted)
        {
            ShowHighlight(HighlightPulse.Value);
        }
    }

    /// <summary>Whether a blow is wearing off right now.</summary>
    internal bool ImpactActive => _impactTime >= 0f;

    /// <summary>The accent colour right now.</summary>
    public Color Accent => _accent;

    /// <summary>The deck.</summary>
    internal SpriteRenderer Top => _top;

    /// <summary>The banner, if the platform has one.</summary>
    internal SpriteRenderer Banner => _banner;

    /// <summary>The pulse light, if the battlefield's lighting has one.</summary>
    internal Light2D PulseLight => _pulseLight;
}

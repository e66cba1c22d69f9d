using EltaTia.Core.Data;

namespace EltaTia.Client.Data;

/// <summary>
/// The colours of one battlefield phase - morning, twilight or night.
/// </summary>
public sealed class LightStyle
{
    public Rgb Accent { get; }
    public Rgb Tint { get; }
    public Rgb Banner { get; }

    public LightStyle(Rgb accent, Rgb tint, Rgb banner)
    {
        Accent = accent;
        Tint = tint;
        Banner = banner;
    }
}

/// <summary>
/// One textured layer of a scene, with its drawn width baked in.
/// </summary>
public sealed class PartSpec
{
    public string Texture { get; }
    public float Width { get; }
    public float Height { get; }

    /// <param name="height">Only for a tall part; 0 = square.</param>
    public PartSpec(string texture, float width, float height = 0f)
    {
        Texture = texture;
        Width = width;
        Height = height;
    }
}

/// <summary>
/// A textured prop placed at a point of the board, with its drawn height.
/// </summary>
public sealed class PropSpec
{
    public string Texture { get; }
    public Vec2 At { get; }
    public float Height { get; }

    public PropSpec(string texture, Vec2 at, float height)
    {
        Texture = texture;
        At = at;
        Height = height;
    }
}

/// <summary>
/// The battlefield's small, non-interactive motion. Defaults apply when a scene
/// states no motion of its own in battlefield.json.
/// </summary>
public sealed class BattlefieldMotion
{
    /// <summary>Peak vertical offset of the float.</summary>
    public float Bob { get; }

    /// <summary>Sine period in seconds, the minimum and the maximum.</summary>
    public float BobPeriodMin { get; }
    public float BobPeriodMax { get; }

    /// <summary>Seconds for a token to settle.</summary>
    public float Settle { get; }
    public float LightChange { get; }

    public BattlefieldMotion(float bob, float bobPeriodMin, float bobPeriodMax, float settle, float lightChange)
    {
        Bob = bob;
        BobPeriodMin = bobPeriodMin;
        BobPeriodMax = bobPeriodMax;
        Settle = settle;
        LightChange = lightChange;
    }

    /// <summary>
    /// The motion of a scene that states none.
    /// </summary>
    public static readonly BattlefieldMotion Default = new BattlefieldMotion(
        0.03f, 4, 6, 0.4f, 1.5f);
}

using System;
using System.Globalization;

namespace EltaTia.Client.Data;

/// <summary>A point or size in the client's board space.</summary>
public readonly record struct Vec2(float X, float Y)
{
    /// <summary>The point turned half a turn about the board's centre: the far side's view.</summary>
    public Vec2 Rotated180 => new Vec2(-X, -Y);
}

/// <summary>A colour from the battlefield data, each channel in 0..1.</summary>
public readonly record struct Rgb(float R, float G, float B)
{
    /// <summary>Reads "#RRGGBB"; false for anything else.</summary>
    public static bool TryParse(string text, out Rgb rgb)
    {
        rgb = default;
        if (text == null || text.Length != 7 || text[0] != '#'
            || !int.TryParse(text.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v))
            return false;
        rgb = new Rgb(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }
}

/// <summary>The light one half of the field stands in; battlefield.json names them morning, twilight and night.</summary>
public enum HalfLight { Morning, Twilight, Night }

/// <summary>A textured scene, or the plain table.</summary>
public enum BattlefieldKind { Plain, Scene }

/// <summary>How a scene's stone is lit: painted light only, or relief under point lights.</summary>
public enum BattlefieldLighting { Painted, Relief }

/// <summary>The piles and places of a side that are not slots; the board positions file names each one.</summary>
public enum ClientZone { Hand, Deck, EventSlot, Elysium, Exile }

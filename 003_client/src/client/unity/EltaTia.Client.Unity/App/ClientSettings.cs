using System;
using System.Collections.Generic;
using EltaTia.Bot;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Session;
using EltaTia.Client.Unity.Battlefield;
using EltaTia.Client.Unity.Board;
using UnityEngine;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// The game's persisted preferences (PlayerPrefs), applied on change:
/// card layout and battlefield, motion (animation speed, ambient card
/// motion, effects level, camera shake, graphics tier), computer level,
/// player name and server, the editor's project-data selection, online
/// memory (a separate PlayerPrefs sink for server-issued tokens), and the
/// desktop player's fullscreen + resolution.
/// </summary>
public sealed class ClientSettings
{
    const string SpeedKey = "eltatia.speed";
    const string ViewKey = "eltatia.view";
    const string CardLayoutKey = "eltatia.cardLayout";
    const string BattlefieldKey = "eltatia.battlefield";
    const string AmbientMotionKey = "eltatia.ambientMotion";
    const string EffectsKey = "eltatia.effects";
    const string CameraShakeKey = "eltatia.cameraShake";
    const string GraphicsKey = "eltatia.graphics";
    const string ComputerLevelKey = "eltatia.computerLevel";
    /// <summary>The shipped default server.</summary>
    public const string DefaultServer = "wss://play.cardgame.example/ws";
    const string PlayerNameKey = "eltatia.playerName";
    const string ServerKey = "eltatia.server";
    const string ProjectDataKey = "eltatia.projectData";
    const string FullscreenKey = "eltatia.fullscreen";
    const string ResolutionKey = "eltatia.screenSize";

    public AnimationSpeed Speed
    {
        get => (AnimationSpeed)Mathf.Clamp(PlayerPrefs.GetInt(SpeedKey, 0), 0, 2);
        set { PlayerPrefs.SetInt(SpeedKey, (int)value); PlayerPrefs.Save(); }
    }

    /// <summary>Multiplier for tempo-driven durations of incidental motion.</summary>
    public float DurationFactor => Speed switch
    {
        AnimationSpeed.Normal => 1f,
        AnimationSpeed.Fast => 0.5f,
        _ => 0f,
    };

    /// <summary>Default camera view for all boards.</summary>
    public CameraView StartView
    {
        get => PlayerPrefs.GetInt(ViewKey, (int)CameraView.Table) == (int)CameraView.TopDown ? CameraView.TopDown : CameraView.Table;
        set { PlayerPrefs.SetInt(ViewKey, value == CameraView.TopDown ? (int)CameraView.TopDown : (int)CameraView.Table); PlayerPrefs.Save(); }
    }

    /// <summary>Layout pick: null = built-in premium, or a data/images set name.</summary>
    public string? CardLayout
    {
        get => PlayerPrefs.HasKey(CardLayoutKey) ? PlayerPrefs.GetString(CardLayoutKey) : null;
        set { PlayerPrefs.SetString(CardLayoutKey, value ?? ""); PlayerPrefs.Save(); ApplyCardLayout(); }
    }

    public void ApplyCardLayout() => CardParts.Shared.Layout = CardLayout;

    /// <summary>Background pick: the "premium" style or a data/images set name.</summary>
    public string? Battlefield
    {
        get => PlayerPrefs.HasKey(BattlefieldKey) ? PlayerPrefs.GetString(BattlefieldKey) : null;
        set { PlayerPrefs.SetString(BattlefieldKey, value ?? ""); PlayerPrefs.Save(); }
    }

    /// <summary>Ambient card motion (breathing, spotlight glow, placement
    /// settle).</summary>
    public bool AmbientMotion
    {
        get => PlayerPrefs.GetInt(AmbientMotionKey, 1) == 1;
        set { PlayerPrefs.SetInt(AmbientMotionKey, value ? 1 : 0); PlayerPrefs.Save(); ApplyAmbientMotion(); }
    }

    public void ApplyAmbientMotion() => BattlefieldView.MotionEnabled = AmbientMotion;

    /// <summary>VFX cap (Reduced skips the expensive layers, see
    /// FxAssets.Level).</summary>
    public EffectsLevel Effects
    {
        get => (EffectsLevel)Mathf.Clamp(PlayerPrefs.GetInt(EffectsKey, 0), 0, 2);
        set { PlayerPrefs.SetInt(EffectsKey, (int)value); PlayerPrefs.Save(); ApplyEffects(); }
    }

    public bool CameraShake
    {
        get => PlayerPrefs.GetInt(CameraShakeKey, 1) == 1;
        set { PlayerPrefs.SetInt(CameraShakeKey, value ? 1 : 0); PlayerPrefs.Save(); ApplyEffects(); }
    }

    public void ApplyEffects()
    {
        FxAssets.Level = Effects;
        FxAssets.CameraShake = CameraShake;
    }

    public GraphicsQuality Graphics
    {
        get => (GraphicsQuality)Mathf.Clamp(PlayerPrefs.GetInt(GraphicsKey, (int)GraphicsQuality.High), 0, 2);
        set { PlayerPrefs.SetInt(GraphicsKey, (int)value); PlayerPrefs.Save(); ApplyGraphics(); }
    }

    public void ApplyGraphics() => GraphicsSetup.Apply(Graphics);

    public BotLevel ComputerLevel
    {
        get => (BotLevel)Mathf.Clamp(PlayerPrefs.GetInt(ComputerLevelKey, 1), 0, 2);
        set { PlayerPrefs.SetInt(ComputerLevelKey, (int)value); PlayerPrefs.Save(); }
    }

    /// <summary>Player's name for online play.</summary>
    public string PlayerName
    {
        get => PlayerPrefs.GetString(PlayerNameKey, "");
        set { PlayerPrefs.SetString(PlayerNameKey, (value ?? "").Trim()); PlayerPrefs.Save(); }
    }

    /// <summary>Server endpoint (a ws/wss URL). Falls back to the device's
    /// online.json when nothing was saved, then to the build's default.</summary>
    public string Server
    {
        get
        {
            var saved = PlayerPrefs.GetString(ServerKey, "");
            if (!string.IsNullOrWhiteSpace(saved)) return saved;
            return OnlineConfig.Server ?? DefaultServer;
        }
        set { PlayerPrefs.SetString(ServerKey, (value ?? "").Trim()); PlayerPrefs.Save(); }
    }

    public Uri? ServerUri => Uri.TryCreate(Server, UriKind.Absolute, out var uri)
        && (uri.Scheme == "ws" || uri.Scheme == "wss") ? uri : null;

    /// <summary>Editor-only data selection: on by default in the editor;
    /// a player build always reports false.</summary>
    public bool UseProjectData
    {
        get => Application.isEditor && PlayerPrefs.GetInt(ProjectDataKey, 1) == 1;
        set { PlayerPrefs.SetInt(ProjectDataKey, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    /// <summary>Desktop window mode. Defaults to the current window mode.</summary>
    public bool Fullscreen
    {
        get => PlayerPrefs.GetInt(FullscreenKey, Screen.fullScreen ? 1 : 0) == 1;
        set { PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0); PlayerPrefs.Save(); Screen.fullScreen = value; }
    }

    /// <summary>The monitor's own resolution (<b>Display.systemWidth/
    /// SystemHeight</b> = the physical panel size), falling back to
    /// Screen.currentResolution.</summary>
    public static Vector2Int NativeSize
    {
        get
        {
            var display = Display.main;
            if (display is not null && display.systemWidth > 0 && display.systemHeight > 0)
                return new Vector2Int(display.systemWidth, display.systemHeight);
            return new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height);
        }
    }

    public static readonly Vector2Int[] Resolutions =
    {
        new(1280, 720), new(1600, 900), new(1920, 1080), new(2560, 1440), new(3840, 2160),
    };

    /// <summary>The options to offer on a monitor: its native size plus
    /// every standard size it can run without upscaling, so the dropdown
    /// never offers an upscale.</summary>
    public static List<Vector2Int> ResolutionsFor(Vector2Int native)
    {
        var list = new List<Vector2Int> { native };
        foreach (var size in Resolutions)
            if (size != native && size.x <= native.x && size.y <= native.y) list.Add(size);
        return list;
    }

    /// <summary>The preferred window size, or null for "native".</summary>
    public Vector2Int? Resolution
    {
        get => ParseSize(PlayerPrefs.GetString(ResolutionKey, ""));
        set
        {
            PlayerPrefs.SetString(ResolutionKey, value is { } v ? $"{v.x}x{v.y}" : "native");
            PlayerPrefs.Save();
            ApplyScreen();
        }
    }

    /// <summary>"WIDTHxHEIGHT" → size, or null when not a size string.</summary>
    internal static Vector2Int? ParseSize(string? text)
    {
        var parts = (text ?? "").Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h)
            && w > 0 && h > 0)
            return new Vector2Int(w, h);
        return null;
    }

    /// <summary>Apply the saved mode and size (the monitor's native size
    /// unless one was chosen).</summary>
    public void ApplyScreen()
    {
        if (Application.isEditor) return; // the editor's own window and Game view own their size
        var size = Resolution ?? NativeSize;
        Screen.SetResolution(size.x, size.y, Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public IOnlineMemory OnlineMemory { get; } = new PrefsOnlineMemory();

    sealed class PrefsOnlineMemory : IOnlineMemory
    {
        public string Server { get => PlayerPrefs.GetString("eltatia.online.server", ""); set { PlayerPrefs.SetString("eltatia.online.server", value ?? ""); PlayerPrefs.Save(); } }
        public string Token { get => PlayerPrefs.GetString("eltatia.online.token", ""); set { PlayerPrefs.SetString("eltatia.online.token", value ?? ""); PlayerPrefs.Save(); } }
    }
}

// Stand-in for the Unity engine API (Application, Debug, Screen, Display, QualitySettings); not the engine.
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    /// <summary>The paths and flags the player sets before it boots the first scene.</summary>
    public static class Application
    {
        private static readonly string Base = Path.Combine(Path.GetTempPath(), "UnityStandIn");

        public static string dataPath { get; set; } = Path.Combine(Base, "Assets");
        public static string persistentDataPath { get; set; } = Path.Combine(Base, "Persistent");
        public static string streamingAssetsPath { get; set; } = Path.Combine(Base, "StreamingAssets");
        public static bool isEditor { get; set; }
        public static bool isBatchMode { get; set; }
        public static bool isPlaying { get; set; } = true;
        public static string version { get; set; } = "1.0";

        /// <summary>Raised by Quit; the player ends its loop on it.</summary>
        public static event Action quitting;

        /// <summary>Every message logged through Debug; with no handler they go to stderr.</summary>
        public static event Action<string, string, LogType> logMessageReceived;

        /// <summary>
        /// Here Quit only raises quitting, at once and on the caller's thread; in Unity it also
        /// ends the player.
        /// </summary>
        public static void Quit() => quitting?.Invoke();

        internal static void Log(string message, LogType type)
        {
            var handler = logMessageReceived;
            if (handler != null) handler(message, "", type);
            else Console.Error.WriteLine($"[{type}] {message}");
        }
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard, kept for the process.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception?.ToString(), LogType.Exception);
    }

    public struct Resolution
    {
        public int width;
        public int height;
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; }
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080 };

        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            // Here width, height and fullScreen change at once, while Unity applies a resolution
            // change after the current frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreen = mode != FullScreenMode.Windowed;
        }
    }

    public sealed class Display
    {
        public static Display main { get; set; } = new Display();
        public int systemWidth { get; set; } = 1920;
        public int systemHeight { get; set; } = 1080;
    }

    public enum AnisotropicFiltering { Disable, Enable, ForceEnable }

    public static class QualitySettings
    {
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
    }
}

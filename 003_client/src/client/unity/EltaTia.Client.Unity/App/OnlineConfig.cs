using System;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EltaTia.Client.Unity.App;

/// <summary>
/// The device's online.json, shipped in StreamingAssets: connection config
/// for a player build. Carries only the server address — there are no
/// shared secrets. Seeds ClientSettings.Server when the player has saved
/// nothing of their own.
/// </summary>
public static class OnlineConfig
{
    static bool _read;
    static string? _server;

    /// <summary>The device config's server, or null when absent.</summary>
    public static string? Server
    {
        get
        {
            if (_read) return _server;
            // The flag is set before reading, so a missing or broken file is checked and logged
            // only once.
            _read = true;
            try
            {
                var file = Path.Combine(Application.streamingAssetsPath, "online.json");
                if (File.Exists(file))
                    _server = (string?)JObject.Parse(File.ReadAllText(file))["server"];
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException || e is InvalidCastException)
            {
                Debug.LogWarning("EltaTia: online.json could not be read: " + e.Message);
            }
            return _server;
        }
    }
}

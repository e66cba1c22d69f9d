// Stand-in for the Unity engine API (PlayerPrefs); not the engine.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Preferences kept in <c>PlayerPrefs.json</c> under <see cref="Application.persistentDataPath"/>:
    /// <c>{"ints":{key:n}, "strings":{key:"s"}}</c>. Read when first used (again when the
    /// persistent folder changes), written by Save.</summary>
    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static Store _store;
        private static string _file;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Current
        {
            get
            {
                if (_store != null && _file == FilePath) return _store;
                _file = FilePath;
                _store = File.Exists(_file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(_file)) : new Store();
                return _store;
            }
        }

        public static int GetInt(string key, int defaultValue = 0) => Current.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Current.strings.TryGetValue(key, out var v) ? v : defaultValue;

        public static void SetInt(string key, int value) { Remove(key); Current.ints[key] = value; }
        public static void SetString(string key, string value) { Remove(key); Current.strings[key] = value ?? ""; }

        public static bool HasKey(string key) =>
            Current.ints.ContainsKey(key) || Current.strings.ContainsKey(key);

        private static void Remove(string key)
        {
            Current.ints.Remove(key);
            Current.strings.Remove(key);
        }

        /// <summary>
        /// Unlike Unity, which also writes the preferences to disk on quit and keeps them in the
        /// platform's own store, this stub writes only when Save is called, and writes to a JSON
        /// file.
        /// </summary>
        public static void Save()
        {
            var store = Current;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

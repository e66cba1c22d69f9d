// Stand-in for the Unity engine API (Resources); not the engine. Loads from a folder on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// <c>Load&lt;T&gt;("a/b")</c> looks in <see cref="Folder"/> for <c>a/b.&lt;ext&gt;</c>:
    /// text assets from .json .txt .csv .xml .bytes .md; textures and sprites from .png .jpg .jpeg
    /// (size read from the file, pixels blank); fonts from .ttf .otf; materials from .mat; shaders from
    /// .shader .shadergraph (placeholders). A ScriptableObject of type T comes from <c>a/b.asset.json</c>,
    /// a JSON object naming T's fields:
    /// <code>{ "german": "Text/german.json", "cardFiles": ["../../Data/Cards/*.json"], "count": 3 }</code>
    /// A string value for a field of an engine object type (TextAsset, Texture2D, ...) is a file path,
    /// relative to the .asset.json file; in an array or list field, a path may end in a pattern such
    /// as <c>*.json</c> (its files in name order). Other values (strings, numbers, booleans) are set as
    /// they are. A path that names no file leaves the field null. The same asset loads once.
    /// </summary>
    public static class Resources
    {
        /// <summary>The resources folder; the player sets it before it boots the first scene.</summary>
        public static string Folder { get; set; }

        private static readonly Dictionary<(string, Type), Object> Loaded = new Dictionary<(string, Type), Object>();

        private static readonly string[] TextExtensions = { ".json", ".txt", ".csv", ".xml", ".bytes", ".md" };
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };

        public static T Load<T>(string path) where T : Object
        {
            if (string.IsNullOrEmpty(Folder)) return null;
            string full = Path.GetFullPath(Path.Combine(Folder, path));
            if (Loaded.TryGetValue((full, typeof(T)), out var cached) && cached != null) return (T)cached;
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            string stem = Path.GetFileName(full);
            Object found = null;
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(T)))
            {
                var description = full + ".asset.json";
                if (File.Exists(description)) found = FromDescription(description, typeof(T));
            }
            else
            {
                foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                    found = FromFile(file, typeof(T));
                    if (found != null) break;
                }
            }
            Loaded[(full, typeof(T))] = found;
            return (T)found;
        }

        /// <summary>Forgets the loaded assets: the next Load reads the files again.</summary>
        public static void UnloadUnusedAssets() => Loaded.Clear();

        private static Object FromFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object made = null;
            if (type.IsAssignableFrom(typeof(TextAsset)) && TextExtensions.Contains(ext))
                made = new TextAsset(File.ReadAllText(file));
            else if ((type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(Sprite)) && ImageExtensions.Contains(ext))
            {
                var tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(file))) return null;
                tex.name = name;
                made = type == typeof(Sprite)
                    ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f))
                    : tex;
            }
            else if (type == typeof(Font) && (ext == ".ttf" || ext == ".otf")) made = new Font();
            else if (type == typeof(Material) && ext == ".mat") made = new Material((Shader)null);
            else if (type == typeof(Shader) && (ext == ".shader" || ext == ".shadergraph")) made = new Shader();
            if (made != null) made.name = name;
            return made;
        }

        private static Object FromDescription(string description, Type type)
        {
            var asset = ScriptableObject.CreateInstance(type);
            asset.name = Path.GetFileName(description).Replace(".asset.json", "");
            string baseDir = Path.GetDirectoryName(description);
            using var doc = JsonDocument.Parse(File.ReadAllText(description));
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var field = type.GetField(prop.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) throw new InvalidDataException($"{description}: {type.Name} has no field '{prop.Name}'");
                field.SetValue(asset, Value(prop.Value, field.FieldType, baseDir));
            }
            return asset;
        }

        private static object Value(JsonElement json, Type type, string baseDir)
        {
            var element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element != null)
            {
                var items = new List<object>();
                foreach (var item in json.EnumerateArray())
                {
                    if (typeof(Object).IsAssignableFrom(element) && item.ValueKind == JsonValueKind.String)
                        items.AddRange(Files(baseDir, item.GetString()).Select(f => FromFile(f, element)));
                    else items.Add(Value(item, element, baseDir));
                }
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return type.IsArray ? array : Activator.CreateInstance(type, array);
            }
            if (json.ValueKind == JsonValueKind.Null) return null;
            if (typeof(Object).IsAssignableFrom(type))
            {
                var file = Path.GetFullPath(Path.Combine(baseDir, json.GetString()));
                return File.Exists(file) ? FromFile(file, type) : null;
            }
            if (type.IsEnum) return Enum.Parse(type, json.GetString());
            return JsonSerializer.Deserialize(json.GetRawText(), type);
        }

        private static IEnumerable<string> Files(string baseDir, string path)
        {
            var full = Path.GetFullPath(Path.Combine(baseDir, path));
            var name = Path.GetFileName(full);
            if (!name.Contains('*')) return File.Exists(full) ? new[] { full } : Array.Empty<string>();
            var dir = Path.GetDirectoryName(full);
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir, name).OrderBy(f => f, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
        }
    }
}

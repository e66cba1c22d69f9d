using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EltaTia.Core.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Data;

/// <summary>
/// The texts the client shows, by key, in one language:
/// <c>{ "schemaVersion": 1, "language": "de", "texts": { "key": "text", … } }</c>.
/// A text's arguments are filled in by position: {0}, {1}, …
/// </summary>
public sealed class TextTable
{
    public const int SchemaVersion = 1;

    private readonly Dictionary<string, string> _texts;

    private TextTable(Dictionary<string, string> texts)
    {
        _texts = texts;
    }

    /// <exception cref="DataValidationException">The table is not readable.</exception>
    public static TextTable Load(string json)
    {
        var errors = new List<string>();
        JObject root = null;
        try { root = JObject.Parse(json ?? ""); }
        catch (JsonException e) { errors.Add("text table: invalid JSON: " + e.Message); }
        if (root == null) throw new DataValidationException(errors);

        if ((int?)root["schemaVersion"] != SchemaVersion)
            errors.Add("text table: schemaVersion must be " + SchemaVersion + ".");
        if (string.IsNullOrEmpty((string)root["language"])) errors.Add("text table: 'language' is missing.");
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root["texts"] is JObject entries)
        {
            foreach (var p in entries.Properties())
                if (p.Value.Type == JTokenType.String) texts[p.Name] = (string)p.Value;
                else errors.Add("text table: '" + p.Name + "' must be a text.");
        }
        else errors.Add("text table: 'texts' must be an object.");

        if (errors.Count > 0) throw new DataValidationException(errors);
        return new TextTable(texts);
    }

    public bool Has(string key) => key != null && _texts.ContainsKey(key);

    /// <summary>The text with its arguments filled in; the key itself when the table lacks it.</summary>
    public string Get(string key, params object[] args)
    {
        if (key == null || !_texts.TryGetValue(key, out var text)) return key ?? "";
        return args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }

    /// <summary>The keys, of those given, that the table lacks.</summary>
    public IEnumerable<string> Missing(IEnumerable<string> keys) => keys.Where(k => !Has(k)).Distinct().ToList();
}

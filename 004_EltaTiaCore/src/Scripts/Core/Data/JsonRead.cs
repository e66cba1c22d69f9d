/*
 * Reads typed values from Newtonsoft JObjects and reports problems to a DataErrorSink under a
 * DataContext instead of throwing. Each reader returns null on failure so callers can keep
 * validating other fields. Every Read method treats an absent key and a JSON null the same way:
 * this is an error only when `required` is set, and otherwise yields a silent null. A wrong token
 * type is an error whether or not the field is required. The string-context overloads run the
 * sink-based version against a fresh sink and append its message texts to a plain list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Core.Data
{
    /// <summary>
    /// JSON 読込の共有ヘルパ（共通契約 v0.2 §11.6）。欠落・型不一致の意味付けは呼出し側。
    /// 値取得は Newtonsoft の既定パーサに任せる（既存方針「最小依存」）。
    /// レガシー string errors オーバロードはアダプタ。
    /// </summary>
    internal static class JsonRead
    {
        public static JObject ParseRoot(string json, DataContext ctx, DataErrorSink errors)
        {
            if (json == null) { errors.Add(ctx, "document is null."); return null; }
            try
            {
                // JToken.Parse also accepts arrays and scalars, so a root that is not an object
                // has to be rejected explicitly.
                if (JToken.Parse(json) is JObject o) return o;
                errors.Add(ctx, "root must be a JSON object.");
            }
            catch (JsonException e)
            {
                // Malformed text becomes an error carrying the parser's message, so the caller
                // gets null rather than an exception.
                errors.Add(ctx, "invalid JSON: " + e.Message);
            }
            return null;
        }

        public static string ReadString(JObject o, string name, DataContext ctx, DataErrorSink errors, bool required)
        {
            var t = o[name];
            // The indexer gives null for an absent key, while an explicit JSON null is a Null
            // token; both count as missing.
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required) errors.Add(ctx, $"missing '{name}'.", DataPath.Prop(name));
                return null;
            }
            // Numbers are not coerced, so 5 is rejected where "5" is accepted.
            if (t.Type != JTokenType.String) { errors.Add(ctx, $"'{name}' must be a string.", DataPath.Prop(name)); return null; }
            return (string)t;
        }

        public static int? ReadInt(JObject o, string name, DataContext ctx, DataErrorSink errors, bool required)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required) errors.Add(ctx, $"missing '{name}'.", DataPath.Prop(name));
                return null;
            }
            // A value written as 3.0 is a Float token and is rejected even though it is whole.
            if (t.Type != JTokenType.Integer) { errors.Add(ctx, $"'{name}' must be an integer.", DataPath.Prop(name)); return null; }
            try
            {
                long v = (long)t;                      // long に収まらない整数はキャストで OverflowException
                // For example, 3000000000 fits in a long but exceeds 2147483647, so it is reported
                // as out of range.
                if (v < int.MinValue || v > int.MaxValue)
                { errors.Add(ctx, $"'{name}' is out of range.", DataPath.Prop(name)); return null; }
                return (int)v;
            }
            catch (OverflowException)
            { errors.Add(ctx, $"'{name}' is out of range.", DataPath.Prop(name)); return null; }
        }

        public static bool? ReadBool(JObject o, string name, DataContext ctx, DataErrorSink errors, bool required)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required) errors.Add(ctx, $"missing '{name}'.", DataPath.Prop(name));
                return null;
            }
            if (t.Type != JTokenType.Boolean) { errors.Add(ctx, $"'{name}' must be true or false.", DataPath.Prop(name)); return null; }
            return (bool)t;
        }

        public static JArray ReadArray(JObject o, string name, DataContext ctx, DataErrorSink errors, bool required)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required) errors.Add(ctx, $"missing '{name}'.", DataPath.Prop(name));
                return null;
            }
            // The type test is made on the token's runtime class, and a match returns the same
            // JArray instance.
            if (!(t is JArray a)) { errors.Add(ctx, $"'{name}' must be an array.", DataPath.Prop(name)); return null; }
            return a;
        }

        public static JObject ReadObject(JObject o, string name, DataContext ctx, DataErrorSink errors, bool required)
        {
            var t = o[name];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required) errors.Add(ctx, $"missing '{name}'.", DataPath.Prop(name));
                return null;
            }
            if (!(t is JObject obj)) { errors.Add(ctx, $"'{name}' must be an object.", DataPath.Prop(name)); return null; }
            return obj;
        }

        /// <summary>未知フィールドは警告して無視する（互換性、契約 §15.5）。</summary>
        public static void WarnUnknown(JObject o, ICollection<string> known, DataContext ctx, DataErrorSink warnings)
        {
            // Each property not in `known` gives one warning. Matching uses the collection's own
            // Contains, so a default HashSet compares names case-sensitively.
            foreach (var p in o.Properties())
                if (!known.Contains(p.Name))
                    warnings.Add(ctx, $"unknown field '{p.Name}' ignored.", DataPath.Prop(p.Name));
        }

        // --- レガシー string errors アダプタ ---
        private static T Legacy<T>(string ctx, List<string> errors, Func<DataContext, DataErrorSink, T> read)
        {
            // Each adapter call gets a fresh sink. Only its message texts reach the caller's list
            // and the structured details are dropped.
            var sink = new DataErrorSink();
            var root = DataContext.Legacy(ctx);
            var result = read(root, sink);
            errors.AddRange(sink.Texts);
            return result;
        }

        public static JObject ParseRoot(string json, string ctx, List<string> errors)
            => Legacy(ctx, errors, (c, s) => ParseRoot(json, c, s));
        public static string ReadString(JObject o, string name, string ctx, List<string> errors, bool required)
            => Legacy(ctx, errors, (c, s) => ReadString(o, name, c, s, required));
        public static int? ReadInt(JObject o, string name, string ctx, List<string> errors, bool required)
            => Legacy(ctx, errors, (c, s) => ReadInt(o, name, c, s, required));
        public static bool? ReadBool(JObject o, string name, string ctx, List<string> errors, bool required)
            => Legacy(ctx, errors, (c, s) => ReadBool(o, name, c, s, required));
        public static JArray ReadArray(JObject o, string name, string ctx, List<string> errors, bool required)
            => Legacy(ctx, errors, (c, s) => ReadArray(o, name, c, s, required));
        public static void WarnUnknown(JObject o, ICollection<string> known, string ctx, List<string> warnings)
            => Legacy<object>(ctx, warnings, (c, s) => { WarnUnknown(o, known, c, s); return null; });

        /// <summary>enum を名前でのみ解釈する（数値文字列・未定義値は不可）。</summary>
        public static bool TryParseEnumName<T>(string text, out T value) where T : struct
            => TryParseEnumName(text, false, out value);

        public static bool TryParseEnumName<T>(string text, bool ignoreCase, out T value) where T : struct
        {
            // `value` is reset to default on every failure path, so callers never see a partial
            // result.
            value = default;
            // The first character must be a letter, so numeric strings such as "1" or "-1", and
            // leading spaces, fail before Enum.TryParse can accept them. IsDefined then rejects
            // parsed values that are not declared members, such as comma-joined names combining to
            // an undeclared value.
            if (string.IsNullOrEmpty(text) || !char.IsLetter(text[0])) return false;
            return Enum.TryParse(text, ignoreCase, out value) && Enum.IsDefined(typeof(T), value);
        }
    }
}

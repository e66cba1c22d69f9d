using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Text
{
    /// <summary>
    /// Small helpers the text generator needs: template filling, casing,
    /// English word forms and reading JSON values. Numbers are written with
    /// the invariant culture.
    /// </summary>
    internal static class TextUtil
    {
        public const string Unknown = "[?]";

        private static readonly Regex Placeholder = new Regex(@"\{([A-Za-z0-9_]+)\}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Every {name} in the template replaced by what value returns. A null
        /// from the resolver leaves "[?]".
        /// </summary>
        public static string Fill(string template, Func<string, string> value)
        {
            if (template == null) return Unknown;
            return Placeholder.Replace(template, m => value(m.Groups[1].Value) ?? Unknown);
        }

        /// <summary>
        /// The template is taken line by line. A line with a placeholder that
        /// resolved to nothing is left out; every other line is filled, split
        /// again on line breaks, trimmed at the end, and kept if not empty.
        /// </summary>
        public static string FillLines(string template, Func<string, string> value)
        {
            if (template == null) return Unknown;
            var lines = new List<string>();
            foreach (var sourceLine in template.Split('\n'))
            {
                var drop = false;
                var filled = Placeholder.Replace(sourceLine, m =>
                {
                    var v = value(m.Groups[1].Value);
                    if (v == null) drop = true;
                    return v ?? "";
                });
                if (drop) continue;
                // A filled value may itself span several lines.
                foreach (var line in filled.Split('\n'))
                {
                    var kept = line.TrimEnd();
                    if (kept.Length > 0) lines.Add(kept);
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// The placeholders a template names, in order of appearance.
        /// </summary>
        public static IReadOnlyList<string> Placeholders(string template) =>
            template == null ? new string[0] : Placeholder.Matches(template).Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        public static string Capitalize(string text)
        {
            if (string.IsNullOrEmpty(text) || !char.IsLower(text[0])) return text;
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// The first letter lowered when the text opens as a sentence (an
        /// uppercase letter followed by a lowercase one). Other text comes back
        /// unchanged, so an acronym such as "AT" does not become "aT".
        /// </summary>
        public static string Decapitalize(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < 2 ||
                !char.IsUpper(text[0]) || !char.IsLower(text[1])) return text;
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        public static string StripPeriod(string text) =>
            text != null && text.EndsWith(".", StringComparison.Ordinal) ? text.Substring(0, text.Length - 1) : text;

        public static string Article(string following) =>
            following.Length > 0 && "AEIOUaeiou".IndexOf(following[0]) >= 0 ? "an" : "a";

        public static string Plural(string noun)
        {
            if (string.IsNullOrEmpty(noun)) return noun;
            return noun.EndsWith("sh", StringComparison.Ordinal) || noun.EndsWith("ch", StringComparison.Ordinal) ||
                   noun.EndsWith("s", StringComparison.Ordinal) || noun.EndsWith("x", StringComparison.Ordinal)
                ? noun + "es"
                : noun + "s";
        }

        public static string JoinList(IReadOnlyList<string> items)
        {
            if (items.Count == 0) return "";
            if (items.Count == 1) return items[0];
            return string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
        }

        /// <summary>
        /// One space before each uppercase letter that opens a new word, and
        /// none inside a run of capitals: "discardYourHand" becomes
        /// "discard Your Hand".
        /// </summary>
        public static string SplitCamelCase(string name)
        {
            if (string.IsNullOrEmpty(name)) return Unknown;
            var sb = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (i > 0 && char.IsUpper(c) &&
                    (char.IsLower(name[i - 1]) || (char.IsUpper(name[i - 1]) && i + 1 < name.Length && char.IsLower(name[i + 1]))))
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string Number(long n) => n.ToString(CultureInfo.InvariantCulture);

        public static string Times(long n) =>
            n == 1 ? "once" : n == 2 ? "twice" : Number(n) + " times";

        public static string Ordinal(long n)
        {
            switch (n)
            {
                case 1: return "First";
                case 2: return "Second";
                case 3: return "Third";
                case 4: return "Fourth";
                case 5: return "Fifth";
                default: return Number(n) + "th";
            }
        }

        public static string Str(JToken token) => token is JValue v && v.Type == JTokenType.String ? (string)v : null;

        public static long? Int(JToken token) => token is JValue v && v.Type == JTokenType.Integer ? (long)v : (long?)null;

        public static bool? Bool(JToken token) => token is JValue v && v.Type == JTokenType.Boolean ? (bool)v : (bool?)null;

        /// <summary>
        /// An integer, or {const:n}.
        /// </summary>
        public static long? Const(JToken expr)
        {
            var n = Int(expr);
            if (n != null) return n;
            return expr is JObject o && o.Count == 1 && o["const"] != null ? Int(o["const"]) : null;
        }

        /// <summary>
        /// The name behind {stat:"rank",of:x}, else null.
        /// </summary>
        public static string RankOf(JToken expr)
        {
            return expr is JObject o && o.Count == 2 && Str(o["stat"]) == "rank" ? Str(o["of"]) : null;
        }
    }
}

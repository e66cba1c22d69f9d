using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Storage
{
    /// <summary>
    /// Writes card JSON with a two-space indent. A container is written on one line
    /// when that line stays within <see cref="MaxLineLength"/> characters (excluding the
    /// line terminator) and is expanded over several lines otherwise. Scalars are never
    /// broken and may exceed the limit. The top-level <c>cards</c> and <c>keywords</c>
    /// arrays are always expanded.
    /// <para>
    /// The text ends with exactly one newline. <see cref="DetectNewline"/> picks Unix
    /// newlines unless the file being replaced already uses Windows ones.
    /// </para>
    /// </summary>
    public static class CardJsonWriter
    {
        /// <summary>
        /// The longest line length, in characters excluding the terminator, the layout
        /// targets. A line only exceeds this when it holds a scalar that is too long on its own.
        /// </summary>
        public const int MaxLineLength = 140;

        private const string Indent = "  ";

        /// <summary>
        /// Renders <paramref name="root"/> with the given line terminator
        /// (<c>"\n"</c> or <c>"\r\n"</c>). A root object and the top-level <c>cards</c>
        /// / <c>keywords</c> arrays are always expanded; other containers are kept inline
        /// when they fit the <see cref="MaxLineLength"/> limit.
        /// </summary>
        public static string Write(JToken root, string newline)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (newline == null) throw new ArgumentNullException(nameof(newline));
            var sb = new StringBuilder();
            if (root is JObject obj)
                WriteExpandedObject(sb, obj, 0, string.Empty, string.Empty, newline, true);
            else
                WriteValue(sb, root, 0, string.Empty, string.Empty, newline);
            sb.Append(newline);
            return sb.ToString();
        }

        /// <summary>
        /// The newline style to write with: Windows if the existing file content
        /// uses <c>\r\n</c>, Unix otherwise (including for a file being created).
        /// </summary>
        public static string DetectNewline(string? existingText)
        {
            return existingText != null && existingText.Contains("\r\n")
                ? "\r\n"
                : "\n";
        }

        /// <summary>
        /// Writes <paramref name="value"/> as it appears after <paramref name="prefix"/> (the text
        /// that introduces it on its line, such as a property name) with
        /// <paramref name="suffix"/> - the text that closes it - trailing it: inline when it is a
        /// scalar or the whole line stays within <see cref="MaxLineLength"/>, expanded otherwise.
        /// </summary>
        private static void WriteValue(StringBuilder sb, JToken value, int level, string prefix, string suffix, string newline)
        {
            string single = Inline(value);
            if (!(value is JContainer) || level * Indent.Length + prefix.Length + single.Length + suffix.Length <= MaxLineLength)
            {
                sb.Append(single);
                return;
            }
            if (value is JObject obj)
                WriteExpandedObject(sb, obj, level, prefix, suffix, newline, false);
            else
                WriteExpandedArray(sb, (JArray)value, level, newline, false);
        }

        private static void WriteExpandedObject(StringBuilder sb, JObject obj, int level, string prefix, string suffix, string newline, bool isRoot)
        {
            if (obj.Count == 0)
            {
                sb.Append("{}");
                return;
            }
            sb.Append('{').Append(newline);
            int index = 0;
            foreach (JProperty prop in obj.Properties())
            {
                index++;
                bool last = index == obj.Count;
                string comma = last ? string.Empty : ",";
                string key = Quote(prop.Name) + ": ";
                AppendIndent(sb, level + 1);
                sb.Append(key);
                if (isRoot && prop.Value is JArray arr && (prop.Name == "cards" || prop.Name == "keywords"))
                    WriteExpandedArray(sb, arr, level + 1, newline, true);
                else
                    WriteValue(sb, prop.Value, level + 1, key, comma, newline);
                sb.Append(comma).Append(newline);
            }
            AppendIndent(sb, level);
            sb.Append('}');
        }

        /// <summary>
        /// Writes <paramref name="array"/> with each element on its own line at
        /// <paramref name="level"/> + 1. When <paramref name="forceBlankLines"/> is set (the
        /// top-level <c>cards</c> / <c>keywords</c> arrays) and any element does not fit inline
        /// on its line, a blank line is written between the elements.
        /// </summary>
        private static void WriteExpandedArray(StringBuilder sb, JArray array, int level, string newline, bool forceBlankLines)
        {
            if (array.Count == 0)
            {
                sb.Append("[]");
                return;
            }
            bool padBlankLines = false;
            if (forceBlankLines)
            {
                for (int i = 0; i < array.Count && !padBlankLines; i++)
                {
                    int suffixLen = i < array.Count - 1 ? 1 : 0;
                    padBlankLines = (level + 1) * Indent.Length + Inline(array[i]).Length + suffixLen > MaxLineLength;
                }
            }
            sb.Append('[').Append(newline);
            for (int i = 0; i < array.Count; i++)
            {
                bool lastItem = i == array.Count - 1;
                string comma = lastItem ? string.Empty : ",";
                AppendIndent(sb, level + 1);
                WriteValue(sb, array[i], level + 1, string.Empty, comma, newline);
                sb.Append(comma).Append(newline);
                if (padBlankLines && !lastItem)
                    sb.Append(newline);
            }
            AppendIndent(sb, level);
            sb.Append(']');
        }

        private static string Inline(JToken value)
        {
            StringBuilder sb = new StringBuilder();
            AppendInline(sb, value);
            return sb.ToString();
        }

        /// <summary>JSON on a single line: empty containers collapse, others are padded with one space inside the brackets.</summary>
        private static void AppendInline(StringBuilder sb, JToken value)
        {
            switch (value)
            {
                case JObject obj:
                    if (obj.Count == 0)
                    {
                        sb.Append("{}");
                        return;
                    }
                    sb.Append("{ ");
                    bool first = true;
                    foreach (JProperty prop in obj.Properties())
                    {
                        if (!first)
                            sb.Append(", ");
                        first = false;
                        sb.Append(Quote(prop.Name)).Append(": ");
                        AppendInline(sb, prop.Value);
                    }
                    sb.Append(" }");
                    return;
                case JArray arr:
                    if (arr.Count == 0)
                    {
                        sb.Append("[]");
                        return;
                    }
                    sb.Append("[ ");
                    for (int i = 0; i < arr.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(", ");
                        AppendInline(sb, arr[i]);
                    }
                    sb.Append(" ]");
                    return;
                case JValue val:
                    sb.Append(val.ToString(Formatting.None));
                    return;
                default:
                    throw new NotSupportedException("Unsupported JSON token " + value.Type + ".");
            }
        }

        private static string Quote(string text)
        {
            return JsonConvert.ToString(text);
        }

        private static void AppendIndent(StringBuilder sb, int level)
        {
            for (int i = 0; i < level; i++)
                sb.Append(Indent);
        }
    }
}

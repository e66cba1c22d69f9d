/*
 * Turns locations in a JSON tree into path strings and back, and follows a path to the token it
 * names. Append writes one segment at a time, Parse reads a string back into segments, Parent
 * splits with Parse and rebuilds the prefix with Append, and Resolve walks Parse's segments
 * through objects and arrays. Strings built by Append parse back to the same segments, because
 * Parse accepts the plain, bracket-quoted and index forms that Append writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Documents
{
    /// <summary>
    /// Addresses a location inside a <see cref="WorkspaceFile"/>'s document as a string: the root is the empty
    /// path, each property appends <c>.name</c> (or <c>['name']</c> when the name is not a plain identifier), and
    /// each element appends <c>[index]</c>.
    /// </summary>
    public static class JsonPath
    {
        /// <summary>The empty path, addressing <see cref="WorkspaceFile.Root"/> itself.</summary>
        public const string Root = "";

        public static string Property(string parent, string name) => Append(parent, JsonPathSegment.ForProperty(name));

        public static string Index(string parent, int index) => Append(parent, JsonPathSegment.ForIndex(index));

        public static string Append(string parent, JsonPathSegment segment)
        {
            // A null parent is taken as the root, so a path can start from null.
            parent = parent ?? Root;
            if (segment.IsIndex)
                return parent + "[" + segment.Index.ToString(CultureInfo.InvariantCulture) + "]";

            string name = segment.PropertyName;
            // Plain names use the dot form, with no dot at the root: Property("", "cards") gives
            // "cards", Property("cards[2]", "id") gives "cards[2].id", and "my name" gives
            // "cards[2]['my name']".
            if (IsPlain(name))
                return parent.Length == 0 ? name : parent + "." + name;

            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again: a'b becomes ['a\'b'], which ReadQuoted reads back as
            // a'b.
            return parent + "['" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "']";
        }

        private static bool IsPlain(string name)
        {
            // An empty name is never plain, since the dot form would add nothing at the root or
            // leave a trailing dot; it is written as [''].
            if (string.IsNullOrEmpty(name))
                return false;
            foreach (char ch in name)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                    return false;
            }
            return true;
        }

        /// <summary>The token at <paramref name="path"/>, or null when nothing there exists.</summary>
        public static JToken Resolve(JToken root, string path)
        {
            if (root == null)
                throw new ArgumentNullException(nameof(root));

            JToken token = root;
            foreach (JsonPathSegment segment in Parse(path))
            {
                if (segment.IsIndex)
                {
                    // A non-array or an index past the end ends the walk with null rather than
                    // throwing.
                    if (token is not JArray array || segment.Index >= array.Count)
                        return null;
                    token = array[segment.Index];
                    continue;
                }

                if (token is not JObject obj)
                    return null;
                // Lookup is case-sensitive; a property holding JSON null yields a JValue, so only
                // a missing property returns null here.
                token = obj.Property(segment.PropertyName, StringComparison.Ordinal)?.Value;
                if (token == null)
                    return null;
            }
            return token;
        }

        /// <summary>
        /// Splits the last segment off <paramref name="path"/>: the enclosing location's path and the last
        /// segment, which says whether the container is addressed as a property or an element of an array.
        /// </summary>
        public static string Parent(string path, out JsonPathSegment last)
        {
            IReadOnlyList<JsonPathSegment> segments = Parse(path);
            if (segments.Count == 0)
                throw new ArgumentException("The root path has no parent.", nameof(path));

            last = segments[segments.Count - 1];
            string parent = Root;
            // The prefix is rebuilt through Append, so its form is canonical whatever the input
            // used: Parent("['a'].b", out last) returns "a" with last naming b.
            for (int i = 0; i < segments.Count - 1; i++)
                parent = Append(parent, segments[i]);
            return parent;
        }

        /// <summary>Splits a path string back into its segments, for addressing a container's children directly.</summary>
        public static IReadOnlyList<JsonPathSegment> Parse(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            var segments = new List<JsonPathSegment>();
            int i = 0;
            while (i < path.Length)
            {
                char c = path[i];
                if (c == '[')
                {
                    i++;
                    if (i < path.Length && (path[i] == '\'' || path[i] == '"'))
                    {
                        segments.Add(JsonPathSegment.ForProperty(ReadQuoted(path, ref i)));
                    }
                    else
                    {
                        int end = i;
                        while (end < path.Length && path[end] >= '0' && path[end] <= '9')
                            end++;
                        // NumberStyles.None takes bare digits only; an empty index such as "[]",
                        // or one too large for int such as "[99999999999]", is rejected.
                        if (end == i || !int.TryParse(path.Substring(i, end - i), NumberStyles.None,
                            CultureInfo.InvariantCulture, out int index))
                            throw Malformed(path);
                        segments.Add(JsonPathSegment.ForIndex(index));
                        i = end;
                    }
                    if (i >= path.Length || path[i] != ']')
                        throw Malformed(path);
                    i++;
                }
                else
                {
                    // A dot may only follow an earlier segment, and an undotted name may only
                    // start the path: "a.b" and "a[0].b" parse, while ".a" and "[0]a" are
                    // rejected.
                    if (c == '.')
                    {
                        if (segments.Count == 0)
                            throw Malformed(path);
                        i++;
                    }
                    else if (segments.Count != 0)
                    {
                        throw Malformed(path);
                    }
                    int end = i;
                    while (end < path.Length && path[end] != '.' && path[end] != '[' && path[end] != ']')
                        end++;
                    // An empty name, as in "a..b" or "a.", or a name running into a stray ']' is
                    // rejected.
                    if (end == i || (end < path.Length && path[end] == ']'))
                        throw Malformed(path);
                    segments.Add(JsonPathSegment.ForProperty(path.Substring(i, end - i)));
                    i = end;
                }
            }
            return segments;
        }

        private static string ReadQuoted(string path, ref int i)
        {
            // Entered with i on the opening quote; leaves it just past the closing quote, where
            // Parse then expects ']'.
            char quote = path[i++];
            var sb = new StringBuilder();
            while (i < path.Length)
            {
                char c = path[i++];
                if (c == quote)
                    return sb.ToString();
                // A backslash takes the next character literally, whatever it is; a trailing
                // backslash or a missing closing quote falls through to the Malformed throw.
                if (c == '\\')
                {
                    if (i >= path.Length)
                        break;
                    c = path[i++];
                }
                sb.Append(c);
            }
            throw Malformed(path);
        }

        private static ArgumentException Malformed(string path) =>
            new ArgumentException($"Malformed JSON path '{path}'.", nameof(path));
    }
}

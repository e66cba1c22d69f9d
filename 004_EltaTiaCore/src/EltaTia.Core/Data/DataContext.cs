/*
 * Builds location trails for loaded data, each with readable Text and a path string, and grows
 * them without changing the parent by cloning. DataPath writes a name as ".name" when it is only
 * letters, digits or underscores, else as a quoted, escaped bracket segment. After IntoTemplate,
 * new path suffixes extend KeywordPath and Path stays at the invoking location.
 */
using System;

namespace EltaTia.Core.Data
{
    internal static class DataPath
    {
        public static string Prop(string name)
        {
            bool plain = !string.IsNullOrEmpty(name);
            if (plain)
                foreach (char ch in name)
                    if (!(char.IsLetterOrDigit(ch) || ch == '_')) { plain = false; break; }
            // For example "cost" gives ".cost" and "a b" gives "['a b']"; null or empty gives
            // "['']". Backslashes are escaped before quotes so the added escapes are not doubled.
            return plain ? "." + name
                           : "['" + (name ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "']";
        }

        public static string Join(string path, string suffix)
        {
            if (string.IsNullOrEmpty(suffix)) return path ?? "";
            // At the root the leading dot is dropped, so Join("", ".cost") gives "cost".
            if (string.IsNullOrEmpty(path)) return suffix[0] == '.' ? suffix.Substring(1) : suffix;
            return path + suffix;
        }
    }

    internal sealed class DataContext
    {
        public string Text { get; private set; }
        public string Path { get; private set; }
        public DataDocumentKind Kind { get; private set; }
        public int DocumentIndex { get; private set; }
        /// <summary>
        /// Stays -1 until WithCardIndex sets it.
        /// </summary>
        public int CardIndex { get; private set; } = -1;
        public string KeywordName { get; private set; }
        public string KeywordPath { get; private set; }

        private DataContext() { }
        public static DataContext Root(DataDocumentKind kind, int documentIndex, string text)
        {
            return new DataContext { Kind = kind, DocumentIndex = documentIndex, Text = text, Path = "" };
        }
        public static DataContext Legacy(string text)
        {
            return Root(DataDocumentKind.Cards, 0, text);
        }

        public DataContext Child(string textSuffix, string pathSuffix)
        {
            // The clone keeps CardIndex and keyword state, so a child inherits them and the parent
            // is unchanged.
            DataContext f = (DataContext)MemberwiseClone();
            f.Text = Text + textSuffix;
            // Inside a template, Path stays fixed and only KeywordPath grows.
            if (KeywordName == null)
                f.Path = DataPath.Join(Path, pathSuffix);
            else
                f.KeywordPath = DataPath.Join(KeywordPath, pathSuffix);
            return f;
        }

        public DataContext Dot(string name)
        {
            return Child("." + name, DataPath.Prop(name));
        }

        public DataContext Sub(string name)
        {
            // Readable text puts a space before the name, unlike Dot's period.
            return Child(" " + name, DataPath.Prop(name));
        }

        public DataContext Index(string name, int i)
        {
            return Child(" " + name + "[" + i + "]", DataPath.Prop(name) + "[" + i + "]");
        }

        public DataContext At(int i)
        {
            return Child("[" + i + "]", "[" + i + "]");
        }

        public DataContext WithCardIndex(int cardIndex)
        {
            DataContext f = (DataContext)MemberwiseClone();
            f.CardIndex = cardIndex;
            return f;
        }

        public DataContext IntoTemplate(string name, int templateIndex)
        {
            DataContext f = (DataContext)MemberwiseClone();
            f.Text = Text + " (" + name + ")";
            f.KeywordName = name;
            f.KeywordPath = "keywords[" + templateIndex + "]";
            return f;
        }
        public string PathWith(string subPath)
        {
            // Inside a template subPath is ignored and the invoking Path is returned.
            return KeywordName == null ? DataPath.Join(Path, subPath) : Path;
        }

        public string KeywordPathWith(string subPath)
        {
            // Null outside a template.
            return KeywordName == null ? null : DataPath.Join(KeywordPath, subPath);
        }
    }
}

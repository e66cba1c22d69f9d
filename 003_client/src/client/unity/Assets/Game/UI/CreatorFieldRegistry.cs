using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UIElements;
using EltaTia.Creator.Documents;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>Maps JSON paths to widgets (§12): a section registers every control with the path of what it edits, relative or absolute; the
    /// Find Reference modal reveals a hit by looking the path up here — exactly or, failing that, on the longest registered prefix.
    /// One widget legitimately serves several paths (a firm/soft edit box is
    /// reached from either), so lookup goes path -> element, not control -> path. Paths are the same system-field identifiers the model
    /// layer writes (JsonPath, §16.4; rooted at card/content-set scope — the screen adds the prefixes).
    /// Also owns the error presentation (§32): MarkErrors tints the fields whose path an error points at (or the longest registered
    /// prefix of it).</summary>
    internal sealed class CreatorFieldRegistry
    {
        public void Register(string relativePath, VisualElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            var path = Parse(relativePath ?? "");
            if (path == null) throw new ArgumentException("Malformed path '" + relativePath + "'.", nameof(relativePath));
            _entries.RemoveAll(e => e.Text == relativePath && ReferenceEquals(e.Element, element));
            _entries.Add((path, relativePath ?? "", element));
        }

        /// <summary>Removes every registration on the element or beneath it (a section's fields when the panel rebuilds, or the section
        /// itself when it is taken down — its leftover markers would otherwise leak into marker-wide operations like references).</summary>
        public void Unregister(VisualElement element)
        {
            if (element == null) return;
            _entries.RemoveAll(e => ReferenceEquals(e.Element, element) || IsDescendant(e.Element, element));
        }

        public void Clear() => _entries.Clear();

        /// <summary>Every registration (registered path, element) — Find Reference's tree build scopes these to a card/carrier/custom target.</summary>
        public IEnumerable<(string Path, VisualElement Element)> Entries => _entries.Select(e => (e.Text, e.Element));

        /// <summary>The element registered for exactly this path, else for the longest registered prefix of it; null when none matches.</summary>
        public VisualElement Find(string relativePath)
        {
            var path = Parse(relativePath ?? "");
            if (path == null) return null;
            VisualElement best = null;
            var bestLength = -1;
            foreach (var entry in _entries)
                if (entry.Path.Count > bestLength && entry.Path.Count <= path.Count && entry.Path.Count > 0 && IsPrefix(entry.Path, path))
                { best = entry.Element; bestLength = entry.Path.Count; }
            return best;
        }

        /// <summary>Tints the elements owning the given JSON paths (§32). Replaces the previous marking.</summary>
        public void MarkErrors(IEnumerable<string> relativePaths)
        {
            var marked = new HashSet<VisualElement>();
            foreach (var path in relativePaths)
            {
                var element = Find(path);
                if (element != null) marked.Add(element);
            }
            foreach (var element in _entries.Select(e => e.Element).Distinct())
                element.EnableInClassList(ErrorClass, marked.Contains(element));
        }

        /// <summary>The path of a full workspace path relative to a scope path; null when fullPath isn't inside scopePath.</summary>
        public static string Relative(string fullPath, string scopePath)
        {
            if (fullPath == null || scopePath == null) return null;
            var full = Parse(fullPath);
            var scope = Parse(scopePath);
            if (full == null || scope == null || scope.Count > full.Count || !IsPrefix(scope, full)) return null;
            var result = "";
            for (var i = scope.Count; i < full.Count; i++) result = JsonPath.Append(result, full[i]);
            return result;
        }

        private static IReadOnlyList<JsonPathSegment> Parse(string path)
        {
            try { return JsonPath.Parse(path); } catch (ArgumentException) { return null; }
        }

        private static bool IsPrefix(IReadOnlyList<JsonPathSegment> prefix, IReadOnlyList<JsonPathSegment> path)
        {
            for (var i = 0; i < prefix.Count; i++) if (!prefix[i].Equals(path[i])) return false;
            return true;
        }

        private static bool IsDescendant(VisualElement element, VisualElement ancestor)
        {
            for (var parent = element?.parent; parent != null; parent = parent.parent)
                if (ReferenceEquals(parent, ancestor)) return true;
            return false;
        }

        /// <summary>The class toggled on error fields; the next UI pass swaps this class's appearance without touching this logic.</summary>
        public const string ErrorClass = "cr-field--error";
        public const string HighlightClass = "cr-field--highlight";

        private readonly List<(IReadOnlyList<JsonPathSegment> Path, string Text, VisualElement Element)> _entries =
            new List<(IReadOnlyList<JsonPathSegment> Path, string Text, VisualElement Element)>();
    }
}

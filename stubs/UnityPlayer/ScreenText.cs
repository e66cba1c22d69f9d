// Stand-in for the Unity player (its screen): what the player would draw, written as text; not the engine.
// Shows every visible heading, text, button and control of the UI documents, and the clickable board objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EltaTia.Client.Unity.Board;
using UnityEngine;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    internal sealed class ScreenText
    {
        private sealed class Entry
        {
            public VisualElement Element;
            public string Label;
            public int Number;
        }

        public static readonly Func<VisualElement, bool> ClickTargets = e => e is TextElement || e is Toggle;
        public static readonly Func<VisualElement, bool> FieldTargets = e => IsField(e) || e is Toggle;

        // What the last render showed, in screen order.
        private readonly List<Entry> _entries = new List<Entry>();

        public string Render(IEnumerable<UIDocument> documents, IEnumerable<BoxCollider2D> board)
        {
            _entries.Clear();
            var text = new StringBuilder();
            text.AppendLine("------------------------------------------------------------");
            foreach (var document in documents)
            {
                var root = document.rootVisualElement;
                Walk(root.panel?.visualTree ?? root, text);
            }
            var objects = board.ToList();
            if (objects.Count > 0)
            {
                text.AppendLine("board (* = marked to choose):");
                foreach (var group in objects.GroupBy(c => c.transform.parent != null ? c.transform.parent.name : ""))
                {
                    // One line per place (the parent), wrapped.
                    var names = group.Select(Shown).ToList();
                    string line = $"  {group.Key}: ";
                    for (int i = 0; i < names.Count; i++)
                    {
                        string item = names[i] + (i < names.Count - 1 ? " |" : "");
                        if (line.Length + item.Length > 110 && !line.EndsWith(": "))
                        {
                            text.AppendLine(line.TrimEnd());
                            line = "    ";
                        }
                        line += item + " ";
                    }
                    text.AppendLine(line.TrimEnd());
                }
            }
            text.Append("------------------------------------------------------------");
            return text.ToString();
        }

        private void Walk(VisualElement e, StringBuilder text)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return;
            if (e is Button || e is Toggle || IsField(e))
            {
                var entry = new Entry { Element = e, Label = LabelOf(e), Number = _entries.Count(x => x.Number > 0) + 1 };
                _entries.Add(entry);
                text.AppendLine($"[{entry.Number}] {Describe(e)}");
                return;
            }
            if (e is TextElement t && !string.IsNullOrWhiteSpace(t.text))
            {
                _entries.Add(new Entry { Element = e, Label = t.text.Trim() });
                string shown = t.text.Trim().Replace("\n", "\n    ");
                text.AppendLine(e.ClassListContains("title") ? $"== {shown} ==" : shown);
            }
            var children = e.Children().ToList();
            for (int i = 0; i < children.Count; i++)
            {
                // A field's label is shown on the field's line.
                if (children[i] is Label && i + 1 < children.Count && IsField(children[i + 1])) continue;
                Walk(children[i], text);
            }
        }

        /// <summary>A control by its number ("#3") or what it shows: first an exact match (case-insensitive), then one
        /// that contains the text; a control's label or name counts as what it shows.</summary>
        public VisualElement Find(string what, Func<VisualElement, bool> kind)
        {
            if (what.StartsWith("#") && int.TryParse(what.Substring(1), out int n))
                return _entries.FirstOrDefault(x => x.Number == n && kind(x.Element))?.Element;
            var candidates = _entries.Where(x => kind(x.Element)).ToList();
            bool Is(Entry x, string s) => string.Equals(s, what, StringComparison.OrdinalIgnoreCase);
            bool Has(Entry x, string s) => s != null && s.Contains(what, StringComparison.OrdinalIgnoreCase);
            return (candidates.FirstOrDefault(x => x.Number > 0 && (Is(x, x.Label) || Is(x, x.Element.name)))
                ?? candidates.FirstOrDefault(x => Is(x, x.Label))
                ?? candidates.FirstOrDefault(x => x.Number > 0 && Has(x, x.Label))
                ?? candidates.FirstOrDefault(x => Has(x, x.Label)))?.Element;
        }

        public static string Describe(VisualElement e)
        {
            string label = LabelOf(e);
            switch (e)
            {
                case Button b:
                    return $"[{label}]" + (b.enabledInHierarchy ? "" : " (disabled)");
                case Toggle t:
                    return $"{label}: [{(t.value ? "x" : " ")}]";
                case TextField f:
                    return $"{label}: \"{f.value?.Replace("\n", "\\n")}\"";
                case IntegerField f:
                    return $"{label}: {f.value}";
                case DropdownField f:
                    var choices = f.choices.Take(12).ToList();
                    return $"{label}: <{f.value}> of {string.Join(" | ", choices)}" + (f.choices.Count > 12 ? $" ... ({f.choices.Count})" : "");
                case SliderInt s:
                    return $"{label}: {s.value} ({s.lowValue}..{s.highValue})";
                default:
                    return label;
            }
        }

        private static bool IsField(VisualElement e) =>
            e is TextField || e is IntegerField || e is DropdownField || e is SliderInt || (e is Toggle t && string.IsNullOrEmpty(t.text));

        private static string LabelOf(VisualElement e)
        {
            if (e is Button b)
            {
                if (!string.IsNullOrWhiteSpace(b.text)) return b.text.Trim();
                if (!string.IsNullOrWhiteSpace(b.tooltip)) return b.tooltip.Trim();
                string inner = string.Join(" ", b.Query<TextElement>().Where(x => x != b && !string.IsNullOrWhiteSpace(x.text)).ToList().Select(x => x.text.Trim()));
                return inner.Length > 0 ? inner : b.name ?? "";
            }
            if (e is Toggle t && !string.IsNullOrEmpty(t.text)) return t.text;
            if (e is TextElement text) return text.text;
            // The nearest text before it in its row, as long as no other field is between.
            var siblings = e.parent?.Children().ToList() ?? new List<VisualElement>();
            for (int i = siblings.IndexOf(e) - 1; i >= 0 && !IsField(siblings[i]); i--)
                if (siblings[i] is Label label && !string.IsNullOrWhiteSpace(label.text)) return label.text.Trim();
            if (e is TextField tf && !string.IsNullOrEmpty(tf.textEdition.placeholder)) return tf.textEdition.placeholder;
            return !string.IsNullOrEmpty(e.name) ? e.name : e.GetType().Name;
        }

        // --- board -----------------------------------------------------------------------------

        private static string ObjectName(BoxCollider2D c)
        {
            var card = c.GetComponent<CardView>();
            return card != null && !card.IsBack && card.Definition != null ? $"{c.gameObject.name} ({card.Definition.Name})" : c.gameObject.name;
        }

        /// <summary>The name, with a star when the object is marked as one to choose.</summary>
        private static string Shown(BoxCollider2D c)
        {
            var card = c.GetComponent<CardView>();
            var slot = c.GetComponent<SlotView>();
            var mark = card != null ? card.HighlightRenderer : slot != null ? slot.HighlightFrame : null;
            string place = "";
            if (card != null && c.transform.parent != null)
            {
                // A card on the table names the slot it stands on.
                var on = c.transform.parent.GetComponentsInChildren<SlotView>().FirstOrDefault(s =>
                    Vector2.Distance(s.transform.position, c.transform.position) < 0.5f);
                if (on != null) place = " @ " + on.name;
            }
            return ObjectName(c) + place + (mark != null && mark.gameObject.activeSelf ? " *" : "");
        }

        /// <summary>A board object by its name or, for a card, the name it shows.</summary>
        public static BoxCollider2D FindObject(IEnumerable<BoxCollider2D> board, string name)
        {
            var list = board.ToList();
            return list.FirstOrDefault(c => string.Equals(c.gameObject.name, name, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(c => string.Equals(ObjectName(c), name, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(c => ObjectName(c).Contains(name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace EltaTia.Client.Unity.Creator
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EltaTia.Client.Data;
    using EltaTia.Client.Unity.UI;
    using EltaTia.Creator.Session;
    using EltaTia.Creator.Validation;
    using UnityEngine.UIElements;
    /// <summary>The validation results of the selected card (or keyword). Findings are grouped by
    /// reason: a ≥ <see cref="GroupMin"/> group collapses to one row with its count, and expands
    /// in place.</summary>
    internal sealed class CreatorFindingsList
    {
        /// <summary>How many rows one Rebuild creates at most; the rest become a "N more"
        /// hint.</summary>
        public const int DefaultMaxRows = 300;
        /// <summary>
        /// A new value takes effect on the next Rebuild, not on Refresh of an unchanged result.
        /// </summary>
        internal int MaxRows { get; set; } = DefaultMaxRows;
        /// <summary>The reason this many findings share before they collapse to one row with a count.</summary>
        public const int GroupMin = 3;
        public const string GroupClass = "cr-finding-group";
        public const string ChildClass = "cr-finding--child";
        public const string MoreClass = "cr-findings-more";

        private readonly CreatorScreenContext _ctx;
        private readonly Action<Finding> _onClick;
        private readonly Label _summary;
        private readonly Label _more;
        private readonly Toggle _errorsOnly;
        private readonly ScrollView _scroll;

        private readonly List<Finding> _shown = new();
        private readonly List<VisualElement> _rows = new();
        private readonly List<Group> _groups = new();
        private readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
        /// <summary>The result the built rows belong to — the session swaps in a new
        /// ValidationResult per edit, so this is how Refresh knows to rebuild.</summary>
        private object _builtFor;
        /// <summary>The selection the rows were built for: the same set can be focused on
        /// another card, and the selected marking belongs to the selection.</summary>
        private string _builtSelection;

        internal IReadOnlyList<Finding> Shown => _shown;
        internal IReadOnlyList<Group> Groups => _groups;
        internal Toggle ErrorsOnlyToggle => _errorsOnly;

        /// <summary>The "N more" hint text, or null when nothing was cut.</summary>
        internal string MoreText => _more.parent == null ? null : _more.text;

        /// <summary>The list row a diagnostic is shown at — for tests.</summary>
        internal VisualElement RowOf(Finding finding)
        {
            int i = _shown.IndexOf(finding);
            // Only AddRow fills _shown and _rows, always in pairs, so an index in one matches the
            // other. Group header rows appear in neither, so a grouped, collapsed finding gives
            // null.
            return (i >= 0 && i < _rows.Count) ? _rows[i] : null;
        }

        internal void ToggleGroup(string key)
        {
            // Expanded keys outlive rebuilds and new results, so a reason that reappears later
            // opens expanded again.
            if (!_expanded.Remove(key))
                _expanded.Add(key);
            Rebuild();
        }

        public CreatorFindingsList(VisualElement parent, CreatorScreenContext ctx, Action<Finding> onClick)
        {
            _ctx = ctx;
            _onClick = onClick;
            var header = Ui.Box("cr-row cr-findings-header", parent);
            Ui.Label(ctx.Text.Get("creator.findings"), "section-title", header);
            _summary = Ui.Label("", "cr-findings-summary", header);
            _errorsOnly = new Toggle { text = ctx.Text.Get("creator.findings.errorsOnly") };
            _errorsOnly.AddToClassList("cr-toggle");
            _errorsOnly.AddToClassList("cr-findings-errors-only");
            _errorsOnly.RegisterValueChangedCallback(_ => Rebuild());
            parent.Add(_errorsOnly);
            _scroll = new ScrollView();
            _scroll.AddToClassList("cr-findings");
            parent.Add(_scroll);
            // The label starts detached and is attached to the scroll only while findings are cut,
            // which MoreText reads through its parent.
            _more = Ui.Label("", "text muted " + MoreClass, null);
        }

        public void Refresh()
        {
            var session = _ctx.Session;
            var result = session.Validation;
            // Same result = same findings; a fresh ValidationResult is the cue to rebuild,
            // since rows carry handlers bound to it. Outdated rows are marked stale.
            _scroll.EnableInClassList("cr-findings--stale", !session.ValidationIsCurrent);
            string selection = session.Mode + "|" + session.CurrentSet?.Name + "|" + session.SelectedCardId + "|" + session.SelectedKeyword;
            // This compares the result by reference: a new result object with equal findings still
            // rebuilds. Null parts of the selection key concatenate as empty text.
            if (ReferenceEquals(_builtFor, result) && _builtSelection == selection)
                return;
            _builtFor = result;
            _builtSelection = selection;
            Rebuild();
        }

        internal void Rebuild()
        {
            var session = _ctx.Session;
            var result = session.Validation;
            var text = _ctx.Text;
            var all = result.Findings;
            // Every finding that is not an error counts as a warning, whatever its severity.
            var errors = all.Count(f => f.Severity == FindingSeverity.Error);
            int warnings = all.Count - errors;
            _summary.text = all.Count == 0
                ? text.Get("creator.findingsNone")
                : text.Get("creator.findingsCount", errors, warnings);

            var selected = new HashSet<Finding>(session.FindingsForSelection());
            static bool isError(Finding f) => f.Severity == FindingSeverity.Error;
            var ordered = new List<Entry>();
            ordered.AddRange(all.Where(f => isError(f) && selected.Contains(f)).Select(Entry.Single));
            ordered.AddRange(all.Where(f => isError(f) && !selected.Contains(f)).Select(Entry.Single));
            // With errors only set, all warnings are dropped, including those of the selection.
            if (!_errorsOnly.value)
            {
                // Warnings that affect the selection sit above the rest of their kind.
                ordered.AddRange(all.Where(f => !isError(f) && selected.Contains(f)).Select(Entry.Single));
                // The rest are grouped by reason when a directive repeats: a dangling reference
                // warns on every card of its set and would otherwise crowd every list.
                var rest = all.Where(f => !isError(f) && !selected.Contains(f)).ToList();
                var sizes = rest.GroupBy(GroupKey).ToDictionary(g => g.Key, g => g.Count());
                var grouped = new HashSet<string>(StringComparer.Ordinal);
                foreach (var f in rest)
                {
                    var key = GroupKey(f);
                    // Sizes are counted over the unselected warnings only. Two selected and two
                    // unselected findings of one reason give four single rows, not a group.
                    if (sizes[key] < GroupMin)
                        ordered.Add(Entry.Single(f));
                    else if (grouped.Add(key))
                        ordered.Add(new Entry { Key = key, Findings = rest.Where(o => GroupKey(o) == key).ToList() });
                }
            }

            // Clear also detaches the "N more" label, so it is added back at the end only when
            // something was cut.
            _scroll.Clear();
            _rows.Clear();
            _shown.Clear();
            _groups.Clear();
            int rows = 0, remaining = 0;
            foreach (var entry in ordered)
            {
                if (rows >= MaxRows)
                {
                    // Past the cap a whole entry is skipped, and its full finding count goes into
                    // remaining, even for a collapsed group. So the "N more" hint counts findings,
                    // not rows.
                    remaining += entry.Findings.Count;
                    continue;
                }
                if (entry.Key == null)
                {
                    // Only single rows can carry the selected marking. Children come from the
                    // unselected warnings, so they are always built with false.
                    AddRow(entry.Findings[0], selected.Contains(entry.Findings[0]), false);
                    rows++;
                    continue;
                }
                bool expanded = _expanded.Contains(entry.Key);
                _groups.Add(new Group { Key = entry.Key, Findings = entry.Findings, Row = GroupRow(entry, expanded), Expanded = expanded });
                rows++;
                if (!expanded)
                    continue;
                foreach (var f in entry.Findings)
                {
                    // An expanded group can straddle the cap. Its header row is already counted,
                    // and each child that no longer fits adds one to remaining.
                    if (rows >= MaxRows)
                        remaining++;
                    else
                    {
                        AddRow(f, false, true);
                        rows++;
                    }
                }
            }

            if (remaining > 0)
            {
                _more.text = text.Get("creator.findings.more", remaining);
                _scroll.Add(_more);
            }
            else
                _more.RemoveFromHierarchy();
        }

        /// <summary>The reason findings share a row: diagnostic code + message key — never its
        /// arguments, which is what makes N of a kind one group.</summary>
        private static string GroupKey(Finding f) => f.Code + "|" + f.MessageKey;

        /// <summary>One row standing for a group; clicking it expands or collapses the group.</summary>
        private VisualElement GroupRow(Entry entry, bool expanded)
        {
            var text = _ctx.Text;
            var first = entry.Findings[0];
            // Only warnings are ever grouped, so a group row always uses the warning style.
            var row = Ui.Box("cr-finding cr-finding--warning " + GroupClass, _scroll);
            var line = Ui.Box("cr-row", row);
            Ui.Label(expanded ? "▾" : "▸", "cr-finding-arrow", line);
            Ui.Label(text.Get("creator.severity.warning"), "cr-finding-severity", line);
            string groupKey = TextKeys.CreatorFindingsGroupPrefix + first.Code;
            // A code-specific text key wins when one exists. Otherwise the generic text shows the
            // count and the code.
            Ui.Label(text.Has(groupKey) ? text.Get(groupKey, entry.Findings.Count)
                : text.Get("creator.findingsGroup", entry.Findings.Count, first.Code), "cr-finding-message cr-finding-group-text", row);
            row.RegisterCallback<ClickEvent>(_ => ToggleGroup(entry.Key));
            return row;
        }

        private void AddRow(Finding f, bool isSelected, bool child)
        {
            var text = _ctx.Text;
            var row = Ui.Box("cr-finding", _scroll);
            row.AddToClassList(f.Severity == FindingSeverity.Error ? "cr-finding--error" : "cr-finding--warning");
            if (isSelected)
                row.AddToClassList("cr-finding--selected");
            if (child)
                row.AddToClassList(ChildClass);
            var line = Ui.Box("cr-row", row);
            Ui.Label(text.Get(f.Severity == FindingSeverity.Error ? "creator.severity.error" : "creator.severity.warning"), "cr-finding-severity", line);
            Ui.Label(Location(f), "cr-finding-location", line);
            Ui.Label(Message(f), "cr-finding-message", row);
            row.RegisterCallback<ClickEvent>(_ => _onClick(f));
            _shown.Add(f);
            _rows.Add(row);
        }

        /// <summary>
        /// MessageKey takes precedence, with its arguments passed through. Without it the raw
        /// Message is shown, then the Code.
        /// </summary>
        public string Message(Finding f) => f.MessageKey != null ? _ctx.Text.Get(f.MessageKey, f.MessageArgs.Cast<object>().ToArray()) : f.Message ?? f.Code;

        private string Location(Finding f)
        {
            var text = _ctx.Text;
            if (f.File.Kind == EltaTia.Creator.Storage.FileKind.Keywords)
                return text.Get("creator.findings.locKeywords") + (f.KeywordName != null ? " · " + f.KeywordName : "");
            if (f.File.Kind == EltaTia.Creator.Storage.FileKind.Deck)
                return text.Get("creator.findings.locDeck", f.File.Name) + (f.CardId != null ? " · " + f.CardId : "");
            // A negative CardIndex means no index. The index is only shown as "#n" when there is
            // no card id.
            string card = f.CardId ?? (f.CardIndex >= 0 ? "#" + f.CardIndex : null);
            return f.File.Name + (card != null ? " · " + card : "") + (f.KeywordName != null ? " · " + f.KeywordName : "");
        }

        /// <summary>One rendered row standing for several findings of the same reason.</summary>
        internal sealed class Group
        {
            public string Key;
            public IReadOnlyList<Finding> Findings;
            public VisualElement Row;
            public bool Expanded;
        }

        /// <summary>What one rendered row stands for: a lone finding, or a group of them.</summary>
        private sealed class Entry
        {
            public string Key;
            public IReadOnlyList<Finding> Findings;
            public static Entry Single(Finding f) => new() { Findings = new[] { f } };
        }
    }
}

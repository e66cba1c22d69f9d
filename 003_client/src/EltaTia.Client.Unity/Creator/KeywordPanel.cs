/*
 * Edits the keyword definitions held in the workspace's keywords file, under its "keywords" array.
 * Build creates the fixed layout once: a list column and detail sections for name, parameters,
 * reminder, card text, effects and usages, registering their field paths on the panel's own field
 * registry. Refresh must follow Build; it re-reads the selected definition on every call, and it
 * rebuilds the list rows, parameter rows and usage rows only when a text signature of their
 * content changes. Plain field edits become labelled edit commands passed to _ctx.Execute.
 * Structural changes go through KeywordOperations via Run, which turns a blocked result or an
 * ArgumentException into a message dialog instead of an edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.Creator.Blocks;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Operations;
using EltaTia.Creator.Session;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Validation;
using JObject = Newtonsoft.Json.Linq.JObject;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>
    /// Keywords view: a keyword list (new / rename / delete) and, for the selected keyword, its
    /// parameters, reminder, card-text template, effects and usages. Operations (<see cref="KeywordOperations"/>)
    /// own invariants; this view maps results to either an edit or an inline notice.
    /// </summary>
    internal sealed class KeywordPanel : ICreatorKeywordPanel, IBlockEditorHost
    {
        /// <summary>
        /// USS class names added to every parameter row (BuildParamRow), every usage row
        /// (RefreshUsages) and every placeholder menu (RenderPlaceholder).
        /// </summary>
        public const string ParamRowClass = "cr-kw-param";
        public const string UsageClass = "cr-kw-usage";
        public const string PlaceholderMenuClass = "cr-kw-placeholder-menu";

        /// <summary>
        /// Order matters: a parameter's type dropdown lists these in this order, RefreshParamRow
        /// finds the shown choice with Array.IndexOf, and the change callback maps the picked index
        /// straight back into this array. A stored type not in the list gives index -1 and shows as
        /// invalid.
        /// </summary>
        public static readonly string[] ParamTypes = { "expr", "predicate", "actions", "targets", "stats", "list" };

        /// <summary>
        /// Controls of one mounted parameter, bound to one exact parameter name. BuildParamRow
        /// creates them, and RefreshParams throws them all away whenever its signature changes.
        /// </summary>
        private sealed class ParamRow
        {
            public string Name;
            public VisualElement Root;
            public DropdownField Type;
            public Button Rename;
            public Button Remove;
            public Button AddDefault;
            public Button RemoveDefault;
            public Label Required;
            public BlockEditor Editor;
        }

        /// <summary>
        /// Null until Build runs; Refresh and Reveal return early while it is null, but the other
        /// members use it unchecked.
        /// </summary>
        private CreatorScreenContext _ctx;
        private TextTable _t;
        private VisualElement _root;

        // List
        private ScrollView _list;
        private Label _listEmpty;
        private VisualElement _buttons;
        /// <summary>
        /// List rows in display order, rebuilt together with the list; Reveal finds the selected
        /// keyword's row here.
        /// </summary>
        private readonly List<(string Name, VisualElement Row)> _listRows = new List<(string, VisualElement)>();
        /// <summary>
        /// Text signature of the last rendered list; an equal signature skips the rebuild.
        /// </summary>
        private string _listSig;

        // Detail
        private ScrollView _middle;
        private Label _none;
        private VisualElement _content;
        private Label _name;
        private VisualElement _paramList;
        private Label _paramsNone;
        /// <summary>
        /// Scope, parameter names and read-only flag of the mounted rows; null forces the next
        /// RefreshParams to rebuild.
        /// </summary>
        private string _rowsSig;
        private readonly List<ParamRow> _rows = new List<ParamRow>();
        private TextField _reminder, _cardText;
        private Label _reminderHint, _cardTextHint;
        private BlockEditor _effects;
        private Label _effectsNone;
        private VisualElement _effectsFooter;
        private DropdownField _newEffect;
        /// <summary>
        /// Template ids in the same order as the _newEffect choices, so the dropdown index picks
        /// the template id.
        /// </summary>
        private List<string> _offered = new List<string>();
        private VisualElement _usages;
        private string _usagesSig;
        private readonly List<(KeywordUsage Usage, VisualElement Row)> _usageRows = new List<(KeywordUsage, VisualElement)>();
        /// <summary>
        /// The field that carries the highlight class and its scheduled removal, kept so a later
        /// Reveal can end the previous highlight early.
        /// </summary>
        private VisualElement _highlighted;
        private IVisualElementScheduledItem _highlightEnd;

        /// <summary>Every mounted field path of the showing keyword.</summary>
        internal CreatorFieldRegistry Fields { get { return _ctx.Fields; } }
        internal Button NewButton { get; private set; }
        internal Button RenameButton { get; private set; }
        internal Button DeleteButton { get; private set; }
        internal Button NameRenameButton { get; private set; }
        internal Button AddParamButton { get; private set; }

        /// <summary>
        /// This lookup and the five below find the first parameter row whose Name matches exactly
        /// (case-sensitive) and return one of its controls, or null when no such row is mounted.
        /// </summary>
        internal DropdownField ParamType(string name)
        {
            return _rows.FirstOrDefault(r => r.Name == name) == null ? null : _rows.First(r => r.Name == name).Type;
        }

        internal Button ParamRenameButton(string name)
        {
            return _rows.FirstOrDefault(r => r.Name == name) == null ? null : _rows.First(r => r.Name == name).Rename;
        }

        internal Button ParamRemoveButton(string name)
        {
            return _rows.FirstOrDefault(r => r.Name == name) == null ? null : _rows.First(r => r.Name == name).Remove;
        }

        internal Button ParamAddDefaultButton(string name)
        {
            return _rows.FirstOrDefault(r => r.Name == name) == null ? null : _rows.First(r => r.Name == name).AddDefault;
        }

        internal Button ParamRemoveDefaultButton(string name)
        {
            return _rows.FirstOrDefault(r => r.Name == name) == null ? null : _rows.First(r => r.Name == name).RemoveDefault;
        }

        internal BlockEditor ParamDefaultEditor(string name)
        {
            return _rows.FirstOrDefault(r => r.Name == name) == null ? null : _rows.First(r => r.Name == name).Editor;
        }

        internal TextField ReminderInput { get { return _reminder; } }
        internal TextField CardTextInput { get { return _cardText; } }
        internal Label ReminderHint { get { return _reminderHint; } }
        internal BlockEditor Effects { get { return _effects; } }
        internal DropdownField NewEffectMenu { get { return _newEffect; } }
        internal IReadOnlyList<string> OfferedTemplates { get { return _offered; } }
        internal VisualElement Root { get { return _root; } }
        internal VisualElement Middle { get { return _middle; } }
        internal IReadOnlyList<(string Name, VisualElement Row)> ListRows { get { return _listRows; } }
        internal IReadOnlyList<(KeywordUsage Usage, VisualElement Row)> Usages { get { return _usageRows; } }

        /// <summary>
        /// The effects editor first, then each parameter's default editor in row order.
        /// </summary>
        internal IEnumerable<BlockEditor> Editors
        {
            get { return new[] { _effects }.Concat(_rows.Select(r => r.Editor)); }
        }

        /// <summary>
        /// Empty before Build, because _effects is only assigned there; Editors would otherwise
        /// yield a null entry.
        /// </summary>
        public IEnumerable<BlockEditor> BlockEditors
        {
            get { return _effects != null ? Editors : Enumerable.Empty<BlockEditor>(); }
        }

        private Workspace W { get { return _ctx.Session.Workspace; } }
        private string Keyword { get { return _ctx.Session.SelectedKeyword; } }

        /// <summary>
        /// Linear scan of the keywords array for the first object whose "keyword" string equals the
        /// selected name (ordinal, case-sensitive). For example, with [{keyword:"A"},{keyword:"B"}]
        /// and "B" selected it gives 1. It gives -1 when nothing is selected, the array is missing
        /// or no entry matches.
        /// </summary>
        private int Index
        {
            get
            {
                var keyword = Keyword;
                var defs = W.Keywords.Root?["keywords"] as JArray;
                if (keyword == null || defs == null) { return -1; }
                for (var i = 0; i < defs.Count; i++)
                {
                    if (defs[i] is JObject o && Str(o, "keyword") == keyword) { return i; }
                }
                return -1;
            }
        }

        /// <summary>
        /// Both properties recompute Index on each read. Index &gt;= 0 already implies that Root
        /// and the array exist, so Definition indexes them directly, and it gives null when the
        /// matched entry is not an object.
        /// </summary>
        private string Scope { get { return Index < 0 ? null : JsonPath.Index("keywords", Index); } }
        private JObject Definition { get { return Index < 0 ? null : W.Keywords.Root["keywords"][Index] as JObject; } }

        // --- Build (static; rows filled by Refresh) ---

        public VisualElement Build(CreatorScreenContext ctx)
        {
            // All later field registrations and error marks go to this derived context's Fields,
            // while the text table comes from the incoming ctx.
            _ctx = ctx.WithOwnFields();
            _t = ctx.Text;
            _root = Ui.Box("cr-columns cr-kw");

            // List
            var left = Ui.Box("cr-left cr-kw-left", _root);
            Ui.Label(_t.Get("creator.mode.keywords"), "section-title cr-kw-list-title", left);
            _list = new ScrollView(ScrollViewMode.Vertical);
            _list.AddToClassList("cr-list");
            left.Add(_list);
            _listEmpty = Ui.Label(_t.Get("creator.kw.listEmpty"), "text muted cr-list-empty", left);
            _buttons = Ui.Box("cr-list-buttons", left);
            NewButton = Ui.Button(_t.Get("creator.kw.new"), NewKeyword, "btn btn-small btn-primary cr-kw-new", _buttons);
            RenameButton = Ui.Button(_t.Get("creator.kw.rename"), Rename, "btn btn-small", _buttons);
            DeleteButton = Ui.Button(_t.Get("creator.kw.delete"), Delete, "btn btn-small", _buttons);

            // Detail
            _middle = new ScrollView(ScrollViewMode.Vertical);
            _middle.AddToClassList("cr-middle");
            _root.Add(_middle);
            // Its text is set by Refresh: either a load-error or a nothing-selected message.
            _none = Ui.Label("", "text muted cr-no-card", _middle);
            _content = Ui.Box("cr-sections", _middle);

            // Name
            var nameSection = Section("creator.kw.section.name", null);
            var nameRow = Ui.Box("cr-field", nameSection);
            Ui.Label(_t.Get("creator.kw.nameLabel"), "cr-field-label", nameRow);
            _name = Ui.Label("", "cr-value cr-kw-name", nameRow);
            NameRenameButton = Ui.Button(_t.Get("creator.kw.rename"), Rename, "btn btn-small", nameRow);
            _ctx.Dialogs.Tooltip(NameRenameButton, () => _t.Get("creator.kw.renameHint"));
            // Registered paths are relative to the selected keyword's scope; Errors and Reveal
            // convert full paths with CreatorFieldRegistry.Relative before matching them.
            _ctx.Fields.Register("keyword", nameRow);

            // Parameters
            var paramsSection = Section("creator.kw.section.params", "params");
            // The section above is registered at "params", so an error on the params object marks
            // the whole card.
            _paramList = Ui.Box("cr-kw-params", paramsSection);
            _paramsNone = Ui.Label(_t.Get("creator.kw.paramsNone"), "text muted cr-empty", paramsSection);
            AddParamButton = Ui.Button(_t.Get("creator.kw.paramAdd"), AddParam,
                                            "btn btn-small cr-add cr-kw-add-param", paramsSection);

            // Reminder
            var reminderSection = Section("creator.kw.section.reminder", null);
            // Reminder passes removeWhenEmpty false: clearing it stores "" rather than dropping
            // the property. Card text below passes true, so clearing it removes the property.
            _reminder = CreatorInputs.Text(v => SetText("reminder", v, false, "creator.kw.section.reminder"), multiline: true);
            _reminder.AddToClassList("cr-kw-text");
            _reminder.name = "kw:" + "reminder";
            _ctx.Fields.Register("reminder", TextRow(reminderSection, _reminder));
            _reminderHint = Ui.Label("", "cr-kw-hint", reminderSection);

            // Card text
            var cardTextSection = Section("creator.kw.section.cardText", null);
            _cardText = CreatorInputs.Text(v => SetText("cardText", v, true, "creator.kw.section.cardText"), multiline: false);
            _cardText.AddToClassList("cr-kw-cardtext");
            _cardText.name = "kw:" + "cardText";
            _ctx.Fields.Register("cardText", TextRow(cardTextSection, _cardText));
            _cardTextHint = Ui.Label("", "cr-kw-hint", cardTextSection);

            // Effect
            var effectsSection = Section("creator.kw.section.effects", "effects");
            _effectsNone = Ui.Label(_t.Get("creator.kw.effectsNone"), "text muted cr-empty", effectsSection);
            // The scope is read through a delegate on each use, so the editor follows selection
            // changes; it becomes "" when nothing is selected. Only the effects editor gets the
            // placeholder renderer and parameter offers; the default editors in BuildParamRow do
            // not.
            var env = new BlockEditorEnv(_ctx, () => FileRef.Keywords, () => Scope ?? "", null);
            env.PlaceholderRenderer = RenderPlaceholder;
            env.OfferParameters = true;
            // Lets the editor ask for a full panel refresh after its own edits.
            _effects = new BlockEditor(env) { RequestRefresh = Refresh };
            effectsSection.Add(_effects.Root);
            _effectsFooter = Ui.Box("cr-row cr-effects-footer", effectsSection);
            // Used as an action menu: it always shows the "new effect" label, and RefreshTemplates
            // fills its choices.
            _newEffect = new DropdownField(new List<string>(), -1);
            foreach (var cls in new[] { "cr-input", "cr-menu", "cr-add", "cr-new-effect" }) { _newEffect.AddToClassList(cls); }
            _newEffect.SetValueWithoutNotify(_t.Get("creator.effects.new"));
            _newEffect.RegisterValueChangedCallback(_ =>
            {
                // The index is read before the label is restored, because the dropdown's index
                // follows the displayed value. It is also bounds-checked against _offered in case
                // the choices and _offered differ.
                var picked = _newEffect.index;
                _newEffect.SetValueWithoutNotify(_t.Get("creator.effects.new"));
                if (picked >= 0 && picked < _offered.Count) { AddEffect(_offered[picked]); }
            });
            _effectsFooter.Add(_newEffect);

            // Usages
            var usagesSection = Section("creator.kw.section.usages", null);
            _usages = Ui.Box("cr-kw-usages", usagesSection);

            return _root;
        }

        /// <summary>A detail section card (header + body). Registers its field path when given.</summary>
        private VisualElement Section(string titleKey, string path)
        {
            // Builds a section under _content and returns its body for the caller's controls,
            // while a given path registers the whole section card.
            var section = Ui.Box("cr-section cr-kw-section", _content);
            var header = Ui.Box("cr-kw-section-header", section);
            Ui.Label(_t.Get(titleKey), "cr-section-title", header);
            var body = Ui.Box("cr-section-body", section);
            if (path != null) { _ctx.Fields.Register(path, section); }
            return body;
        }

        private static VisualElement TextRow(VisualElement parent, TextField field)
        {
            // Wraps the field in a row so that registration, error marking and highlighting target
            // the row.
            var row = Ui.Box("cr-field cr-kw-text-row", parent);
            row.Add(field);
            return row;
        }

        // --- Rendering ---

        public void Refresh()
        {
            // Does nothing until Build has run.
            if (_ctx == null) { return; }
            var file = W.Keywords;
            var readOnly = _ctx.IsReadOnly;
            // The list is refreshed first because it does not depend on there being a valid
            // selection.
            RefreshList();
            Ui.Show(_buttons, !readOnly);
            // New is enabled only for a file that loaded and has a "keywords" array to add to.
            NewButton.SetEnabled(!file.IsBroken && file.Root?["keywords"] is JArray);
            var def = Definition;
            RenameButton.SetEnabled(def != null);
            DeleteButton.SetEnabled(def != null);
            if (def == null)
            {
                // With no selected definition, the detail area shows either the load error (broken
                // file) or a nothing-selected text. ClearEditors drops stale rows and
                // registrations, and the error marks are reset to none.
                _none.text = file.IsBroken ? _t.Get("creator.kw.broken", file.LoadError ?? "") : _t.Get("creator.kw.none");
                Ui.Show(_none, true);
                Ui.Show(_content, false);
                ClearEditors();
                _ctx.Fields.MarkErrors(new string[0]);
                return;
            }

            Ui.Show(_none, false);
            Ui.Show(_content, true);
            var scope = Scope;
            var keyword = Str(def, "keyword") ?? "";
            _name.text = keyword;
            Ui.Show(NameRenameButton, !readOnly);
            // Parameter rows are refreshed before the error pass below, so errors can mark rows
            // mounted in this same call.
            RefreshParams(def, scope);
            CreatorInputs.SetQuietly(_reminder, Str(def, "reminder") ?? "");
            CreatorInputs.SetQuietly(_cardText, Str(def, "cardText") ?? "");
            _reminder.SetEnabled(!readOnly);
            _cardText.SetEnabled(!readOnly);
            // Both text fields list the same {name} placeholders; the card text hint adds one more
            // line.
            var hint = PlaceholderHint(def);
            _reminderHint.text = hint;
            _cardTextHint.text = hint + "\n" + _t.Get("creator.kw.cardTextHint");

            var effectsPath = JsonPath.Property(scope, "effects");
            _effects.Show(effectsPath, FieldType.KeywordEffects);
            var effects = def["effects"];
            // The "no effects" note shows for a missing or empty array; a value that is not an
            // array hides it.
            Ui.Show(_effectsNone, effects == null || (effects is JArray arr && arr.Count == 0));
            Ui.Show(_effectsFooter, !readOnly);
            // The count is the index a new effect would take, 0 when effects is missing; templates
            // are only offered when editing is allowed.
            if (!readOnly) { RefreshTemplates(effectsPath, (effects as JArray)?.Count ?? 0); }
            RefreshUsages(keyword);
            // Runs last so it marks fields registered by this refresh.
            ShowErrors(scope);
        }

        /// <summary>
        /// Besides emptying the editors and rows, it resets both signatures to null, so the next
        /// Refresh that has a definition rebuilds the parameter and usage rows even if their
        /// content looks the same.
        /// </summary>
        private void ClearEditors()
        {
            _effects.Clear();
            foreach (var row in _rows)
            {
                row.Editor.Clear();
                _ctx.Fields.Unregister(row.Root);
            }
            _rows.Clear();
            _paramList.Clear();
            _rowsSig = null;
            _usages.Clear();
            _usageRows.Clear();
            _usagesSig = null;
        }

        private void RefreshList()
        {
            // e.Index points into the keywords array, and an out-of-range index yields an empty
            // parameter summary. The signature joins the selected name with
            // name|errors|dirty|params for each entry. For example, a selected, dirty "Burn" with
            // one parameter "amount" gives "Burn\nBurn|False|True|amount"; a change to any of
            // these parts rebuilds all rows.
            var entries = _ctx.Session.KeywordList();
            var selected = Keyword;
            var defs = W.Keywords.Root?["keywords"] as JArray;
            var subs = entries.Select((e, i) => ParamSummary(
                defs != null && e.Index < defs.Count ? defs[e.Index] as JObject : null)).ToList();
            var signature = selected + "\n" + string.Join("\n", entries.Select((e, i) =>
                e.Name + "|" + e.HasErrors + "|" + e.IsDirty + "|" + subs[i]));
            // The empty label is updated before the early return, so it stays correct when nothing
            // else changed.
            Ui.Show(_listEmpty, entries.Count == 0);
            if (signature == _listSig) { return; }
            _listSig = signature;
            _list.Clear();
            _listRows.Clear();
            for (var i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var row = Ui.Box("cr-list-row cr-kw-row", _list);
                var text = Ui.Box("cr-list-text", row);
                Ui.Label(entry.Name, "cr-list-name", text);
                Ui.Show(Ui.Label(subs[i], "cr-list-sub", text), subs[i].Length > 0);
                var markers = Ui.Box("cr-list-markers", row);
                Ui.Show(Ui.Label("●", "cr-marker cr-marker--error", markers), entry.HasErrors);
                Ui.Show(Ui.Label("•", "cr-marker cr-marker--unsaved", markers), entry.IsDirty);
                row.EnableInClassList("cr-list-row--selected", entry.Name == selected);
                row.EnableInClassList("cr-list-row--error", entry.HasErrors);
                var keyword = entry.Name;
                // Clicks go through Select, which ignores the keyword already selected.
                row.RegisterCallback<ClickEvent>(_ => Select(keyword));
                _listRows.Add((entry.Name, row));
            }
        }

        /// <summary>Selects a keyword by name from the list, committing any focused pending edit first.</summary>
        internal void Select(string name)
        {
            // Null and the current keyword are ignored. Pending edits are committed before
            // switching, so a focused field writes to the keyword it was editing. Names not in the
            // session's list are not selected.
            if (name == null || name == Keyword) { return; }
            _ctx.CommitPending?.Invoke();
            if (_ctx.Session.KeywordList().Any(k => k.Name == name)) { _ctx.Session.SelectKeyword(name); }
        }

        private string ParamSummary(JObject def)
        {
            // Parameter names comma-joined in property order, or "" for a missing definition, a
            // missing or non-object params, or no parameters.
            var p = def?["params"] as JObject;
            return p == null || p.Count == 0 ? "" : string.Join(", ", p.Properties().Select(x => x.Name));
        }

        /// <summary>The `{name}` placeholders the keyword exposes (reminder / card text write-ins).</summary>
        private string PlaceholderHint(JObject def)
        {
            var p = def["params"] as JObject;
            // For params {amount, target} this passes "{amount}, {target}" into the localized
            // placeholders text.
            var names = (p == null ? null : p.Properties().Select(x => "{" + x.Name + "}").ToList()) ?? new List<string>();
            return names.Count == 0
                ? _t.Get("creator.kw.placeholdersNone")
                : _t.Get("creator.kw.placeholders", string.Join(", ", names));
        }

        private void RefreshParams(JObject def, string scope)
        {
            var readOnly = _ctx.IsReadOnly;
            var names = (def["params"] as JObject)?.Properties().Select(x => x.Name).ToList() ?? new List<string>();
            // Rows are rebuilt only when the scope, the parameter names in order, or read-only
            // mode change. For example, a rename changes the names and rebuilds the rows, while a
            // type change keeps them and updates them in place below.
            var signature = scope + "|" + string.Join(",", names) + "|" + readOnly;
            if (signature != _rowsSig)
            {
                // Each old row's registrations are removed before its elements are dropped, so the
                // registry keeps no detached elements.
                foreach (var row in _rows) { row.Editor.Clear(); _ctx.Fields.Unregister(row.Root); }
                _rows.Clear();
                _paramList.Clear();
                foreach (var name in names) { _rows.Add(BuildParamRow(name)); }
                _rowsSig = signature;
            }
            var pd = def["params"] as JObject;
            foreach (var row in _rows)
            {
                var spec = pd?[row.Name] as JObject;
                RefreshParamRow(row, spec, JsonPath.Property(JsonPath.Property(scope, "params"), row.Name));
            }
            Ui.Show(_paramsNone, names.Count == 0);
            Ui.Show(AddParamButton, !readOnly);
        }

        private ParamRow BuildParamRow(string name)
        {
            // The callbacks capture name, so a row always acts on the parameter it was built for;
            // a rename rebuilds the rows through the signature.
            var row = new ParamRow { Name = name };
            row.Root = Ui.Box(ParamRowClass, _paramList);
            var head = Ui.Box("cr-row cr-kw-param-head", row.Root);
            Ui.Label(name, "cr-kw-param-name", head);
            row.Rename = Ui.Button(_t.Get("creator.kw.paramRename"), () => RenameParam(name),
                                   "btn btn-small cr-kw-param-rename", head);
            Ui.Label(_t.Get("creator.kw.paramType"), "cr-inline-label", head);
            // Choices are the localized ParamTypes in the same order, starting with no selection.
            row.Type = new DropdownField(ParamTypes.Select(x => BlockTexts.Choice(_t, x)).ToList(), -1);
            foreach (var cls in new[] { "cr-input", "cr-dropdown", "cr-kw-param-type" }) { row.Type.AddToClassList(cls); }
            row.Type.RegisterValueChangedCallback(_ =>
            {
                var picked = row.Type.index;
                // An invalid type shown by RefreshParamRow is not among the choices and reports
                // index -1, so it is never applied.
                if (picked >= 0) { ChangeParamType(name, ParamTypes[picked]); }
            });
            head.Add(row.Type);
            Ui.Box("cr-spacer", head);
            row.Remove = Ui.Button(_t.Get("creator.kw.paramRemove"), () => DeleteParam(name),
                                   "btn btn-small cr-remove cr-kw-param-remove", head);

            var def = Ui.Box("cr-kw-param-default", row.Root);
            var defHead = Ui.Box("cr-row cr-kw-param-default-head", def);
            Ui.Label(_t.Get("creator.kw.paramDefault"), "cr-inline-label cr-kw-default-label", defHead);
            row.Required = Ui.Label(_t.Get("creator.kw.paramRequired"), "text muted cr-kw-required", defHead);
            Ui.Box("cr-spacer", defHead);
            row.AddDefault = Ui.Button(_t.Get("creator.kw.paramAddDefault"), () => AddDefault(name),
                                       "btn btn-small cr-add", defHead);
            row.RemoveDefault = Ui.Button("✕", () => RemoveDefault(name),
                                          "btn btn-small cr-icon-btn cr-remove cr-kw-default-remove", defHead);
            _ctx.Dialogs.Tooltip(row.RemoveDefault, () => _t.Get("creator.edit.remove", _t.Get("creator.kw.paramDefault")));
            // Default editors use the same scope delegate as the effects editor but no placeholder
            // renderer or parameter offers.
            var env = new BlockEditorEnv(_ctx, () => FileRef.Keywords, () => Scope ?? "", null);
            row.Editor = new BlockEditor(env) { RequestRefresh = Refresh };
            def.Add(row.Editor.Root);

            // Paths relative to the keyword scope: params.<name> for the row, plus its type and
            // default under it.
            var paramPath = JsonPath.Property("params", name);
            _ctx.Fields.Register(paramPath, row.Root);
            _ctx.Fields.Register(JsonPath.Property(paramPath, "type"), row.Type);
            _ctx.Fields.Register(JsonPath.Property(paramPath, "default"), def);
            return row;
        }

        private void RefreshParamRow(ParamRow row, JObject spec, string paramPath)
        {
            var readOnly = _ctx.IsReadOnly;
            var type = Str(spec, "type");
            // A missing or unknown type gives -1: the dropdown shows it through BlockTexts.Invalid
            // with the invalid class, and Add default stays hidden because no default block can be
            // chosen.
            var i = Array.IndexOf(ParamTypes, type);
            row.Type.SetValueWithoutNotify(i >= 0 ? row.Type.choices[i] : BlockTexts.Invalid(_t, type ?? "?"));
            row.Type.EnableInClassList("cr-input--invalid", i < 0);
            row.Type.SetEnabled(!readOnly);
            // An explicit JSON null still counts as a default, since Newtonsoft stores it as a
            // non-null JValue.
            var hasDefault = spec?["default"] != null;
            Ui.Show(row.Rename, !readOnly);
            Ui.Show(row.Remove, !readOnly);
            Ui.Show(row.Required, !hasDefault);
            Ui.Show(row.AddDefault, !hasDefault && !readOnly && i >= 0);
            Ui.Show(row.RemoveDefault, hasDefault && !readOnly);
            // With a default present the editor shows it as the block type derived from the
            // parameter type; otherwise the editor is emptied.
            if (hasDefault)
            {
                row.Editor.Show(JsonPath.Property(paramPath, "default"), DefaultType(type));
            }
            else
            {
                row.Editor.Clear();
            }
        }

        /// <summary>The block a parameter's type offers as its default (parameter types mirror block types).</summary>
        internal static FieldType DefaultType(string paramType)
        {
            return BlockValues.ParamFieldType(paramType);
        }

        // --- Parameter mutation ---

        private JObject Spec(string name)
        {
            // Matches the parameter name case-insensitively, unlike the exact-match row lookups.
            // Gives null when params is missing or the entry is not an object.
            return (Definition?["params"] as JObject)?.Property(name, StringComparison.OrdinalIgnoreCase)?.Value as JObject;
        }

        private string ParamPath(string name)
        {
            return JsonPath.Property(JsonPath.Property(Scope, "params"), name);
        }

        /// <summary>Adds a uniquely named <c>expr</c>-typed parameter.</summary>
        internal void AddParam()
        {
            var def = Definition;
            if (def == null || _ctx.IsReadOnly) { return; }
            var pd = def["params"] as JObject;
            // The name is made unique among the existing parameter names from the base "param".
            // When params is missing, one SetProperty creates the whole object holding the new
            // spec; otherwise the spec is added under params.
            var name = BlockValues.UniqueName(pd != null ? pd.Properties().Select(p => p.Name) : Enumerable.Empty<string>(), "param", "");
            var spec = new JObject { ["type"] = "expr" };
            var cmd = pd != null
                ? Edits.SetProperty(FileRef.Keywords, JsonPath.Property(Scope, "params"), name, spec)
                : Edits.SetProperty(FileRef.Keywords, Scope, "params", new JObject { [name] = spec });
            _ctx.Execute(_ctx.Labelled(_t.Get("creator.edit.paramAdd"), cmd));
        }

        internal void ChangeParamType(string name, string type)
        {
            var spec = Spec(name);
            // Does nothing for an unknown parameter or an unchanged type.
            if (spec == null || Str(spec, "type") == type) { return; }
            var paramPath = ParamPath(name);
            var cmds = new List<EditCommand> { Edits.SetProperty(FileRef.Keywords, paramPath, "type", new JValue(type)) };
            // An existing default is removed in the same labelled command (a null value removes
            // the property), so the type change and its default removal apply as one edit.
            if (spec["default"] != null) { cmds.Add(Edits.SetProperty(FileRef.Keywords, paramPath, "default", null)); }
            _ctx.Execute(_ctx.Labelled(_t.Get("creator.edit.paramType"), cmds.ToArray()));
        }

        private void AddDefault(string name)
        {
            var spec = Spec(name);
            if (spec == null) { return; }
            var defaultPath = JsonPath.Property(ParamPath(name), "default");
            // The new default is built by BlockValues from the parameter type, with an editing
            // context taken at the default's own path.
            var value = BlockValues.ForParamType(Str(spec, "type"), _effects.Env.ContextAt(defaultPath));
            _ctx.Execute(_ctx.Labelled(_t.Get("creator.edit.add", _t.Get("creator.kw.paramDefault")),
                Edits.SetProperty(FileRef.Keywords, ParamPath(name), "default", value)));
        }

        private void RemoveDefault(string name)
        {
            // Does nothing when there is no default to remove.
            if (Spec(name)?["default"] == null) { return; }
            _ctx.Execute(_ctx.Labelled(_t.Get("creator.edit.remove", _t.Get("creator.kw.paramDefault")),
                Edits.SetProperty(FileRef.Keywords, ParamPath(name), "default", null)));
        }

        private void RenameParam(string name)
        {
            if (_ctx.IsReadOnly) { return; }
            var form = new VisualElement();
            // The dialog is prefilled with the current name; confirming passes the field text to
            // ApplyParamRename.
            var field = CreatorDialogs.AddTextField(form, _t.Get("creator.kw.newName"), name);
            _ctx.Dialogs.Form(_t.Get("creator.kw.paramRenameTitle", name), new[] { _t.Get("creator.kw.paramRenameHint") }, form,
                _t.Get("creator.kw.paramRename"), () => ApplyParamRename(name, field.value));
        }

        // --- Operations (blocked ones show a notice rather than throwing) ---

        /// <summary>Renames a parameter on the selected keyword; false (and a notice) when blocked.</summary>
        internal bool ApplyParamRename(string oldName, string newName)
        {
            // The name is trimmed before comparing, so " amount " against "amount" counts as
            // unchanged and returns false with no notice.
            newName = (newName ?? "").Trim();
            if (Keyword == null || newName == oldName) { return false; }
            return Run("creator.edit.paramRename", () => KeywordOperations.RenameParam(W, Keyword, oldName, newName));
        }

        /// <summary>Deletes a parameter from the selected keyword; a blocked result shows a notice.</summary>
        internal void DeleteParam(string name)
        {
            if (Keyword == null) { return; }
            // Deletes with no confirmation dialog; KeywordOperations decides whether the delete is
            // blocked.
            Run("creator.edit.paramRemove", () => KeywordOperations.DeleteParam(W, Keyword, name));
        }

        private void SetText(string property, string value, bool removeWhenEmpty, string labelKey)
        {
            var def = Definition;
            if (def == null || _ctx.IsReadOnly) { return; }
            var current = def[property];
            // An absent property with an empty value is left absent, so leaving an empty field
            // creates no edit.
            if (current == null && string.IsNullOrEmpty(value)) { return; }
            // Empty text becomes null (remove) only when removeWhenEmpty is set. For example,
            // clearing a card text "X" removes it, while clearing a reminder "X" stores "".
            JToken next = removeWhenEmpty && string.IsNullOrEmpty(value) ? null : new JValue(value ?? "");
            // No edit when nothing would change: both values are absent, or the new value
            // deep-equals the current one.
            if (next == null ? current == null : current != null && JToken.DeepEquals(current, next)) { return; }
            _ctx.Execute(_ctx.Labelled(_t.Get("creator.editField", _t.Get(labelKey)),
                Edits.SetProperty(FileRef.Keywords, Scope, property, next)));
        }

        private void RefreshTemplates(string effectsPath, int count)
        {
            // Templates are offered for the slot a new effect would take, index count in the
            // effects array. The choices are replaced only when the id sequence changes.
            var next = EffectTemplates.Offered(_effects.Env.ContextAt(JsonPath.Index(effectsPath, count))).ToList();
            if (next.SequenceEqual(_offered)) { return; }
            _offered = next;
            _newEffect.choices = next.Select(id => _t.Get(EffectTemplates.LabelKey(id))).ToList();
            _newEffect.SetValueWithoutNotify(_t.Get("creator.effects.new"));
        }

        internal void AddEffect(string templateId)
        {
            var def = Definition;
            if (def == null || _ctx.IsReadOnly) { return; }
            var scope = Scope;
            var effectsPath = JsonPath.Property(scope, "effects");
            var arr = def["effects"] as JArray;
            // The new statement goes at the end: its context is taken at that index, and it is
            // given the existing effects' "key" names.
            var index = arr?.Count ?? 0;
            var statement = EffectTemplates.Create(templateId, _effects.Env.ContextAt(JsonPath.Index(effectsPath, index)),
                BlockValues.Names(arr, "key"));
            // With no array, including a non-array value, the whole "effects" property is set to a
            // new one-element array.
            var cmd = arr != null
                ? Edits.Insert(FileRef.Keywords, effectsPath, index, statement)
                : Edits.SetProperty(FileRef.Keywords, scope, "effects", new JArray { statement });
            _ctx.Execute(_ctx.Labelled(_t.Get("creator.edit.add", _t.Get("creator.item.effect")), cmd));
        }

        /// <summary>
        /// A `$name` parameter placeholder shows its type chip and a menu to replace it by a value
        /// or point it at another parameter.
        /// </summary>
        private VisualElement RenderPlaceholder(BlockPlaceholder p)
        {
            // Spec may be null for an unknown name, and then the chip shows "?" as the type. In
            // read-only mode only the chip is returned.
            var row = Ui.Box("cr-row cr-placeholder cr-kw-placeholder");
            var spec = Spec(p.Name);
            var typeLabel = BlockTexts.Choice(_t, Str(spec, "type") ?? "?");
            var label = Ui.Label("$" + p.Name + "  ·  " + typeLabel, "cr-chip", row);
            _ctx.Dialogs.Tooltip(label, () => _t.Get("creator.kw.placeholderTip", p.Name, typeLabel));
            if (_ctx.IsReadOnly) { return row; }
            var others = p.OtherOptions;
            var choices = new List<string> { _t.Get("creator.kw.placeholderReplace") };
            // Choice 0 replaces the placeholder by a value, and choice k maps to others[k-1].
            // Display text drops the first character of each option, but the full option string is
            // passed on. For example, others ["$amount","$count"] and pick 2 give
            // ReplaceBy("$count").
            choices.AddRange(others.Select(o => _t.Get("creator.kw.placeholderOther", o.Substring(1))));
            var menuLabel = _t.Get("creator.kw.placeholderMenu");
            var menu = new DropdownField(choices, -1);
            foreach (var cls in new[] { "cr-input", "cr-menu", "cr-add", PlaceholderMenuClass }) { menu.AddToClassList(cls); }
            menu.SetValueWithoutNotify(menuLabel);
            menu.RegisterValueChangedCallback(_ =>
            {
                var picked = menu.index;
                menu.SetValueWithoutNotify(menuLabel);
                if (picked == 0) { p.ReplaceByValue?.Invoke(); }
                else if (picked > 0 && picked <= others.Count) { p.ReplaceBy?.Invoke(new JValue(others[picked - 1])); }
            });
            row.Add(menu);
            return row;
        }

        // --- Usages ---

        private void RefreshUsages(string name)
        {
            // The signature pairs each usage's string form with its title; rows are rebuilt only
            // when it changes.
            var usages = KeywordOperations.FindUsages(W, name);
            var labels = usages.Select(UsageTitle).ToList();
            var signature = string.Join("\n", usages.Select((u, i) => u + "|" + labels[i]));
            if (signature == _usagesSig) { return; }
            _usagesSig = signature;
            _usages.Clear();
            _usageRows.Clear();
            // The empty note is added into the same container the rows use, so Clear above also
            // removes it.
            if (usages.Count == 0) { Ui.Label(_t.Get("creator.kw.usagesNone"), "text muted cr-empty", _usages); }
            for (var i = 0; i < usages.Count; i++)
            {
                var usage = usages[i];
                var row = Ui.Box(UsageClass, _usages);
                Ui.Label(labels[i], "cr-kw-usage-title", row);
                Ui.Label(usage.File.Name + " · " + usage.Path, "cr-kw-usage-path", row);
                row.RegisterCallback<ClickEvent>(_ => Go(usage));
                _usageRows.Add((usage, row));
            }
        }

        private string UsageTitle(KeywordUsage u)
        {
            // A negative CardIndex marks a usage inside another keyword, titled by that keyword's
            // name.
            if (u.CardIndex < 0) { return _t.Get("creator.kw.usageKeyword", u.KeywordName ?? "?"); }
            var cards = W.Get(u.File)?.Root?["cards"] as JArray;
            var name = Str(cards?[u.CardIndex] as JObject, "name");
            // The id falls back to "#" plus the card index. For example, a card named "Fire" with
            // no id at index 3 is titled "Fire (#3)", and one with no name is titled "#3".
            var id = u.CardId ?? "#" + u.CardIndex;
            return _t.Get("creator.kw.usageCard", string.IsNullOrEmpty(name) ? id : name + " (" + id + ")");
        }

        /// <summary>Jumps to a usage: a card usage switches to Cards and selects that card.</summary>
        internal void Go(KeywordUsage usage)
        {
            // Keyword usages stay in Keywords mode and target the other keyword by name; the
            // reveal only happens when a Reveal handler is set.
            var target = usage.CardIndex >= 0
                ? new RevealTarget { Mode = WorkshopMode.Cards, Set = usage.File, CardId = usage.CardId, Path = usage.Path }
                : new RevealTarget { Mode = WorkshopMode.Keywords, KeywordName = usage.KeywordName, Path = usage.Path };
            _ctx.Reveal?.Invoke(target);
        }

        // --- Validation ---

        private List<(string Rel, string Message)> Errors(string scope)
        {
            var result = new List<(string, string)>();
            // Returns nothing when no keyword is selected or the validation results are not
            // current.
            if (scope == null || !_ctx.Session.ValidationIsCurrent) { return result; }
            foreach (var f in _ctx.Session.FindingsForSelection())
            {
                if (f.Severity != FindingSeverity.Error) { continue; }
                // Findings in the keywords file are matched by their own path, and other findings
                // by their KeywordPath. A null relative path means the finding lies outside this
                // keyword and is skipped.
                var inside = f.File.Kind == FileKind.Keywords ? f.Path : f.KeywordPath;
                var rel = CreatorFieldRegistry.Relative(inside, scope);
                if (rel != null)
                {
                    // The message is the localized text when a key is given, else the raw message,
                    // else the code.
                    result.Add((rel, f.MessageKey == null ? (f.Message ?? f.Code) : _t.Get(f.MessageKey, f.MessageArgs.Cast<object>().ToArray())));
                }
            }
            return result;
        }

        private void ShowErrors(string scope)
        {
            var errors = Errors(scope);
            _ctx.Fields.MarkErrors(errors.Select(e => e.Rel));
            var messages = new Dictionary<string, string>();
            // When several errors share a path, the first message wins for the inline display,
            // while every path still gets its mark.
            foreach (var e in errors) { if (!messages.ContainsKey(e.Rel)) { messages[e.Rel] = e.Message; } }
            _effects.ShowInlineErrors(path => messages.TryGetValue(path, out var m) ? m : null);
        }

        // --- Reveal ---

        /// <summary>Selects the keyword in the list, scrolls it into view, and highlights the target field or usage.</summary>
        public void Reveal(RevealTarget target)
        {
            if (_ctx == null || target == null) { return; }
            // With no matching row, FirstOrDefault yields a default tuple whose Row is null, so
            // the list is not scrolled.
            var selected = _listRows.FirstOrDefault(r => r.Name == Keyword).Row;
            if (selected != null)
            {
                // Scrolling is delayed 30 ms and skipped if the row has left its panel by then.
                _list.schedule.Execute(() =>
                {
                    if (selected.panel != null) { _list.ScrollTo(selected); }
                }).ExecuteLater(30);
            }
            var scope = Scope;
            var rel = scope == null ? null : CreatorFieldRegistry.Relative(target.Path, scope);
            var field = rel == null ? null : _ctx.Fields.Find(rel);
            // A target that maps to no registered field just resets the detail view to the top.
            if (field == null) { _middle.scrollOffset = Vector2.zero; return; }
            // Any earlier highlight is removed and its scheduled removal paused, so only one field
            // is highlighted at a time.
            _highlighted?.RemoveFromClassList("cr-field--highlight");
            _highlightEnd?.Pause();
            _highlighted = field;
            field.AddToClassList("cr-field--highlight");
            _highlightEnd = field.schedule.Execute(() => field.RemoveFromClassList("cr-field--highlight"));
            // CreatorScreen.HighlightSeconds is converted to milliseconds for the scheduler.
            _highlightEnd.ExecuteLater((long)(CreatorScreen.HighlightSeconds * 1000));
            _middle.schedule.Execute(() =>
            {
                if (field.panel != null) { _middle.ScrollTo(field); }
            }).ExecuteLater(30);
        }

        // --- Actions ---

        internal void NewKeyword()
        {
            if (_ctx.IsReadOnly) { return; }
            // After a successful add, the last definition in the array is selected by its keyword
            // name when it is an object with a string name.
            if (!Run("creator.edit.kwNew", () => KeywordOperations.NewKeyword(W))) { return; }
            var defs = W.Keywords.Root?["keywords"] as JArray;
            if (defs != null && defs.Count > 0 && defs[defs.Count - 1] is JObject added)
            {
                var name = Str(added, "keyword");
                if (name != null) { _ctx.Session.SelectKeyword(name); }
            }
        }

        private void Rename()
        {
            if (_ctx.IsReadOnly || Keyword == null) { return; }
            var old = Keyword;
            var form = new VisualElement();
            // The dialog is prefilled with the current name; confirming passes the field text to
            // ApplyRename.
            var field = CreatorDialogs.AddTextField(form, _t.Get("creator.kw.newName"), old);
            _ctx.Dialogs.Form(_t.Get("creator.kw.renameTitle", old), new[] { _t.Get("creator.kw.renameHint") }, form,
                _t.Get("creator.kw.rename"), () => ApplyRename(field.value));
        }

        internal bool ApplyRename(string newName)
        {
            // Trimmed and compared to the current name; an unchanged name returns false with no
            // notice.
            newName = (newName ?? "").Trim();
            var old = Keyword;
            if (old == null || newName == old) { return false; }
            if (!Run("creator.edit.kwRename", () => KeywordOperations.Rename(W, old, newName))) { return false; }
            // The selection moves to the new name, because Index looks entries up by the selected
            // name and would no longer find the old one.
            _ctx.Session.SelectKeyword(newName);
            return true;
        }

        internal void Delete()
        {
            var name = Keyword;
            if (_ctx.IsReadOnly || name == null) { return; }
            OperationResult result;
            // The operation runs before the confirmation so that a blocked delete shows its notice
            // at once. Its command is executed only when the user confirms.
            try { result = KeywordOperations.Delete(W, name); }
            catch (ArgumentException e) { Failed(e); return; }
            if (result.IsBlocked) { ShowBlocked(result); return; }
            _ctx.Dialogs.Confirm(_t.Get("creator.kw.delete"), new[] { _t.Get("creator.kw.deleteConfirm", name) },
                _t.Get("creator.kw.delete"), () => _ctx.Execute(_ctx.Labelled(_t.Get("creator.edit.kwDelete"), result.Command)));
        }

        /// <summary>Runs an operation, committing its edit; a blocked result shows a notice instead.</summary>
        private bool Run(string labelKey, Func<OperationResult> operation)
        {
            // Returns Execute's result. Read-only mode, a blocked result or an ArgumentException
            // gives false; any other exception type propagates.
            if (_ctx.IsReadOnly) { return false; }
            OperationResult result;
            try { result = operation(); }
            catch (ArgumentException e) { Failed(e); return false; }
            if (result.IsBlocked) { ShowBlocked(result); return false; }
            return _ctx.Execute(_ctx.Labelled(_t.Get(labelKey), result.Command));
        }

        private void ShowBlocked(OperationResult result)
        {
            // All blocked arguments are joined with ", " into one localized placeholder.
            _ctx.Dialogs.Message(_t.Get("creator.notPossible"),
                new[] { _t.Get(result.BlockedKey, string.Join(", ", result.BlockedArgs)) });
        }

        private void Failed(Exception e)
        {
            _ctx.Dialogs.Message(_t.Get("creator.notPossible"), new[] { _t.Get("creator.actionFailed", e.Message) });
        }

        // --- Helpers ---

        private static string Str(JObject o, string property)
        {
            // The property name is matched case-insensitively, and only string values count:
            // numbers, objects, a missing property or a null object give null.
            return o?.Property(property, StringComparison.OrdinalIgnoreCase)?.Value is JValue v && v.Type == JTokenType.String ? (string)v : null;
        }
    }
}

/*
 * Draws and edits the value at one path of a workshop document. Show reads the value, and Value
 * sends it, by read status and expected type, to a builder that makes a slot with its controls and
 * recurses into nested values. Every change goes through Set or SetCommand to Env.Execute, and a
 * refused change calls Invalidate to redraw the document as stored. Show rebuilds only when the
 * place, the workspace or its version has changed. JSON text views live in _json; text that
 * differs from the document is a draft, saved across rebuilds in _drafts and written by
 * ApplyJsonDrafts, an apply button, or closing the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator.Blocks;

/// <summary>
/// Edits one place of a workshop document through the block catalog. A block shows its kind as a
/// menu and its fields as controls by their type; lists add, move, copy and remove their items;
/// conditions combine into groups; a value the catalog cannot read, a raw value, or an effect opened
/// "as JSON" is edited as text, which stays a draft until it is applied. Every change is one undo
/// step through the screen context; the view is rebuilt when the workspace changes.
/// </summary>
internal sealed class BlockEditor
{
    /// <summary>
    /// The elements of one place: Box holds Head for the label and inline controls, Error for its
    /// finding line (hidden until a finding arrives), and Body for nested places.
    /// </summary>
    private sealed class Slot
    {
        public VisualElement Box;
        public VisualElement Head;
        public VisualElement Body;
        public Label Error;
    }

    /// <summary>
    /// A text view over the JSON at Path; with ObjectOnly set, only text that parses to a JSON
    /// object can be applied, which is what effect items opened as JSON use.
    /// </summary>
    private sealed class JsonView
    {
        public string Path;
        public TextField Field;
        public bool ObjectOnly;
    }

    // What a list holds, the text of its add button (none: the host adds) and of one item.
    private static readonly Dictionary<FieldType, (FieldType Item, string AddKey, string ItemKey)> Lists = new()
    {
        [FieldType.Actions] = (FieldType.Action, "creator.be.addStep", "creator.item.action"),
        [FieldType.Targets] = (FieldType.TargetSpec, "creator.be.addTarget", "creator.item.target"),
        [FieldType.PredicateList] = (FieldType.Predicate, "creator.be.addCondition", "creator.item.condition"),
        [FieldType.ExpressionList] = (FieldType.Expression, "creator.be.addValue", "creator.item.value"),
        [FieldType.CardKeywords] = (FieldType.KeywordUse, "creator.be.addKeyword", "creator.item.keyword"),
        [FieldType.CardEffects] = (FieldType.Effect, null, "creator.item.effect"),
        [FieldType.KeywordEffects] = (FieldType.Effect, null, "creator.item.effect"),
    };

    /// <summary>
    /// The keys Keyed offers when the field's spec lists no choices of its own.
    /// </summary>
    private static readonly string[] StatKeys = { "atk", "def", "hp" };

    /// <summary>
    /// Every path drawn in this build, with the box and finding line that show its findings; one
    /// box may appear under several paths, such as a block's tag field or every path inside a JSON
    /// view.
    /// </summary>
    private readonly List<(string Path, VisualElement Box, Label Error)> _slots = new();
    /// <summary>
    /// The JSON views of the current build, by path; Unmount empties it.
    /// </summary>
    private readonly Dictionary<string, JsonView> _json = new();
    /// <summary>
    /// Effect list items the player switched to JSON; they survive rebuilds of the same place and
    /// are cleared when another place is shown.
    /// </summary>
    private readonly HashSet<string> _jsonOpen = new();
    /// <summary>
    /// Text of JSON views that differed from the document at the last rebuild, by path; Json puts
    /// it back into the new field, so a rebuild keeps what was typed.
    /// </summary>
    private readonly Dictionary<string, string> _drafts = new();
    /// <summary>
    /// The host's lookup from a path relative to the scope to a finding, or null.
    /// </summary>
    private Func<string, string> _errors;
    private string _path;
    private FieldType _type;
    /// <summary>
    /// The place, workspace and version the current build shows; a version of -1 never matches, so
    /// the next Show rebuilds.
    /// </summary>
    private string _shownKey;
    private Workspace _shownWorkspace;
    private int _shownVersion = -1;

    public BlockEditor(BlockEditorEnv env)
    {
        // A null environment throws at once.
        Env = env ?? throw new ArgumentNullException(nameof(env));
        // Created once; builds replace its children, never the root itself.
        Root = Ui.Box("cr-be");
    }

    public BlockEditorEnv Env { get; }
    public VisualElement Root { get; }

    /// <summary>Asks the host to refresh; the editor rebuilds on the next <see cref="Show"/>.</summary>
    public Action RequestRefresh { get; set; }

    /// <summary>Whether a JSON view holds text that differs from the document.</summary>
    public bool HasJsonDrafts => _json.Values.Any(IsDraft);

    private TextTable T => Env.Text;
    private bool ReadOnly => Env.IsReadOnly;
    private FileRef File => Env.File;

    // ---- Host API -------------------------------------------------------------

    /// <summary>Shows the value at <paramref name="path"/> of the edited file as a place of the given type.</summary>
    public void Show(string path, FieldType type)
    {
        Workspace workspace = Env.Context.Session.Workspace;
        // The read-only flag belongs to the key, so switching it counts as another place and drops
        // open JSON views and drafts.
        string key = File + "|" + path + "|" + type + "|" + ReadOnly;
        // Same place and same workspace version means the build still matches the document, so
        // only the findings are laid on again.
        if (key == _shownKey && workspace == _shownWorkspace && workspace.Version == _shownVersion)
        {
            ApplyErrors();
            return;
        }
        // A change of workspace or version on the same place keeps drafts and open views, and
        // Rebuild then carries typed text over.
        if (key != _shownKey)
        {
            // Another place: its JSON views and drafts do not carry over.
            Unmount();
            _jsonOpen.Clear();
            _drafts.Clear();
        }
        _path = path;
        _type = type;
        _shownKey = key;
        _shownWorkspace = workspace;
        _shownVersion = workspace.Version;
        Rebuild();
    }

    public void Clear()
    {
        // Forgets the place entirely, so the next Show builds from nothing, whatever it is given.
        Unmount();
        _path = null;
        _shownKey = null;
        _shownWorkspace = null;
        _shownVersion = -1;
        _jsonOpen.Clear();
        _drafts.Clear();
    }

    /// <summary>
    /// Shows each place's finding under it: <paramref name="errors"/> answers for a path relative to
    /// the environment's scope, null for none.
    /// </summary>
    public void ShowInlineErrors(Func<string, string> errors)
    {
        // Kept so that every later rebuild lays the findings on again, not only this call.
        _errors = errors;
        ApplyErrors();
    }

    /// <summary>
    /// Applies every JSON draft as one undo step. Returns null when all applied (or none was
    /// pending), else the path of the draft that failed, with <paramref name="error"/> saying why
    /// (null when the edit itself was refused and the refusal already shown).
    /// </summary>
    public string ApplyJsonDrafts(out string error)
    {
        error = null;
        // With nothing to write to, read-only or no document counts as all applied.
        if (ReadOnly || Env.Document == null)
            return null;
        var commands = new List<EditCommand>();
        string first = null;
        // Drafts are taken from a snapshot; the first one that fails to parse stops everything
        // before any edit runs, leaving the error from Parse.
        foreach (JsonView view in _json.Values.Where(IsDraft).ToList())
        {
            if (!Parse(view, out JToken value, out error))
                return view.Path;
            // All drafts become commands of a single Execute, so they are undone together.
            commands.Add(SetCommand(view.Path, value));
            first ??= view.Path;
        }
        if (commands.Count == 0)
            return null;
        // A refused edit reports the first draft's path, with error left null.
        if (!Env.Execute(T.Get("creator.edit.json"), commands.ToArray()))
            return first;
        // After success no saved text remains, since every applied field now parses to what the
        // document holds.
        _drafts.Clear();
        return null;
    }

    /// <summary>The text field of the JSON view at <paramref name="path"/>, or null.</summary>
    public TextField JsonText(string path) => path != null && _json.TryGetValue(path, out JsonView view) ? view.Field : null;

    // ---- Building ---------------------------------------------------------------

    private void Rebuild()
    {
        JObject document = Env.Document;
        // Before the old views go, each one's text is saved when it differs from the document and
        // forgotten when it does not, so a view that now matches its value shows the document's
        // own formatting after the rebuild.
        foreach (JsonView view in _json.Values)
        {
            if (document != null && IsDraft(view))
                _drafts[view.Path] = view.Field.text;
            else
                _drafts.Remove(view.Path);
        }
        // Unmount clears views, slots and registrations; with no document or no path, the editor
        // stays empty.
        Unmount();
        if (document == null || _path == null)
            return;
        // The root place is drawn unlabelled at the shown path; everything else is built by
        // recursion from here.
        BlockRead read = BlockReader.Read(document, File.Kind, _path, _type, Env.Library);
        Value(read, null, NewSlot(Root, _path, null));
        // Saved text whose path got no view in this build, such as a removed item or a closed
        // view, is dropped.
        foreach (string gone in _drafts.Keys.Where(p => !_json.ContainsKey(p)).ToList())
            _drafts.Remove(gone);
        // Findings go on last, once every slot of the new build is listed.
        ApplyErrors();
    }

    private void Unmount()
    {
        // Field registrations made by NewSlot under the root are withdrawn before the elements go.
        Env.Context.Fields.Unregister(Root);
        Root.Clear();
        _slots.Clear();
        _json.Clear();
    }

    /// <summary>Rebuilds after a change of the view alone (a JSON view opened, an edit refused).</summary>
    private void Invalidate()
    {
        // A version of -1 never matches, so the coming Show rebuilds even though the document did
        // not change. A host that handles refresh is left to call Show; otherwise the editor
        // rebuilds at once.
        _shownVersion = -1;
        if (RequestRefresh != null)
            RequestRefresh();
        else
            Rebuild();
    }

    private void ApplyErrors()
    {
        // Two passes are needed because a box can stand for several paths: clearing every slot
        // first and then showing findings keeps a later path without a finding from hiding an
        // earlier one. When several paths of one box have findings, the text of the last one
        // listed shows.
        foreach ((_, VisualElement box, Label error) in _slots)
        {
            Ui.Show(error, false);
            box.EnableInClassList("cr-be-slot--error", false);
        }
        // A place may answer for more than one path (a block for its name field too): any finding shows.
        foreach ((string path, VisualElement box, Label error) in _slots)
        {
            // Paths outside the scope give no relative path and get no finding.
            string relative = CreatorFieldRegistry.Relative(path, Env.Scope);
            string message = relative == null ? null : _errors?.Invoke(relative);
            if (message == null)
                continue;
            error.text = message;
            Ui.Show(error, true);
            box.EnableInClassList("cr-be-slot--error", true);
        }
    }

    /// <summary>A place: its head (label and inline controls), its finding line and its body.</summary>
    private Slot NewSlot(VisualElement parent, string path, string label)
    {
        // Head, the hidden finding line and Body are added in this order, which is the order they
        // appear in the box.
        var slot = new Slot { Box = Ui.Box("cr-be-slot", parent) };
        slot.Head = Ui.Box("cr-row cr-be-head", slot.Box);
        if (label != null)
            Ui.Label(label, "cr-field-label", slot.Head);
        slot.Error = Ui.Label("", "cr-be-error", slot.Box);
        Ui.Show(slot.Error, false);
        slot.Body = Ui.Box("cr-be-body", slot.Box);
        _slots.Add((path, slot.Box, slot.Error));
        // A place inside the scope registers its box with the field registry under its relative
        // path; an empty relative path is not registered.
        string relative = CreatorFieldRegistry.Relative(path, Env.Scope);
        if (!string.IsNullOrEmpty(relative))
            Env.Context.Fields.Register(relative, slot.Box);
        return slot;
    }

    /// <summary>The controls for one read value, by what it is and what the place expects.</summary>
    private void Value(BlockRead read, FieldSpec spec, Slot slot, Action<JToken> commit = null)
    {
        // Without a special commit, a change writes the new value at this path under a label
        // naming the field.
        commit ??= v => Set(read.Path, v, EditLabel(spec));
        // A parameter placeholder or an unreadable value is shown as such, whatever the place
        // expects, so these two checks come first.
        if (read.Status == ReadStatus.Placeholder)
        {
            Placeholder(read, slot);
            return;
        }
        if (read.Status == ReadStatus.Unknown)
        {
            Unknown(read, slot);
            return;
        }
        // List places are checked before Missing, so a missing list still draws as an empty list
        // with its add button.
        if (Lists.ContainsKey(read.Expected))
        {
            List(read, slot);
            OfferParameter(read, slot);
            return;
        }
        // A missing Choice or Bool is not treated as a gap, since its control can show the default
        // entry or off.
        if (read.Status == ReadStatus.Missing && read.Expected != FieldType.Choice && read.Expected != FieldType.Bool)
        {
            Missing(read, spec, slot);
            return;
        }
        switch (read.Expected)
        {
            case FieldType.Integer: Integer(read, slot, commit); break;
            case FieldType.Bool: Bool(read, spec, slot, commit); break;
            case FieldType.Text: Text(read, spec, slot, commit); break;
            case FieldType.Choice: Choice(read, spec, slot, commit); break;
            case FieldType.MultiChoice:
            case FieldType.Labels: Choices(read, spec, slot); break;
            case FieldType.KeywordName: Names(read, read.Context.KeywordNames, slot, commit); break;
            case FieldType.TargetName: Names(read, read.Context.TargetNames, slot, commit); break;
            case FieldType.SpotTargetName: Names(read, read.Context.SoulSpotTargetNames, slot, commit); break;
            case FieldType.Reference: Reference(read, slot); break;
            case FieldType.Selector: Selector(read, slot); break;
            case FieldType.Predicate: Predicate(read, slot); break;
            case FieldType.Stats:
            case FieldType.CardStats:
            case FieldType.Restriction: Keyed(read, spec, slot); break;
            case FieldType.KeywordParams: Params(read, false, slot.Body); break;
            case FieldType.RawJson:
            case FieldType.KeywordParamSpecs: Json(read.Path, false, slot); break;
            default: Block(read, slot); break;
        }
        // Every case that reaches here may also offer a definition's parameter in place of the
        // value.
        OfferParameter(read, slot);
    }

    // ---- Blocks -----------------------------------------------------------------

    /// <summary>A block: its kind menu where its category has more than one, then its fields.</summary>
    private void Block(BlockRead read, Slot slot)
    {
        // A bare number in an expression place is read as the constant block, so it gets the kind
        // menu too.
        BlockSpec current = read.Status == ReadStatus.Number
            ? BlockCatalog.Find(BlockCategory.Expression, "const")
            : read.Block;
        // With no block the catalog knows, the value is edited as JSON text.
        if (current == null)
        {
            Json(read.Path, false, slot);
            return;
        }
        // The tag field's path maps to this slot, so a finding on the block's name field shows on
        // the block.
        if (current.TagField != null)
            _slots.Add((JsonPath.Property(read.Path, current.TagField), slot.Box, slot.Error)); // its name is the block
        // A kind menu is drawn only when the category offers more than one block.
        if (BlockCatalog.InCategory(current.Category).Count > 1)
        {
            DropdownField kinds = Kinds(slot.Head, read.Path, current, read.Context,
                b => Set(read.Path, Converted(read.Node, b, read.Context), T.Get("creator.edit.kind")));
            if (current.Category == BlockCategory.Expression)
                Env.Context.Dialogs.Tooltip(kinds, () => T.Get("creator.be.expressionTip"));
        }
        // A number is edited in place as an integer; a block shows its fields.
        if (read.Status == ReadStatus.Number)
            Integer(read, slot, v => Set(read.Path, v, T.Get("creator.editField", T.Get("creator.be.expression"))));
        else
            Fields(read, slot.Body);
        // The host may add a note under the block; an empty or missing one adds nothing.
        string note = Env.BlockNote?.Invoke(read);
        if (!string.IsNullOrEmpty(note))
            Ui.Label(note, "text muted cr-be-note", slot.Body);
    }

    /// <summary>The menu of the blocks the context allows in the current block's category.</summary>
    private DropdownField Kinds(VisualElement parent, string path, BlockSpec current, BlockContext ctx, Action<BlockSpec> change)
    {
        // The current kind is always listed, allowed or not, so the menu can show it; and/or are
        // left out because Predicate draws groups itself.
        List<BlockSpec> kinds = BlockCatalog.InCategory(current.Category)
            .Where(b => b == current || (ctx.IsAllowed(b) && !IsGroupBlock(b)))
            .ToList();
        // Picking the kind already shown writes nothing.
        return Dropdown(parent, kinds, b => BlockTexts.Block(T, b), kinds.IndexOf(current), null,
            b => { if (b != current) change(b); }, "cr-be-kind", "kind:" + path);
    }

    /// <summary>The block turned into another kind, keeping what fits (a constant is written as its number).</summary>
    private static JToken Converted(JToken existing, BlockSpec block, BlockContext ctx)
    {
        // The value changes kind, keeping what fits, and an expression is then put in its written
        // form by WriteExpression.
        JToken value = BlockEditing.ChangeKind(existing, block, ctx);
        return block.Category == BlockCategory.Expression ? BlockEditing.WriteExpression(value) : value;
    }

    /// <summary>The fields of a block; optional ones not written are offered by an add menu.</summary>
    private void Fields(BlockRead read, VisualElement parent)
    {
        // A keyed block is drawn without field labels or remove buttons, since its single field is
        // the block.
        bool keyed = IsKeyed(read.Block);
        var addable = new List<FieldRead>();
        foreach (FieldRead field in read.Fields)
        {
            if (!field.Visible)
                continue; // written but out of place: listed as hidden below
            // Required, flattened, choice and bool fields are drawn even when not written; any
            // other missing field goes into the add menu instead.
            bool shownEmpty = field.Spec.Required || field.Spec.Flattened
                || field.Spec.Type == FieldType.Choice || field.Spec.Type == FieldType.Bool;
            if (field.Value.Status == ReadStatus.Missing && !shownEmpty)
            {
                addable.Add(field);
                continue;
            }
            Field(read, field, parent, keyed);
        }

        string fieldsPath = FieldsPath(read);
        // Keys the block has but its definition lacks, and keys hidden in this context, are listed
        // by name under the object the fields live in, each with a remove button.
        foreach (string name in read.UnknownFields)
            Problem(parent, T.Get("creator.be.unknownField"), name, JsonPath.Property(fieldsPath, name));
        foreach (string name in read.HiddenFields)
            Problem(parent, T.Get("creator.be.hiddenField"), name, JsonPath.Property(fieldsPath, name));

        // The add menu writes the field's fresh value under a label naming it.
        if (!ReadOnly && addable.Count > 0)
            Menu(parent, T.Get("creator.be.addField"), addable, f => BlockTexts.Field(T, f.Spec), f =>
                Set(f.Path, Fresh(f.Value, f.Spec), T.Get("creator.edit.add", BlockTexts.Field(T, f.Spec))));
    }

    private void Field(BlockRead owner, FieldRead field, VisualElement parent, bool keyed)
    {
        FieldSpec spec = field.Spec;
        // Flattened parameters sit directly in the block, so they are drawn straight into the
        // parent without a slot of their own.
        if (spec.Flattened)
        {
            Params(field.Value, true, parent);
            return;
        }
        string label = keyed ? null : BlockTexts.Field(T, spec);
        Slot slot = NewSlot(parent, field.Path, label);
        Value(field.Value, spec, slot, Commit(owner, field));
        // Only optional fields that are written get a remove button, and never in a keyed block.
        if (!ReadOnly && !keyed && !spec.Required && field.Value.Status != ReadStatus.Missing)
            IconButton(slot.Head, "✕", "creator.be.remove", () => Set(field.Path, null, T.Get("creator.edit.remove", label)));
    }

    /// <summary>The fields whose change reaches beyond themselves; null for a plain write.</summary>
    private Action<JToken> Commit(BlockRead owner, FieldRead field)
    {
        BlockSpec block = owner.Block;
        // Changing an effect's kind rewrites the whole effect: a copy gets the new kind and
        // CreateFor conforms it to that kind's fields, in one write at the effect's path.
        if (block.Category == BlockCategory.Effect && field.Spec.Name == "kind")
        {
            // Another kind shows other fields: the effect is conformed to it as a whole.
            return v =>
            {
                var effect = (JObject)owner.Node.DeepClone();
                effect["kind"] = v;
                Set(owner.Path, BlockEditing.CreateFor(block, effect, owner.Context), T.Get("creator.edit.kind"));
            };
        }
        // A target's name goes through RenameTarget so references follow it; anything but a string
        // counts as an empty name, which is refused.
        if (block.Category == BlockCategory.TargetSpec && field.Spec.Name == "name")
            return v => RenameTarget(owner, field, v?.Type == JTokenType.String ? (string)v : "");
        // Changing a keyword name also resets the parameters tied to the old keyword.
        if (field.Spec.Type == FieldType.KeywordName)
            return v => ChangeKeyword(owner, field, (string)v);
        // Null lets Value use its plain write at the field's path.
        return null;
    }

    /// <summary>Renames a target of an effect together with every reference to it in that effect.</summary>
    private void RenameTarget(BlockRead target, FieldRead field, string name)
    {
        // The stored name, or null when none is written or it is not a string.
        string old = field.Value.Node?.Type == JTokenType.String ? (string)field.Value.Node : null;
        name = name.Trim();
        // The new name is trimmed first, so adding spaces around the old name changes nothing.
        if (name == old)
            return;
        // The target's parent is the targets list, whose parent in turn is the effect.
        string targetsPath = JsonPath.Parent(target.Path, out _);
        // An empty name, or one that a target of the list already has, is refused; Invalidate then
        // redraws the field with the stored name.
        string refusal = name.Length == 0 ? "creator.be.targetNameEmpty"
            : BlockValues.Names(JsonPath.Resolve(Env.Document, targetsPath) as JArray, "name").Contains(name)
                ? "creator.be.targetNameTaken" : null;
        if (refusal != null)
        {
            Env.Context.Dialogs.Message(T.Get("creator.notPossible"), new[] { T.Get(refusal) });
            Invalidate();
            return;
        }
        string effectPath = JsonPath.Parent(targetsPath, out _);
        // A target that had no name has no references to carry, so only its name field is written.
        if (old == null)
        {
            Set(field.Path, name, T.Get("creator.edit.targetRename"));
            return;
        }
        // Otherwise the whole effect is rewritten with the old name replaced by the new one
        // throughout, as one undo step.
        JToken renamed = BlockEditing.RenameTarget(JsonPath.Resolve(Env.Document, effectPath), old, name, Env.ContextAt(effectPath));
        Set(effectPath, renamed, T.Get("creator.edit.targetRename"));
    }

    /// <summary>
    /// Another keyword: a card's keyword use starts over with the new keyword's parameters; elsewhere
    /// the old keyword's parameters go.
    /// </summary>
    private void ChangeKeyword(BlockRead owner, FieldRead field, string keyword)
    {
        string label = T.Get("creator.editField", T.Get("creator.item.keyword"));
        // In a card's keyword use, the whole use is replaced: the new keyword plus each parameter
        // of its definition that has no default, filled with a value for its type.
        if (owner.Block.Category == BlockCategory.KeywordUse)
        {
            var use = new JObject { ["keyword"] = keyword };
            if (Template(keyword)?["params"] is JObject specs)
                foreach (JProperty p in specs.Properties())
                    if (p.Value is JObject spec && spec["default"] == null)
                        use[p.Name] = BlockValues.ForParamType(Str(spec["type"]), owner.Context);
            Set(owner.Path, use, label);
            return;
        }
        // Elsewhere the keyword is set and any written params removed in the same undo step; if
        // that is refused, the view is redrawn from the document.
        string fieldsPath = JsonPath.Parent(field.Path, out _);
        var commands = new List<EditCommand> { Edits.SetProperty(File, fieldsPath, "keyword", keyword) };
        if (JsonPath.Resolve(Env.Document, JsonPath.Property(fieldsPath, "params")) != null)
            commands.Add(Edits.SetProperty(File, fieldsPath, "params", null));
        if (!Env.Execute(label, commands.ToArray()))
            Invalidate();
    }

    /// <summary>A keyword's parameters: one row each, and an add menu for those of its definition not given.</summary>
    private void Params(BlockRead read, bool flattened, VisualElement parent)
    {
        // Flattened parameters sit in the owner block itself; otherwise the params object's parent
        // is the owner, whose keyword names the definition.
        string ownerPath = flattened ? read.Path : JsonPath.Parent(read.Path, out _);
        JObject specs = Template(Str((JsonPath.Resolve(Env.Document, ownerPath) as JObject)?["keyword"]))?["params"] as JObject;
        var given = new HashSet<string>();
        foreach (BlockRead item in read.Items)
        {
            string name = LastName(item.Path);
            given.Add(name);
            Slot slot = NewSlot(parent, item.Path, name);
            Value(item, null, slot);
            // A parameter may be removed when there is no definition, the definition does not know
            // it, or it has a default; one without a default keeps its row.
            if (!ReadOnly && (specs?[name] is not JObject spec || spec["default"] != null))
                IconButton(slot.Head, "✕", "creator.be.remove", () => Set(item.Path, null, T.Get("creator.edit.remove", name)));
        }
        // Parameters the definition lists but the use does not give are offered in an add menu,
        // filled with the definition's default, or else a value for the declared type.
        List<string> missing = specs?.Properties().Select(p => p.Name).Where(n => !given.Contains(n)).ToList();
        if (ReadOnly || missing == null || missing.Count == 0)
            return;
        Menu(parent, T.Get("creator.be.addField"), missing, n => n, n =>
        {
            string path = JsonPath.Property(read.Path, n);
            var spec = specs[n] as JObject;
            JToken value = spec?["default"]?.DeepClone() ?? BlockValues.ForParamType(Str(spec?["type"]), Env.ContextAt(path));
            Set(path, value, T.Get("creator.edit.add", n));
        });
    }

    /// <summary>
    /// The first object in the library's keywords array with that keyword; null for a null keyword,
    /// no library or no match.
    /// </summary>
    private JObject Template(string keyword) =>
        keyword == null ? null
            : (Env.Library?["keywords"] as JArray)?.OfType<JObject>().FirstOrDefault(k => Str(k["keyword"]) == keyword);

    /// <summary>A key the block has and its definition does not (or hides here), with a way to remove it.</summary>
    private void Problem(VisualElement parent, string what, string name, string path)
    {
        VisualElement row = Ui.Box("cr-row cr-be-problem", parent);
        Ui.Label(what + ": " + name, "cr-be-problem-text", row);
        if (!ReadOnly)
            IconButton(row, "✕", "creator.be.remove", () => Set(path, null, T.Get("creator.edit.remove", name)));
    }

    // ---- Lists ------------------------------------------------------------------

    private void List(BlockRead read, Slot slot)
    {
        (FieldType itemType, string addKey, string itemKey) = Lists[read.Expected];
        // Items are numbered from 1 for the player; an empty list says so and still gets its add
        // button.
        int count = read.Items.Count;
        if (count == 0)
            Ui.Label(T.Get("creator.be.empty"), "text muted cr-be-empty", slot.Body);
        for (int i = 0; i < count; i++)
        {
            // The index is copied per item, so each button's callback keeps its own position.
            int at = i;
            BlockRead item = read.Items[i];
            Slot itemSlot = NewSlot(slot.Body, item.Path, null);
            itemSlot.Box.AddToClassList("cr-be-item");
            Ui.Label((i + 1) + ".", "cr-be-index", itemSlot.Head);
            // An item switched to JSON is edited as text that must stay an object.
            bool asJson = _jsonOpen.Contains(item.Path);
            if (asJson)
                Json(item.Path, true, itemSlot);
            else
                Value(item, null, itemSlot);
            // Only effect items get the JSON switch.
            if (itemType == FieldType.Effect)
                JsonToggle(item.Path, asJson, itemSlot.Head);
            if (ReadOnly)
                continue;
            Ui.Box("cr-spacer", itemSlot.Head);
            // Move buttons appear only where there is a neighbour: no up button on the first item,
            // no down button on the last.
            if (at > 0)
                IconButton(itemSlot.Head, "↑", "creator.be.moveUp", () => Move(read.Path, at, at - 1));
            if (at < count - 1)
                IconButton(itemSlot.Head, "↓", "creator.be.moveDown", () => Move(read.Path, at, at + 1));
            IconButton(itemSlot.Head, "⧉", "creator.be.duplicate", () => Duplicate(read, itemType, at));
            // Removal executes directly rather than through Set, so a refusal does not force a
            // rebuild here.
            IconButton(itemSlot.Head, "✕", "creator.be.remove",
                () => Env.Execute(T.Get("creator.edit.remove", T.Get(itemKey)), Edits.RemoveAt(File, read.Path, at)));
        }
        // Lists whose add key is null leave adding to the host.
        if (!ReadOnly && addKey != null)
            Ui.Button(T.Get(addKey), () => AddItem(read, itemType, itemKey), "btn btn-small cr-add", slot.Body);
    }

    private void AddItem(BlockRead list, FieldType itemType, string itemKey)
    {
        // The new item goes at the end, and its value is made for the context at that future
        // index.
        int count = (list.Node as JArray)?.Count ?? 0;
        JToken value = BlockValues.ForType(itemType, Env.ContextAt(JsonPath.Index(list.Path, count)));
        // A list that is not an array yet, such as a missing one, is written as a new array
        // holding the one item.
        EditCommand command = list.Node is JArray
            ? Edits.Insert(File, list.Path, count, value)
            : SetCommand(list.Path, new JArray(value));
        Env.Execute(T.Get("creator.edit.add", T.Get(itemKey)), command);
    }

    private void Move(string listPath, int from, int to) =>
        Env.Execute(T.Get("creator.edit.move"), Edits.Move(File, listPath, from, to));

    /// <summary>A copy after the item; an effect's key and a target's name are made unique.</summary>
    private void Duplicate(BlockRead list, FieldType itemType, int at)
    {
        // The copy goes in right after the original; an effect's key or a target's name is
        // replaced by one from UniqueName over the names the list already has.
        var items = (JArray)list.Node;
        JToken copy = items[at].DeepClone();
        string unique = itemType == FieldType.Effect ? "key" : itemType == FieldType.TargetSpec ? "name" : null;
        if (unique != null && copy is JObject o && Str(o[unique]) is string name)
            o[unique] = BlockValues.UniqueName(BlockValues.Names(items, unique), name, "");
        Env.Execute(T.Get("creator.edit.duplicate"), Edits.Insert(File, list.Path, at + 1, copy));
    }

    // ---- Conditions -------------------------------------------------------------

    /// <summary>
    /// A condition, or a group of them: a group shows whether all or any must hold and one row per
    /// condition; adding to a single condition makes it a group.
    /// </summary>
    private void Predicate(BlockRead read, Slot slot)
    {
        // A single condition gets a kind menu, its fields, and a button that turns it into an
        // all-group of itself plus a new condition.
        if (!IsGroup(read))
        {
            Kinds(slot.Head, read.Path, read.Block, read.Context,
                b => Set(read.Path, Converted(read.Node, b, read.Context), T.Get("creator.edit.kind")));
            Fields(read, slot.Body);
            if (!ReadOnly && read.Node is JObject)
                Ui.Button(T.Get("creator.be.addConditionInner"), () => WriteGroup(read, PredicateGroupMode.All,
                    PredicateGroup.Read(read.Node).Conditions.Append(NewCondition(read)).ToList()),
                    "btn btn-small cr-add", slot.Body);
            return;
        }

        // A group shows a menu for whether all or any of its conditions must hold; switching
        // rewrites the group with the same conditions.
        PredicateGroup group = PredicateGroup.Read(read.Node);
        var modes = new[] { PredicateGroupMode.All, PredicateGroupMode.Any };
        Dropdown(slot.Head, modes, m => T.Get(m == PredicateGroupMode.All ? "creator.be.modeAll" : "creator.be.modeAny"),
            Array.IndexOf(modes, group.Mode), null, m => WriteGroup(read, m, group.Conditions), "cr-be-mode", "mode:" + read.Path);
        // A group without a block is an object whose keys are its conditions; an and/or keeps them
        // in the list of its first field.
        IReadOnlyList<BlockRead> members = read.Block == null ? read.Items : read.Fields[0].Value.Items;
        for (int i = 0; i < members.Count; i++)
        {
            int at = i;
            BlockRead member = members[i];
            Slot memberSlot = NewSlot(slot.Body, member.Path, null);
            memberSlot.Box.AddToClassList("cr-be-condition");
            // A member that is a single condition, or one key of an object group, gets its own
            // kind menu, and a pick rewrites the whole group with that member converted; other
            // members, nested groups among them, go through Value.
            if (member.Status == ReadStatus.Block && member.Block != null && (member.Node is JProperty || !IsGroup(member)))
            {
                Kinds(memberSlot.Head, member.Path, member.Block, member.Context, b => WriteGroup(read, group.Mode,
                    group.Conditions.Select((c, j) => j == at ? Converted(c, b, member.Context) : c).ToList()));
                Fields(member, memberSlot.Body);
            }
            else
            {
                Value(member, null, memberSlot);
            }
            // A group keeps at least one condition: remove buttons appear only while there are two
            // or more.
            if (!ReadOnly && members.Count > 1)
                IconButton(memberSlot.Head, "✕", "creator.be.remove", () => WriteGroup(read, group.Mode,
                    group.Conditions.Where((_, j) => j != at).ToList()));
        }
        if (!ReadOnly)
            Ui.Button(T.Get("creator.be.addCondition"), () => WriteGroup(read, group.Mode,
                group.Conditions.Append(NewCondition(read)).ToList()), "btn btn-small cr-add", slot.Body);
    }

    /// <summary>
    /// Every group change writes the whole predicate at once, from the mode and the condition list.
    /// </summary>
    private void WriteGroup(BlockRead read, PredicateGroupMode mode, IReadOnlyList<JToken> conditions) =>
        Set(read.Path, PredicateGroup.Write(new PredicateGroup(mode, conditions)),
            T.Get("creator.editField", T.Get("creator.item.condition")));

    /// <summary>A group: an object of several conditions, or an <c>and</c>/<c>or</c> over a list.</summary>
    private static bool IsGroup(BlockRead read) =>
        read.Status == ReadStatus.Block && read.Node is JObject
        && (read.Block == null || (IsGroupBlock(read.Block) && read.Fields.Count > 0 && read.Fields[0].Value.Node is JArray));

    private static bool IsGroupBlock(BlockSpec block) =>
        block.Category == BlockCategory.Predicate && (block.Name == "and" || block.Name == "or");

    /// <summary>A new condition of a kind the group does not have yet, where there is one.</summary>
    private static JToken NewCondition(BlockRead read)
    {
        // The kinds a group already uses are read from the property names of its object
        // conditions.
        var taken = new HashSet<string>(PredicateGroup.Read(read.Node).Conditions.OfType<JObject>()
            .SelectMany(c => c.Properties()).Select(p => p.Name));
        List<BlockSpec> allowed = BlockCatalog.InCategory(BlockCategory.Predicate)
            .Where(b => read.Context.IsAllowed(b) && !IsGroupBlock(b)).ToList();
        // Picks the first allowed non-group kind not yet used, else the first allowed one; with
        // "controller" already used, the next allowed kind is chosen.
        BlockSpec block = allowed.FirstOrDefault(b => !taken.Contains(b.Name)) ?? allowed[0];
        return BlockEditing.CreateFor(block, read.Context);
    }

    /// <summary>A reference to a card, or a filter that the cards must pass.</summary>
    private void Selector(BlockRead read, Slot slot)
    {
        // A string is a reference to a card; anything else is read as a filter.
        bool byReference = read.Node?.Type == JTokenType.String;
        var modes = new[] { true, false };
        // Switching mode writes a fresh value: the first reference option, or "self", for a
        // reference, and a new predicate for a filter.
        Dropdown(slot.Head, modes, m => T.Get(m ? "creator.be.selectorRef" : "creator.be.selectorFilter"),
            byReference ? 0 : 1, null, m => Set(read.Path,
                m ? new JValue(read.Context.ReferenceOptions().FirstOrDefault() ?? "self")
                  : BlockValues.ForType(FieldType.Predicate, read.Context), T.Get("creator.edit.kind")), "cr-be-mode",
            "selector:" + read.Path);
        if (byReference)
            Reference(read, slot);
        else
            Predicate(read, slot);
    }

    // ---- Single values ----------------------------------------------------------

    private void Integer(BlockRead read, Slot slot, Action<JToken> commit)
    {
        IntegerField field = CreatorInputs.Integer(v => commit(new JValue(v)));
        // A missing or non-integer value shows 0; a stored value beyond int range is clamped for
        // display, so 3000000000 shows 2147483647.
        field.SetValueWithoutNotify(read.Node?.Type == JTokenType.Integer
            ? (int)Math.Clamp((long)read.Node, int.MinValue, int.MaxValue) : 0);
        Control(field, slot.Head, read.Path);
    }

    private void Bool(BlockRead read, FieldSpec spec, Slot slot, Action<JToken> commit)
    {
        var toggle = new Toggle();
        toggle.AddToClassList("cr-toggle");
        toggle.SetValueWithoutNotify(read.Node?.Type == JTokenType.Boolean && (bool)read.Node);
        // An optional flag that is off is not written down.
        toggle.RegisterValueChangedCallback(e => commit(e.newValue || spec == null || spec.Required ? new JValue(e.newValue) : null));
        Control(toggle, slot.Head, read.Path);
    }

    private void Text(BlockRead read, FieldSpec spec, Slot slot, Action<JToken> commit)
    {
        // Clearing an optional text removes it; a required one, or one without a spec, keeps the
        // empty string.
        TextField field = CreatorInputs.Text(v =>
            commit(v.Length == 0 && spec != null && !spec.Required ? null : new JValue(v)));
        field.SetValueWithoutNotify(Str(read.Node) ?? "");
        Control(field, slot.Head, read.Path);
    }

    private void Choice(BlockRead read, FieldSpec spec, Slot slot, Action<JToken> commit)
    {
        // Without a spec there is no list of choices, so the value is edited as JSON.
        if (spec == null)
        {
            Json(read.Path, false, slot);
            return;
        }
        string current = Str(read.Node);
        var values = new List<string>();
        // The null entry stands for not writing the field, so an optional field with nothing
        // written shows it selected at index 0.
        if (!spec.Required)
            values.Add(null); // the default: not written down
        // Choices the context disallows are left out unless one of them is the current value.
        values.AddRange(spec.Choices.Where(c => c == current || read.Context.IsChoiceAllowed(spec, c)));
        // A current value that is not in the list gives index -1, and the menu shows it as
        // invalid.
        Dropdown(slot.Head, values, v => v == null ? T.Get("creator.be.default") : BlockTexts.Choice(T, v),
            values.IndexOf(current), BlockTexts.Invalid(T, current ?? ""), v => commit(v == null ? null : new JValue(v)),
            "cr-be-choice", read.Path);
    }

    /// <summary>Several choices at once, one toggle each; values the field does not know are kept.</summary>
    private void Choices(BlockRead read, FieldSpec spec, Slot slot)
    {
        if (spec == null)
        {
            Json(read.Path, false, slot);
            return;
        }
        // Non-string entries are dropped from what is read as chosen.
        List<string> current = (read.Node as JArray)?.Select(Str).Where(s => s != null).ToList() ?? new List<string>();
        foreach (string choice in spec.Choices)
        {
            // A disallowed choice keeps its toggle only while it is chosen, so it can still be
            // unticked.
            if (!current.Contains(choice) && !read.Context.IsChoiceAllowed(spec, choice))
                continue;
            var toggle = new Toggle { text = BlockTexts.Choice(T, choice) };
            toggle.AddToClassList("cr-toggle");
            toggle.SetValueWithoutNotify(current.Contains(choice));
            toggle.RegisterValueChangedCallback(e =>
            {
                // The new list follows the spec's order and keeps unknown values at the end: with
                // [b, x] chosen and choices [a, b], ticking a gives [a, b, x]. Clearing an
                // optional field's last choice removes the field.
                List<string> chosen = spec.Choices.Where(c => c == choice ? e.newValue : current.Contains(c))
                    .Concat(current.Where(c => !spec.Choices.Contains(c))).ToList();
                Set(read.Path, chosen.Count == 0 && !spec.Required ? null : new JArray(chosen), EditLabel(spec));
            });
            // The choice is added to the name so every toggle of the field gets a distinct name.
            Control(toggle, slot.Head, read.Path + "|" + choice);
        }
    }

    /// <summary>One of the names the context knows (keywords, targets).</summary>
    private void Names(BlockRead read, IReadOnlyList<string> names, Slot slot, Action<JToken> commit)
    {
        string current = Str(read.Node);
        // Names are shown as stored, untranslated; a current name the context lacks shows as
        // invalid.
        List<string> values = names.ToList();
        Dropdown(slot.Head, values, v => v, values.IndexOf(current), BlockTexts.Invalid(T, current ?? ""),
            v => commit(new JValue(v)), "cr-be-name", read.Path);
    }

    private void Reference(BlockRead read, Slot slot)
    {
        string current = Str(read.Node);
        List<string> options = read.Context.ReferenceOptions().ToList();
        Dropdown(slot.Head, options, o => BlockTexts.Reference(T, o), options.IndexOf(current),
            BlockTexts.Invalid(T, current ?? ""), o => Set(read.Path, o, T.Get("creator.editField", T.Get("creator.be.selectorRef"))),
            "cr-be-ref", read.Path);
    }

    /// <summary>Named values (stats, restrictions): a row each, and an add menu for the names not written.</summary>
    private void Keyed(BlockRead read, FieldSpec spec, Slot slot)
    {
        // The field's own choices name the keys when it has any; otherwise the three stats are
        // used.
        IReadOnlyList<string> keys = spec != null && spec.Choices.Count > 0 ? spec.Choices : StatKeys;
        var present = new HashSet<string>();
        foreach (BlockRead item in read.Items)
        {
            string key = LastName(item.Path);
            present.Add(key);
            string label = KeyLabel(key);
            Slot itemSlot = NewSlot(slot.Body, item.Path, label);
            Value(item, null, itemSlot);
            if (!ReadOnly)
                IconButton(itemSlot.Head, "✕", "creator.be.remove", () => Set(item.Path, null, T.Get("creator.edit.remove", label)));
        }
        List<string> absent = keys.Where(k => !present.Contains(k)).ToList();
        if (ReadOnly || absent.Count == 0)
            return;
        // A new entry's value type follows the place: integers for card stats, flags for
        // restrictions, expressions for other stats.
        FieldType valueType = read.Expected == FieldType.CardStats ? FieldType.Integer
            : read.Expected == FieldType.Restriction ? FieldType.Bool : FieldType.Expression;
        Menu(slot.Body, T.Get("creator.be.addValue"), absent, KeyLabel, k => Set(JsonPath.Property(read.Path, k),
            BlockValues.ForType(valueType, read.Context), T.Get("creator.edit.add", KeyLabel(k))));
    }

    /// <summary>
    /// Uses a stat's own text when the table has one, else the choice text.
    /// </summary>
    private string KeyLabel(string key) =>
        T.Has("creator.stat." + key) ? T.Get("creator.stat." + key) : BlockTexts.Choice(T, key);

    /// <summary>A required place with nothing in it: one button fills it with a fresh value.</summary>
    private void Missing(BlockRead read, FieldSpec spec, Slot slot)
    {
        // Read-only places show that they are empty instead of offering to fill them.
        if (ReadOnly)
        {
            Ui.Label(T.Get("creator.be.empty"), "text muted cr-be-empty", slot.Head);
            return;
        }
        Ui.Button(T.Get("creator.be.add"), () => Set(read.Path, Fresh(read, spec),
            T.Get("creator.edit.add", spec == null ? T.Get("creator.item.value") : BlockTexts.Field(T, spec))),
            "btn btn-small cr-add", slot.Head);
    }

    /// <summary>A new value for a place: the field's own default where it has one, else one for its type.</summary>
    private static JToken Fresh(BlockRead read, FieldSpec spec) =>
        (spec != null && spec.Type == read.Expected ? BlockEditing.CreateField(spec, read.Context) : null)
        ?? BlockValues.ForType(read.Expected, read.Context);

    // ---- Parameters -------------------------------------------------------------

    /// <summary>A <c>$name</c> parameter in a keyword definition, drawn by the host or as a chip.</summary>
    private void Placeholder(BlockRead read, Slot slot)
    {
        // The stored text starts with "$", and the name is what follows it.
        string name = Str(read.Node).Substring(1);
        // The other parameters that fit here, leaving this one out.
        List<string> others = read.Context.PlaceholderOptions(read.Expected).Where(o => o != "$" + name).ToList();
        // The placeholder's view can either replace the parameter with a fresh value of the
        // expected type or swap in another parameter.
        var placeholder = new BlockPlaceholder(name, others,
            () => Set(read.Path, BlockValues.ForType(read.Expected, read.Context), T.Get("creator.editField", T.Get("creator.item.value"))),
            value => Set(read.Path, value, T.Get("creator.edit.insertParam")));
        // A host renderer takes over when there is one; otherwise a plain chip with a tooltip is
        // shown.
        if (Env.PlaceholderRenderer != null)
        {
            slot.Head.Add(Env.PlaceholderRenderer(placeholder));
            return;
        }
        Label chip = Ui.Label(T.Get("creator.be.placeholderValue") + " $" + name, "cr-chip cr-be-placeholder", slot.Head);
        Env.Context.Dialogs.Tooltip(chip, () => T.Get("creator.be.placeholderTip"));
    }

    /// <summary>Where the host asks for it, a place a definition's parameter fits offers to insert one.</summary>
    private void OfferParameter(BlockRead read, Slot slot)
    {
        // Offered only when the host asks and editing is allowed, and only where some parameter
        // fits the expected type.
        if (!Env.OfferParameters || ReadOnly)
            return;
        IReadOnlyList<string> options = read.Context.PlaceholderOptions(read.Expected);
        if (options.Count == 0)
            return;
        // Picking writes the parameter's name, as a string, in place of the value.
        DropdownField menu = Menu(slot.Head, T.Get("creator.kw.insertParam"), options, o => o,
            o => Set(read.Path, o, T.Get("creator.edit.insertParam")));
        Env.Context.Dialogs.Tooltip(menu, () => T.Get("creator.kw.insertParamTip"));
    }

    // ---- JSON ---------------------------------------------------------------------

    private void Unknown(BlockRead read, Slot slot)
    {
        // The reader's problem, if any, follows the unknown label.
        Ui.Label(T.Get("creator.be.unknown") + (read.Problem == null ? "" : ": " + read.Problem), "cr-be-problem-text", slot.Head);
        Json(read.Path, false, slot);
    }

    /// <summary>
    /// The value as text; what is typed stays a draft until it is applied. Edited as a whole, the
    /// place shows the findings on anything inside it.
    /// </summary>
    private void Json(string path, bool objectOnly, Slot slot)
    {
        VisualElement parent = slot.Body;
        // Named by its path; as a delayed field, it reports a changed value only when editing
        // ends.
        var field = new TextField { multiline = true, isDelayed = true, name = "json:" + path };
        field.AddToClassList("cr-input");
        field.AddToClassList("cr-input--multiline");
        field.AddToClassList("cr-be-json");
        JToken node = JsonPath.Resolve(Env.Document, path);
        // Every path inside the value is mapped to this slot, so findings anywhere within show
        // here.
        Inside(path, node, slot);
        // Saved draft text wins over the document, so a rebuild does not undo typing; a missing
        // value shows as empty text.
        field.SetValueWithoutNotify(_drafts.TryGetValue(path, out string draft) ? draft
            : node == null ? "" : node.ToString(Formatting.Indented));
        field.SetEnabled(!ReadOnly);
        parent.Add(field);
        var view = new JsonView { Path = path, Field = field, ObjectOnly = objectOnly };
        // Keyed by path, so a second view at the same path replaces the first in the registry.
        _json[path] = view;
        // Read-only views are disabled and get no apply button.
        if (!ReadOnly)
            Ui.Button(T.Get("creator.be.apply"), () => ApplyJson(view), "btn btn-small cr-be-apply", parent);
    }

    private void Inside(string path, JToken node, Slot slot)
    {
        // Walks objects and arrays recursively; plain values end the walk.
        if (node is JObject o)
            foreach (JProperty p in o.Properties())
                Inside(JsonPath.Property(path, p.Name), p.Value, AddPath(JsonPath.Property(path, p.Name), slot));
        else if (node is JArray a)
            for (int i = 0; i < a.Count; i++)
                Inside(JsonPath.Index(path, i), a[i], AddPath(JsonPath.Index(path, i), slot));
    }

    private Slot AddPath(string path, Slot slot)
    {
        _slots.Add((path, slot.Box, slot.Error));
        return slot;
    }

    private void JsonToggle(string path, bool open, VisualElement head)
    {
        Button toggle = Ui.Button(T.Get("creator.effects.json"), () =>
        {
            // Closing applies or drops the draft; opening only records the path and redraws,
            // changing nothing in the document.
            if (open)
                CloseJson(path);
            else
            {
                _jsonOpen.Add(path);
                Invalidate();
            }
        }, "btn btn-small cr-be-json-toggle", head);
        toggle.EnableInClassList("cr-be-json-toggle--on", open);
        Env.Context.Dialogs.Tooltip(toggle, () => T.Get("creator.effects.jsonTip"));
    }

    /// <summary>Closing a JSON view applies its draft; a draft that is not valid JSON is dropped, with a notice.</summary>
    private void CloseJson(string path)
    {
        // Only a view whose text differs from the document is written; invalid text is lost with a
        // notice rather than blocking the close.
        if (_json.TryGetValue(path, out JsonView view) && IsDraft(view))
        {
            if (Parse(view, out JToken value, out _))
                Set(path, value, T.Get("creator.edit.json"));
            else
                Env.Context.Dialogs.Message(T.Get("creator.be.jsonDiscardedTitle"), new[] { T.Get("creator.be.jsonDiscarded") });
        }
        // The view is forgotten either way, and Invalidate redraws the item as a block.
        _jsonOpen.Remove(path);
        _drafts.Remove(path);
        Invalidate();
    }

    private void ApplyJson(JsonView view)
    {
        // Text that does not parse, or is not an object where one is needed, shows the reason and
        // leaves the draft as it is.
        if (!Parse(view, out JToken value, out string error))
        {
            Env.Context.Dialogs.Message(T.Get("creator.notPossible"), new[] { error });
            return;
        }
        _drafts.Remove(view.Path);
        // Item views are labelled as JSON edits, others as raw ones.
        Set(view.Path, value, T.Get(view.ObjectOnly ? "creator.edit.json" : "creator.edit.raw"));
    }

    private bool IsDraft(JsonView view)
    {
        // A view with no value under it is a draft as soon as it holds non-blank text.
        string text = view.Field.text ?? "";
        JObject document = Env.Document;
        JToken node = document == null ? null : JsonPath.Resolve(document, view.Path);
        if (node == null)
            return text.Trim().Length > 0;
        try
        {
            // Compared as parsed tokens, so indentation or spacing alone does not make a draft;
            // text that does not parse always counts as one.
            return !JToken.DeepEquals(JToken.Parse(text), node);
        }
        catch (JsonReaderException)
        {
            return true;
        }
    }

    private bool Parse(JsonView view, out JToken value, out string error)
    {
        value = null;
        error = null;
        try
        {
            // Null text is parsed as empty and fails like any other invalid text.
            value = JToken.Parse(view.Field.text ?? "");
        }
        catch (JsonReaderException e)
        {
            error = T.Get("creator.be.jsonInvalid") + ": " + e.Message;
            return false;
        }
        // An array or plain value is refused where an object is needed.
        if (view.ObjectOnly && value is not JObject)
        {
            error = T.Get("creator.be.jsonNotObject");
            return false;
        }
        return true;
    }

    // ---- Writing ----------------------------------------------------------------

    /// <summary>Writes a value (null removes it) as one undo step; an unchanged value writes nothing.</summary>
    private void Set(string path, JToken value, string label)
    {
        JObject document = Env.Document;
        // Nothing is written in read-only mode or without a document.
        if (ReadOnly || document == null)
            return;
        JToken current = JsonPath.Resolve(document, path);
        // Removing what is not there, or writing an equal value, adds no undo step.
        if (value == null ? current == null : current != null && JToken.DeepEquals(current, value))
            return;
        EditCommand command = SetCommand(path, value);
        // A null command (a removal under a parent that does not exist) or a refused edit triggers
        // a redraw, so the controls show the stored value again.
        if (command == null || !Env.Execute(label, command))
            Invalidate(); // refused: show the document as it is
    }

    /// <summary>The edit that writes a value at a path, making the objects on the way that are not there yet.</summary>
    private EditCommand SetCommand(string path, JToken value)
    {
        string parent = JsonPath.Parent(path, out JsonPathSegment last);
        // A list index is replaced in place, or removed for a null value.
        if (last.IsIndex)
            return value == null ? Edits.RemoveAt(File, parent, last.Index) : Edits.Replace(File, path, value);
        // Under an existing object the property is set, with null for a removal.
        if (JsonPath.Resolve(Env.Document, parent) is JObject)
            return Edits.SetProperty(File, parent, last.PropertyName, value);
        // Otherwise the parent is missing or not an object, so the value is wrapped in a new
        // object under the last name and written one level up, recursing as far as needed: writing
        // b under a missing a sets a to { "b": value } when a's own parent is an object. A removal
        // here has nothing to remove and gives null.
        return value == null ? null : SetCommand(parent, new JObject { [last.PropertyName] = value });
    }

    // ---- Controls -----------------------------------------------------------------

    private void Control(VisualElement control, VisualElement parent, string path)
    {
        // The path becomes the element's name, and read-only mode disables the control.
        control.name = path;
        control.SetEnabled(!ReadOnly);
        parent.Add(control);
    }

    /// <summary>A menu whose value is the chosen item; another pick calls <paramref name="pick"/>.</summary>
    private DropdownField Dropdown<TItem>(VisualElement parent, IReadOnlyList<TItem> items, Func<TItem, string> label,
        int current, string otherwise, Action<TItem> pick, string classes, string name = null)
    {
        // Labels are made distinct first, so the index picked in the menu always maps back to the
        // same position in items.
        var field = new DropdownField(Distinct(items.Select(label)), current);
        // With no current item, the menu shows the fallback text instead.
        if (current < 0)
            field.SetValueWithoutNotify(otherwise ?? "");
        field.AddToClassList("cr-input");
        field.AddToClassList("cr-dropdown");
        field.AddToClassList(classes);
        field.RegisterValueChangedCallback(_ =>
        {
            int i = field.index;
            // Reselecting the item the menu was built with does nothing.
            if (i >= 0 && i != current)
                pick(items[i]);
        });
        Control(field, parent, name);
        return field;
    }

    /// <summary>A menu that always reads <paramref name="title"/>; each pick calls <paramref name="pick"/>.</summary>
    private DropdownField Menu<TItem>(VisualElement parent, string title, IReadOnlyList<TItem> items, Func<TItem, string> label,
        Action<TItem> pick)
    {
        // Built with no selection, showing the title.
        var field = new DropdownField(Distinct(items.Select(label)), -1);
        field.AddToClassList("cr-input");
        field.AddToClassList("cr-menu");
        field.AddToClassList("cr-add");
        field.SetValueWithoutNotify(title);
        field.RegisterValueChangedCallback(_ =>
        {
            int i = field.index;
            // The title is put back before the pick runs, so the menu always reads the same and
            // the same entry can be picked again.
            field.SetValueWithoutNotify(title);
            if (i >= 0)
                pick(items[i]);
        });
        parent.Add(field);
        return field;
    }

    private Button IconButton(VisualElement parent, string text, string tipKey, Action action)
    {
        Button button = Ui.Button(text, action, "btn btn-small cr-icon-btn", parent);
        Env.Context.Dialogs.Tooltip(button, () => T.Get(tipKey));
        return button;
    }

    /// <summary>Menu entries must differ, or a pick could not tell them apart.</summary>
    private static List<string> Distinct(IEnumerable<string> labels)
    {
        var result = new List<string>();
        foreach (string label in labels)
        {
            string entry = label;
            // Repeats get a number starting from 2: three labels "Draw" become "Draw", "Draw (2)"
            // and "Draw (3)".
            for (int n = 2; result.Contains(entry); n++)
                entry = label + " (" + n + ")";
            result.Add(entry);
        }
        return result;
    }

    // ---- Helpers --------------------------------------------------------------------

    private string EditLabel(FieldSpec spec) =>
        T.Get("creator.editField", spec == null ? T.Get("creator.item.value") : BlockTexts.Field(T, spec));

    /// <summary>A block written as one key holding its one field (<c>{ "controller": "you" }</c>).</summary>
    private static bool IsKeyed(BlockSpec block) =>
        block != null && block.Shape == BlockShape.Object && block.TagField == null
        && block.Fields.Count == 1 && block.Fields[0].Name == block.Name;

    /// <summary>The path of the object a block's fields are written in.</summary>
    private static string FieldsPath(BlockRead read)
    {
        // The parent of any non-flattened field is the object all the fields are written in.
        FieldRead any = read.Fields.FirstOrDefault(f => !f.Spec.Flattened);
        if (any != null)
            return JsonPath.Parent(any.Path, out _);
        // With no such field, a wrapped block keeps its fields under a property named after the
        // block, and any other shape keeps them in the block itself.
        return read.Block.Shape == BlockShape.Wrapped ? JsonPath.Property(read.Path, read.Block.Name) : read.Path;
    }

    private static string LastName(string path)
    {
        JsonPath.Parent(path, out JsonPathSegment last);
        // An index segment is returned as its number in text.
        return last.IsIndex ? last.Index.ToString() : last.PropertyName;
    }

    private static string Str(JToken token) => token?.Type == JTokenType.String ? (string)token : null;
}

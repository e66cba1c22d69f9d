/*
 * Builds the card's effects panel: a block editor over the card's "effects" array, an empty-list
 * label, and a footer dropdown used as an "add effect" menu. Build must run before Refresh or
 * AddEffect, since both read the context and editor it stores. Refresh points the editor at the
 * current card's effects path, toggles the label and footer, rebuilds the template offer for the
 * next slot and overlays inline errors. Choosing a menu entry maps its index through the offered
 * template ids to AddEffect, which runs one labelled edit command through the context.
 */
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Unity.Creator.Blocks;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Validation;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// The card's effect list, edited through a block editor. New effects come from the
/// templates offered for the next slot; additions go through the standard undoable edit
/// commands.
/// </summary>
internal sealed class EffectsSection : ICreatorSection, IBlockEditorHost
{
    private CreatorScreenContext _ctx;
    private BlockEditor _editor;
    private Label _none;
    private VisualElement _footer;
    private DropdownField _newEffect;
    /// <summary>
    /// Parallel to the dropdown's choices: entry i of the menu is template id _offered[i].
    /// </summary>
    private List<string> _offered = new List<string>();
    /// <summary>
    /// Stamp of the form "setName|cardId" saying which card _keyErrors belongs to.
    /// </summary>
    private string _keyErrorsFor;
    private Dictionary<string, string> _keyErrors = new Dictionary<string, string>();

    public string TitleKey => "creator.section.effects";

    internal BlockEditor Editor => _editor;
    /// <summary>
    /// Empty until Build has created the editor.
    /// </summary>
    public IEnumerable<BlockEditor> BlockEditors => _editor != null ? new[] { _editor } : System.Linq.Enumerable.Empty<BlockEditor>();
    internal DropdownField NewEffectMenu => _newEffect;
    internal IReadOnlyList<string> OfferedTemplates => _offered;

    public VisualElement Build(CreatorScreenContext ctx)
    {
        _ctx = ctx;
        VisualElement root = Ui.Box("cr-effects");
        // The getters read session state on every call, so the editor follows selection changes
        // without being rebuilt; a null card path becomes "".
        BlockEditorEnv env = new BlockEditorEnv(
            ctx,
            () => ctx.Session.CurrentSet,
            () => ctx.CardPath ?? "",
            () => ctx.Session.Workspace.Keywords.Root);
        // Edits made inside the block editor re-run this section's Refresh.
        _editor = new BlockEditor(env) { RequestRefresh = Refresh };
        _none = Ui.Label(ctx.Text.Get("creator.effects.none"), "text muted cr-empty", root);
        root.Add(_editor.Root);
        _footer = Ui.Box("cr-row cr-effects-footer", root);
        // Starts with no choices and no selection; the shown value is a prompt rather than one of
        // the choices.
        _newEffect = new DropdownField(new List<string>(), -1);
        _newEffect.AddToClassList("cr-input");
        _newEffect.AddToClassList("cr-menu");
        _newEffect.AddToClassList("cr-add");
        _newEffect.AddToClassList("cr-new-effect");
        _newEffect.SetValueWithoutNotify(ctx.Text.Get("creator.effects.new"));
        _newEffect.RegisterValueChangedCallback(_ =>
        {
            // Captured before the prompt text is put back, so the menu always reads as a prompt
            // and the same entry can be picked again.
            int index = _newEffect.index; // the chosen entry, consumed
            _newEffect.SetValueWithoutNotify(_ctx.Text.Get("creator.effects.new"));
            // Ignores an index outside the current offer.
            if (index >= 0 && index < _offered.Count)
            {
                AddEffect(_offered[index]);
            }
        });
        _footer.Add(_newEffect);
        ctx.Fields.Register("effects", root);
        return root;
    }

    public void Refresh()
    {
        JObject card = _ctx.Card;
        if (card == null)
        {
            return;
        }
        string path = JsonPath.Property(_ctx.CardPath, "effects");
        _editor.Show(path, FieldType.CardEffects);
        JToken effects = card["effects"];
        // && binds tighter than ||, so the label shows when the key is missing or is an empty
        // array, but not for a non-array value.
        Ui.Show(_none, effects == null || effects is JArray effectsArray && effectsArray.Count == 0);
        Ui.Show(_footer, !_ctx.IsReadOnly);
        if (!_ctx.IsReadOnly)
        {
            // The current count is the next slot's index: with 2 effects, templates are offered
            // for the context at index 2.
            RefreshTemplates(path, (effects as JArray)?.Count ?? 0);
        }
        ShowKeyErrors();
    }

    // Offered templates for the next slot; the menu is rebuilt only when the offer changes.
    private void RefreshTemplates(string effectsPath, int count)
    {
        List<string> offered = EffectTemplates.Offered(
            _editor.Env.ContextAt(JsonPath.Index(effectsPath, count))).ToList();
        // Leaving an unchanged menu alone avoids resetting its choices on every refresh.
        if (offered.SequenceEqual(_offered))
        {
            return;
        }
        _offered = offered;
        _newEffect.choices = offered.Select(id => _ctx.Text.Get(EffectTemplates.LabelKey(id))).ToList();
        _newEffect.SetValueWithoutNotify(_ctx.Text.Get("creator.effects.new"));
    }

    /// <summary>
    /// Appends a template in one undoable command — an empty effect list
    /// materializes the key.
    /// </summary>
    internal void AddEffect(string templateId)
    {
        FileRef set = _ctx.Session.CurrentSet;
        string cardPath = _ctx.CardPath;
        if (set == null || cardPath == null || _ctx.IsReadOnly)
        {
            return;
        }
        string effectsPath = JsonPath.Property(cardPath, "effects");
        JArray effects = _ctx.Card?["effects"] as JArray;
        // Append position: 0 when the list is missing.
        int index = effects?.Count ?? 0;
        JObject template = EffectTemplates.Create(templateId,
            _editor.Env.ContextAt(JsonPath.Index(effectsPath, index)),
            BlockValues.Names(effects, "key"));
        // A missing or non-array "effects" value is replaced by a one-element array instead of
        // inserted into.
        EditCommand command = effects != null
            ? Edits.Insert(set, effectsPath, index, template)
            : Edits.SetProperty(set, cardPath, "effects", new JArray(template));
        _ctx.Execute(_ctx.Labelled(_ctx.Text.Get("creator.edit.add",
            _ctx.Text.Get("creator.item.effect")), command));
    }

    // Key errors come from the current validation report, keyed by card-relative path.
    // While the report is not current, the last known messages stay for the same card
    // and are dropped for a different one.
    private void ShowKeyErrors()
    {
        string cardPath = _ctx.CardPath;
        // A missing set gives a stamp like "|cardId".
        string stamp = _ctx.Session.CurrentSet?.Name + "|" + _ctx.Session.SelectedCardId;
        // With no card or a stale report, the last messages are reused only while the stamp is
        // unchanged.
        if (cardPath == null || !_ctx.Session.ValidationIsCurrent)
        {
            if (_keyErrorsFor != stamp)
            {
                _keyErrors = new Dictionary<string, string>(); // a different card: nothing kept
            }
            _keyErrorsFor = stamp;
            // The lambda captures this dictionary, so a later replacement of the field does not
            // change what it shows.
            Dictionary<string, string> kept = _keyErrors;
            _editor.ShowInlineErrors(path => kept.TryGetValue(path, out string message) ? message : null);
            return;
        }
        Dictionary<string, string> messages = new Dictionary<string, string>();
        foreach (Finding finding in _ctx.Session.FindingsForSelection())
        {
            if (finding.Severity != FindingSeverity.Error)
            {
                continue;
            }
            string relative = CreatorFieldRegistry.Relative(finding.Path, cardPath);
            // Only the first error per card-relative path is kept; paths outside the card give
            // null and are skipped.
            if (relative != null && !messages.ContainsKey(relative))
            {
                // Translated when the report is read, so the kept messages stay readable.
                messages[relative] = finding.MessageKey == null
                    ? (finding.Message ?? finding.Code)
                    : _ctx.Text.Get(finding.MessageKey, finding.MessageArgs.Cast<object>().ToArray());
            }
        }
        // Stored with its stamp so a later stale refresh of the same card can show these again.
        _keyErrors = messages;
        _keyErrorsFor = stamp;
        _editor.ShowInlineErrors(path => messages.TryGetValue(path, out string message) ? message : null);
    }
}

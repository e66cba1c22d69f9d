using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Core.Data;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Operations;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// The card-data fields as schema-driven controls. Every editor is a one-field
/// <c>SetProperty</c> command on the card document and does no I/O. Type, rank and
/// attribute are pickers, never free text.
///
/// Stat steppers move by <see cref="StatStep"/> per click. Typed values are snapped to
/// the nearest multiple of the step and never go below zero.
/// </summary>
internal sealed class BasicDataSection : ICreatorSection
{
    /// <summary>The amount a stat stepper moves per click, and the grid typed stats snap to.</summary>
    public const int StatStep = 5;

    private static readonly string[] StatKeys = { "atk", "def", "hp" };

    /// <summary>The selectable ranks; the picker index is the stored rank.</summary>
    private static readonly string[] Ranks = { "0", "1", "2", "3" };

    private static readonly string[] Attributes = { CardAttribute.Light.ToString(), CardAttribute.Dark.ToString() };

    private CreatorScreenContext _ctx = null!;
    private TextTable _t = null!;
    private readonly Func<ICreatorArtRow>? _artRow;

    private TextField _id = null!;
    private Label _idLabel = null!;
    private Button _changeId = null!;
    private TextField _name = null!;
    private TextField _flavor = null!;
    private TextField _notes = null!;
    private DropdownField _type = null!;
    private DropdownField _rank = null!;
    private DropdownField _attribute = null!;
    private readonly IntegerField[] _stats = new IntegerField[3];
    private VisualElement _statsRow = null!;
    private VisualElement _leaderRow = null!;
    private Toggle _leader = null!;
    private ICreatorArtRow _art = null!;

    /// <summary>Every editable control, so the whole form dims when the card is read-only.</summary>
    private readonly List<VisualElement> _editors = new();

    /// <param name="artRow">The image slot's control; a plain slot field is used when none is given.</param>
    public BasicDataSection(Func<ICreatorArtRow>? artRow = null) => _artRow = artRow;

    public string TitleKey => "creator.section.basic";

    public VisualElement Build(CreatorScreenContext ctx)
    {
        _ctx = ctx;
        _t = ctx.Text;

        var root = new VisualElement();

        var idControl = Ui.Box("cr-field-control");
        _id = CreatorInputs.Text(v =>
        {
            if (!_ctx.Actions.ApplyId(v))
            {
                Refresh(); // rejected: put the text back
            }
        });
        idControl.Add(_id);
        _idLabel = Ui.Label("", "cr-value", idControl);
        _changeId = Ui.Button(_t.Get("creator.changeId"), () => _ctx.Actions.ChangeId(), "btn btn-small", idControl);
        Register("id", CreatorInputs.Row(root, _t.Get("creator.field.id"), idControl));

        _name = CreatorInputs.Text(v => SetString("name", "creator.field.name", v));
        Register("name", CreatorInputs.Row(root, _t.Get("creator.field.name"), _name));

        var types = CreatorCardActions.Types.Select(x => x.ToString()).ToList();
        _type = CreatorInputs.Dropdown(types, (_, v) => SetType(v));
        Register("type", CreatorInputs.Row(root, _t.Get("creator.field.type"), _type));

        _rank = CreatorInputs.Dropdown(new List<string>(Ranks), (i, _) =>
        {
            if (i >= 0) Set("rank", "creator.field.rank", new JValue(i));
        });
        Register("rank", CreatorInputs.Row(root, _t.Get("creator.field.rank"), _rank));

        _attribute = CreatorInputs.Dropdown(new List<string>(Attributes), (_, v) => Set("attribute", "creator.field.attribute", new JValue(v)));
        Register("attribute", CreatorInputs.Row(root, _t.Get("creator.field.attribute"), _attribute));

        var statGrid = Ui.Box("cr-stats");
        for (var i = 0; i < StatKeys.Length; i++)
        {
            var key = StatKeys[i];
            var cell = Ui.Box("cr-stat", statGrid);
            Ui.Label(_t.Get("creator.stat." + key), "cr-stat-label", cell);

            var minus = Ui.Button("−", () => Step(key, -StatStep), "btn btn-small cr-stepper", cell);
            _stats[i] = CreatorInputs.Integer(v => SetStat(key, v));
            cell.Add(_stats[i]);
            var plus = Ui.Button("+", () => Step(key, StatStep), "btn btn-small cr-stepper", cell);

            _editors.Add(minus);
            _editors.Add(plus);
            Register("stats." + key, cell);
        }

        _statsRow = CreatorInputs.Row(root, _t.Get("creator.field.stats"), statGrid);
        Register("stats", _statsRow);

        // The "Leader" keyword: an on/off toggle over the card's `labels` array.
        _leader = new Toggle();
        _leader.AddToClassList("cr-toggle");
        _leader.RegisterValueChangedCallback(e => SetLeader(e.newValue));
        _leaderRow = CreatorInputs.Row(root, _t.Get("creator.field.leader"), _leader);
        Register("labels", _leaderRow); // the keyword list lives on `labels`

        _flavor = CreatorInputs.Text(v => SetString("flavor", "creator.field.flavor", v, removeWhenEmpty: true), multiline: true);
        Register("flavor", CreatorInputs.Row(root, _t.Get("creator.field.flavor"), _flavor));

        _notes = CreatorInputs.Text(v => SetString("designNotes", "creator.field.designNotes", v, removeWhenEmpty: true), multiline: true);
        Register("designNotes", CreatorInputs.Row(root, _t.Get("creator.field.designNotes"), _notes));

        _art = _artRow?.Invoke() ?? new SlotArtRow();
        var artField = _art.Build(ctx);
        Register("artRef", CreatorInputs.Row(root, _t.Get("creator.field.artRef"), artField));

        _editors.AddRange(new VisualElement[] { _id, _name, _type, _rank, _attribute, _leader, _flavor, _notes });
        _editors.AddRange(_stats);
        return root;
    }

    public void Refresh()
    {
        if (_ctx.Card is not { } card)
        {
            return;
        }

        var ws = _ctx.Session.Workspace;
        var ro = _ctx.IsReadOnly;

        foreach (var e in _editors)
        {
            e.SetEnabled(!ro);
        }

        var id = Str(card, "id") ?? "";
        var editableId = !ro && CardOperations.IsIdEditable(ws, _ctx.Session.CurrentSet, _ctx.Session.SelectedCardIndex);
        Ui.Show(_id, editableId);
        Ui.Show(_idLabel, !editableId);
        Ui.Show(_changeId, !editableId && !ro);
        CreatorInputs.SetQuietly(_id, id);
        _idLabel.text = id;
        CreatorInputs.SetQuietly(_name, Str(card, "name") ?? "");

        var type = Str(card, "type") ?? "";
        CreatorInputs.SetQuietly(_type, type);
        CreatorInputs.SetQuietly(_rank, card["rank"] is JValue { Type: JTokenType.Integer } r ? r.ToString() : "");
        CreatorInputs.SetQuietly(_attribute, Str(card, "attribute") ?? "");
        Ui.Show(_statsRow, NeedsStats(type));
        var stats = card["stats"] as JObject;
        for (var i = 0; i < StatKeys.Length; i++)
        {
            CreatorInputs.SetQuietly(_stats[i], StatValue(stats, StatKeys[i]));
        }

        Ui.Show(_leaderRow, type == CardType.Soul.ToString());
        CreatorInputs.SetQuietly(_leader, HasLeader(card));
        CreatorInputs.SetQuietly(_flavor, Str(card, "flavor") ?? "");
        CreatorInputs.SetQuietly(_notes, Str(card, "designNotes") ?? "");
        _art.Refresh();
    }

    /// <summary>Register a control under a field path for focus jumps.</summary>
    private void Register(string path, VisualElement element) => _ctx.Fields.Register(path, element);

    // ---- Commands -----------------------------------------------------------

    private string EditLabel(string fieldKey) => _t.Get("creator.editField", _t.Get(fieldKey));

    /// <summary>Set a typed property on the card; an unchanged value records nothing.</summary>
    private void Set(string property, string fieldKey, JToken value)
    {
        if (_ctx.Card is not { } card)
        {
            return;
        }

        var current = card.Property(property, StringComparison.Ordinal)?.Value;
        if (value is null ? current is null : current is not null && JToken.DeepEquals(current, value))
        {
            return;
        }

        _ctx.Execute(Edits.SetProperty(_ctx.Session.CurrentSet, _ctx.CardPath, property, value, EditLabel(fieldKey)));
    }

    private void SetString(string property, string fieldKey, string value, bool removeWhenEmpty = false)
    {
        if (removeWhenEmpty && string.IsNullOrWhiteSpace(value))
        {
            Set(property, fieldKey, null!);
            return;
        }

        Set(property, fieldKey, new JValue(value));
    }

    /// <summary>
    /// Change the type: stats are added or removed in the same edit, and leaving the
    /// Leader type also drops the "Leader" label.
    /// </summary>
    private void SetType(string type)
    {
        if (_ctx.Card is not { } card || type == Str(card, "type"))
        {
            return;
        }

        var set = _ctx.Session.CurrentSet;
        var path = _ctx.CardPath;
        var edits = new List<EditCommand>
        {
            Edits.SetProperty(set, path, "type", new JValue(type), null!),
        };

        var hasStats = card.Property("stats", StringComparison.Ordinal) is not null;
        if (NeedsStats(type) && !hasStats)
        {
            edits.Add(Edits.SetProperty(set, path, "stats", DefaultStats(), null!));
        }

        if (!NeedsStats(type) && hasStats)
        {
            edits.Add(Edits.SetProperty(set, path, "stats", null!, null!));
        }

        if (type != CardType.Soul.ToString() && HasLeader(card))
        {
            edits.Add(LabelsCommand(card, false));
        }

        _ctx.Execute(_ctx.Labelled(EditLabel("creator.field.type"), edits.ToArray()));
    }

    private void Step(string key, int delta)
    {
        var stats = _ctx.Card?["stats"] as JObject;
        SetStat(key, StatValue(stats, key) + delta);
    }

    /// <summary>
    /// Writes the stat snapped to the nearest multiple of <see cref="StatStep"/> and
    /// never below zero; an unchanged value records nothing and re-renders the field.
    /// </summary>
    private void SetStat(string key, int value)
    {
        var card = _ctx.Card;
        if (card is null)
        {
            return;
        }

        value = Math.Max(0, Mathf.RoundToInt(value / (float)StatStep) * StatStep);

        var label = EditLabel("creator.field.stats");
        var stats = card["stats"] as JObject;
        if (stats is not null)
        {
            if (stats[key] is JValue { Type: JTokenType.Integer } token && (long)token == value)
            {
                Refresh();
                return;
            }

            _ctx.Execute(Edits.SetProperty(
                _ctx.Session.CurrentSet,
                JsonPath.Property(_ctx.CardPath, "stats"),
                key,
                new JValue(value),
                label));
        }
        else
        {
            var all = DefaultStats();
            all[key] = value;
            _ctx.Execute(Edits.SetProperty(_ctx.Session.CurrentSet, _ctx.CardPath, "stats", all, label));
        }
    }

    /// <summary>Add or remove the "Leader" keyword in the card's labels.</summary>
    private void SetLeader(bool leader)
    {
        var card = _ctx.Card;
        if (card is null || HasLeader(card) == leader)
        {
            return;
        }

        _ctx.Execute(_ctx.Labelled(EditLabel("creator.field.leader"), LabelsCommand(card, leader)));
    }

    /// <summary>
    /// The card's <c>labels</c> minus/plus the Leader keyword, as one command
    /// (removing the last keyword removes the whole <c>labels</c> property).
    /// </summary>
    private EditCommand LabelsCommand(JObject card, bool leader)
    {
        var labels = card["labels"] as JArray is { } arr ? (JArray)arr.DeepClone() : new JArray();
        if (leader)
        {
            labels.Add("Leader");
        }
        else
        {
            foreach (var token in labels.Where(l => l is JValue { Type: JTokenType.String } v && (string)v! == "Leader").ToList())
            {
                token.Remove();
            }
        }

        return Edits.SetProperty(_ctx.Session.CurrentSet, _ctx.CardPath, "labels", labels.Count == 0 ? null! : labels, null!);
    }

    // ---- Fields -------------------------------------------------------------

    /// <summary>Whether a card of this type carries stats.</summary>
    public static bool NeedsStats(string type) =>
        type == CardType.Soul.ToString() || type == CardType.Armament.ToString() || type == CardType.Realm.ToString();

    private static JObject DefaultStats() => new JObject
    {
        ["atk"] = 0,
        ["def"] = 0,
        ["hp"] = 5,
    };

    /// <summary>Whether the card's labels hold the "Leader" keyword.</summary>
    public static bool HasLeader(JObject card) =>
        card["labels"] is JArray labels && labels.Any(l => l is JValue { Type: JTokenType.String } v && (string)v! == "Leader");

    private static int StatValue(JObject? stats, string key) =>
        stats?[key] is JValue { Type: JTokenType.Integer } token ? (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (long)token)) : 0;

    private static string? Str(JObject o, string property) =>
        o.Property(property, StringComparison.Ordinal)?.Value is JValue { Type: JTokenType.String } v ? (string)v! : null;
}

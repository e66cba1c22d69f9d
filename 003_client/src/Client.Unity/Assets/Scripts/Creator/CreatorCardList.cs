/*
 * Builds the card editor's left pane from UI Toolkit elements: a set picker with a popup, a search
 * box, three filter dropdowns, a virtualized card list and a row of card action buttons. Edits to
 * the search box or dropdowns become a CardFilter written to the session. Refresh copies the
 * session's card list into a shared buffer that the ListView binds rows from, and shows or enables
 * buttons from the actions' permission flags. Row clicks and set choices run the context's
 * pending-commit hook before asking the session to select. ShowSelection loosens the filters step
 * by step until the selected card is listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;
using EltaTia.Client.Unity.UI;
using EltaTia.Core.Data;
using EltaTia.Creator.Session;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The left pane of the editor: set choice, search, filters and the card list.</summary>
    internal sealed class CreatorCardList
    {
        /// <summary>
        /// Passed to the ListView as its fixed item height, so every row's content must fit in 56
        /// units.
        /// </summary>
        public const float RowHeight = 56f;

        private readonly CreatorScreenContext _ctx;
        private readonly EltaTia.Client.Data.TextTable _t;
        private readonly Button _setButton;
        private readonly Button _newSet;
        private readonly VisualElement _setPopup;
        private readonly TextField _search;
        private readonly DropdownField _type;
        private readonly DropdownField _rank;
        private readonly DropdownField _attribute;
        private readonly ListView _list;
        private readonly Label _empty;
        private readonly VisualElement _buttons;
        /// <summary>
        /// The same instance is the ListView's items source. Refresh clears and refills it in place
        /// rather than replacing it, so the list keeps reading from this buffer.
        /// </summary>
        private readonly List<CardListItem> _items = new List<CardListItem>();

        internal Button NewCardButton { get; }
        internal Button DuplicateButton { get; }
        internal Button DeleteButton { get; }
        internal Button MoveButton { get; }
        internal Button ChangeIdButton { get; }
        internal Button NewSetButton => _newSet;
        internal IReadOnlyList<CardListItem> Items => _items;

        public CreatorCardList(VisualElement parent, CreatorScreenContext ctx)
        {
            _ctx = ctx;
            _t = ctx.Text;

            var left = Ui.Box("cr-left", parent);

            var setRow = Ui.Box("cr-row", left);
            // Starts with empty text; Refresh fills in the current set's name.
            _setButton = Ui.Button("", ToggleSetPopup, "btn btn-small cr-set-button", setRow);
            _newSet = Ui.Button(_t.Get("creator.newSet"), () => _ctx.Actions.NewSet(), "btn btn-small", setRow);

            _search = new TextField();
            _search.AddToClassList("cr-input");
            _search.AddToClassList("cr-search");
            _search.textEdition.placeholder = _t.Get("creator.search");
            // Keeps the placeholder visible in a focused but still empty box.
            _search.textEdition.hidePlaceholderOnFocus = false;
            _search.RegisterValueChangedCallback(_ => ApplyFilter());
            left.Add(_search);

            var filters = Ui.Box("cr-row cr-filters", left);
            var all = _t.Get("creator.filter.all");
            // Every dropdown starts with the "all" entry, so choice n maps to Types[n - 1].
            // ApplyFilter depends on this offset.
            _type = Filter(filters, _t.Get("creator.field.type"),
                new[] { all }.Concat(CreatorCardActions.Types.Select(x => x.ToString())));
            // The choices are "all", then "0" to "3", so index 2 stands for rank 1.
            _rank = Filter(filters, _t.Get("creator.field.rank"),
                new[] { all }.Concat(Enumerable.Range(0, 4).Select(r => r.ToString())));
            // The order all, Light, Dark must match the index 1 and 2 tests in ApplyFilter.
            _attribute = Filter(filters, _t.Get("creator.field.attribute"),
                new[] { all, CardAttribute.Light.ToString(), CardAttribute.Dark.ToString() });
            foreach (var filter in new[] { _type, _rank, _attribute })
                filter.RegisterValueChangedCallback(_ => ApplyFilter());

            // Built-in selection is off. BindRow draws the highlight with a CSS class, and the
            // click callback in MakeRow handles choosing a card.
            _list = new ListView(_items, RowHeight, MakeRow, BindRow)
            {
                selectionType = SelectionType.None,
            };
            _list.AddToClassList("cr-list");
            left.Add(_list);

            _empty = Ui.Label(_t.Get("creator.listEmpty"), "text muted cr-list-empty", left);

            _buttons = Ui.Box("cr-list-buttons", left);
            NewCardButton = Ui.Button(_t.Get("creator.newCard"), () => _ctx.Actions.NewCard(),
                "btn btn-small btn-primary", _buttons);
            DuplicateButton = Ui.Button(_t.Get("creator.duplicate"), () => _ctx.Actions.Duplicate(), "btn btn-small", _buttons);
            DeleteButton = Ui.Button(_t.Get("creator.delete"), () => _ctx.Actions.Delete(), "btn btn-small", _buttons);
            MoveButton = Ui.Button(_t.Get("creator.moveToSet"), () => _ctx.Actions.MoveToSet(), "btn btn-small", _buttons);
            ChangeIdButton = Ui.Button(_t.Get("creator.changeId"), () => _ctx.Actions.ChangeId(), "btn btn-small", _buttons);

            // Added last, after the buttons, so it draws above the earlier siblings in the pane.
            // It starts hidden.
            _setPopup = Ui.Box("cr-set-popup", left);
            Ui.Show(_setPopup, false);
        }

        private static DropdownField Filter(VisualElement parent, string label, IEnumerable<string> choices)
        {
            var box = Ui.Box("cr-filter", parent);
            Ui.Label(label, "cr-filter-label", box);
            // Index 0 preselects the "all" entry.
            var field = new DropdownField(choices.ToList(), 0);
            field.AddToClassList("cr-input");
            box.Add(field);
            return field;
        }

        /// <summary>
        /// Rebuilds the whole filter from the current control state and assigns it to the session.
        /// An index of 0 maps to null, meaning no filter. Example: type index 3 gives Types[2], and
        /// rank index 1 gives rank 0.
        /// </summary>
        private void ApplyFilter()
        {
            var session = _ctx.Session;
            session.Filter = new CardFilter
            {
                Search = _search.value,
                Type = _type.index > 0 ? CreatorCardActions.Types[_type.index - 1] : (CardType?)null,
                Rank = _rank.index > 0 ? _rank.index - 1 : (int?)null,
                Attribute = _attribute.index == 1 ? CardAttribute.Light
                    : _attribute.index == 2 ? CardAttribute.Dark : (CardAttribute?)null,
            };
        }

        public void Refresh()
        {
            var session = _ctx.Session;
            var set = session.CurrentSet;
            // Without a current set, the "no set" text is formatted in. The arrow marks the button
            // as a dropdown.
            _setButton.text = _t.Get("creator.set", set?.Name ?? _t.Get("creator.noSet")) + "  ▾";

            _items.Clear();
            _items.AddRange(session.CardList());
            // Rebinds the visible rows, because the buffer contents changed under the ListView.
            _list.RefreshItems();
            Ui.Show(_empty, _items.Count == 0);

            var actions = _ctx.Actions;
            // Without edit rights, the new-set button and the whole button row are hidden. With
            // them, the finer flags enable each button.
            Ui.Show(_newSet, actions.CanEdit);
            Ui.Show(_buttons, actions.CanEdit);
            NewCardButton.SetEnabled(actions.CanAddCard);
            foreach (var button in new[] { DuplicateButton, DeleteButton, MoveButton, ChangeIdButton })
                button.SetEnabled(actions.CanEditCard);
        }

        /// <summary>Scroll the selected card into view, if it is in the filtered list.</summary>
        public void ScrollToSelection()
        {
            // The null check stops rows without an id from matching a null selection.
            var index = _items.FindIndex(i => i.Id != null && i.Id == _ctx.Session.SelectedCardId);
            if (index >= 0) _list.ScrollToItem(index);
        }

        // ----------------------------------------------------------------- rows

        private VisualElement MakeRow()
        {
            var row = Ui.Box("cr-list-row");
            var texts = Ui.Box("cr-list-text", row);
            Ui.Label("", "cr-list-name", texts);
            Ui.Label("", "cr-list-sub", texts);
            var markers = Ui.Box("cr-list-markers", row);
            Ui.Label("●", "cr-marker cr-marker--error", markers);   // has errors
            Ui.Label("•", "cr-marker cr-marker--unsaved", markers);  // unsaved changes
            row.RegisterCallback<ClickEvent>(_ =>
            {
                // userData is the item from the last BindRow. Rows without an id ignore clicks,
                // and clicking the card that is already selected does nothing, so no commit runs.
                if (row.userData is not CardListItem item || item.Id == null) return;
                if (item.Id == _ctx.Session.SelectedCardId) return;
                _ctx.CommitPending?.Invoke();
                // The list is queried again after the commit, so a card that is no longer listed
                // is not selected.
                if (_ctx.Session.CardList().Any(i => i.Id == item.Id))
                    _ctx.Session.SelectCard(item.Id);
            });
            return row;
        }

        private void BindRow(VisualElement row, int index)
        {
            // The ListView recycles rows, so every label, marker and class is set again here for
            // the new item.
            var item = _items[index];
            row.userData = item;
            // An empty or null name shows as a dash.
            row.Q<Label>(null, "cr-list-name").text = string.IsNullOrEmpty(item.Name) ? "—" : item.Name;
            var rank = item.Rank.HasValue ? _t.Get("creator.rankValue", item.Rank.Value) : "";
            // Empty parts are dropped, and a missing id shows as "?". Example: id "c12", type
            // "Unit" and no rank give "c12 · Unit".
            row.Q<Label>(null, "cr-list-sub").text = string.Join(" · ",
                new[] { item.Id ?? "?", item.Type, rank }.Where(s => !string.IsNullOrEmpty(s)));
            Ui.Show(row.Q<Label>(null, "cr-marker--error"), item.HasErrors);
            Ui.Show(row.Q<Label>(null, "cr-marker--unsaved"), item.IsDirty);
            row.EnableInClassList("cr-list-row--selected", item.Id != null && item.Id == _ctx.Session.SelectedCardId);
            row.EnableInClassList("cr-list-row--error", item.HasErrors);
        }

        // ------------------------------------------------------------- set popup

        private void ToggleSetPopup()
        {
            // A second click closes the popup. Otherwise the popup is rebuilt on every open, so it
            // reflects the session's current set list.
            if (_setPopup.style.display == DisplayStyle.Flex) { Ui.Show(_setPopup, false); return; }
            _setPopup.Clear();
            foreach (var (file, broken, error) in _ctx.Session.Sets())
            {
                if (broken)
                {
                    // Unavailable sets are listed, non-selectable, with the reason.
                    var label = Ui.Label("⚠ " + _t.Get("creator.setBroken", file.Name), "cr-set-item cr-set-item--broken", _setPopup);
                    // The error is shown both as the native tooltip and through the dialogs'
                    // tooltip.
                    label.tooltip = error;
                    _ctx.Dialogs.Tooltip(label, () => error);
                    continue;
                }
                var target = file;
                var row = Ui.Button(file.Name, () =>
                {
                    Ui.Show(_setPopup, false);
                    // Picking the current set only closes the popup, without committing or
                    // reloading.
                    if (target.Equals(_ctx.Session.CurrentSet)) return;
                    _ctx.CommitPending?.Invoke();
                    _ctx.Session.SelectSet(target);
                }, "btn btn-small cr-set-item", _setPopup);
                // Highlights the current set, using the same Equals test the click handler uses.
                row.EnableInClassList("cr-set-item--current", target.Equals(_ctx.Session.CurrentSet));
            }
            Ui.Show(_setPopup, true);
        }

        /// <summary>Close the set popup if open; returns whether anything was closed (Escape chain).</summary>
        internal bool CloseSetPopup()
        {
            if (!SetPopupOpen) return false;
            Ui.Show(_setPopup, false);
            return true;
        }

        /// <summary>Close the set popup when a click lands outside it and its toggle.</summary>
        internal void CloseSetPopupOutside(VisualElement? target)
        {
            if (!SetPopupOpen) return;
            // Walks up from the clicked element. A click inside the popup or on its toggle button
            // is ignored, so the button's own toggle decides instead of the popup being closed and
            // then reopened.
            for (var element = target; element != null; element = element.parent)
                if (element == _setPopup || element == _setButton) return;
            CloseSetPopup();
        }

        /// <summary>Make a newly chosen or navigated card visible in the filtered list.</summary>
        internal void ShowSelection()
        {
            var session = _ctx.Session;
            var id = session.SelectedCardId;
            var card = _ctx.Card;
            // Nothing to do without a selection, without card data, or when the card is already
            // listed.
            if (id == null || card == null || session.CardList().Any(i => i.Id == id)) return;
            var filter = session.Filter;

            // A typed filter that matches none of the fields the list searches by.
            var search = filter.Search?.Trim();
            // The search is cleared only when neither the card's name nor its id contains it,
            // ignoring case. Example: the search "fire" keeps a card named "Fireball".
            if (!string.IsNullOrEmpty(search) && !Has(Text("name"), search) && !Has(id, search))
                _search.SetValueWithoutNotify("");

            // A dropdown set to a value the card does not have.
            if (filter.Type is { } type && !string.Equals(Text("type"), type.ToString(), StringComparison.OrdinalIgnoreCase))
                _type.index = 0;
            // The rank counts only when it is a JSON integer. Otherwise it is null, which never
            // equals a wanted rank, so any active rank filter is reset.
            int? rank = card["rank"] is JValue { Type: JTokenType.Integer } r ? Convert.ToInt32(r.Value) : (int?)null;
            if (filter.Rank is { } wantedRank && rank != wantedRank) _rank.index = 0;
            if (filter.Attribute is { } attribute
                && !string.Equals(Text("attribute"), attribute.ToString(), StringComparison.OrdinalIgnoreCase))
                _attribute.index = 0;
            ApplyFilter();

            // The last resort: no search, first entry of each dropdown.
            if (session.CardList().Any(i => i.Id == id)) return;
            _search.SetValueWithoutNotify("");
            foreach (var dropdown in new[] { _type, _rank, _attribute })
                dropdown.SetValueWithoutNotify(dropdown.choices[0]);
            ApplyFilter();

            // Returns text only for JSON string values, and null for anything else. card is
            // non-null here because of the early return above.
            string? Text(string property) => card![property] is JValue { Type: JTokenType.String } text
                ? (string)text : null;
            // Case-insensitive substring test. A null text never matches.
            bool Has(string? text, string part) => text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // -------------------------------------------------- internal, for tests

        internal Button SetButton => _setButton;
        internal TextField SearchField => _search;
        internal DropdownField TypeFilter => _type;
        internal DropdownField RankFilter => _rank;
        internal DropdownField AttributeFilter => _attribute;
        /// <summary>
        /// Reads the inline display style, the same test ToggleSetPopup uses to decide whether to
        /// close.
        /// </summary>
        internal bool SetPopupOpen => _setPopup.style.display == DisplayStyle.Flex;
        internal VisualElement SetPopup => _setPopup;
    }
}

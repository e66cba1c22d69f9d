/*
 * Turns the creator's set and card commands into undoable edits on the session's workspace. Public
 * entry points check the session's read-only flag and selection, then either open a form whose OK
 * callback calls an internal worker, or act directly. Most workers ask CardOperations for a
 * checked result and pass it to Run, which either shows why the result is blocked or executes it
 * as one batch. After a success the selection follows the affected card: the last card after a
 * create, the next index after a duplicate, the target set after a move. The workers read the
 * session's current set and selected index when they run, not when the dialog opened.
 */
using System;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Core.Data;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Operations;
using EltaTia.Creator.Session;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>
    /// The set- and card-level actions: new set, add, duplicate, delete, move
    /// between sets, and the consequential id rename that the delete/clone guards
    /// exist to make safe. Creating needs only an editable workspace (and a set,
    /// for a card); the rest only when there is a selected card to act on.
    /// </summary>
    internal sealed class CreatorCardActions
    {
        // The card types offered when creating one.
        public static readonly CardType[] Types =
        {
            CardType.Soul, CardType.Event, CardType.Realm,
            CardType.Armament, CardType.Ambush,
        };

        /// <summary>
        /// Session, dialogs and text table are supplied once by the constructor; every action reads
        /// the session's current set and selection through them.
        /// </summary>
        private readonly CreatorSession _session;
        private readonly CreatorDialogs _dialogs;
        private readonly TextTable _t;

        /// <summary>Navigates back to the Cards editor after an Add — the host sets
        /// this to its own SelectSection, kept out of here so this class is testable
        /// without a screen context.</summary>
        public System.Action ShowSelection { get; set; }

        public CreatorCardActions(CreatorSession session, CreatorDialogs dialogs, TextTable text)
        {
            _session = session;
            _dialogs = dialogs;
            _t = text;
        }

        private Workspace W => _session.Workspace;
        /// <summary>
        /// An index of -1 means no card is selected, so both a set and a non-negative index are
        /// needed.
        /// </summary>
        private bool HasCard => _session.CurrentSet != null && _session.SelectedCardIndex >= 0;

        /// <summary>
        /// Creating a set needs only an editable session, adding a card also needs a current set,
        /// and the card actions also need a selected card.
        /// </summary>
        public bool CanEdit => !_session.IsReadOnly;
        public bool CanAddCard => CanEdit && _session.CurrentSet != null;
        public bool CanEditCard => CanEdit && HasCard;

        // ---- Sets ------------------------------------------------------------

        public void NewSet()
        {
            if (!CanEdit) return;
            var content = new VisualElement();
            var name = CreatorDialogs.AddTextField(content, _t.Get("creator.setName"), "");
            _dialogs.Form(_t.Get("creator.newSet"), null, content, _t.Get("creator.ok"),
                () => CreateSet(name.value));
        }

        internal void CreateSet(string name)
        {
            // Null becomes empty and whitespace is trimmed before CreateCardSet sees the name.
            name = (name ?? "").Trim();
            try
            {
                // This path bypasses Run, so an invalid name surfaces as ArgumentException and is
                // reported here, leaving the selection unchanged.
                _session.Execute(Edits.Batch(_t.Get("creator.newSet"), new[] { Edits.CreateCardSet(name) }));
            }
            catch (ArgumentException)
            {
                _dialogs.Message(_t.Get("creator.notPossible"), new[] { _t.Get("creator.setNameInvalid", name) });
                return;
            }
            // The new set is selected by rebuilding its reference from the same trimmed name, only
            // after the edit succeeded.
            _session.SelectSet(FileRef.CardSet(name));
        }

        // ---- Cards -----------------------------------------------------------

        public void NewCard()
        {
            if (!CanAddCard) return;
            var content = new VisualElement();
            var type = CreatorDialogs.AddDropdown(content, _t.Get("creator.field.type"), Types.Select(x => x.ToString()).ToList(), 0);
            var name = CreatorDialogs.AddTextField(content, _t.Get("creator.field.name"), "");
            // The dropdown index is clamped, so -1 (no choice) becomes 0 and creates the first
            // type, Soul.
            _dialogs.Form(_t.Get("creator.newCard"), null, content, _t.Get("creator.ok"),
                () => CreateCard(Types[Math.Max(0, type.index)], name.value));
        }

        internal void CreateCard(CardType type, string name)
        {
            var set = _session.CurrentSet;
            if (set == null || !CanEdit) return;
            if (!Run(_t.Get("creator.newCard"), CardOperations.NewCard(W, set, type, (name ?? "").Trim()))) return;
            // The new card is taken to be the last entry; with four cards after the add, cards[3]
            // is selected if its id is a string.
            var cards = W.Get(set).Root["cards"] as JArray;
            if (cards != null && cards.Count > 0
                && cards[cards.Count - 1] is JObject added && added["id"] is JValue id
                && id.Type == JTokenType.String)
                _session.SelectCard((string)id);
            // Navigation back to the editor happens even when no id could be selected.
            ShowSelection?.Invoke();
        }

        public void Duplicate()
        {
            if (!CanEditCard) return;
            var set = _session.CurrentSet;
            int index = _session.SelectedCardIndex;
            if (!Run(_t.Get("creator.duplicate"), CardOperations.Duplicate(W, set, index))) return;
            // Open the copy, so "duplicate then tweak one stat" is one pass.
            var cards = W.Get(set).Root["cards"] as JArray;
            // The copy is looked for right after the original; duplicating index 2 selects
            // cards[3] when it is an object with a string id.
            if (cards != null && index + 1 < cards.Count && cards[index + 1] is JObject copy
                && copy["id"] is JValue id && id.Type == JTokenType.String)
                _session.SelectCard((string)id);
        }

        public void Delete()
        {
            if (!CanEditCard) return;
            var set = _session.CurrentSet;
            int index = _session.SelectedCardIndex;
            // The delete is checked before asking, so a blocked delete never reaches the confirm
            // dialog; the result computed here is the one the confirm callback runs.
            var result = CardOperations.Delete(W, set, index);
            if (result.IsBlocked) { ShowBlocked(result); return; }
            _dialogs.Confirm(_t.Get("creator.delete"),
                new[] { _t.Get("creator.deleteConfirm", CardName()) }, _t.Get("creator.delete"),
                () => Run(_t.Get("creator.delete"), result));
        }

        public void MoveToSet()
        {
            if (!CanEditCard) return;
            var from = _session.CurrentSet;
            // Sets() yields pairs; the targets are the sets whose second item is false and that
            // differ from the current set.
            var targets = _session.Sets().Where(s => !s.Item2 && !s.Item1.Equals(from)).Select(s => s.Item1).ToList();
            if (targets.Count == 0)
            {
                _dialogs.Message(_t.Get("creator.moveToSet"), new[] { _t.Get("creator.noOtherSet") });
                return;
            }
            var content = new VisualElement();
            var target = CreatorDialogs.AddDropdown(content, _t.Get("creator.targetSet"), targets.Select(s => s.Name).ToList(), 0);
            // The form shows the card's name as its text line; the dropdown index is clamped to 0
            // as in NewCard.
            _dialogs.Form(_t.Get("creator.moveToSet"), new[] { CardName() }, content, _t.Get("creator.moveToSet"),
                () => MoveTo(targets[Math.Max(0, target.index)]));
        }

        internal void MoveTo(FileRef target)
        {
            var from = _session.CurrentSet;
            // The id is read before the move so GoTo can reveal the same card in the target set
            // afterwards.
            string id = _session.SelectedCardId;
            if (!Run(_t.Get("creator.moveToSet"), CardOperations.MoveToSet(W, from, _session.SelectedCardIndex, target))) return;
            // Follow the card to its new home.
            _session.GoTo(new RevealTarget { Mode = WorkshopMode.Cards, Set = target, CardId = id });
        }

        public void ChangeId()
        {
            if (!CanEditCard) return;
            var content = new VisualElement();
            var field = CreatorDialogs.AddTextField(content, _t.Get("creator.newId"), _session.SelectedCardId ?? "");
            _dialogs.Form(_t.Get("creator.changeId"), new[] { _t.Get("creator.changeIdWarning") }, content,
                _t.Get("creator.changeId"), () => ApplyId(field.value));
        }

        internal bool ApplyId(string newId)
        {
            if (!CanEditCard) return false;
            newId = (newId ?? "").Trim();
            // An id that is unchanged after trimming returns false without running an operation.
            if (newId == _session.SelectedCardId) return false;
            return Run(_t.Get("creator.changeId"),
                CardOperations.ChangeId(W, _session.CurrentSet, _session.SelectedCardIndex, newId));
        }

        // ---- Shared ----------------------------------------------------------

        /// <summary>Applies a checked operation as one undoable batch, or reports
        /// why not. Blocked is never executed blind.</summary>
        private bool Run(string label, OperationResult result)
        {
            // A blocked result is reported and returns false, so callers skip their follow-up
            // selection or navigation.
            if (result.IsBlocked) { ShowBlocked(result); return false; }
            try
            {
                // The single command is wrapped in a batch labelled with the action's text, so
                // undo treats it as one step.
                _session.Execute(Edits.Batch(label, new[] { result.Command }));
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // Only ArgumentException and InvalidOperationException become a message; any other
                // exception propagates.
                _dialogs.Message(_t.Get("creator.notPossible"), new[] { _t.Get("creator.actionFailed", ex.Message) });
                return false;
            }
        }

        /// <summary>
        /// BlockedArgs are joined with ", " and formatted into the text found under BlockedKey.
        /// </summary>
        private void ShowBlocked(OperationResult result)
            => _dialogs.Message(_t.Get("creator.notPossible"),
                new[] { _t.Get(result.BlockedKey, string.Join(", ", result.BlockedArgs)) });

        private string CardName()
        {
            var root = _session.CurrentSet == null ? null : W.Get(_session.CurrentSet).Root?["cards"] as JArray;
            int i = _session.SelectedCardIndex;
            // A missing set, an out-of-range index or a non-object entry yields no card.
            var card = (root != null && i >= 0 && i < root.Count) ? root[i] as JObject : null;
            string name = card?["name"] is JValue value && value.Type == JTokenType.String ? (string)value : null;
            // An empty or non-string name falls back to the selected id, then to an empty string.
            return !string.IsNullOrEmpty(name) ? name : (_session.SelectedCardId ?? "");
        }
    }
}

using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Text;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The card's <c>text</c> as a suggestion to accept.
    /// The rules text is not entered by hand: <see cref="Generator"/> produces the base, the creator
    /// accepts it and may then fine-tune it - the owned field is written as a document edit and is
    /// never changed without <em>Übernehmen</em>.</summary>
    internal sealed class RulesTextSection : ICreatorSection
    {
        /// <summary>The class that marks the stale banner - the lookup every reader uses to find it,
        /// so the class string exists once.</summary>
        public const string StaleClass = "cr-rules-stale";

        private CreatorScreenContext _ctx;
        private TextTable _t;
        private VisualElement _stale;
        private Label _suggestion;
        private Label _state;
        private Label _emptyHint;
        private Button _accept;
        private Button _staleAccept;
        private Button _markCurrent;
        private TextField _text;

        // The last suggestion-area failure already put on the log - by its card's bytes, so the
        // console carries a card's complaint once, not once a frame while the section stays open.
        private string _loggedFailure;

        public string TitleKey => "creator.section.rulesText";

        /// <summary>The generated suggestion. Exposed for the headless harness, which reads what
        /// the creator is being offered.</summary>
        internal Label SuggestionLabel => _suggestion;
        /// <summary><em>Übernehmen</em>.</summary>
        internal Button AcceptButton => _accept;
        /// <summary>Fine-tuning the text - the base seen and changed.</summary>
        internal TextField TextInput => _text;
        /// <summary>Base/own reading.</summary>
        internal Label StateLabel => _state;
        /// <summary>The "nothing yet" hint - for a card without keywords or effects.</summary>
        internal Label EmptyHint => _emptyHint;
        /// <summary>The stale banner - hidden unless the card changed out from under an adopted base.</summary>
        internal VisualElement StaleBanner => _stale;
        /// <summary><em>Neu übernehmen</em> - leave by adopting the refreshed suggestion.</summary>
        internal Button StaleAcceptButton => _staleAccept;
        /// <summary><em>Beibehalten</em> - leave by adopting the current text as the new own text.</summary>
        internal Button MarkCurrentButton => _markCurrent;

        public VisualElement Build(CreatorScreenContext ctx)
        {
            _ctx = ctx;
            _t = ctx.Text;
            var root = Ui.Box("cr-rules");

            //  The stale banner leads and holds the two ways out; Refresh decides whether it shows.
            _stale = Ui.Box(StaleClass, root);
            Ui.Label(_t.Get("creator.rules.stale"), "cr-rules-stale-text", _stale);
            var staleButtons = Ui.Box("cr-row cr-rules-stale-buttons", _stale);
            _staleAccept = Ui.Button(_t.Get("creator.rules.staleAccept"), Accept,
                "btn btn-small", staleButtons);
            _markCurrent = Ui.Button(_t.Get("creator.rules.markCurrent"), MarkCurrent,
                "btn btn-small", staleButtons);
            ctx.Dialogs.Tooltip(_markCurrent, () => _t.Get("creator.rules.markCurrentTip"));

            //  The suggestion, with accepting it - the button sits beside the line it acts on.
            var suggestionRow = Ui.Box("cr-field cr-rules-row", root);
            Ui.Label(_t.Get("creator.rules.suggestion"), "cr-field-label", suggestionRow);
            var suggestionBox = Ui.Box("cr-rules-suggestion-box", suggestionRow);
            _suggestion = Ui.Label("", "cr-rules-suggestion", suggestionBox);
            _accept = Ui.Button(_t.Get("creator.rules.accept"), Accept, "btn btn-small cr-rules-accept", suggestionBox);
            ctx.Dialogs.Tooltip(_accept, () => _t.Get("creator.rules.acceptTip"));

            //  The own field: it opens on the text in hand.
            _text = CreatorInputs.Text(Commit, multiline: true);
            _text.AddToClassList("cr-rules-text");
            var textRow = CreatorInputs.Row(root, _t.Get("creator.rules.text"), _text);
            textRow.AddToClassList("cr-rules-row");
            ctx.Fields.Register("text", textRow);

            //  Base/own and the empty hint share one status line.
            var status = Ui.Box("cr-rules-status", root);
            ctx.Fields.Register("textBasis", status);
            _state = Ui.Label("", "cr-rules-state", status);
            _emptyHint = Ui.Label(_t.Get("creator.rules.empty"), "cr-rules-hint", status);
            return root;
        }

        public void Refresh()
        {
            var card = _ctx.Card;
            if (card == null) return;
            var suggestion = Suggestion(card, out var failed);
            var text = CurrentText(card);
            var readOnly = _ctx.IsReadOnly;

            _suggestion.text = suggestion.Length > 0 ? suggestion : _t.Get(
                failed ? "creator.rules.suggestionFailed" : "creator.rules.noSuggestion");
            _suggestion.EnableInClassList("cr-rules-suggestion--none", suggestion.Length == 0);
            _suggestion.EnableInClassList("cr-rules-suggestion--failed", failed);
            _accept.SetEnabled(!readOnly && suggestion.Length > 0 && !SameText(text, suggestion));
            _text.SetEnabled(!readOnly);
            CreatorInputs.SetQuietly(_text, text);

            //  The banner shows for a stale base with text in hand; its buttons are the stale
            //  state's actions.
            var empty = text.Length == 0;
            var st = TextBasis.Evaluate(card, suggestion);
            var stale = st == TextState.Stale && !empty;
            Ui.Show(_stale, stale);
            _staleAccept.SetEnabled(!readOnly && suggestion.Length > 0);
            _markCurrent.SetEnabled(!readOnly);

            //  On an own base the line says whether the text is the accepted suggestion or the
            //  creator's own.
            string state = null;
            if (!empty && st == TextState.Current)
                state = _t.Get(SameText(text, suggestion) ? "creator.rules.stateAccepted" : "creator.rules.stateOwn");
            _state.text = state ?? "";
            Ui.Show(_state, state != null);

            //  "Nothing yet" is for an empty text on a card that has keywords or effects.
            Ui.Show(_emptyHint, empty && HasKeywordsOrEffects(card));
        }

        /// <summary>Accept the suggestion as the new base.</summary>
        private void Accept()
        {
            var card = _ctx.Card;
            if (card == null || _ctx.IsReadOnly) return;
            var suggestion = Suggestion(card, out _);
            if (suggestion.Length == 0) return;
            Run("creator.edit.rulesAccept", () =>
                TextBasis.AcceptGenerated(_ctx.Session.Workspace, _ctx.Session.CurrentSet,
                    _ctx.Session.SelectedCardIndex, suggestion));
        }

        /// <summary>The field's own text — the creator's deviation from the generator, or the text
        /// they write themselves. Empty is a legal base.</summary>
        private void Commit(string value)
        {
            var card = _ctx.Card;
            if (card == null || _ctx.IsReadOnly) return;
            if (string.IsNullOrWhiteSpace(value)) value = "";
            if (value == CurrentText(card)) return;
            Run("creator.edit.rulesText", () =>
                TextBasis.SetText(_ctx.Session.Workspace, _ctx.Session.CurrentSet,
                    _ctx.Session.SelectedCardIndex, value));
        }

        /// <summary><em>Beibehalten</em> on a stale base: the text in hand is written again as
        /// the card's text.</summary>
        private void MarkCurrent()
        {
            var card = _ctx.Card;
            if (card == null || _ctx.IsReadOnly) return;
            var text = CurrentText(card);
            Run("creator.edit.rulesMarkCurrent", () =>
                TextBasis.SetText(_ctx.Session.Workspace, _ctx.Session.CurrentSet,
                    _ctx.Session.SelectedCardIndex, text));
        }

        /// <summary>Applies a command and says when the position would not carry it (ArgumentException /
        /// InvalidOperationException) - a button that never answers reads as broken.</summary>
        private void Run(string labelKey, Func<EditCommand> command)
        {
            EditCommand edit;
            try { edit = command.Invoke(); }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
                _ctx.Dialogs.Message(_t.Get("creator.notPossible"),
                    new[] { _t.Get("creator.actionFailed", e.Message) });
                return;
            }
            _ctx.Execute(_ctx.Labelled(_t.Get(labelKey), new[] { edit }));
        }

        /// <summary>The generator's current suggestion for the card, the keyword registry from the
        /// working copy (so a changed keyword shows in the text as soon as it is edited). Sets
        /// <paramref name="failed"/> when the text could not be made - the suggestion area then
        /// says that instead of offering nothing under a heading that promised something.</summary>
        private string Suggestion(JObject card, out bool failed)
        {
            failed = false;
            try
            {
                return Generator(card, _ctx.Session.Workspace.Keywords.Root) ?? "";
            }
            catch (Exception e)
            {
                failed = true;
                //  One log line per distinct card - this runs each Refresh, and a per-frame
                //  warning of the same failure would bury every other message.
                var key = card.ToString(Formatting.None);
                if (key != _loggedFailure)
                {
                    _loggedFailure = key;
                    UnityEngine.Debug.LogWarning(
                        "EltaTia: the rules text suggestion could not be generated: " + e);
                }
                return "";
            }
        }
        /// <summary>The seam the tests reach an intolerable generator through.</summary>
        internal Func<JObject, JObject, string> Generator { get; set; } = RulesTextGenerator.Generate;

        private static string CurrentText(JObject card)
        {
            return card["text"] is JValue { Type: JTokenType.String } v ? (string)v : "";
        }
        /// <summary>Line-ending-blind comparison - the editor's line endings are not the creator's content.</summary>
        private static bool SameText(string a, string b) => a.Replace("\r\n", "\n") == b.Replace("\r\n", "\n");

        private static bool HasKeywordsOrEffects(JObject card)
        {
            return (card["keywords"] is JArray k && k.Count > 0)
                || (card["effects"] is JArray e && e.Count > 0);
        }
    }
}

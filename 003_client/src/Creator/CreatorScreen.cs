using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.Creator.Blocks;
using EltaTia.Client.Unity.UI;
using EltaTia.Core.Data;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Session;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Testing;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The Creator workshop as an overlay screen.</summary>
    public sealed class CreatorScreen : MonoBehaviour
    {
        public const float HighlightSeconds = 2.5f;

        private UnityEngine.UIElements.VisualElement _host;
        private TextTable _t;
        private Func<IReadOnlyList<string>> _reloadContent;
        private Action<IReadOnlyList<string>> _importFiles;
        private Func<(EltaTia.Core.Data.BoardLayout Layout, EltaTia.Core.Data.RulesConfig Rules)> _gameRules;
        private string _artRoot;

        private CreatorArtFiles _art;
        private CreatorTestPlay _testPlay;
        private bool _hidden;

        private EltaTia.Creator.Session.CreatorSession _session;
        private UnityValidationScheduler _scheduler;
        private CreatorRegistry _registry;
        private CreatorScreenContext _ctx;
        private CreatorDialogs _dialogs;
        private CreatorCardList _list;
        private CreatorFindingsList _findings;
        private CardDetailView _preview;
        private CreatorExport _export;
        private UnityEngine.UIElements.Button _exportCard;
        private UnityEngine.UIElements.Button _exportAll;
        private UnityEngine.UIElements.Label _exportStatus;
        private ICreatorKeywordPanel _keywordPanel;

        private VisualElement _root;
        private VisualElement _cardsMode;
        private VisualElement _keywordsMode;
        private VisualElement _middleContent;
        private ScrollView _middle;
        private Label _status;
        private Label _noCard;
        private Button _back;
        private Button _modeCards;
        private Button _modeKeywords;
        private Button _undo;
        private Button _redo;
        private Button _save;
        private Button _test;
        private readonly List<SectionHost> _sections = new();

        private bool _needsRefresh;
        private string _selection;
        private VisualElement _highlighted;
        private IVisualElementScheduledItem _highlightEnd;
        private bool _popupWasOpen;

        public event Action Closed;

        /// <summary>A request to start a test game from the current, valid draft.</summary>
        public event Action<TestGamePlan> TestRequested;

        public bool IsOpen => _session != null;
        public bool IsHidden => IsOpen && _hidden;

        internal void Init(UnityEngine.UIElements.VisualElement host, TextTable text,
                           Func<IReadOnlyList<string>> reloadContent, Action<IReadOnlyList<string>> importFiles,
                           Func<(EltaTia.Core.Data.BoardLayout, EltaTia.Core.Data.RulesConfig)> gameRules = null,
                           string artRoot = null)
        {
            _host = host;
            _t = text;
            _reloadContent = reloadContent;
            _importFiles = importFiles;
            _gameRules = gameRules;
            _artRoot = artRoot;
            // Stays disabled until Open, so Update and LateUpdate do nothing before a session
            // exists.
            enabled = false;
        }

        internal void Open(EltaTia.Creator.Session.CreatorSession session, UnityValidationScheduler scheduler,
                           CreatorRegistry registry = null)
        {
            // Reopening first detaches the old session's handler and removes the old hierarchy.
            if (IsOpen)
                Close();
            // A null session throws after any previous session was already closed, leaving the
            // screen closed.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _scheduler = scheduler;
            _registry = registry ?? CreatorRegistry.CreateDefault();

            Build();
            // Subscribed after Build, so no refresh can run against a partly built hierarchy; the
            // first refresh is then done directly.
            _session.Changed += OnSessionChanged;
            enabled = true;
            RefreshNow();
        }

        internal void Close()
        {
            // Unsubscribed before the session reference is dropped so the old session cannot keep
            // requesting refreshes.
            if (_session != null)
                _session.Changed -= OnSessionChanged;
            _session = null;
            _scheduler = null;
            _ctx = null;
            _sections.Clear();
            _selection = null;
            _keywordPanel = null;
            _testPlay = null;
            _art?.Dispose();
            _art = null;
            _export?.Dispose();
            _export = null;
            _preview?.Dispose();
            _preview = null;
            _hidden = false;
            _root?.RemoveFromHierarchy();
            _root = null;
            // Disabling stops Update and LateUpdate, so neither the scheduler nor keyboard
            // handling runs while closed.
            enabled = false;
        }

        /// <summary>Pause the workshop while gameplay uses the shared document root. Drafts remain in memory.</summary>
        internal void Hide()
        {
            if (!IsOpen || _hidden)
                return;
            // The focused edit is committed before the blur so hiding does not lose typing.
            CommitPendingEdits();
            _root.panel?.focusController?.focusedElement?.Blur();
            _dialogs.HideTooltip();
            _hidden = true;
            // Hidden keeps the hierarchy and its drafts; disabling stops validation ticks and
            // shortcuts during the test game.
            _root.style.visibility = Visibility.Hidden;
            enabled = false;
        }

        internal void Show()
        {
            if (!IsOpen || !_hidden)
                return;
            _hidden = false;
            // StyleKeyword.Null returns visibility to whatever the stylesheet sets.
            _root.style.visibility = StyleKeyword.Null;
            enabled = true;
            RefreshNow();
        }

        // ---- Build --------------------------------------------------------------

        private void Build()
        {
            _root = Ui.Box("cr-screen compact", _host);
            // The workshop is a full-screen surface, so it supplies its own backdrop rather
            // than leaving gameplay visible through its transparent panel.
            new MenuBackdrop(_root, 0.72f);
            VisualElement header = Ui.Box("cr-header", _root);
            VisualElement body = Ui.Box("cr-body", _root);

            var layer = Ui.Box("overlay cr-dialog-layer", _root);
            var tooltips = Ui.Box("cr-tooltip-layer", _root);
            // Tooltips ignore picking so they never intercept clicks meant for the controls below
            // them.
            tooltips.pickingMode = PickingMode.Ignore;
            _dialogs = new CreatorDialogs(layer, tooltips, _t);

            var actions = new CreatorCardActions(_session, _dialogs, _t)
            {
                ShowSelection = () => _list?.ShowSelection()
            };
            _ctx = new CreatorScreenContext(_session, _t, new CreatorFieldRegistry(), _dialogs, actions)
                {
                    // External workshop references are deliberately immutable: follow them
                    // into the file from which they came instead of leaving a dead control.
                    Reveal = target => Reveal(target)
                };
            _art = new CreatorArtFiles(_artRoot);
            _ctx.ArtFiles = _art;
            _ctx.ArtLoader = _art.Load;
            // Validation can lag behind a local edit for a short time. Rebuild once when
            // its result arrives, without forcing validation from an ordinary validation
            // -> refresh cycle (which would keep validation permanently pending).
            _ctx.RequestRefresh = () => _needsRefresh = true;
            _ctx.CommitPending = CommitPendingEdits;
            _testPlay = new CreatorTestPlay(_ctx, GameRules, plan => TestRequested?.Invoke(plan));

            BuildHeader(header);

            _cardsMode = Ui.Box("cr-columns", body);
            _list = new CreatorCardList(_cardsMode, _ctx);
            _middle = new ScrollView(ScrollViewMode.Vertical);
            _middle.AddToClassList("cr-middle");
            _cardsMode.Add(_middle);
            _noCard = Ui.Label(_t.Get("creator.noCard"), "text muted cr-no-card", _middle);
            _middleContent = Ui.Box("cr-sections", _middle);
            foreach (Func<ICreatorSection> factory in _registry.Sections)
            {
                ICreatorSection section = factory();
                var host = new SectionHost(section, _middleContent, _t, section.Build(_ctx));
                _sections.Add(host);
            }

            _keywordsMode = Ui.Box("cr-columns cr-keyword-mode", body);
            _keywordPanel = _registry.KeywordPanel?.Invoke() ?? new SlotKeywordPanel();
            _keywordsMode.Add(_keywordPanel.Build(_ctx));

            VisualElement right = Ui.Box("cr-right", body);
            Ui.Label(_t.Get("creator.preview"), "section-title", right);
            _preview = new CardDetailView(Ui.Box("detail cr-preview", right));
            BuildExport(right);
            _findings = new CreatorFindingsList(right, _ctx, RevealFinding);

            // Trickle-down lets the outside-click check see the press before any child handles it.
            _root.RegisterCallback<PointerDownEvent>(e =>
                    _list.CloseSetPopupOutside(e.target as VisualElement),
                TrickleDown.TrickleDown);
        }

        private void BuildHeader(VisualElement header)
        {
            _back = Ui.Button(_t.Get("creator.back"), RequestLeave, "btn btn-small", header);
            Ui.Label(_t.Get("creator.title"), "cr-title", header);
            VisualElement modes = Ui.Box("cr-modes", header);
            _modeCards = Ui.Button(_t.Get("creator.mode.cards"),
                () => SetMode(WorkshopMode.Cards), "btn btn-small cr-mode", modes);
            _modeKeywords = Ui.Button(_t.Get("creator.mode.keywords"),
                () => SetMode(WorkshopMode.Keywords), "btn btn-small cr-mode", modes);
            _status = Ui.Label("", "cr-status", header);
            VisualElement tools = Ui.Box("cr-tools", header);
            _undo = Ui.Button(_t.Get("creator.undo"), Undo, "btn btn-small", tools);
            _redo = Ui.Button(_t.Get("creator.redo"), Redo, "btn btn-small", tools);
            _save = Ui.Button(_t.Get("creator.save"), () => Save(), "btn btn-small btn-primary", tools);
            VisualElement testHost = Ui.Box("cr-tool-host", tools);
            _test = Ui.Button(_t.Get("creator.test"), RequestTest, "btn btn-small", testHost);
            if (CreatorEditorBridge.Instance != null)
                Ui.Button(_t.Get("creator.uploadData"),
                          () => CreatorEditorBridge.Instance?.UploadCardData(),
                          "btn btn-small", tools);

            // Always answer hover with either an action or its disabled reason, rather than
            // leaving the control silent or relying on the platform's native disabled tip.
            _dialogs.Tooltip(_undo, () => _session?.Workspace.History.UndoLabel is { } l
                                            ? _t.Get("creator.undoTip", l) : null);
            _dialogs.Tooltip(_redo, () => _session?.Workspace.History.RedoLabel is { } l
                                            ? _t.Get("creator.redoTip", l) : null);
            _dialogs.Tooltip(_save, () => _t.Get("creator.saveTip"));
            _dialogs.Tooltip(testHost, () => _t.Get("creator.testTip"));
        }

        // ---- Refresh ------------------------------------------------------------

        private void SetMode(WorkshopMode mode)
        {
            // A draft owned by the mode being left cannot be restored once the hierarchy
            // is replaced, so commit before moving rather than losing a form edit.
            CommitPendingEdits();
            _session.Mode = mode;
        }

        /// <summary>
        /// Many Changed events in one frame coalesce into a single RefreshNow in LateUpdate.
        /// </summary>
        private void OnSessionChanged() => _needsRefresh = true;

        private void Update()
        {
            if (!IsOpen)
                return;
            // Validation is ticked only while the screen is open and enabled.
            _scheduler?.Tick();
            HandleKeyboard();
        }

        private void LateUpdate()
        {
            if (IsOpen && _needsRefresh)
                RefreshNow();
            // Sampled after any refresh, so the next frame's HandleKeys still treats an Escape as
            // a popup Escape even when the popup closed during this frame and PopupOpen already
            // reads false.
            _popupWasOpen = IsOpen && PopupOpen;
        }

        internal void RefreshNow()
        {
            if (!IsOpen)
                return;
            // Cleared before rebuilding, so a Changed raised during this refresh sets the flag
            // again and is handled on the next LateUpdate instead of being lost.
            _needsRefresh = false;

            // Only a change of mode, set, card or keyword counts as a new selection; null parts
            // become empty text, so "Cards|X||" and "Cards|X|a|" differ. Ordinary edits to the
            // same card keep the focused input.
            string selection = $"{_session.Mode}|{_session.CurrentSet?.Name}|{_session.SelectedCardId}|{_session.SelectedKeyword}";
            if (selection != _selection)
            {
                _selection = selection;
                DropFocusedInput();
            }

            bool keywords = _session.Mode == WorkshopMode.Keywords;
            Ui.Show(_cardsMode, !keywords);
            Ui.Show(_keywordsMode, keywords);
            RefreshHeader();
            if (keywords)
                _keywordPanel.Refresh();
            else
            {
                _list.Refresh();
                // A set without cards is valid yet leaves the card sections without a
                // card to bind to, so they hide rather than emitting spurious messages.
                bool hasCard = _ctx.Card != null;
                Ui.Show(_noCard, !hasCard);
                Ui.Show(_middleContent, hasCard);
                if (hasCard)
                    foreach (SectionHost host in _sections)
                        host.Section.Refresh();
                MarkErrorFields();
            }
            RefreshPreview();
            _findings.Refresh();
        }

        private void RefreshHeader()
        {
            History history = _session.Workspace.History;
            bool readOnly = _session.IsReadOnly;

            _modeCards.EnableInClassList("cr-mode--active", _session.Mode == WorkshopMode.Cards);
            _modeKeywords.EnableInClassList("cr-mode--active", _session.Mode == WorkshopMode.Keywords);
            Ui.Show(_undo, !readOnly);
            Ui.Show(_redo, !readOnly);
            Ui.Show(_save, !readOnly);
            _undo.SetEnabled(history.CanUndo);
            _redo.SetEnabled(history.CanRedo);
            // A raw JSON draft is pending work: without this, Save would look like a no-op
            // while edits applied elsewhere still counted as changes.
            bool jsonDrafts = HasJsonDrafts;
            // Non-short-circuit OR on two bools gives the same result as ||.
            _save.SetEnabled(_session.HasUnsavedChanges | jsonDrafts);
            _test.SetEnabled(_session.CanTest);

            string key = _session.StatusKey;
            if (jsonDrafts)
                key = "creator.status.unsaved";
            // Saved file names are added only for the saved status and only when the session
            // reports them; they are joined into one format argument, e.g. "Cards/A.json,
            // Decks/B.json".
            string[] files = _session.LastSavedFiles is { } saved && key == "creator.status.saved"
                ? new[] { string.Join(", ", saved.Select(FileLabel)) } : null;
            _status.text = files != null ? _t.Get(key, files) : _t.Get(key);
            _status.EnableInClassList("cr-status--unsaved", key == "creator.status.unsaved");
            _status.EnableInClassList("cr-status--readonly", key == "creator.status.readOnly");
            _status.EnableInClassList("cr-status--saved",
                key == "creator.status.saved" || key == "creator.status.clean");
        }

        /// <summary>
        /// Every kind other than Keywords and Deck maps into Cards; a deck named "B" becomes
        /// "Decks/B.json".
        /// </summary>
        private static string FileLabel(FileRef file) => file.Kind switch
        {
            FileKind.Keywords => "Keywords/" + file.Name + ".json",
            FileKind.Deck => "Decks/" + file.Name + ".json",
            _ => "Cards/" + file.Name + ".json"
        };

        // ---- PNG export ----------------------------------------------------------

        private void BuildExport(VisualElement parent)
        {
            // The export row exists only for an editable session with the editor bridge present;
            // otherwise the export buttons and status stay null and RefreshPreview skips them.
            if (_session.IsReadOnly || CreatorEditorBridge.Instance == null)
                return;
            _export = new CreatorExport(_art.Load);
            VisualElement row = Ui.Box("cr-export", parent);
            _exportCard = Ui.Button(_t.Get("creator.export.card"), ExportSelected, "btn btn-small", row);
            _exportAll = Ui.Button(_t.Get("creator.export.all"), ExportAll, "btn btn-small", row);
            _exportStatus = Ui.Label("", "cr-export-status", parent);
        }

        private void ExportSelected()
        {
            Export(() =>
            {
                _export.ExportCard(_ctx.Card);
                // ExportCard reports no count, so a single card counts as 1 and selects the
                // singular message.
                return 1;
            });
        }

        private void ExportAll()
        {
            Export(() => _export.ExportAll(CreatorExport.Cards(_session.Workspace)));
        }

        private void Export(Func<int> run)
        {
            CommitPendingEdits();
            try
            {
                int written = run();
                // Exactly 1 uses the singular text; 0 or more than one use the counted text.
                _exportStatus.text = written == 1
                    ? _t.Get("creator.export.doneOne", CreatorExport.Directory)
                    : _t.Get("creator.export.done", written, CreatorExport.Directory);
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
                or InvalidOperationException)
            {
                _exportStatus.text = _t.Get("creator.export.failed", e.Message);
            }
        }

        /// <summary>Null unless the export row was built.</summary>
        internal UnityEngine.UIElements.Button ExportCardButton => _exportCard;
        internal UnityEngine.UIElements.Button ExportAllButton => _exportAll;
        internal UnityEngine.UIElements.Label ExportStatus => _exportStatus;

        private void RefreshPreview()
        {
            if (_exportCard != null)
                _exportCard.SetEnabled(_session.Mode == WorkshopMode.Cards && _ctx.Card != null
                    && CreatorPreview.Face(_ctx.Card, "", false) != null);
            _preview.ArtLoader = _ctx.ArtLoader;
            if (_session.Mode == WorkshopMode.Keywords)
            {
                JObject definition = SelectedKeywordDefinition();
                if (definition == null)
                {
                    // No keyword selected or none matching the name leaves the preview empty.
                    _preview.Clear();
                    return;
                }
                // Keyword effects must not be stale or interactive: they are explanatory
                // while editing the dictionary and can be built only when the action is taken.
                _preview.Show(CreatorPreview.BuildKeyword(definition, _t));
                return;
            }
            JObject card = _ctx.Card;
            if (card == null)
            {
                _preview.Clear();
                return;
            }
            _preview.Show(CreatorPreview.Build(card, _session.Workspace.Keywords.Root, _t));
        }

        private JObject SelectedKeywordDefinition()
        {
            string name = _session.SelectedKeyword;
            // Requires "keywords" to be an array. Entries that are not objects, or whose "keyword"
            // is not a string, are skipped, and the first match wins when names repeat.
            if (name == null ||
                _session.Workspace.Keywords.Root?["keywords"] is not JArray items)
                return null;
            return items.OfType<JObject>().FirstOrDefault(k =>
                k["keyword"] is JValue { Type: JTokenType.String } j && (string)j == name);
        }

        private void MarkErrorFields()
        {
            string cardPath = _ctx.CardPath;
            var bad = new List<string>();
            // Only current validation marks fields; stale findings could mark a field the latest
            // edit already fixed. With no card or stale results the empty list is passed.
            if (cardPath != null && _session.ValidationIsCurrent)
            {
                foreach (EltaTia.Creator.Validation.Finding finding in _session.FindingsForSelection())
                {
                    // Warnings and other severities never mark fields.
                    if (finding.Severity != EltaTia.Creator.Validation.FindingSeverity.Error)
                        continue;
                    // Findings outside the selected card's path yield null and are skipped.
                    string rel = CreatorFieldRegistry.Relative(finding.Path, cardPath);
                    if (rel != null)
                        bad.Add(rel);
                }
            }
            _ctx.Fields.MarkErrors(bad);
        }

        // ---- Navigation ---------------------------------------------------------

        /// <summary>Find is mounted in the outer right column, shared by Cards and Keywords.</summary>
        internal void RevealFinding(EltaTia.Creator.Validation.Finding finding)
        {
            if (!IsOpen || finding == null)
                return;
            CommitPendingEdits();
            EltaTia.Creator.Session.RevealTarget target = _session.Reveal(finding);
            // Validation classifies repeated keyword chips as card references. While the
            // Keywords workshop is open, its better destination is their named editor slot;
            // otherwise the more specific "chip in this card" target is kept.
            if (_session.Mode == WorkshopMode.Keywords &&
                finding.File.Kind == FileKind.CardSet &&
                finding.KeywordName != null && finding.KeywordPath != null)
            {
                target = new RevealTarget
                {
                    Mode = WorkshopMode.Keywords,
                    KeywordName = finding.KeywordName,
                    Path = finding.KeywordPath
                };
            }
            // Deck findings select their target without jumping to a card field.
            Reveal(target, finding.File.Kind == FileKind.Deck);
        }

        internal void Reveal(EltaTia.Creator.Session.RevealTarget target, bool selectOnly = false)
        {
            if (!IsOpen || target == null)
                return;
            CommitPendingEdits();
            // The session moves first and RefreshNow rebuilds the sections for the new selection
            // before any field lookup, because the fields belong to the card being revealed.
            _session.GoTo(target);
            if (target.Mode == WorkshopMode.Cards)
                _list.ShowSelection();
            RefreshNow();

            if (target.Mode == WorkshopMode.Keywords)
            {
                _keywordPanel.Reveal(target);
                return;
            }
            _list.ScrollToSelection();
            if (selectOnly)
                return;

            string rel = CreatorFieldRegistry.Relative(target.Path, _ctx.CardPath);
            VisualElement field = rel == null ? null : _ctx.Fields.Find(rel);
            if (field == null)
            {
                // No matching field for this card: show the top of the sections instead of leaving
                // an unrelated scroll position.
                _middle.scrollOffset = Vector2.zero;
                return;
            }

            foreach (SectionHost host in _sections)
                if (host.Contains(field))
                    host.SetExpanded(true);
            Highlight(field);
            // The scroll is deferred 30 ms so expansion and layout can settle first; a field
            // detached in the meantime is skipped.
            _middle.schedule.Execute(() =>
            {
                if (field.panel != null)
                    _middle.ScrollTo(field);
            }).ExecuteLater(30);
        }

        private void Highlight(VisualElement field)
        {
            // Only one field is highlighted at a time. Pausing the previous timer stops it from
            // removing the class early when the same field is highlighted again.
            _highlighted?.RemoveFromClassList("cr-field--highlight");
            _highlightEnd?.Pause();
            _highlighted = field;
            field.AddToClassList("cr-field--highlight");
            _highlightEnd = field.schedule.Execute(() => field.RemoveFromClassList("cr-field--highlight"));
            // 2.5 seconds becomes 2500 milliseconds.
            _highlightEnd.ExecuteLater((long)(HighlightSeconds * 1000));
        }

        // ---- Actions and guards -------------------------------------------------

        internal void Undo()
        {
            CommitPendingEdits();
            // The same guards as the disabled button, so the keyboard path cannot undo in a
            // read-only session or with empty history.
            if (!_session.IsReadOnly && _session.Workspace.History.CanUndo)
                _session.Undo();
        }

        internal void Redo()
        {
            CommitPendingEdits();
            if (!_session.IsReadOnly && _session.Workspace.History.CanRedo)
                _session.Redo();
        }

        /// <summary>
        /// Unity keeps the shared document root, so Test hides the workshop and owns the frame until
        /// the game returns; the draft remains in memory.
        /// </summary>
        internal void RequestTest()
        {
            // While hidden a test game owns the frame, so another request is ignored.
            if (!IsOpen || _hidden)
                return;
            // Validate the same committed model as Save. Returning silently would make the
            // visible Test control feel unrelated to those problems.
            if (!ApplyPendingEdits())
                return;
            if (_dialogs.IsOpen || !_session.CanTest)
                return;
            _testPlay.Open();
        }

        private (EltaTia.Core.Data.BoardLayout Layout, EltaTia.Core.Data.RulesConfig Rules) GameRules()
        {
            // Throws only when a test game is started and Init received no gameRules.
            return (_gameRules ?? throw new InvalidOperationException(
                    "The board layout for a test game is not available."))();
        }

        internal void Save(bool force = false, Action onSaved = null)
        {
            if (!IsOpen)
                return;
            // Flush pending form edits into the model and stop pending writers: SaveText
            // replaces field values, so a debounced propagation after that could add
            // unsaved changes that were not actually written.
            if (!ApplyPendingEdits())
                return;
            // force is true only when the conflict dialog's Overwrite button calls back.
            EltaTia.Creator.Session.SaveOutcome outcome = _session.Save(force);
            switch (outcome.Status)
            {
                case SaveStatus.Saved:
                    // Written paths are imported before content is reloaded. When reloading
                    // reports notices, onSaved is handed to the notice dialog instead of being
                    // called here.
                    _importFiles?.Invoke(outcome.WrittenPaths);
                    IReadOnlyList<string> notices = _reloadContent?.Invoke() ?? Array.Empty<string>();
                    if (notices.Count > 0)
                        _dialogs.Message(_t.Get("creator.savedNoticeTitle"),
                            new[] { _t.Get("creator.reloadFailed") }.Concat(notices), onSaved);
                    else
                        onSaved?.Invoke();
                    break;
                case SaveStatus.NothingToSave:
                    onSaved?.Invoke();
                    break;
                case SaveStatus.Invalid:
                    _dialogs.Message(_t.Get("creator.saveFailed"), new[] { _t.Get("creator.saveInvalid") });
                    break;
                case SaveStatus.Conflict:
                    _dialogs.Show(_t.Get("creator.conflictTitle"),
                        new[] { _t.Get("creator.conflictText",
                            string.Join(", ", outcome.Files.Select(FileLabel))) },
                        buttons: new DialogButton[]
                        {
                            new(_t.Get("creator.conflictReload"), ReloadDiscarding),
                            new(_t.Get("creator.conflictOverwrite"), () => Save(true, onSaved), true),
                            new(_t.Get("creator.cancel"), null, false, true)
                        });
                    break;
                case SaveStatus.WriteError:
                    // "?" stands in when the outcome names no file.
                    string failedFile = outcome.Files.Count > 0 ? FileLabel(outcome.Files[0]) : "?";
                    _dialogs.Message(_t.Get("creator.saveFailed"),
                        new[] { _t.Get("creator.writeError", failedFile, outcome.Error) });
                    break;
                case SaveStatus.ReadOnly:
                    _dialogs.Message(_t.Get("creator.saveFailed"), new[] { _t.Get("creator.status.readOnly") });
                    break;
            }
            // Set for every outcome, including those that only open a dialog, so the header
            // reflects the new state.
            _needsRefresh = true;
        }

        private void ReloadDiscarding()
        {
            try
            {
                _session.ReloadDiscardingChanges();
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException)
            {
                _dialogs.Message(_t.Get("creator.notPossible"), new[] { _t.Get("creator.actionFailed", e.Message) });
            }
        }

        internal void RequestLeave()
        {
            if (!IsOpen)
                return;
            CommitPendingEdits();
            if (_dialogs.IsOpen)
                return;
            // Raw JSON drafts are unsaved work: the prompt must count them, or Exit would
            // proceed silently and discard exactly the edits this panel exists to protect.
            bool jsonDrafts = HasJsonDrafts;
            // Read-only sessions cannot save, so they leave without a prompt.
            if (_session.IsReadOnly || (!_session.HasUnsavedChanges && !jsonDrafts))
            {
                Leave();
                return;
            }
            var lines = new List<string> { _t.Get("creator.leaveText") };
            if (jsonDrafts)
                lines.Add(_t.Get("creator.leaveJsonDrafts"));
            _dialogs.Show(_t.Get("creator.leaveTitle"), lines, buttons: new DialogButton[]
            {
                new(_t.Get("creator.save"), () => Save(onSaved: Leave), true),
                new(_t.Get("creator.discard"), Leave),
                new(_t.Get("creator.cancel"), null, false, true)
            });
        }

        private void Leave()
        {
            // Close runs before Closed so handlers already see IsOpen as false.
            Close();
            Closed?.Invoke();
        }

        /// <summary>Switching cards or sets destroys the focused control; do that once, deliberately.</summary>
        private void DropFocusedInput()
        {
            if (_root?.panel?.focusController?.focusedElement is not VisualElement focused ||
                !CreatorInputs.IsTextInput(focused))
                return;

            // A text value does not update while focused, so discard that local typing
            // deliberately; SelectableLabel and other non-text elements are not drafts.
            CreatorInputs.DiscardTyping(focused);
            focused.Blur();
        }

        private void CommitPendingEdits()
        {
            if (_root != null)
                CreatorInputs.CommitFocused(_root);
        }

        /// <summary>Every block editor in the current workshop or card-section set.</summary>
        private IEnumerable<BlockEditor> BlockEditors()
        {
            // Materialised so the keyword panel can be appended. The keyword panel is included
            // even in Cards mode, so its drafts also count.
            var hosts = _sections.Select(s => s.Section).OfType<IBlockEditorHost>().ToList();
            if (_keywordPanel is IBlockEditorHost keywordHost)
                hosts.Add(keywordHost);
            return hosts.SelectMany(h => h.BlockEditors).ToList();
        }

        /// <summary>
        /// False when closed or read-only; otherwise every block editor is asked on each read, and
        /// any draft in either mode counts.
        /// </summary>
        internal bool HasJsonDrafts =>
            IsOpen && !_session.IsReadOnly && BlockEditors().Any(e => e.HasJsonDrafts);

        /// <summary>
        /// Selection changes replace both hierarchies, so every pending block draft and
        /// every uncommitted raw-JSON view becomes a blocking decision.
        /// Returns false when an invalid Json view remains.
        /// </summary>
        private bool ApplyPendingEdits()
        {
            CommitPendingEdits();
            // A read-only session has nothing to write back, so pending block drafts never block
            // it.
            if (_session.IsReadOnly)
                return true;
            foreach (BlockEditor editor in BlockEditors())
            {
                // Blocks are re-serialised even without a pending draft: canonical output
                // (e.g. upgrading the old trigger syntax) must reach the save, and the
                // session treats byte-identical saves as no changes.
                string failing = editor.ApplyJsonDrafts(out string error);
                // A non-null result blocks the action. A dialog appears only when an error text
                // comes with it; without one the method still returns false, silently.
                if (failing != null)
                {
                    if (error != null)
                    {
                        RevealJsonView(editor, failing);
                        _dialogs.Message(_t.Get("creator.notPossible"),
                            new[] { _t.Get("creator.jsonDraftInvalid"), error });
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Leaving with an invalid Json view moves to that view first (the card or
        /// keyword, its mode and the — now open — Json section) instead of blocking
        /// the movement and leaving the player confused which section was meant.
        /// </summary>
        private void RevealJsonView(BlockEditor editor, string path)
        {
            // The mode is taken from where the editor sits in the hierarchy, not from the current
            // mode.
            WorkshopMode mode = IsInside(editor.Root, _keywordsMode)
                ? WorkshopMode.Keywords : WorkshopMode.Cards;
            if (_session.Mode != mode)
                _session.Mode = mode;
            RefreshNow();
            TextField field = editor.JsonText(path);
            if (field == null)
                return;
            // Delivered at once so the jump still happens when revisiting the already
            // open workshop; the follow-ups cover the deferred rebuild after a mode change.
            foreach (SectionHost host in _sections)
                if (host.Contains(field))
                    host.SetExpanded(true);
            Highlight(field);
            ScrollView scroll = field.GetFirstAncestorOfType<ScrollView>();
            scroll?.schedule.Execute(() =>
            {
                if (field.panel != null)
                    scroll.ScrollTo(field);
            }).ExecuteLater(30);
        }

        private void HandleKeyboard()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
                return;

            HandleKeys(
                ctrl: keyboard.ctrlKey.isPressed,
                shift: keyboard.shiftKey.isPressed,
                s: Pressed(keyboard, "s", keyboard.sKey),
                z: Pressed(keyboard, "z", keyboard.zKey),
                y: Pressed(keyboard, "y", keyboard.yKey),
                escape: keyboard.escapeKey.wasPressedThisFrame);
        }

        /// <summary>Routes one frame of analysed input through the shared policy; dispatches once.</summary>
        internal void HandleKeys(bool ctrl = false, bool shift = false, bool s = false,
                                 bool z = false, bool y = false, bool escape = false)
        {
            if (!IsOpen)
                return;
            Focusable focused = _root?.panel?.focusController?.focusedElement;
            // Both the current popup state and last frame's sample count, so the Escape that
            // closed a popup is not treated as Leave.
            Run(CreatorShortcuts.Resolve(ctrl, shift, s, z, y, escape,
                CreatorInputs.IsTextInput(focused), _dialogs.IsOpen, PopupOpen || _popupWasOpen));
        }

        /// <summary>Runs one resolved shortcut through the same guards as its visible control.</summary>
        internal void Run(CreatorShortcut shortcut)
        {
            switch (shortcut)
            {
                case CreatorShortcut.Save:
                    // Matches the visible Save control, which is hidden in read-only sessions and
                    // unreachable behind a dialog.
                    if (!_dialogs.IsOpen && !_session.IsReadOnly)
                        Save();
                    break;
                case CreatorShortcut.Undo:   Undo(); break;
                case CreatorShortcut.Redo:   Redo(); break;
                case CreatorShortcut.Leave:  RequestLeave(); break;
                case CreatorShortcut.CancelDialog: _dialogs.Cancel(); break;
                case CreatorShortcut.ClosePopup:   ClosePopups(); break;
            }
        }

        /// <summary>
        /// True while a popup menu is open. A Field DropdownField's menu AND the card
        /// view's set quick-open are both real popup participants of this screen: each
        /// owns its Escape, its outside-click cleanup and reverts its anchor's
        /// pressed-visual. A popup's own surface can detach on selection, so the mode a
        /// handled Escape is judged by is sampled on the next frame too — only LateUpdate
        /// can observe such a Popup's close, because a handled platform Escape consumes
        /// the frame's KeyDownEvent.
        /// </summary>
        internal bool PopupOpen => OpenDropdownMenu != null || (_list != null && _list.SetPopupOpen);

        private VisualElement OpenDropdownMenu => FindNear(_root?.panel?.visualTree,
            GenericDropdownMenu.ussClassName, 3);

        /// <summary>
        /// A popup's real panel is a child of the visual tree (UnityEditor.UIElements is
        /// not shipped in Player builds). It only ever hangs a fixed level or
        /// two below the root, where a full walk would encounter the entire Creator
        /// hierarchy (hundreds of controls). Bounded so the per-frame LateUpdate marker
        /// sample and the per-keystroke strategy stay constant-time.
        /// </summary>
        private static VisualElement FindNear(VisualElement parent, string className, int depth)
        {
            // Depth counts levels below the given parent: with 3, children, grandchildren and
            // great-grandchildren are checked, and a depth of 0 finds nothing.
            if (parent == null || depth == 0)
                return null;
            foreach (VisualElement child in parent.Children())
            {
                if (child.ClassListContains(className))
                    return child;
                VisualElement found = FindNear(child, className, depth - 1);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Dismisses every open popup through its real owner: the generic dropdown's own
        /// Escape path (focus -> navigation cancel -> close), and the card view's set
        /// quick-open. Called by the Escape dispatch only when a popup actually handled
        /// the Escape; the palette declines its own Escape while one is open.
        ///
        /// A Popup's surface is visible only while open and LateUpdate samples whether the
        /// mode actually consumed the Escape, so removing the surface here is enough to
        /// close it: the card quick-open's own close paths revert its anchor, but removal
        /// bypasses those paths and would leave it shown "pressed".
        /// </summary>
        internal void ClosePopups()
        {
            VisualElement menu = OpenDropdownMenu;
            if (menu != null)
            {
                // "Escape while focused inside the popup selects nothing": the menu builder
                // focuses a selected item, the field's own handling of its own event is
                // undefined, and the tool box sends its two navigation events on focus
                // alone. An internal target keeps DropdownField.OnNavigationCancel
                // sendersElement true so it restores the previous value before closing.
                VisualElement target = _root.panel.focusController?.focusedElement
                                           is VisualElement focused && IsInside(focused, menu)
                    ? focused
                    : menu.Q<ScrollView>()?.contentContainer ?? menu;
                using (var cancel = NavigationCancelEvent.GetPooled())
                {
                    cancel.target = target;
                    target.SendEvent(cancel);
                }
                // The cancel may already have detached the menu; remove it only when it is still
                // attached.
                if (menu.panel != null)
                    menu.RemoveFromHierarchy();
            }
            _list?.CloseSetPopup();
            // Reset here so the next frame does not route a second Escape to popups that are
            // already gone.
            _popupWasOpen = false;
        }

        /// <summary>VisualElement parents are public, so no panel-generic upcast is needed.</summary>
        private static bool IsInside(VisualElement element, VisualElement ancestor)
        {
            for (VisualElement probe = element; probe != null; probe = probe.parent)
                if (probe == ancestor)
                    return true;
            return false;
        }

        private static bool Pressed(Keyboard keyboard, string label, UnityEngine.InputSystem.Controls.KeyControl fallback)
        {
            // Looked up by label on the current layout so the shortcut follows the printed key;
            // the fixed key is used when the layout lookup finds nothing.
            UnityEngine.InputSystem.Controls.KeyControl key = keyboard.FindKeyOnCurrentKeyboardLayout(label) ?? fallback;
            return key != null && key.wasPressedThisFrame;
        }

        // ---- Read-only state, for deterministic scripted verification ------

        internal EltaTia.Creator.Session.CreatorSession Session => _session;
        internal CreatorScreenContext Context => _ctx;
        internal CreatorTestPlay TestPlay => _testPlay;
        internal CreatorArtFiles ArtFiles => _art;
        internal CreatorDialogs Dialogs => _dialogs;
        internal CreatorCardList List => _list;
        internal CreatorFindingsList Findings => _findings;
        internal ICreatorKeywordPanel KeywordPanel => _keywordPanel;
        internal CardDetailView Preview => _preview;
        internal UnityValidationScheduler Scheduler => _scheduler;
        internal Button BackButton => _back;
        internal Button ModeCardsButton => _modeCards;
        internal Button ModeKeywordsButton => _modeKeywords;
        internal Button SaveButton => _save;
        internal Button UndoButton => _undo;
        internal Button RedoButton => _redo;
        internal Button TestButton => _test;
        internal Label StatusLabel => _status;

        /// <summary>Null until opened; callers that need a hierarchy check this.</summary>
        internal VisualElement Root => _root;

        internal IReadOnlyList<ICreatorSection> Sections =>
            _sections.Select(s => s.Section).ToList();

        /// <summary>
        /// First throws when the section is not hosted by this screen.
        /// </summary>
        internal bool IsExpanded(ICreatorSection section) =>
            _sections.First(s => s.Section == section).Expanded;

        internal void SetExpanded(ICreatorSection section, bool expanded) =>
            _sections.First(s => s.Section == section).SetExpanded(expanded);

        private sealed class SectionHost
        {
            private readonly VisualElement _root;
            private readonly VisualElement _body;
            private readonly Label _arrow;

            public SectionHost(ICreatorSection section, VisualElement parent, TextTable text,
                               VisualElement body)
            {
                Section = section;
                _root = Ui.Box("cr-section", parent);
                VisualElement header = Ui.Box("cr-section-header", _root);
                _arrow = Ui.Label("▾", "cr-section-arrow", header);
                Ui.Label(text.Get(section.TitleKey), "cr-section-title", header);
                // A click anywhere on the header toggles the body.
                header.RegisterCallback<ClickEvent>(_ => SetExpanded(!Expanded), TrickleDown.NoTrickleDown);
                _body = Ui.Box("cr-section-body", _root);
                if (body != null)
                    _body.Add(body);
                // Every section starts expanded.
                Expanded = true;
            }

            public ICreatorSection Section { get; }
            public bool Expanded { get; private set; }

            public bool Contains(VisualElement element)
            {
                for (VisualElement probe = element; probe != null; probe = probe.parent)
                    if (probe == _root)
                        return true;
                return false;
            }

            public void SetExpanded(bool expanded)
            {
                Expanded = expanded;
                Ui.Show(_body, expanded);
                _arrow.text = expanded ? "▾" : "▸";
            }
        }
    }
}

/*
 * Holds one workspace read from the store, replaced whenever Open runs: at construction and on
 * reload. The selection is the current set plus a raw card index, which SelectedCardIndex clamps
 * to the set's current size each time it is read. Edits go through Execute into the workspace's
 * history. Each workspace change reaches OnWorkspaceChanged, which schedules validation of a
 * snapshot and raises Changed; the result lands later and is dropped if the workspace was replaced
 * in the meantime. Save turns the workspace's pending writes into a SaveOutcome, mapping each
 * store exception it catches to a status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Text;
using EltaTia.Creator.Validation;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Session
{
    /// <summary>
    /// One sitting of the workshop over a store: the workspace read from it, what is selected and shown, the
    /// edits with their undo, the latest validation, and saving. Every change raises <see cref="Changed"/>.
    /// </summary>
    public sealed class CreatorSession
    {
        private readonly ICardStore _store;
        private readonly IValidationScheduler _scheduler;
        private WorkshopMode _mode;
        private CardFilter _filter = new CardFilter();
        /// <summary>
        /// Raw selected index: -1 means no selection. It may run past the end after cards are
        /// removed, because SelectedCardIndex clamps it on read.
        /// </summary>
        private int _cardIndex = -1;
        /// <summary>
        /// Starts at -1 and takes the snapshot version of each validation result as it lands, so
        /// ValidationIsCurrent compares the workspace against the last result received.
        /// </summary>
        private int _validatedVersion = -1;

        public CreatorSession(ICardStore store, IValidationScheduler scheduler)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
            // Builds the first workspace and opens the first readable set on its first card. No
            // one can have subscribed to Changed yet, so notifications raised here go nowhere.
            Open(null, 0);
        }

        public event Action Changed;

        public Workspace Workspace { get; private set; }

        public WorkshopMode Mode
        {
            get => _mode;
            // Raises Changed even when the mode is set to the value it already has.
            set { _mode = value; Changed?.Invoke(); }
        }

        public bool IsReadOnly => !_store.IsWritable;

        public bool HasUnsavedChanges => Workspace.HasUnsavedChanges;

        /// <summary>The files the last save wrote, until the workspace is read again.</summary>
        public IReadOnlyList<FileRef> LastSavedFiles { get; private set; }

        /// <summary>
        /// Read-only wins over unsaved, and unsaved over saved. For example, after a save,
        /// LastSavedFiles is set and nothing is pending, so the key is "saved"; the next edit turns
        /// it to "unsaved". Open clears LastSavedFiles, so a reload goes back to "clean".
        /// </summary>
        public string StatusKey =>
            IsReadOnly ? "creator.status.readOnly"
            : HasUnsavedChanges ? "creator.status.unsaved"
            : LastSavedFiles != null ? "creator.status.saved"
            : "creator.status.clean";

        /// <summary>
        /// Starts with an empty result so Findings can be queried before the first run lands.
        /// </summary>
        public ValidationResult Validation { get; private set; } = new ValidationResult(Array.Empty<Finding>());

        /// <summary>Whether <see cref="Validation"/> was made from the workspace as it is now.</summary>
        public bool ValidationIsCurrent => _validatedVersion == Workspace.Version;

        public bool CanTest => Mode == WorkshopMode.Cards && SelectedCardId != null;

        // ---- Selection ----------------------------------------------------------

        public FileRef CurrentSet { get; private set; }

        /// <summary>The selected card's index in <see cref="CurrentSet"/>, or -1; it stays in range as cards come and go.</summary>
        public int SelectedCardIndex =>
            Cards is JArray cards && _cardIndex >= 0 && cards.Count > 0 ? Math.Min(_cardIndex, cards.Count - 1) : -1;

        /// <summary>
        /// Reads the id at the clamped index, so after cards are removed this can name a different
        /// card than the one that was picked. It is null when there is no selection or the entry is
        /// not an object.
        /// </summary>
        public string SelectedCardId => SelectedCardIndex < 0 ? null : TextUtil.Str((Cards[SelectedCardIndex] as JObject)?["id"]);

        public string SelectedKeyword { get; private set; }

        public CardFilter Filter
        {
            get => _filter;
            // A null filter becomes an empty CardFilter, so Passes can read its members without
            // null checks.
            set { _filter = value ?? new CardFilter(); Changed?.Invoke(); }
        }

        /// <summary>The card sets not marked for deletion, with whether each could be read and why not.</summary>
        public IEnumerable<(FileRef File, bool Broken, string Error)> Sets() =>
            Workspace.CardSets.Where(f => !f.IsDeleted).Select(f => (f.Ref, f.IsBroken, f.LoadError)).ToList();

        /// <summary>Opens a set on its first card; cards without a rules-text basis get one as read.</summary>
        public void SelectSet(FileRef set)
        {
            OpenSet(set, 0);
            // Notifies through the workspace rather than raising Changed directly, because OpenSet
            // may have given cards a rules-text basis.
            Workspace.NotifyChanged();
        }

        public void SelectCard(string id)
        {
            // An id not in the current set, or no set at all, gives -1 and clears the selection.
            _cardIndex = IndexOf(id);
            Changed?.Invoke();
        }

        public void SelectKeyword(string name)
        {
            SelectedKeyword = name;
            Changed?.Invoke();
        }

        /// <summary>The cards of the current set that pass <see cref="Filter"/>.</summary>
        public IEnumerable<CardListItem> CardList()
        {
            var items = new List<CardListItem>();
            JArray cards = Cards;
            // The set's saved copy. It is used below to tell which cards differ from what was last
            // read or saved.
            JArray baseline = CurrentSet == null ? null : Workspace.Get(CurrentSet).Baseline?["cards"] as JArray;
            for (int i = 0; i < (cards?.Count ?? 0); i++)
            {
                // Non-object entries are skipped, but i stays the array position, so Index matches
                // the CardIndex that findings carry.
                if (!(cards[i] is JObject card)) continue;
                var item = new CardListItem
                {
                    Index = i, Id = TextUtil.Str(card["id"]), Name = TextUtil.Str(card["name"]), Type = TextUtil.Str(card["type"]),
                    Rank = card["rank"]?.Type == JTokenType.Integer ? (int)card["rank"] : (int?)null,
                    Attribute = TextUtil.Str(card["attribute"]),
                };
                // Filters first, so findings and dirtiness are only computed for cards that will
                // be listed.
                if (!Passes(item)) continue;
                List<Finding> findings = Validation.Findings.Where(f => f.File == CurrentSet && f.CardIndex == i).ToList();
                item.HasErrors = findings.Any(f => f.Severity == FindingSeverity.Error);
                item.HasWarnings = findings.Any(f => f.Severity == FindingSeverity.Warning);
                // The saved copy is matched by id, not by position; with duplicate ids the first
                // match is used.
                JObject saved = baseline?.OfType<JObject>().FirstOrDefault(b => TextUtil.Str(b["id"]) == item.Id);
                // A card with no saved counterpart counts as dirty. For example, a newly added
                // card, or one whose id changed from "a" to "b", finds no saved card "b" and is
                // marked dirty.
                item.IsDirty = saved == null || !JToken.DeepEquals(saved, card);
                items.Add(item);
            }
            return items;
        }

        public IReadOnlyList<KeywordListItem> KeywordList()
        {
            var items = new List<KeywordListItem>();
            JArray definitions = Workspace.Keywords.Root?["keywords"] as JArray;
            for (int i = 0; i < (definitions?.Count ?? 0); i++)
            {
                string name = TextUtil.Str((definitions[i] as JObject)?["keyword"]);
                // Definitions without a name are skipped, but Index keeps the array position.
                if (name == null) continue;
                // IsDirty is the library-wide flag, so every keyword shows dirty once any one
                // changes. Errors are matched by name, so two definitions sharing a name share
                // their errors.
                items.Add(new KeywordListItem
                {
                    Index = i, Name = name, IsDirty = Workspace.Keywords.IsDirty,
                    HasErrors = Validation.Findings.Any(f => f.Severity == FindingSeverity.Error && f.KeywordName == name),
                });
            }
            return items;
        }

        // ---- Editing ------------------------------------------------------------

        /// <summary>Applies the edit and records it as one undo step.</summary>
        public void Execute(EditCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            // Applies before recording, so an Apply that throws leaves the history untouched.
            command.Apply(Workspace);
            Workspace.History.Record(command);
            Workspace.NotifyChanged();
        }

        public void Undo() => Workspace.History.Undo();

        public void Redo() => Workspace.History.Redo();

        /// <summary>
        /// Writes every changed file. A file changed in the store since it was read makes a
        /// <see cref="SaveStatus.Conflict"/> unless <paramref name="force"/> overwrites it.
        /// </summary>
        public SaveOutcome Save(bool force)
        {
            // Returns before asking the workspace for writes, so a read-only store never builds
            // any.
            if (IsReadOnly) return new SaveOutcome(SaveStatus.ReadOnly);
            // Passing force on lets the workspace decide what each write expects to find in the
            // store.
            IReadOnlyList<FileWrite> writes = Workspace.PendingWrites(force);
            if (writes.Count == 0) return new SaveOutcome(SaveStatus.NothingToSave);
            // The file list is taken before writing, so it can be reported with an Invalid outcome
            // too.
            List<FileRef> files = writes.Select(w => new FileRef(w.Kind, w.Name)).ToList();
            try
            {
                _store.WriteAll(writes);
            }
            catch (StoreConflictException e)
            {
                // A conflict outcome lists only the conflicting files, not every file in the save.
                return new SaveOutcome(SaveStatus.Conflict, e.Conflicts.Select(w => new FileRef(w.Kind, w.Name)).ToList());
            }
            catch (StoreWriteException e)
            {
                // A write error names the one file that failed, with the message of the exception
                // underneath it.
                return new SaveOutcome(SaveStatus.WriteError, new[] { new FileRef(e.Kind, e.Name) }, error: e.InnerException?.Message);
            }
            catch (ArgumentException e)
            {
                // Covers argument failures from the store, such as the bad or repeated names that
                // StoreRules.ValidateWrites rejects. The whole file list is reported.
                return new SaveOutcome(SaveStatus.Invalid, files, error: e.Message);
            }
            // Reached only when WriteAll returned. Only then are the saved files remembered and
            // the workspace told which writes landed.
            LastSavedFiles = files;
            Workspace.MarkSaved(writes);
            // Paths come only from a store that can map files to paths, and deletions are left out
            // because they have no file to show.
            IReadOnlyList<string> paths = _store is IFilePathProvider provider
                ? writes.Where(w => !w.IsDelete).Select(w => provider.PathOf(w.Kind, w.Name)).ToList()
                : null;
            return new SaveOutcome(SaveStatus.Saved, files, paths);
        }

        /// <summary>Reads the store again, dropping every unsaved edit and the undo history; the selection stays where it can.</summary>
        public void ReloadDiscardingChanges() => Open(CurrentSet, _cardIndex);

        // ---- Findings -----------------------------------------------------------

        /// <summary>The findings on the selected keyword (Keywords mode) or the selected card.</summary>
        public IEnumerable<Finding> FindingsForSelection() => Mode == WorkshopMode.Keywords
            ? Validation.Findings.Where(f => SelectedKeyword != null && f.KeywordName == SelectedKeyword).ToList()
            : Validation.Findings.Where(f => f.File == CurrentSet && f.CardIndex >= 0 && f.CardIndex == SelectedCardIndex).ToList();

        /// <summary>Where a finding is shown: its card in its set, or its keyword definition, and the path.</summary>
        public RevealTarget Reveal(Finding finding)
        {
            if (finding == null) throw new ArgumentNullException(nameof(finding));
            bool inSet = finding.File.Kind == FileKind.CardSet;
            bool keywords = finding.File.Kind == FileKind.Keywords;
            return new RevealTarget
            {
                Mode = keywords ? WorkshopMode.Keywords : WorkshopMode.Cards,
                Set = inSet ? finding.File : null,
                CardId = inSet ? finding.CardId : null,
                KeywordName = keywords ? finding.KeywordName : null,
                Path = finding.Path,
            };
        }

        public void GoTo(RevealTarget target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            // Sets the field, not Mode, so Changed is raised once at the end instead of twice.
            _mode = target.Mode;
            // A set is opened only in Cards mode and only when it differs from the current one, so
            // going to a card in the open set keeps the session as it is.
            bool opened = target.Mode == WorkshopMode.Cards && target.Set != null && target.Set != CurrentSet;
            if (opened) OpenSet(target.Set, 0);
            if (target.Mode == WorkshopMode.Keywords && target.KeywordName != null) SelectedKeyword = target.KeywordName;
            // Resolved after OpenSet, so IndexOf searches the newly opened set.
            if (target.Mode == WorkshopMode.Cards && target.CardId != null) _cardIndex = IndexOf(target.CardId);
            // After opening a set, notification goes through the workspace, as in SelectSet.
            if (opened) Workspace.NotifyChanged();
            else Changed?.Invoke();
        }

        // ---- Internals ----------------------------------------------------------

        private JArray Cards => CurrentSet == null ? null : Workspace.TryGet(CurrentSet)?.Root?["cards"] as JArray;

        private void Open(FileRef set, int cardIndex)
        {
            // The old workspace keeps this handler subscribed, but a validation result for it is
            // ignored by the identity check in OnWorkspaceChanged.
            Workspace = new Workspace(_store);
            Workspace.Changed += OnWorkspaceChanged;
            LastSavedFiles = null;
            // A set that no longer exists falls back to the first readable set, or to null when
            // there is none.
            if (set == null || Workspace.TryGet(set) == null)
                set = Workspace.CardSets.FirstOrDefault(f => !f.IsBroken)?.Ref;
            OpenSet(set, cardIndex);
            Workspace.NotifyChanged();
        }

        private void OpenSet(FileRef set, int cardIndex)
        {
            CurrentSet = set;
            _cardIndex = cardIndex;
            WorkspaceFile file = set == null ? null : Workspace.TryGet(set);
            // Missing or broken files yield no cards, so no rules-text basis is touched for them.
            JArray cards = file == null || file.IsBroken ? null : file.Root["cards"] as JArray;
            for (int i = 0; i < (cards?.Count ?? 0); i++)
                if (cards[i] is JObject)
                    TextBasis.EnsureOnOpen(Workspace, set, i);
        }

        /// <summary>The search matches the name or the id, ignoring case; each set filter must match exactly.</summary>
        private bool Passes(CardListItem item) =>
            (string.IsNullOrEmpty(_filter.Search)
                || (item.Name ?? "").Contains(_filter.Search, StringComparison.OrdinalIgnoreCase)
                || (item.Id ?? "").Contains(_filter.Search, StringComparison.OrdinalIgnoreCase))
            && (_filter.Type == null || item.Type == _filter.Type.ToString())
            && (_filter.Rank == null || item.Rank == _filter.Rank)
            && (_filter.Attribute == null || item.Attribute == _filter.Attribute.ToString());

        /// <summary>
        /// Positions stay aligned with the array because non-object entries map to a null id rather
        /// than being dropped; with duplicate ids the first one wins.
        /// </summary>
        private int IndexOf(string id) => Cards?.Select(c => TextUtil.Str((c as JObject)?["id"])).ToList().IndexOf(id) ?? -1;

        /// <summary>Every change is validated; the result lands when the scheduler runs it.</summary>
        private void OnWorkspaceChanged()
        {
            // Captures this workspace so the callback can tell whether it has since been replaced.
            Workspace workspace = Workspace;
            // The snapshot is taken now, so the result can be stamped with the version it was made
            // from, even if more edits land first.
            WorkspaceSnapshot snapshot = workspace.CreateSnapshot();
            _scheduler.Schedule(snapshot, result =>
            {
                // Drops results for a workspace that Open has replaced.
                if (workspace != Workspace) return;
                Validation = result;
                _validatedVersion = snapshot.Version;
                Changed?.Invoke();
            });
            // Raised straight away, so listeners can see the change while ValidationIsCurrent is
            // false until the result lands.
            Changed?.Invoke();
        }
    }
}

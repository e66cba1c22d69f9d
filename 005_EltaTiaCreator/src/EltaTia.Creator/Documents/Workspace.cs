using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Documents
{
    /// <summary>
    /// Every file of one store, read once: the card sets, the keyword library and the decks, each as a
    /// <see cref="WorkspaceFile"/> that edits change in place. It owns the undo <see cref="History"/>, counts
    /// changes in <see cref="Version"/>, and turns its dirty files into the writes of a save.
    /// </summary>
    public sealed class Workspace
    {
        private readonly List<WorkspaceFile> _cardSets = new List<WorkspaceFile>();
        private readonly List<WorkspaceFile> _decks = new List<WorkspaceFile>();

        internal Workspace(ICardStore store)
        {
            Store = store ?? throw new ArgumentNullException(nameof(store));
            History = new History(this);
            foreach (string name in store.ListCardSets())
                _cardSets.Add(Load(FileRef.CardSet(name)));
            Keywords = Load(FileRef.Keywords);
            foreach (string name in store.ListDecks())
                _decks.Add(Load(FileRef.Deck(name)));
        }

        public ICardStore Store { get; }
        public History History { get; }

        /// <summary>Raised once per change; every change counts up <see cref="Version"/>.</summary>
        internal event Action Changed;

        public int Version { get; private set; }

        public WorkspaceFile Keywords { get; }

        /// <summary>The card sets, those marked for deletion included.</summary>
        public IReadOnlyList<WorkspaceFile> CardSets => _cardSets;

        public IReadOnlyList<WorkspaceFile> Decks => _decks;

        internal IEnumerable<WorkspaceFile> AllFiles => _cardSets.Append(Keywords).Concat(_decks);

        internal bool HasUnsavedChanges => AllFiles.Any(f => f.IsDirty);

        public WorkspaceFile Get(FileRef file) =>
            TryGet(file) ?? throw new ArgumentException(file + " is not in the workspace.", nameof(file));

        /// <summary>The file, or null when the workspace has none of that name.</summary>
        public WorkspaceFile TryGet(FileRef file) => AllFiles.FirstOrDefault(f => f.Ref == file);

        internal bool Contains(WorkspaceFile file) => AllFiles.Contains(file);

        internal void AddFile(WorkspaceFile file) => ListOf(file.Ref).Add(file);

        internal void RemoveFile(WorkspaceFile file) => ListOf(file.Ref).Remove(file);

        /// <summary>A file the store does not have yet; it is new, so dirty, until it is saved.</summary>
        internal WorkspaceFile CreateNewFile(FileRef file, JObject root)
        {
            var created = new WorkspaceFile(this, file, root, null, null, "\n");
            AddFile(created);
            return created;
        }

        internal bool HasCardSetNamedIgnoringCase(string name) =>
            _cardSets.Any(f => string.Equals(f.Ref.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The file an edit changes: it must have been read and not be marked for deletion.</summary>
        internal WorkspaceFile EditableFile(FileRef file)
        {
            WorkspaceFile found = Get(file);
            if (found.IsBroken) throw new InvalidOperationException(file + " could not be read: " + found.LoadError);
            if (found.IsDeleted) throw new InvalidOperationException(file + " is marked for deletion.");
            return found;
        }

        internal void NotifyChanged()
        {
            Version++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Sets a property both in the document and in its baseline, so the file reads as if it had been
        /// stored that way: it does not become dirty for it.
        /// </summary>
        internal void AmendBaseline(FileRef file, string objectPath, string property, JToken value)
        {
            WorkspaceFile found = Get(file);
            ((JObject)JsonPath.Resolve(found.Root, objectPath))[property] = value.DeepClone();
            if (found.Baseline != null && JsonPath.Resolve(found.Baseline, objectPath) is JObject baseline)
                baseline[property] = value.DeepClone();
        }

        /// <summary>Copies of every file not marked for deletion, for a validation run.</summary>
        public WorkspaceSnapshot CreateSnapshot() =>
            new WorkspaceSnapshot(Version,
                _cardSets.Where(f => !f.IsDeleted).Select(Snapshot).ToList(),
                Snapshot(Keywords),
                _decks.Where(f => !f.IsDeleted).Select(Snapshot).ToList());

        private static SnapshotFile Snapshot(WorkspaceFile file) =>
            new SnapshotFile(file.Ref, (JObject)file.Root?.DeepClone(), file.LoadError);

        /// <summary>
        /// What a save writes: each dirty file in <see cref="CardJsonWriter"/>'s layout, or its deletion, with
        /// the hash the store must still have; <paramref name="force"/> takes the store's current hash instead.
        /// </summary>
        internal IReadOnlyList<FileWrite> PendingWrites(bool force) =>
            AllFiles.Where(f => f.IsDirty).Select(f => new FileWrite(f.Ref.Kind, f.Ref.Name,
                f.IsDeleted ? null : CardJsonWriter.Write(f.Root, f.Newline),
                force ? Store.CurrentHash(f.Ref.Kind, f.Ref.Name) : f.OriginalHash)).ToList();

        /// <summary>The store took the writes: they are the files' new baseline, and deleted files leave.</summary>
        internal void MarkSaved(IReadOnlyList<FileWrite> writes)
        {
            foreach (FileWrite write in writes)
            {
                WorkspaceFile file = Get(new FileRef(write.Kind, write.Name));
                if (write.IsDelete)
                {
                    RemoveFile(file);
                    continue;
                }
                file.Baseline = (JObject)file.Root.DeepClone();
                file.OriginalHash = StoredFile.ComputeHash(write.Text);
            }
            NotifyChanged();
        }

        private List<WorkspaceFile> ListOf(FileRef file) => file.Kind switch
        {
            FileKind.CardSet => _cardSets,
            FileKind.Deck => _decks,
            _ => throw new ArgumentException("The keyword library is always in the workspace.", nameof(file)),
        };

        /// <summary>A file that is missing or does not parse to an object is kept as a broken file with its cause.</summary>
        private WorkspaceFile Load(FileRef file)
        {
            StoredFile stored = Store.Read(file.Kind, file.Name);
            if (stored == null)
                return new WorkspaceFile(this, file, null, "The file does not exist.", null, "\n");
            JObject root = null;
            string error = null;
            try
            {
                root = Parse(stored.Text);
            }
            catch (JsonException e)
            {
                error = e.Message;
            }
            return new WorkspaceFile(this, file, root, error, StoredFile.ComputeHash(stored.Text),
                CardJsonWriter.DetectNewline(stored.Text));
        }

        /// <summary>Strings stay strings: a date-like text must be written back as it was read.</summary>
        private static JObject Parse(string text)
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            JToken token = JToken.ReadFrom(reader);
            if (reader.Read())
                throw new JsonReaderException("Additional text after the JSON document.");
            return token as JObject ?? throw new JsonReaderException("The document is not a JSON object.");
        }
    }
}

/*
 * Holds card sets, keyword lists and decks as texts in a dictionary keyed by kind and name, and
 * reports them in the same shapes as the file-backed store. Reads and hashes check the name first
 * and return null for absent entries. WriteAll refuses when the store is read-only. It then runs
 * the shared write and conflict checks, applies every write and then every delete. Because only
 * the dictionary changes, no staging or rollback is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Creator.Storage
{
    /// <summary>
    /// In-memory store. Applies the same name and conflict checks as
    /// <see cref="FileCardStore"/> before changing anything.
    /// </summary>
    public sealed class MemoryCardStore : ICardStore
    {
        /// <summary>
        /// Keys compare names with case-sensitive string equality, so names differing only in case
        /// are separate entries.
        /// </summary>
        private readonly Dictionary<(FileKind Kind, string Name), string> _files
            = new Dictionary<(FileKind Kind, string Name), string>();

        /// <summary>
        /// Creates the store, pre-populated with the given files (null, duplicate or
        /// invalid entries are rejected).
        /// </summary>
        public MemoryCardStore(IEnumerable<StoredFile> files, bool isWritable)
        {
            if (files == null) throw new ArgumentNullException(nameof(files));
            foreach (StoredFile file in files)
            {
                if (file == null) throw new ArgumentException("A file is null.", nameof(files));
                StoreRules.ValidateName(file.Kind, file.Name);
                // Duplicates are rejected instead of letting a later entry silently overwrite an
                // earlier one.
                if (_files.ContainsKey((file.Kind, file.Name)))
                    throw new ArgumentException($"Duplicate file {file.Kind} '{file.Name}'.", nameof(files));
                _files[(file.Kind, file.Name)] = file.Text;
            }
            IsWritable = isWritable;
        }

        /// <inheritdoc />
        public bool IsWritable { get; }

        /// <inheritdoc />
        public IReadOnlyList<string> ListCardSets() => List(FileKind.CardSet);

        /// <inheritdoc />
        public IReadOnlyList<string> ListDecks() => List(FileKind.Deck);

        /// <summary>
        /// Ordinal ordering matches the listing order of the file-backed store.
        /// </summary>
        private IReadOnlyList<string> List(FileKind kind) =>
            _files.Keys.Where(k => k.Kind == kind).Select(k => k.Name)
                .OrderBy(n => n, StringComparer.Ordinal).ToList();

        /// <inheritdoc />
        public StoredFile? Read(FileKind kind, string name)
        {
            StoreRules.ValidateName(kind, name);
            return _files.TryGetValue((kind, name), out string text) ? new StoredFile(kind, name, text) : null;
        }

        /// <inheritdoc />
        public string? CurrentHash(FileKind kind, string name)
        {
            StoreRules.ValidateName(kind, name);
            return _files.TryGetValue((kind, name), out string text) ? StoredFile.ComputeHash(text) : null;
        }

        /// <inheritdoc />
        public void WriteAll(IReadOnlyList<FileWrite> writes)
        {
            // The read-only check comes first, so a read-only store refuses even writes that are
            // otherwise valid.
            if (!IsWritable)
                throw new InvalidOperationException("The store is read-only.");
            StoreRules.ValidateWrites(writes);
            // Conflicts are judged with the same ComputeHash used for reading, so the hashes
            // callers hold from Read or CurrentHash compare directly.
            StoreRules.CheckConflicts(writes, w => CurrentHash(w.Kind, w.Name));

            foreach (FileWrite write in writes.Where(w => !w.IsDelete))
                _files[(write.Kind, write.Name)] = write.Text;
            // As in the file store, deletes follow the writes, and removing an absent entry does
            // nothing.
            foreach (FileWrite delete in writes.Where(w => w.IsDelete))
                _files.Remove((delete.Kind, delete.Name));
        }
    }
}

/*
 * Keeps card sets, keyword lists and decks as UTF-8 files under a data root, with one folder per
 * kind, and lists, reads and hashes them on demand. Every path is built by PathOf, which checks
 * the name first, so reads, hashes and writes all go through the same naming rule. WriteAll checks
 * names and conflicts before touching the disk. It then writes each new text to a .tmp file beside
 * its target, swaps the staged files in while keeping .bak.tmp backups, and moves files to be
 * deleted aside into backups. The backups are dropped only once every step succeeds; on failure
 * RollBack restores them, and new files and leftover temp files are removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EltaTia.Creator.Storage
{
    /// <summary>
    /// Store operating directly on a <c>data/</c> directory: every card set, keyword
    /// list and deck is a single <c>*.json</c> file in the folder for its kind
    /// (<c>Cards</c>, <c>Keywords</c>, <c>Decks</c>), named after the file without its
    /// extension. The JSON is UTF-8. <see cref="WriteAll"/> performs its changes as one
    /// unit: every file is staged first and put in place afterwards, with rollback when
    /// writing fails, so a failed save does not leave a half-written card set.
    /// </summary>
    public sealed class FileCardStore : ICardStore, IFilePathProvider
    {
        private const string Extension = ".json";
        private const string TempSuffix = ".tmp";
        private const string BackupSuffix = ".bak.tmp";

        /// <summary>Card sets, keyword lists and decks are UTF-8 without a BOM.</summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly string _dataRoot;

        public FileCardStore(string dataRoot)
        {
            _dataRoot = dataRoot ?? throw new ArgumentNullException(nameof(dataRoot));
        }

        /// <summary>
        /// This store never refuses writes for being read-only; failures surface as exceptions from
        /// WriteAll.
        /// </summary>
        public bool IsWritable => true;

        public IReadOnlyList<string> ListCardSets() => List(FileKind.CardSet);

        public IReadOnlyList<string> ListDecks() => List(FileKind.Deck);

        private IReadOnlyList<string> List(FileKind kind)
        {
            string folder = Folder(kind);
            // A missing folder means nothing of that kind has been saved yet, so it lists as empty
            // rather than failing.
            if (!Directory.Exists(folder))
                return Array.Empty<string>();
            // The extension is checked again after the search, so only names ending exactly in
            // .json (in any case) are kept. The ordinal sort gives the same order whatever the
            // current culture.
            return Directory.EnumerateFiles(folder, "*" + Extension)
                .Where(path => string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileNameWithoutExtension)
                .Where(StoreRules.IsValidName)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        public StoredFile? Read(FileKind kind, string name)
        {
            string? text = ReadText(kind, name);
            return text == null ? null : new StoredFile(kind, name, text);
        }

        public string? CurrentHash(FileKind kind, string name)
        {
            string? text = ReadText(kind, name);
            return text == null ? null : StoredFile.ComputeHash(text);
        }

        private string? ReadText(FileKind kind, string name)
        {
            string path = PathOf(kind, name);
            // A missing file yields null, which Read and CurrentHash pass on unchanged as "no such
            // file".
            return File.Exists(path) ? File.ReadAllText(path, Utf8NoBom) : null;
        }

        public void WriteAll(IReadOnlyList<FileWrite> writes)
        {
            StoreRules.ValidateWrites(writes);
            // Read errors while hashing the current content are wrapped with the file's kind and
            // name, the same way errors during the write steps are reported.
            StoreRules.CheckConflicts(writes, w =>
            {
                try { return CurrentHash(w.Kind, w.Name); }
                catch (IOException exception) { throw new StoreWriteException(w.Kind, w.Name, exception); }
                catch (UnauthorizedAccessException exception) { throw new StoreWriteException(w.Kind, w.Name, exception); }
            });

            var temps = new List<string>();        // staged JSON files not yet moved into place
            var replaced = new List<(string Path, string Backup)>();    // existing files moved aside
            var created = new List<string>();      // new files put in place
            // Tracks the write being processed, so a failure can name the file it happened on.
            FileWrite? current = null;
            try
            {
                // 1. Stage every change: write a temp file next to its target.
                var staged = new List<(FileWrite Write, string Temp, string Target)>();
                foreach (FileWrite write in writes.Where(w => !w.IsDelete))
                {
                    current = write;
                    string target = PathOf(write.Kind, write.Name);
                    // GetDirectoryName cannot return null here, because PathOf always places the
                    // file inside a kind folder.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    string temp = target + TempSuffix;
                    temps.Add(temp);
                    File.WriteAllText(temp, write.Text, Utf8NoBom);
                    staged.Add((write, temp, target));
                }
                // 2. Put everything in place.
                foreach ((FileWrite write, string temp, string target) in staged)
                {
                    current = write;
                    if (File.Exists(target))
                    {
                        string backup = target + BackupSuffix;
                        // A leftover backup from an earlier save is cleared first. This leaves the
                        // backup path holding only this save's original, and later File.Move calls
                        // would throw if the destination already existed.
                        if (File.Exists(backup))
                            File.Delete(backup);
                        replaced.Add((target, backup));
                        // File.Replace puts the staged text at the target and moves the old file
                        // to the backup, which consumes the temp file.
                        File.Replace(temp, target, backup);
                    }
                    else
                    {
                        File.Move(temp, target);
                        created.Add(target);
                    }
                    // A temp file that has been placed no longer exists, so it is taken off the
                    // cleanup list.
                    temps.Remove(temp);
                }
                // Deletes run last, after every staged write is in place. Each one only moves the
                // file aside, so the delete becomes final only when the backups are dropped on
                // success. A target that does not exist is skipped.
                foreach (FileWrite delete in writes.Where(w => w.IsDelete))
                {
                    current = delete;
                    string target = PathOf(delete.Kind, delete.Name);
                    if (File.Exists(target))
                    {
                        string backup = target + BackupSuffix;
                        if (File.Exists(backup))
                            File.Delete(backup);
                        replaced.Add((target, backup));
                        File.Move(target, backup);
                    }
                }
            }
            catch (Exception exception)
            {
                RollBack(replaced, created);
                foreach (string temp in temps)
                    TryDelete(temp);
                // Only I/O and access errors are wrapped; any other exception is rethrown
                // unchanged after the cleanup.
                if (exception is IOException or UnauthorizedAccessException)
                    throw new StoreWriteException(current!.Kind, current.Name, exception);
                throw;
            }
            // Success: drop the backups.
            foreach ((_, string backup) in replaced)
                TryDelete(backup);
        }

        private static void RollBack(List<(string Path, string Backup)> replaced, List<string> created)
        {
            // Best-effort: completed moves are undone in reverse order. An entry whose
            // backup is missing is skipped.
            for (int i = replaced.Count - 1; i >= 0; i--)
            {
                (string path, string backup) = replaced[i];
                // Each restore is attempted on its own, so one failure does not stop the remaining
                // entries from being restored.
                try
                {
                    if (!File.Exists(backup))
                        continue;
                    // A replaced file gets its backup content back via Replace; a file that was
                    // moved aside for deletion is moved back.
                    if (File.Exists(path))
                        File.Replace(backup, path, null);
                    else
                        File.Move(backup, path);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            // Files that did not exist before this save are removed.
            foreach (string path in created)
                TryDelete(path);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Unknown kinds throw instead of falling back to a default folder.
        /// </summary>
        private string Folder(FileKind kind)
        {
            switch (kind)
            {
                case FileKind.CardSet:
                    return Path.Combine(_dataRoot, "Cards");
                case FileKind.Keywords:
                    return Path.Combine(_dataRoot, "Keywords");
                case FileKind.Deck:
                    return Path.Combine(_dataRoot, "Decks");
                default:
                    throw new ArgumentException($"Unknown file kind {kind}.", nameof(kind));
            }
        }

        public string PathOf(FileKind kind, string name)
        {
            // Because the name is checked before it is combined into a path, every file access
            // runs the name rule.
            StoreRules.ValidateName(kind, name);
            return Path.Combine(Folder(kind), name + Extension);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EltaTia.Creator.Storage
{
    /// <summary>The checks every store makes before it reads or writes a file.</summary>
    public static class StoreRules
    {
        // Letters, digits, '_' and '-', in words joined by one space or dot: no path, no hidden or trailing dot.
        private static readonly Regex NamePattern = new Regex(@"^[\p{L}\p{N}_-]+([ .][\p{L}\p{N}_-]+)*$", RegexOptions.CultureInvariant);

        public static bool IsValidName(string name) => name != null && NamePattern.IsMatch(name);

        public static void ValidateName(FileKind kind, string name)
        {
            if (!IsValidName(name))
                throw new ArgumentException($"'{name}' is not a valid {kind} file name.", nameof(name));
        }

        /// <summary>Every write names a valid file, and no file is written twice.</summary>
        public static void ValidateWrites(IReadOnlyList<FileWrite> writes)
        {
            if (writes == null) throw new ArgumentNullException(nameof(writes));
            var seen = new HashSet<(FileKind, string)>();
            foreach (FileWrite write in writes)
            {
                if (write == null) throw new ArgumentException("A write is null.", nameof(writes));
                ValidateName(write.Kind, write.Name);
                if (!seen.Add((write.Kind, write.Name)))
                    throw new ArgumentException($"{write.Kind} '{write.Name}' is written twice.", nameof(writes));
            }
        }

        /// <summary>Throws <see cref="StoreConflictException"/> naming every write whose file has changed since it was read.</summary>
        public static void CheckConflicts(IReadOnlyList<FileWrite> writes, Func<FileWrite, string> currentHash)
        {
            List<FileWrite> conflicts = writes.Where(w => currentHash(w) != w.ExpectedHash).ToList();
            if (conflicts.Count > 0)
                throw new StoreConflictException(conflicts);
        }
    }
}

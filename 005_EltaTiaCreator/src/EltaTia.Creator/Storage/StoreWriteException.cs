using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Creator.Storage
{
    /// <summary>A file could not be written; the store has put back what it had already changed.</summary>
    public sealed class StoreWriteException : Exception
    {
        /// <summary>
        /// `inner` must not be null: its message becomes part of this exception's message.
        /// </summary>
        public StoreWriteException(FileKind kind, string name, Exception inner)
            : base($"{kind} '{name}' could not be written: {inner.Message}", inner)
        {
            Kind = kind;
            Name = name;
        }

        public FileKind Kind { get; }
        public string Name { get; }
    }

    /// <summary>Files changed in the store since they were read; nothing was written.</summary>
    public sealed class StoreConflictException : Exception
    {
        /// <summary>
        /// Each conflict is listed as its kind and quoted name, for example `Changed in the store
        /// since they were read: CardSet 'Base'.`
        /// </summary>
        public StoreConflictException(IReadOnlyList<FileWrite> conflicts)
            : base("Changed in the store since they were read: " + string.Join(", ", conflicts.Select(c => c.Kind + " '" + c.Name + "'")) + ".")
        {
            Conflicts = conflicts;
        }

        public IReadOnlyList<FileWrite> Conflicts { get; }
    }
}

/*
 * Declares a card storage contract: list card sets and decks, read or hash one file by kind and
 * name, and write a batch of files in one call.
 */
using System.Collections.Generic;

namespace EltaTia.Creator.Storage
{
    public interface ICardStore
    {
        bool IsWritable { get; }

        IReadOnlyList<string> ListCardSets();
        IReadOnlyList<string> ListDecks();

        StoredFile? Read(FileKind kind, string name);

        string? CurrentHash(FileKind kind, string name);

        void WriteAll(IReadOnlyList<FileWrite> writes);
    }
}

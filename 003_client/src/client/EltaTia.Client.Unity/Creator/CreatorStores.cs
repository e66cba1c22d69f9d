using System.Collections.Generic;
using EltaTia.Client.Unity.Content;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Storage;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// Creator card stores over bundled TextAssets, read-only after a build.
/// </summary>
internal static class CreatorStores
{
    /// <summary>
    /// A read-only <see cref="ICardStore"/> over a build's bundled content: every card,
    /// the keywords and every deck as a TextAsset, so the editor workspace and Test Play
    /// treat bundled content like any other workspace.
    /// </summary>
    public static ICardStore FromContentAsset(GameContent asset)
    {
        List<StoredFile> files = new List<StoredFile>();
        foreach (UnityEngine.TextAsset card in asset.cardFiles)
        {
            files.Add(new StoredFile(FileKind.CardSet, card.name, card.text));
        }

        files.Add(new StoredFile(FileKind.Keywords, FileRef.Keywords.Name, asset.keywords.text));
        foreach (UnityEngine.TextAsset deck in asset.decks)
        {
            files.Add(new StoredFile(FileKind.Deck, deck.name, deck.text));
        }

        return new MemoryCardStore(files, isWritable: false);
    }
}

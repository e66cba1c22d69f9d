using EltaTia.Creator.Storage;

namespace EltaTia.Creator.Documents
{
    /// <summary>Names one file of the workspace: its kind and its name without the extension. Two refs are equal when both are.</summary>
    public sealed record FileRef(FileKind Kind, string Name)
    {
        /// <summary>The keyword library, <c>Keywords/keywords.json</c>.</summary>
        public static FileRef Keywords { get; } = new FileRef(FileKind.Keywords, "keywords");

        public static FileRef CardSet(string name) => new FileRef(FileKind.CardSet, name);

        public static FileRef Deck(string name) => new FileRef(FileKind.Deck, name);

        public override string ToString() => Kind + " '" + Name + "'";
    }
}

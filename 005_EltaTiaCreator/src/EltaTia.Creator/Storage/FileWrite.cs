namespace EltaTia.Creator.Storage
{
    /// <summary>
    /// One change a save makes: the new text of a file, or its deletion. <see cref="ExpectedHash"/> is the
    /// hash the file had when it was read (null: it did not exist); the store refuses the save when the file
    /// has changed since.
    /// </summary>
    public sealed class FileWrite
    {
        public FileWrite(FileKind kind, string name, string text, string expectedHash)
        {
            Kind = kind;
            Name = name;
            Text = text;
            ExpectedHash = expectedHash;
        }

        public FileKind Kind { get; }
        public string Name { get; }

        /// <summary>The file's new text; null deletes it.</summary>
        public string Text { get; }

        public string ExpectedHash { get; }

        public bool IsDelete => Text == null;
    }
}

using System;
using System.Security.Cryptography;
using System.Text;

namespace EltaTia.Creator.Storage
{
    /// <summary>One file as a store holds it: its kind, its name without the extension, and its text.</summary>
    public sealed class StoredFile
    {
        public StoredFile(FileKind kind, string name, string text)
        {
            Kind = kind;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public FileKind Kind { get; }
        public string Name { get; }
        public string Text { get; }

        /// <summary>SHA-256 of the UTF-8 text in lower-case hex: what the conflict check compares.</summary>
        public static string ComputeHash(string text) =>
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}

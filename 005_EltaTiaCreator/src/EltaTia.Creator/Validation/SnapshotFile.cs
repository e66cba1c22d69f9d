using System.IO;
using EltaTia.Creator.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Validation
{
    /// <summary>A snapshot of one workspace file.</summary>
    /// <remarks>
    /// <para>Unlike opening a document, <em>taking a snapshot never fails</em>: a file
    /// that cannot be decoded still appears in the snapshot, with its cause recorded and
    /// `<see cref="Root"/>` left null.</para>
    ///
    /// <para>That distinction matters. A broken file must surface as a validation finding
    /// — a file that will not open is exactly what validation exists to report — so it
    /// cannot simply be left out of the file set, nor be a reason that aborts the run.</para>
    /// </remarks>
    public sealed class SnapshotFile
    {
        internal SnapshotFile(FileRef file, JObject root, string loadError)
        {
            File = file;
            Root = root;
            LoadError = loadError;
        }

        public FileRef File { get; }

        /// <summary>The decoded root, or null when the file could not be decoded.</summary>
        public JObject Root { get; }

        /// <summary>
        /// Why the file could not be decoded; null when it decoded. Checkers report this
        /// as a finding against the file rather than ignoring it.
        /// </summary>
        public string LoadError { get; }

        public bool IsBroken => Root == null;

        public override string ToString()
        {
            return File.ToString();
        }
    }
}

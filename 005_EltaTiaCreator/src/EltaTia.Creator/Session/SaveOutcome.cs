using System.Collections.Generic;
using EltaTia.Creator.Documents;

namespace EltaTia.Creator.Session
{
    /// <summary>
    /// The result of an attempted save: its status, the files involved, the paths written, and an error
    /// message when there is one
    /// </summary>
    public sealed class SaveOutcome
    {
        public SaveOutcome(SaveStatus status,
            IReadOnlyList<FileRef> files = null,
            IReadOnlyList<string> writtenPaths = null,
            string error = null)
        {
            Status = status;
            Files = files ?? new FileRef[0];
            WrittenPaths = writtenPaths ?? new string[0];
            Error = error;
        }

        public SaveStatus Status { get; }
        public IReadOnlyList<FileRef> Files { get; }
        public IReadOnlyList<string> WrittenPaths { get; }
        public string Error { get; }
    }
}

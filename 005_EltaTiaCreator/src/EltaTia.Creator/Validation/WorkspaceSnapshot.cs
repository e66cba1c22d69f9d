using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaTia.Creator.Validation
{
    /// <summary>
    /// Every file the validator looks at, loaded once, for one validation run.
    /// </summary>
    /// <remarks>
    /// <para>A validator never reaches back into the <see cref="Graph.DocumentGraph"/>.
    /// It receives this snapshot and works from that — which is what lets a check raised
    /// inside an editing session be run later against a rebuilt graph, and is why the
    /// two stages agree about what they saw.</para>
    ///
    /// <para>A snapshot never fails to take: a file that will not decode is recorded in it
    /// as a <see cref="SnapshotFile"/> with a cause, and is then something validation
    /// reports rather than something the run dies on.</para>
    /// </remarks>
    public sealed class WorkspaceSnapshot
    {
        internal WorkspaceSnapshot(
            int version,
            IEnumerable<SnapshotFile> cardSets,
            SnapshotFile keywords,
            IEnumerable<SnapshotFile> decks)
        {
            Version = version;
            CardSets = cardSets.ToList().AsReadOnly();
            Keywords = keywords ?? throw new ArgumentNullException(nameof(keywords));
            Decks = decks.ToList().AsReadOnly();
        }

        /// <summary>Game version (JSON schema version).</summary>
        public int Version { get; }

        public IReadOnlyList<SnapshotFile> CardSets { get; }

        public SnapshotFile Keywords { get; }

        public IReadOnlyList<SnapshotFile> Decks { get; }
    }
}

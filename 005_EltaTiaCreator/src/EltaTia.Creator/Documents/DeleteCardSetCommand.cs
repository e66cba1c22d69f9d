/*
 * Marks an empty, unbroken card set as deleted, and takes it out of the workspace when it has no
 * original hash. Apply keeps the file it changed, and Revert restores that same file, so Revert
 * follows a successful Apply.
 */
using System;
using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Documents
{
    /// <summary>
    /// Deletes a card set. Only an empty set may be deleted.
    /// </summary>
    internal sealed class DeleteCardSetCommand : EditCommand
    {
        private readonly FileRef _ref;
        private WorkspaceFile _file;

        public DeleteCardSetCommand(string name)
        {
            _ref = FileRef.CardSet(name);
            Label = "Delete set " + name;
        }

        public override string Label { get; }

        internal override void Apply(Workspace workspace)
        {
            WorkspaceFile file = workspace.Get(_ref);
            if (file.IsBroken)
                throw new InvalidOperationException($"The broken card set '{_ref.Name}' cannot be deleted.");
            if (file.IsDeleted)
                throw new ArgumentException($"The card set '{_ref.Name}' is already marked for deletion.");

            // Passes when "cards" is absent or is an empty array; a non-empty array or any
            // non-array value throws.
            if (file.Root["cards"] is JToken cards && !(cards is JArray cardArray && cardArray.Count == 0))
                throw new InvalidOperationException(
                    $"Only empty card sets can be deleted; '{_ref.Name}' still has cards.");

            _file = file;
            file.Exists = false;
            // A file with no original hash is removed outright rather than kept with its deletion
            // mark, as in CreateCardSetCommand.Revert.
            if (file.OriginalHash == null)
                workspace.RemoveFile(file);
        }

        internal override void Revert(Workspace workspace)
        {
            _file.Exists = true;
            // Re-adds only a file that Apply removed, so one that stayed in the workspace is not
            // added twice.
            if (!workspace.Contains(_file))
                workspace.AddFile(_file);
        }
    }
}

using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Documents
{
    /// <summary>Creates an empty card set, marks it for creation.</summary>
    internal sealed class CreateCardSetCommand : EditCommand
    {
        private readonly FileRef _ref;
        private WorkspaceFile _file;

        public CreateCardSetCommand(string name)
        {
            _ref = FileRef.CardSet(name);
            Label = "Create set " + name;
        }

        public override string Label { get; }

        internal override void Apply(Workspace workspace)
        {
            // The first Apply validates the name and creates the file. Every later Apply (a redo)
            // reuses that same file object, so undo and redo keep working on one instance.
            if (_file == null)
            {
                // Validation, the case-insensitive check and the store check all run before
                // CreateNewFile. A rejected name therefore leaves the workspace unchanged.
                StoreRules.ValidateName(FileKind.CardSet, _ref.Name);
                // Reject a name that differs from an existing card set only in case.
                if (workspace.HasCardSetNamedIgnoringCase(_ref.Name))
                    throw new System.ArgumentException($"A card set named '{_ref.Name}' already exists.");
                // A file of this name may already exist in the store though the workspace never loaded it.
                if (workspace.Store.CurrentHash(FileKind.CardSet, _ref.Name) != null)
                    throw new System.ArgumentException(
                        $"A card set file named '{_ref.Name}' already exists in the store.");
                // A new set starts as the current schema version with an empty `cards` array.
                _file = workspace.CreateNewFile(_ref, new JObject { ["schemaVersion"] = EltaTia.Core.Data.CardDatabaseLoader.SchemaVersion, ["cards"] = new JArray() });
                return;
            }

            if (workspace.Contains(_file))
            {
                // The file is still in the workspace: only its mark had changed.
                _file.Exists = true;
            }
            else if (workspace.TryGet(_ref) == null)
            {
                // Only the mark was flipped off; put the file back.
                _file.Exists = true;
                workspace.AddFile(_file);
            }
            else
            {
                // Another file has taken this name, and re-attaching this file now would put two files under
                // one key.
                throw new System.ArgumentException($"A card set named '{_ref.Name}' already exists.");
            }
        }

        /// <summary>
        /// Requires an earlier Apply, because `_file` is only set there.
        /// </summary>
        internal override void Revert(Workspace workspace)
        {
            _file.Exists = false;
            // A file with no OriginalHash is dropped from the workspace. Any other file stays,
            // with its mark cleared.
            if (_file.OriginalHash == null)
                workspace.RemoveFile(_file);
        }
    }
}

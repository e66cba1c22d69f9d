using System;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Documents
{
    /// <summary>A single editor file. Holds the (mutable) document, its original baseline for save-to-disk, and per-file
    /// state. Dirtiness is computed on demand against the current whole-document <see cref="Workspace.Version"/>.</summary>
    public sealed class WorkspaceFile
    {
        private readonly Workspace _owner;
        private bool _dirty;
        private int _dirtyVersion = -1;

        internal WorkspaceFile(Workspace owner, FileRef fileRef, JObject root, string loadError, string originalHash, string newline)
        {
            _owner = owner;
            Ref = fileRef;
            Root = root;
            LoadError = loadError;
            OriginalHash = originalHash;
            Newline = newline;
            Baseline = (JObject)root?.DeepClone();
            Exists = true;
        }

        public FileRef Ref { get; }
        public JObject Root { get; }
        public string LoadError { get; }
        public bool IsBroken => Root == null;
        public bool IsNew => Exists && !IsBroken && OriginalHash == null;
        public bool IsDeleted => !Exists;

        /// <summary>True when the file's document differs from what was last saved/loaded.</summary>
        public bool IsDirty
        {
            get
            {
                if (IsBroken) return false; // broken files aren't saveable
                if (IsNew || IsDeleted) return true;
                if (_dirtyVersion != _owner.Version)
                {
                    _dirty = !JToken.DeepEquals(Root, Baseline);
                    _dirtyVersion = _owner.Version;
                }
                return _dirty;
            }
        }

        internal JObject Baseline { get; set; }
        internal string OriginalHash { get; set; }
        internal string Newline { get; }
        internal bool Exists { get; set; }

        public override string ToString() => Ref.ToString();
    }
}

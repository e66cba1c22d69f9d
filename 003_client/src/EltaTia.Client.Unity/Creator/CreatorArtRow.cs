using System;
using System.IO;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Documents;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>
    /// The card's deck art, as a one-line row. Picking copies the chosen image
    /// into the art folder under the card's id and records the bare name as
    /// <c>artRef</c> (a raw image copy, never the encoder, so no quality is lost).
    /// Live sets only; the row hides entirely where there is no host bridge,
    /// since then there is no file system to copy into.
    /// </summary>
    internal sealed class CreatorArtRow : ICreatorArtRow
    {
        private CreatorScreenContext _ctx;
        private VisualElement _root;
        private VisualElement _thumb;
        private Label _value;
        private Button _remove;

        private TextTable T => _ctx.Text;

        private static ICreatorEditorBridge Bridge => CreatorEditorBridge.Instance;
        private bool Available => !_ctx.IsReadOnly && _ctx.ArtFiles?.Root != null && Bridge != null;

        public VisualElement Build(CreatorScreenContext ctx)
        {
            _ctx = ctx;
            _root = Ui.Box("cr-art cr-field-control");
            _thumb = Ui.Box("cr-art-thumb", _root);
            _value = Ui.Label("", "cr-value", _root);
            Ui.Button(T.Get("creator.art.pick"), Pick, "btn btn-small cr-art-pick", _root);
            _remove = Ui.Button(T.Get("creator.art.remove"), Remove, "btn btn-small cr-art-remove", _root);
            return _root;
        }

        public void Refresh()
        {
            Ui.Show(_root.parent ?? _root, Available);
            if (!Available) return;

            string name = ArtRef(_ctx.Card);
            _value.text = string.IsNullOrEmpty(name) ? T.Get("creator.artNone") : name;
            _value.EnableInClassList("muted", string.IsNullOrEmpty(name));

            Texture2D tex = string.IsNullOrEmpty(name) ? null : _ctx.ArtLoader?.Invoke(name);
            _thumb.style.backgroundImage = tex != null ? new StyleBackground(tex) : new StyleBackground(StyleKeyword.None);
            _thumb.EnableInClassList("cr-art-thumb--empty", tex == null);
            Ui.Show(_remove, !string.IsNullOrEmpty(name));
        }

        // ---- introspection for tests --------------------------------------
        internal Texture2D ThumbnailForTests => _thumb.style.backgroundImage.value.texture;
        internal VisualElement RootForTests => _root;

        // ---- actions ------------------------------------------------------
        private static string ArtRef(JObject card)
            => (card?["artRef"] as JValue)?.Type == JTokenType.String ? (string)card["artRef"] : null;

        internal void Pick()
        {
            if (!Available || _ctx.Card == null) return;

            string id = (_ctx.Card["id"] as JValue)?.Type == JTokenType.String ? (string)_ctx.Card["id"] : null;
            string name = CreatorArtFiles.ArtName(id);
            if (name == null) { Message(T.Get("creator.art.copyFailed", id ?? "?")); return; }

            string cardName = (_ctx.Card["name"] as JValue)?.Type == JTokenType.String ? (string)_ctx.Card["name"] : id;
            string picked = Bridge.PickImageFile(T.Get("creator.art.pickTitle", cardName));
            if (string.IsNullOrEmpty(picked)) return; // cancelled

            string ext = CreatorArtFiles.ImageExtension(picked);
            byte[] bytes;
            try
            { bytes = ext == null ? null : File.ReadAllBytes(picked); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { bytes = null; }
            if (!CreatorArtFiles.IsReadableImage(bytes)) { Message(T.Get("creator.art.unreadable")); return; }

            // Snapshot it all before the prompt so a workspace change during the
            // dialog acts on the card the user picked the art for, not whichever
            // one the inspector happens to show then.
            FileRef set = _ctx.Session.CurrentSet;
            string cardPath = _ctx.CardPath;
            string target = Path.Combine(_ctx.ArtFiles.Root, name + ext);
            // At most one file per card ID. A previous upload named against this ID
            // (any extension) is replaced too, so no stray file is left behind.
            var existing = _ctx.ArtFiles.ExistingFiles(name);

            // Re-picking the current file changes nothing — and must not ask, or
            // it would offer to replace a file with an identical copy of itself.
            bool unchanged;
            try
            {
                unchanged = existing.Count == 1 && PathsEqual(existing[0], target)
                         && System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(target), bytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Message(T.Get("creator.art.copyFailed", ex.Message)); return; }
            if (unchanged) { SetArtRef(set, cardPath, name); return; }

            // Importing over existing files would replace them. Ask first, so
            // a cancelled confirm copies nothing either.
            if (existing.Count == 0) { Copy(bytes, target, existing, set, cardPath, name); return; }

            string names = string.Join(", ", existing.Select(Path.GetFileName));
            _ctx.Dialogs.Show(
                T.Get("creator.art.replaceTitle"),
                new[] { T.Get("creator.art.replaceText", names) },
                null,
                new DialogButton(T.Get("creator.art.replace"), () => Copy(bytes, target, existing, set, cardPath, name), primary: true),
                new DialogButton(T.Get("creator.cancel"), null, isCancel: true));
        }

        private static bool PathsEqual(string a, string b)
            => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        private void Copy(byte[] bytes, string target, System.Collections.Generic.IReadOnlyList<string> existing,
            FileRef set, string cardPath, string name)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, bytes);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { Message(T.Get("creator.art.copyFailed", ex.Message)); return; }

            Bridge?.ImportArtFile(target);

            // The new file is committed; clearing the old ones is best-effort and
            // says so rather than failing silently if a locked stray won't go.
            foreach (string old in existing.Where(p => !PathsEqual(p, target)))
            {
                try { Bridge?.DeleteArtFile(old); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { Message(T.Get("creator.art.copyFailed", ex.Message)); }
                _ctx.ArtFiles.Forget(old);
            }
            SetArtRef(set, cardPath, name);
            _ctx.RequestRefresh?.Invoke();
        }

        private void SetArtRef(FileRef set, string cardPath, string name)
        {
            if (set == null || cardPath == null) return;
            // Recheck against the file as it stands now — a pick that raced an edit
            // of the same record must not clobber it with a stale read.
            if (!(_ctx.Session.Workspace.Get(set)?.Root?.SelectToken(cardPath) is JObject card)) return;
            if (ArtRef(card) == name) return;

            _ctx.Execute(Edits.SetProperty(set, cardPath, "artRef",
                new JValue(name), T.Get("creator.edit.artSet")));
        }

        internal void Remove()
        {
            if (!Available || _ctx.Card == null || ArtRef(_ctx.Card) == null) return;
            _ctx.Execute(Edits.SetProperty(_ctx.Session.CurrentSet, _ctx.CardPath,
                "artRef", null, T.Get("creator.edit.artRemove")));
        }

        private void Message(string line)
            => _ctx.Dialogs.Message(T.Get("creator.notPossible"), new[] { line });
    }
}

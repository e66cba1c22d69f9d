using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EltaTia.Client.Unity.Board;
using EltaTia.Creator.Documents;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>Renders a card to PNG, through the very same face assembly and renderer the game's board uses (so what you make is what
    /// players will see). The two files of a card share its external name:
    /// the card's artRef, which is also the art overlay's file name, so the game loads the export as art without extra work; -print
    /// variants are cut-out cards.</summary>
    internal sealed class CreatorExport : IDisposable
    {
        public const string PrintSuffix = "-print";

        internal static string DirectoryOverride; // tests
        /// <summary>
        /// The folder is Exports/Cards, one level above Application.dataPath, unless tests set an
        /// override.
        /// </summary>
        public static string Directory => DirectoryOverride ?? Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Exports", "Cards"));

        /// <summary>artRef when the card has one (it matches the in-game art file), else the id with the ART overlay naming rule.</summary>
        public static string FileName(JObject card)
        {
            // artRef is used only when it is a non-empty string with no characters invalid in file
            // names. Otherwise the id goes through ArtName, and a non-string id passes null.
            var named = (card["artRef"] as JValue)?.Type == JTokenType.String ? (string)(card["artRef"] as JValue) : null;
            if (!string.IsNullOrEmpty(named) && named.IndexOfAny(Path.GetInvalidFileNameChars()) < 0) return named;
            return CreatorArtFiles.ArtName((card["id"] as JValue)?.Type == JTokenType.String ? (string)(card["id"] as JValue) : null);
        }

        public CreatorExport(Func<string, Texture2D> artLoader) => _artLoader = artLoader;

        /// <summary>Writes one card's two PNGs (<c>name.png</c> and <c>name-print.png</c>); returns their paths.</summary>
        public IReadOnlyList<string> ExportCard(JObject card, string name = null)
        {
            // An explicit name wins. A null from FileName throws instead of writing a file.
            name = name ?? FileName(card) ?? throw new InvalidOperationException("the card has no id");
            var text = (card["text"] as JValue)?.Type == JTokenType.String ? (string)(card["text"] as JValue) : "";
            var face = CreatorPreview.Face(card, text) ?? throw new InvalidOperationException(name + ": unknown card type");
            var artRef = (card["artRef"] as JValue)?.Type == JTokenType.String ? (string)(card["artRef"] as JValue) : null;
            // With no loader, Art is set to null.
            if (!string.IsNullOrEmpty(artRef)) face.Art = _artLoader?.Invoke(artRef); // cut in exactly as on the board
            // The portrait is created once and reused across exports; Dispose destroys it.
            if (_portrait == null) _portrait = CardPortrait.Create(); // board size, so text scales as on the board

            System.IO.Directory.CreateDirectory(Directory);
            var paths = new List<string>();
            // The plain file is written before the print file, and the paths come back in that
            // order.
            foreach (var print in new[] { false, true })
            {
                var path = Path.Combine(Directory, name + (print ? PrintSuffix : "") + ".png");
                File.WriteAllBytes(path, _portrait.Png(face, print));
                paths.Add(path);
            }
            return paths;
        }

        /// <summary>Exports every card of the given sets (built ones only); names get a numeric suffix on a file-name collision between
        /// different cards. Returns the number of cards written.</summary>
        public int ExportAll(IEnumerable<JObject> cards)
        {
            // Name collisions ignore case. For example, three cards all named "x" are written as
            // x, x-2 and x-3.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var count = 0;
            foreach (var card in cards)
            {
                var name = FileName(card);
                // Cards without a name or a face are skipped up front, so ExportCard's throws
                // never stop a batch.
                if (name == null || CreatorPreview.Face(card, "") == null) continue; // a card the renderer can't cut can't be exported
                var unique = name;
                for (var n = 2; !taken.Add(unique); n++) unique = name + "-" + n;
                ExportCard(card, unique);
                count++;
            }
            return count;
        }

        /// <summary>Every card of the workspace's loaded card sets, in set order.</summary>
        public static System.Collections.Generic.IEnumerable<JObject> Cards(Workspace workspace)
            => workspace.CardSets.Where(s => s.Root != null)
                .SelectMany(s => (s.Root["cards"] as JArray)?.OfType<JObject>() ?? System.Linq.Enumerable.Empty<JObject>());

        public void Dispose()
        {
            if (_portrait == null) return;
            // Destroy is only allowed in play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(_portrait.gameObject);
            else UnityEngine.Object.DestroyImmediate(_portrait.gameObject);
            _portrait = null;
        }

        private readonly Func<string, Texture2D> _artLoader;
        private CardPortrait _portrait;
    }
}

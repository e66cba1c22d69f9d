// Stand-in for the Unity player in editor mode: the workshop's bridge the Unity editor registers; not the editor.
// Its file dialog asks on the console.
using System;
using System.Collections.Generic;
using System.IO;
using EltaTia.Client.Unity.Creator;
using UnityEngine;

namespace UnityPlayer
{
    internal sealed class EditorBridge : ICreatorEditorBridge
    {
        private readonly Func<string, string> _ask;

        public EditorBridge(Func<string, string> ask) => _ask = ask;

        private static string StreamingCopy(string path) =>
            Path.Combine(Application.streamingAssetsPath, "Art", Path.GetFileName(path));

        public void ImportDataFiles(IReadOnlyList<string> absolutePaths) =>
            Console.WriteLine("editor: imported the data files " + string.Join(", ", absolutePaths));

        public string PickImageFile(string title)
        {
            string path = _ask($"editor: {title}: path of the image (empty to cancel)?")?.Trim();
            return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
        }

        public void ImportArtFile(string absolutePath)
        {
            string copy = StreamingCopy(absolutePath);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(absolutePath, copy, true);
            Console.WriteLine($"editor: imported the art {absolutePath} (copied to {copy})");
        }

        public void DeleteArtFile(string absolutePath)
        {
            File.Delete(absolutePath);
            if (File.Exists(StreamingCopy(absolutePath))) File.Delete(StreamingCopy(absolutePath));
            Console.WriteLine($"editor: deleted the art {absolutePath}");
        }

        public void UploadCardData() =>
            Console.WriteLine("editor: the card data upload ran (the stand-in sends nothing)");
    }
}

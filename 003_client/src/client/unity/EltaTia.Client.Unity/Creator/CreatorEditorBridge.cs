using System.Collections.Generic;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// Editor-only escape hatch for the Creator UI. The Unity API a Creator
/// button needs to run synchronously in the editor - the import/upload
/// pipeline, native file pickers, the asset database - lives in the
/// Editor assembly, because a shipped player build must never reference
/// the Unity editor API. The editor registers the one implementation at
/// load; in a player build the field stays null.
/// </summary>
public static class CreatorEditorBridge
{
    public static ICreatorEditorBridge? Instance;
}

/// <summary>
/// The Creator UI's editor-only hooks. A Creator button calls these
/// synchronously; the player build never calls this.
/// </summary>
public interface ICreatorEditorBridge
{
    /// <summary>Import card-data files (absolute paths).</summary>
    void ImportDataFiles(IReadOnlyList<string> absolutePaths);

    /// <summary>Blocking file picker for one image; absolute path or null
    /// (cancelled / unavailable).</summary>
    string? PickImageFile(string title);

    /// <summary>Copy one image under StreamingAssets and refresh the panel.</summary>
    void ImportArtFile(string absolutePath);

    /// <summary>Delete a custom image.</summary>
    void DeleteArtFile(string absolutePath);

    /// <summary>Run the game-data upload flow.</summary>
    void UploadCardData();
}

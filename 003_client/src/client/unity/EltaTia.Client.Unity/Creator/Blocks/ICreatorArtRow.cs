namespace EltaTia.Client.Unity.Creator;

using ScreenContext = CreatorScreenContext;

/// <summary>
/// One resolved art row with its preview; only the import buttons
/// delegate to the editor bridge.
/// </summary>
internal interface ICreatorArtRow
{
    /// <summary>The art row with its preview.</summary>
    UnityEngine.UIElements.VisualElement Build(ScreenContext ctx);

    /// <summary>Re-read dependencies and update the row in place.</summary>
    void Refresh();
}

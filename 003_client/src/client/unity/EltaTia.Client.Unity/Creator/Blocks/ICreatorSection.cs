namespace EltaTia.Client.Unity.Creator;

using ScreenContext = CreatorScreenContext;

/// <summary>
/// One creator screen section (identity, properties, ability slots) whose
/// controls read and write the shared draft through the screen context.
/// </summary>
internal interface ICreatorSection
{
    string TitleKey { get; }
    UnityEngine.UIElements.VisualElement Build(ScreenContext ctx);

    /// <summary>Re-read the draft and refresh the controls.</summary>
    void Refresh();
}

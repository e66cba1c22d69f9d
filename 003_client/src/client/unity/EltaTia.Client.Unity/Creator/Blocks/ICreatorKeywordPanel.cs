using EltaTia.Creator.Session;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// The creator's keyword help panel, rendered from the current draft.
/// </summary>
internal interface ICreatorKeywordPanel
{
    /// <summary>The help panel.</summary>
    UnityEngine.UIElements.VisualElement Build(CreatorScreenContext ctx);

    /// <summary>Re-read dependencies and reproject the displayed entries.</summary>
    void Refresh();

    /// <summary>Focus flow: show the given target and scroll it into view.</summary>
    void Reveal(RevealTarget target);
}

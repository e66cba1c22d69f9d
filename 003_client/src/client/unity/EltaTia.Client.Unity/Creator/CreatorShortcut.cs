namespace EltaTia.Client.Unity.Creator;

/// <summary>Keyboard commands the Creator screen reacts to.</summary>
internal enum CreatorShortcut
{
    None,
    Save,
    Undo,
    Redo,
    Leave,
    CancelDialog,
    ClosePopup
}

using UnityEngine.InputSystem;

namespace EltaTia.Client.Unity.Creator;

/// <summary>Pure keyboard-shortcut resolution.</summary>
internal static class CreatorShortcuts
{
    /// <summary>
    /// Maps pressed modifiers + key to an action, honouring the shortcut-suppression rules:
    /// a dialog open suppresses everything but the dialog's own buttons (Escape cancels it),
    /// and a focused text field keeps its native Ctrl+X/C/V/Z editing.
    /// </summary>
    public static CreatorShortcut Resolve(bool ctrl, bool shift, bool s, bool z, bool y, bool escape,
        bool textFocused, bool dialogOpen, bool popupOpen = false)
    {
        if (escape && popupOpen)
        {
            return CreatorShortcut.ClosePopup; // a menu yields to everything, dialogs included
        }
        if (dialogOpen)
        {
            return escape ? CreatorShortcut.CancelDialog : CreatorShortcut.None;
        }

        if (ctrl && s)
        {
            return CreatorShortcut.Save; // Ctrl+S saves even from a text field
        }

        if (textFocused)
        {
            return CreatorShortcut.None;
        }

        if (ctrl && z)
        {
            return shift ? CreatorShortcut.Redo : CreatorShortcut.Undo;
        }

        if (ctrl && y)
        {
            return CreatorShortcut.Redo;
        }

        return escape ? CreatorShortcut.Leave : CreatorShortcut.None;
    }
}

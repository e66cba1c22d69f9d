namespace EltaTia.Creator.Session;

/// <summary>
/// What saving did.
/// </summary>
public enum SaveStatus
{
    Saved,
    Invalid,
    Conflict,
    /// <summary>
    /// Writing the file failed.
    /// </summary>
    WriteError,
    /// <summary>
    /// Saving was refused as read-only.
    /// </summary>
    ReadOnly,

    /// Nothing to save.
    NothingToSave,
}

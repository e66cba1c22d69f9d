namespace EltaTia.Creator.Catalog;

/// <summary>What reading a value found.</summary>
public enum ReadStatus
{
    /// <summary>
    /// The value read is a block.
    /// </summary>
    Block,
    Number,
    Placeholder,
    /// <summary>
    /// No value was found.
    /// </summary>
    Missing,
    Unknown,
    Value,
}

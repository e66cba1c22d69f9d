namespace EltaTia.Creator.Storage;

/// <summary>
/// Which kind of authored document a file holds.
/// </summary>
public enum FileKind
{
    /// <summary>A card set.</summary>
    CardSet,

    /// <summary>A keyword bank.</summary>
    Keywords,

    /// <summary>A deck.</summary>
    Deck,
}

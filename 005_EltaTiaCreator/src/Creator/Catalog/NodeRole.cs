namespace EltaTia.Creator.Catalog;

/// <summary>What a node of a document is to the catalog.</summary>
internal enum NodeRole
{
    Value,
    CardSetRoot,
    KeywordsRoot,
    CardList,
    KeywordList,
    /// <summary>
    /// The content inside a block written in the Wrapped shape.
    /// </summary>
    WrappedInner,
    PredicateEntry,
    Invalid,
}

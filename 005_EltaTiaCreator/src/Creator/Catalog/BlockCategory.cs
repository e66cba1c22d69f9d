namespace EltaTia.Creator.Catalog;

/// <summary>The groups the authorable blocks are offered in.</summary>
public enum BlockCategory
{
    /// <summary>A card’s own declaration.</summary>
    Card,

    /// <summary>An effect.</summary>
    Effect,

    /// <summary>An effect’s trigger.</summary>
    Trigger,

    /// <summary>An effect’s limits.</summary>
    Limits,

    /// <summary>One entry of an effect’s targets.</summary>
    TargetSpec,

    /// <summary>A game action.</summary>
    Action,

    /// <summary>A game predicate.</summary>
    Predicate,

    /// <summary>An expression.</summary>
    Expression,

    /// <summary>A reference.</summary>
    Reference,

    /// <summary>A continuous duration.</summary>
    Continuous,

    /// <summary>A modifier.</summary>
    Modify,

    /// <summary>A keyword the card uses.</summary>
    KeywordUse,

    /// <summary>A keyword definition.</summary>
    KeywordDefinition,

    /// <summary>A keyword definition's parameter.</summary>
    KeywordParam,
}

/// <summary>How a block is written in JSON.</summary>
public enum BlockShape
{
    /// <summary>A JSON object.</summary>
    Object,

    /// <summary>A JSON object wrapping its content.</summary>
    Wrapped,

    /// <summary>A bare name.</summary>
    Ref,

    /// <summary>A name joined with a prefix.</summary>
    PrefixedRef,
}

namespace EltaTia.Creator.Catalog;

/// <summary>
/// How a single-valued field of a block is edited.
/// </summary>
public enum FieldType
{
    Integer,
    Bool,
    Text,

    /// <summary>One of the field's <see cref="FieldSpec.Choices"/>.</summary>
    Choice,

    /// <summary>Any number of the field's <see cref="FieldSpec.Choices"/> at once.</summary>
    MultiChoice,

    Expression,
    Predicate,
    Reference,
    Selector,
    Actions,
    Targets,
    Stats,
    KeywordName,
    KeywordParams,
    InlineEffect,
    Continuous,
    ModifyKind,
    Labels,
    CardKeywords,
    CardEffects,
    KeywordParamSpecs,
    KeywordEffects,

    /// <summary>Any other JSON value, kept as written.</summary>
    RawJson,

    Trigger,
    Limits,
    Restriction,
    PredicateList,
    ExpressionList,

    /// <summary>A name of a target in scope.</summary>
    TargetName,

    /// <summary>A name of a SoulSpot target in scope.</summary>
    SpotTargetName,

    CardStats,
    ParamValue,
    Card,
    Effect,
    Action,
    TargetSpec,
    KeywordUse,
    KeywordDefinition,
    KeywordParam,
}

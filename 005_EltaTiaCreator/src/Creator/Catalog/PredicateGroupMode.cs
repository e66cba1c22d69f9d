namespace EltaTia.Creator.Catalog;

/// <summary>How the predicates of a group combine.</summary>
public enum PredicateGroupMode
{
    All,
    Any,
}

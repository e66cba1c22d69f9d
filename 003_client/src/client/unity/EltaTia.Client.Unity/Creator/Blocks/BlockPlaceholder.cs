using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Unity.Creator.Blocks;

/// <summary>
/// A <c>$name</c> parameter standing where a keyword definition's effects expect a value: what it
/// is, the other parameters that fit the same place, and the two ways of replacing it.
/// </summary>
internal sealed class BlockPlaceholder
{
    public BlockPlaceholder(string name, IReadOnlyList<string> otherOptions, Action replaceByValue, Action<JToken> replaceBy)
    {
        Name = name;
        OtherOptions = otherOptions;
        ReplaceByValue = replaceByValue;
        ReplaceBy = replaceBy;
    }

    /// <summary>The parameter's name, without its <c>$</c>.</summary>
    public string Name { get; }

    /// <summary>The other parameters that fit here, each written <c>$name</c>.</summary>
    public IReadOnlyList<string> OtherOptions { get; }

    /// <summary>Replaces the parameter by a plain value of the type the place expects.</summary>
    public Action ReplaceByValue { get; }

    /// <summary>Replaces the parameter by the given value (another <c>$name</c>, for instance).</summary>
    public Action<JToken> ReplaceBy { get; }
}

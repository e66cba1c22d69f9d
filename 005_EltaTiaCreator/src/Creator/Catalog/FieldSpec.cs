using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog;

/// <summary>
/// One single-valued slot of a block, with its allowed values as data.
/// </summary>
public sealed class FieldSpec
{
    private static readonly IReadOnlyList<string> NoChoices = Array.AsReadOnly(Array.Empty<string>());
    private static readonly IReadOnlyDictionary<string, string> NoChoiceRequires =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

    private readonly JToken _default;

    /// <param name="name">The wire name of the field.</param>
    /// <param name="type">How it is edited.</param>
    /// <param name="required">Whether the finished effect is incomplete without it.</param>
    /// <param name="defaultValue">What is written when the author leaves it alone, or <c>null</c>.</param>
    /// <param name="choices">The values the field may carry, in the order to be offered.</param>
    /// <param name="choiceRequires">A context rule each choice must meet, keyed by choice.</param>
    /// <param name="step">The step the value advances by, where one is given.</param>
    /// <param name="min">A lower bound for the value.</param>
    /// <param name="max">An upper bound for the value.</param>
    /// <param name="visibleWhen">A context rule that must hold before the field is shown.</param>
    /// <param name="flattened">Whether the field's values sit on the surface rather than under its name.</param>
    internal FieldSpec(string name, FieldType type, bool required, JToken defaultValue = null,
        IEnumerable<string> choices = null, IDictionary<string, string> choiceRequires = null,
        int? step = null, int? min = null, int? max = null, string visibleWhen = null, bool flattened = false)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Type = type;
        Required = required;
        _default = defaultValue?.DeepClone();
        Choices = choices != null ? Array.AsReadOnly(choices.ToArray()) : NoChoices;
        ChoiceRequires = choiceRequires != null
            ? new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(choiceRequires, StringComparer.Ordinal))
            : NoChoiceRequires;
        Step = step;
        Min = min;
        Max = max;
        VisibleWhen = visibleWhen;
        Flattened = flattened;
    }

    /// <summary>The wire name of the field.</summary>
    public string Name { get; }

    /// <summary>How the field is edited.</summary>
    public FieldType Type { get; }

    /// <summary>Whether the finished effect is incomplete without it.</summary>
    public bool Required { get; }

    /// <summary>What is written when the author leaves the field alone, or null.</summary>
    /// <remarks>A clone, so no caller can rewrite the declaration.</remarks>
    public JToken Default => _default?.DeepClone();

    /// <summary>The values the field may carry, in order — empty when none are declared.</summary>
    public IReadOnlyList<string> Choices { get; }

    /// <summary>The context rule each choice requires before it may be offered, keyed by the choice.</summary>
    public IReadOnlyDictionary<string, string> ChoiceRequires { get; }

    /// <summary>The step the value advances by, where one is given.</summary>
    public int? Step { get; }

    /// <summary>The lower bound of the value, where one is given.</summary>
    public int? Min { get; }

    /// <summary>The upper bound of the value, where one is given.</summary>
    public int? Max { get; }

    /// <summary>
    /// The context rule that must hold before this field is shown; null means always.
    /// </summary>
    public string VisibleWhen { get; }

    /// <summary>Whether the field's values sit on the surface rather than under its name.</summary>
    public bool Flattened { get; }

    /// <summary>The key the label of this field is looked up by.</summary>
    public string LabelKey => "creator.field." + Name;

    public override string ToString() => $"{Name}: {Type}{(Required ? "" : "?")}";
}

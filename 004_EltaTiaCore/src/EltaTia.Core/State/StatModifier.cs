using EltaTia.Core.Data;

namespace EltaTia.Core;

/// <summary>One ⊕/⊖ modifier in a slot (independent of the base; A1-07 variable terms).</summary>
public readonly struct StatModifier
{
    public StatModifier(StatLine delta, string source)
    {
        Delta = delta;
        Source = source;
    }

    /// <summary>The modifier amount (each term may be ±).</summary>
    public readonly StatLine Delta;

    /// <summary>What put the modifier there—the spot, for upkeep clearing.</summary>
    public readonly string Source;
}

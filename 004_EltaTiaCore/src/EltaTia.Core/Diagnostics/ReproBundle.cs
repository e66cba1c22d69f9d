using System;
using System.Collections.Generic;

namespace EltaTia.Core.Diagnostics;

/// <summary>
/// An engine failure, with the reproduction bundle the engine attached.
/// </summary>
public sealed class EngineFailureException : Exception
{
    public ReproBundle Bundle { get; }

    public EngineFailureException(ReproBundle bundle, Exception inner)
        : base("Engine failure (see Bundle for a reproduction): " + inner.Message, inner)
    {
        Bundle = bundle;
    }
}

/// <summary>
/// A game state violated its invariants; carries the list of violations.
/// </summary>
public sealed class InvariantViolationException : Exception
{
    public IReadOnlyList<string> Violations { get; }

    public InvariantViolationException(IReadOnlyList<string> violations)
        : base("Engine invariant violated:\n- " + string.Join("\n- ", violations)) { Violations = violations; }
}

namespace EltaTia.Core;

/// <summary>Ephemeral state of an open priority window (serial response chain).</summary>
public sealed class PriorityWindow
{
    public PriorityWindow(WindowKind kind, PlayerId priority, int consecutivePasses, int responsesAdded)
    {
        Kind = kind; Priority = priority; ConsecutivePasses = consecutivePasses; ResponsesAdded = responsesAdded;
    }

    public WindowKind Kind { get; }

    public PlayerId Priority { get; }

    public int ConsecutivePasses { get; }

    /// <summary>Responses added since the chain's base ability (A1-05).</summary>
    public int ResponsesAdded { get; }
}

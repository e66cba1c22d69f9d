using EltaTia.Core.Determinism;

namespace EltaTia.Core.Effects;

/// <summary>Process pending events and enqueued triggers (Sections 6–8).</summary>
public sealed record ResolveCascade : WorkItem
{
    /// <summary>
    /// These records carry no data, so each hashes a distinct fixed tag.
    /// </summary>
    internal override void Hash(Fnv1a64 h) => h.Add("cascade");
}

/// <summary>Start a new stack entry.</summary>
public sealed record StartEntry : WorkItem
{
    internal override void Hash(Fnv1a64 h) => h.Add("entry");
}

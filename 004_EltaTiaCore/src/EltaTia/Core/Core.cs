/*
 * Declares a field-less work item that hashes as the fixed tag "build".
 */
using EltaTia.Core.Determinism;

namespace EltaTia.Core.Effects;

public sealed record BuildCascade : WorkItem
{
    /// <summary>
    /// Feeds only the constant tag, with no per-instance data.
    /// </summary>
    internal override void Hash(Fnv1a64 h) => h.Add("build");
}

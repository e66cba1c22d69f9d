using System.Collections.Generic;
using System.Linq;
using EltaTia.Core.Data;

namespace EltaTia.Client.Presentation;

/// <summary>
/// Suction only makes sense along a lane that actually exists. The data says
/// which slot is upheld by which, so the lanes fall out of it — there is no
/// separate ley-line table to drift out of step with the board layout.
/// </summary>
public static class LeyLines
{
    public static IReadOnlyList<LeyLine> From(BoardLayout layout) =>
        layout.SoulSlots
              .Where(s => s.Parent.HasValue)
              .Select(s => new LeyLine(s.Parent!.Value, s.Id))
              .ToList();
}

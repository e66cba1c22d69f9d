/*
 * A rule reads a workspace snapshot and validation context and yields any number of findings.
 */
using System.Collections.Generic;

namespace EltaTia.Creator.Validation
{
    public interface IWarningRule
    {
        IEnumerable<Finding> Check(WorkspaceSnapshot snapshot, ValidationContext ctx);
    }
}

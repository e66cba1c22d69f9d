using System.Collections.Generic;
using EltaTia.Client.Unity.Creator.Blocks;

namespace EltaTia.Client.Unity.Creator;

/// <summary>A Creator view that holds block-rule editors.</summary>
internal interface IBlockEditorHost
{
    IEnumerable<BlockEditor> BlockEditors { get; }
}

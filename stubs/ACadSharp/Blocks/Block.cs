// Stand-in for ACadSharp's Block entity (the ACadSharp package is not served by the registry here).
using CSMath;

namespace ACadSharp.Blocks;

/// <summary>The BLOCK entity that opens a block definition.</summary>
public sealed class Block
{
    /// <summary>The block's base point (DXF groups 10/20/30).</summary>
    public XYZ BasePoint { get; set; }
}

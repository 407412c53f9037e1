// Stand-in for ACadSharp's entities (the ACadSharp package is not served by the registry here): only the ACIS
// solids and INSERT are read; every other entity stays an UnknownEntity.
using System.Text;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>A drawing entity.</summary>
public abstract class Entity
{
    public ulong Handle { get; set; }

    /// <summary>The DXF entity name, e.g. <c>3DSOLID</c>.</summary>
    public abstract string ObjectName { get; }

    public Color Color { get; set; } = Color.ByLayer;

    /// <summary>The entity's layer; null when the drawing does not define it.</summary>
    public Layer? Layer { get; set; }
}

/// <summary>An ACIS entity: <c>3DSOLID</c>, <c>BODY</c> or <c>REGION</c>.</summary>
public sealed class ModelerGeometry(string objectName) : Entity
{
    public override string ObjectName { get; } = objectName;

    /// <summary>The ACIS stream, one char per byte: SAT text, or SAB bytes from R2013 on.</summary>
    public StringBuilder ProprietaryData { get; set; } = new();

    /// <summary>DXF group 70.</summary>
    public short ModelerFormatVersion { get; set; } = 1;
}

/// <summary>A block reference, possibly an array (MINSERT).</summary>
public sealed class Insert : Entity
{
    public override string ObjectName => "INSERT";

    /// <summary>The inserted block; null when the drawing does not define it.</summary>
    public BlockRecord? Block { get; set; }

    public XYZ InsertPoint { get; set; }
    public XYZ Normal { get; set; } = new(0, 0, 1);
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;

    /// <summary>Radians.</summary>
    public double Rotation { get; set; }

    public int RowCount { get; set; } = 1;
    public int ColumnCount { get; set; } = 1;
    public double RowSpacing { get; set; }
    public double ColumnSpacing { get; set; }
}

/// <summary>Any entity this reader does not open.</summary>
public sealed class UnknownEntity(string objectName) : Entity
{
    public override string ObjectName { get; } = objectName;

    /// <summary>The drawing's class entry for this entity name, if the CLASSES section has one.</summary>
    public Classes.DxfClass? DxfClass { get; set; }
}

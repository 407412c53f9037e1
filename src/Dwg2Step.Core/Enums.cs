namespace Dwg2Step.Core;

/// <summary>Which AP the document must be normalised to.</summary>
public enum ApSchema
{
    Ap203,
    Ap214,
    Ap242,
}

/// <summary>Length unit the document is converted to.</summary>
public enum LengthUnit
{
    Millimetre,
    Centimetre,
    Metre,
    Inch,
    Foot,
}

/// <summary>Angle unit the document is converted to.</summary>
public enum AngleUnit
{
    Radian,
    Degree,
}

/// <summary>Representation-kind variants.</summary>
public enum RepVariant : byte
{
    /// <summary>
    /// Zero means no variant was chosen; the explicit value keeps a default-initialised field on
    /// this member.
    /// </summary>
    Default = 0,
    GeometricallyBoundedWireframe,
    EdgeBasedWireframe,
    ManifoldSurface,
    AdvancedBrep,
}

/// <summary>Discriminant carried by every normalised node.</summary>
public enum GeomKind : byte
{
    /// <summary>
    /// Zero is reserved so an uninitialised node reads as Unknown rather than a real topology kind.
    /// </summary>
    Unknown = 0,
    Aggregate,
    Edge,
    Loop,
    Face,
    Shell,
    Solid,
    Vertex,
    Body,
}

/// <summary>Orientation flag for an edge-within-loop or face-within-shell use.</summary>
public enum Orientation : byte
{
    /// <summary>
    /// Forward is the first member, so a default orientation is Forward.
    /// </summary>
    Forward,
    Reversed,
}

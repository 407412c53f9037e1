using SabDecoder.Records;

namespace SabDecoder.Schema;

/// <summary>
/// Which optional fields a file writes, chosen from its save version. Text and binary files of one
/// version carry the same fields.
/// </summary>
public sealed class FormatProfile
{
    /// <summary>The first version written by ASM (AutoCAD 2013 on), which adds fields to some subtypes.</summary>
    public const int AsmVersion = 21800;

    public int Version { get; init; }

    /// <summary>Every record carries an entity id after its attribute pointer from ACIS 7.0 on.</summary>
    public bool HasEntityId => Version >= 700;
    /// <summary>Topology and geometry records carry a pattern pointer from ACIS 7.0 on.</summary>
    public bool HasPatternPointer => Version >= 700;
    /// <summary>Edges carry their parameters and convexity from ACIS 5.0 (tolerant modelling) on.</summary>
    public bool EdgeHasParameters => Version >= 500;
    /// <summary>ASM files write an integer after a coedge's loop and after a vertex's edge.</summary>
    public bool CoedgeAndVertexHaveInt => Version >= AsmVersion;

    // The geometry subtype layouts that GeometryParser reads: ASM writes the longer forms.
    public bool SubtypesHaveVersion => Version >= AsmVersion;
    public bool SweepWrittenAsVector => Version >= AsmVersion;
    public bool OffsetSurfaceExtraFlags => Version >= AsmVersion;
    public bool BlendSupportExtraFields => Version >= AsmVersion;
    public bool IntCurHasTrailingInt => Version >= AsmVersion;
    public bool ParIntCurSurfaceAsLogicals => Version >= AsmVersion;

    public static FormatProfile ForFile(SabFile file) =>
        new() { Version = file.Header.VersionNumber };
}

/*
 * Typed subtype definitions hold the decoded geometry of preamble subtypes: curve kinds in
 * IntCurveDefinition and ParCurveDefinition, surface kinds in SplineSurfaceDefinition, with
 * BlendSupport, LoftSection and DiscontinuityInfo as their parts. Each CopyFrom runs the base copy
 * first, which resets UnresolvedReference to -1 and IsPlaceholder to false, and then copies its
 * own fields only when the source has the same concrete type; otherwise those fields keep their
 * defaults. Copied members are assigned by reference, so lists and DiscontinuityInfo objects are
 * shared between source and copy, not cloned. A property added to one of these classes must also
 * be added to its CopyFrom, or copies lose it.
 */
using System.Collections.Generic;
using SabDecoder.Binary;

namespace SabDecoder.Model;

/// <summary>
/// Three lists of parameter values, empty by default, grouped so a definition can report them
/// together.
/// </summary>
public sealed class DiscontinuityInfo
{
    public IReadOnlyList<double> C1 { get; internal set; } = [];

    public IReadOnlyList<double> C2 { get; internal set; } = [];

    public IReadOnlyList<double> C3 { get; internal set; } = [];

    /// <summary>
    /// True only when all three lists are empty, as in a freshly created instance.
    /// </summary>
    public bool IsEmpty => C1.Count == 0 && C2.Count == 0 && C3.Count == 0;
}

// -------------------------------------------------------------------------
// Curves
// -------------------------------------------------------------------------

public sealed class IntCurveDefinition : SubtypeDefinition
{
    /// <remarks>
    /// The fit curve.
    /// </remarks>
    public BSplineCurve? Curve { get; internal set; }

    /// <summary>
    /// Copied with the curve and left at 0 when none was decoded.
    /// </summary>
    public double FitTolerance { get; internal set; }

    /// <summary>
    /// The defining surface pair, in record order. Absent when the curve
    /// was built from a parameter-space curve instead (DATA_INTERSECTION /
    /// COMPOSITE), in which case <see cref="PCurve1"/>/<see cref="PCurve2"/>
    /// are present and <see cref="Surface1"/>/<see cref="Surface2"/> are null.
    /// </summary>
    public Surface? Surface1 { get; internal set; }

    /// <summary>
    /// Null together with Surface1 when the curve is built from pcurves instead.
    /// </summary>
    public Surface? Surface2 { get; internal set; }

    /// <remarks>
    /// The PCurve values are the true (u, v) signal of an intcurve
    /// which otherwise needs a surface to be interpreted.
    /// </remarks>
    public BSplineCurve? PCurve1 { get; internal set; }

    /// <summary>
    /// Null unless the curve was built from parameter-space curves.
    /// </summary>
    public BSplineCurve? PCurve2 { get; internal set; }

    public string? DefiningSurface { get; internal set; }

    public bool? SecondSurfaceFlag { get; internal set; }

    /// <summary>
    /// Defaults to "full" and is copied as is by CopyFrom.
    /// </summary>
    public string DataForm { get; internal set; } = "full";

    /// <summary>
    /// -1 marks that no value was read.
    /// </summary>
    public int TrailingInt { get; internal set; } = -1;

    /// <summary>
    /// Defaults to Interval.Infinite, so an unset range does not clip anything.
    /// </summary>
    public Interval SafeRange { get; internal set; } = Interval.Infinite;

    /// <summary>
    /// A new empty instance by default, so it is never null unless assigned.
    /// </summary>
    public DiscontinuityInfo Discontinuities { get; internal set; } = new();

    /// <summary>
    /// An IntCurveDefinition source has all its fields copied; any other source leaves only the
    /// base fields copied and these at their defaults.
    /// </summary>
    internal override void CopyFrom(SubtypeDefinition other)
    {
        base.CopyFrom(other);
        if (other is not IntCurveDefinition i)
            return;

        DataForm = i.DataForm;
        Curve = i.Curve;
        FitTolerance = i.FitTolerance;
        Surface1 = i.Surface1;
        Surface2 = i.Surface2;
        PCurve1 = i.PCurve1;
        PCurve2 = i.PCurve2;
        SafeRange = i.SafeRange;
        Discontinuities = i.Discontinuities;
        DefiningSurface = i.DefiningSurface;
        SecondSurfaceFlag = i.SecondSurfaceFlag;
        TrailingInt = i.TrailingInt;
    }

    /// <summary>
    /// A curve of degree 3 with 8 control points gives Kind + " bs3 deg=3 n=8"; with no curve only
    /// Kind is returned.
    /// </summary>
    public override string ToString() => Kind +
        (Curve is null ? "" : $" bs3 deg={Curve.Degree} n={Curve.ControlPointCount}");
}

/// <summary>
/// A curve given in a surface's parameter space together with that surface.
/// </summary>
public sealed class ParCurveDefinition : SubtypeDefinition
{
    public BSplineCurve? Curve { get; internal set; }

    public double FitTolerance { get; internal set; }

    public Surface? Surface { get; internal set; }

    /// <summary>
    /// Copies the curve, tolerance and surface only from another ParCurveDefinition; for other
    /// sources only the base copy applies.
    /// </summary>
    internal override void CopyFrom(SubtypeDefinition other)
    {
        base.CopyFrom(other);
        if (other is not ParCurveDefinition p)
            return;

        Curve = p.Curve;
        FitTolerance = p.FitTolerance;
        Surface = p.Surface;
    }

    /// <summary>
    /// Same format as the intcurve, tagged bs2 instead of bs3.
    /// </summary>
    public override string ToString() => Kind +
        (Curve is null ? "" : $" bs2 deg={Curve.Degree} n={Curve.ControlPointCount}");
}

// -------------------------------------------------------------------------
// Surfaces
// -------------------------------------------------------------------------

public sealed class SplineSurfaceDefinition : SubtypeDefinition
{
    /// <remarks>
    /// The decoded surface; <c>spline_sur</c> and <c>gensur</c> both land here.
    /// </remarks>
    public BSplineSurface? Surface { get; internal set; }

    /// <summary>
    /// Left at 0 when no fit was decoded.
    /// </summary>
    public double FitTolerance { get; internal set; }

    /// <summary>
    /// Separate empty holders for each parameter direction, so neither is null by default.
    /// </summary>
    public DiscontinuityInfo UDiscontinuities { get; internal set; } = new();

    public DiscontinuityInfo VDiscontinuities { get; internal set; } = new();

    /// <summary>
    /// Both trailing intervals default to Interval.Infinite when absent.
    /// </summary>
    public Interval TrailingInterval1 { get; internal set; } = Interval.Infinite;

    public Interval TrailingInterval2 { get; internal set; } = Interval.Infinite;

    public Curve? ProfileCurve { get; internal set; }

    /// <summary>For <c>tabcyl</c>.</summary>
    public Vec3 SweepVector { get; internal set; }

    /// <summary>For <c>tabcyl</c>.</summary>
    public Vec3 SweepRoot { get; internal set; }

    /// <summary>
    /// The path of a swept surface.
    /// </summary>
    public Curve? SweepPath { get; internal set; }

    /// <summary>For <c>rotsur</c>.</summary>
    public Vec3 AxisRoot { get; internal set; }

    /// <summary>For <c>rotsur</c>.</summary>
    public Vec3 AxisDirection { get; internal set; }

    /// <summary>
    /// Copied by CopyFrom alongside the other optional parts.
    /// </summary>
    public BSplineCurve? ParameterCurve { get; internal set; }

    /// <remarks>
    /// For <c>rotsur</c>: how fast the swept profile grows along its axis
    /// (0 for a true revolution).
    /// </remarks>
    public double OrthoScalar { get; internal set; }

    /// <summary>
    /// Summary ranges default to Interval.Infinite and the summary forms and singularities to null
    /// when no summary was read.
    /// </summary>
    public Interval SummaryURange { get; internal set; } = Interval.Infinite;

    public Interval SummaryVRange { get; internal set; } = Interval.Infinite;

    public string? SummaryUForm { get; internal set; }

    public string? SummaryVForm { get; internal set; }

    public string? SummaryUSingularity { get; internal set; }

    public string? SummaryVSingularity { get; internal set; }

    /// <remarks>
    /// For <c>off_spl_sur</c> and <c>off_int_spl_sur</c>.
    /// </remarks>
    public double OffsetDistance { get; internal set; }

    /// <summary>
    /// Empty by default, never null.
    /// </summary>
    public IReadOnlyList<bool> OffsetFlags { get; internal set; } = [];

    /// <remarks>
    /// The surface a spl_sur is defined from.
    /// </remarks>
    public Surface? BaseSurface { get; internal set; }

    /// <summary>
    /// Defaults to "full", like the intcurve's DataForm.
    /// </summary>
    public string DataForm { get; internal set; } = "full";

    /// <remarks>
    /// For <c>blend_spl_sur</c> and <c>off_int_spl_sur</c>.
    /// </remarks>
    public BlendSupport? LeftSupport { get; internal set; }

    /// <remarks>
    /// For <c>blend_spl_sur</c> and <c>off_int_spl_sur</c>.
    /// </remarks>
    public BlendSupport? RightSupport { get; internal set; }

    /// <remarks>
    /// For <c>blend_spl_sur</c> and <c>off_int_spl_sur</c>.
    /// </remarks>
    public Curve? SpineCurve { get; internal set; }

    /// <summary>
    /// Loft sections in stored order; empty for other surface kinds.
    /// </summary>
    public IReadOnlyList<LoftSection> Sections { get; internal set; } = [];

    /// <summary>
    /// Loft intervals default to Interval.Infinite and the loft integers to 0.
    /// </summary>
    public Interval LoftInterval1 { get; internal set; } = Interval.Infinite;

    public Interval LoftInterval2 { get; internal set; } = Interval.Infinite;

    public int LoftTrailingInt { get; internal set; }

    public IReadOnlyList<bool> LoftFlags { get; internal set; } = [];

    public int LoftInt1 { get; internal set; }

    public int LoftInt2 { get; internal set; }

    /// <remarks>
    /// For <c>blend_spl_sur</c> and <c>off_int_spl_sur</c>.
    /// </remarks>
    public double LeftRadius { get; internal set; }

    /// <summary>
    /// Paired with LeftRadius; RadiusForm tells the reader how to take the pair.
    /// </summary>
    public double RightRadius { get; internal set; }

    /// <remarks>
    /// Discriminates radius union types.
    /// </remarks>
    public string? RadiusForm { get; internal set; }

    /// <summary>
    /// Blend ranges default to Interval.Infinite; the other blend values default to 0.
    /// </summary>
    public Interval BlendRange1 { get; internal set; } = Interval.Infinite;

    public Interval BlendRange2 { get; internal set; } = Interval.Infinite;

    public int BlendFlag { get; internal set; }

    public double BlendTolerance1 { get; internal set; }

    public double BlendTolerance2 { get; internal set; }

    public int BlendTrailingInt { get; internal set; }

    /// <summary>
    /// Every property of this class is copied only when the source is also a
    /// SplineSurfaceDefinition, so one copied from a curve definition keeps all defaults here.
    /// </summary>
    internal override void CopyFrom(SubtypeDefinition other)
    {
        base.CopyFrom(other);
        if (other is not SplineSurfaceDefinition s)
            return;

        Sections = s.Sections;
        LoftTrailingInt = s.LoftTrailingInt;
        LoftInterval1 = s.LoftInterval1;
        LoftInterval2 = s.LoftInterval2;
        LoftFlags = s.LoftFlags;
        LoftInt1 = s.LoftInt1;
        LoftInt2 = s.LoftInt2;
        LeftSupport = s.LeftSupport;
        RightSupport = s.RightSupport;
        SpineCurve = s.SpineCurve;
        LeftRadius = s.LeftRadius;
        RightRadius = s.RightRadius;
        RadiusForm = s.RadiusForm;
        BlendRange1 = s.BlendRange1;
        BlendRange2 = s.BlendRange2;
        BlendFlag = s.BlendFlag;
        BlendTolerance1 = s.BlendTolerance1;
        BlendTolerance2 = s.BlendTolerance2;
        BlendTrailingInt = s.BlendTrailingInt;
        DataForm = s.DataForm;
        Surface = s.Surface;
        FitTolerance = s.FitTolerance;
        UDiscontinuities = s.UDiscontinuities;
        VDiscontinuities = s.VDiscontinuities;
        TrailingInterval1 = s.TrailingInterval1;
        TrailingInterval2 = s.TrailingInterval2;
        ProfileCurve = s.ProfileCurve;
        SweepVector = s.SweepVector;
        SweepRoot = s.SweepRoot;
        SweepPath = s.SweepPath;
        AxisRoot = s.AxisRoot;
        AxisDirection = s.AxisDirection;
        BaseSurface = s.BaseSurface;
        ParameterCurve = s.ParameterCurve;
        OrthoScalar = s.OrthoScalar;
        OffsetDistance = s.OffsetDistance;
        OffsetFlags = s.OffsetFlags;
        SummaryURange = s.SummaryURange;
        SummaryVRange = s.SummaryVRange;
        SummaryUForm = s.SummaryUForm;
        SummaryVForm = s.SummaryVForm;
        SummaryUSingularity = s.SummaryUSingularity;
        SummaryVSingularity = s.SummaryVSingularity;
    }

    /// <summary>
    /// Reports the control-point grid, for example Kind + " bs3 4x5" for 4 by 5, or only Kind with
    /// no decoded surface.
    /// </summary>
    public override string ToString() => Kind +
        (Surface is null ? "" : $" bs3 {Surface.NumU}x{Surface.NumV}");
}

/// <summary>
/// One side of a blend: the surface or curve the blend is built on.
/// </summary>
public sealed class BlendSupport
{
    /// <summary>
    /// Kind text for this support side, printed first by ToString.
    /// </summary>
    public string Kind { get; internal set; } = "";

    public Surface? Surface { get; internal set; }

    public Curve? Curve { get; internal set; }

    public BSplineCurve? ParameterCurve { get; internal set; }

    /// <summary>
    /// Defaults to the zero vector when no point was decoded.
    /// </summary>
    public Vec3 Point { get; internal set; }

    public BSplineCurve? ExtraParameterCurve1 { get; internal set; }

    public int ExtraInt { get; internal set; }

    public BSplineCurve? ExtraParameterCurve2 { get; internal set; }

    /// <summary>
    /// Shows the surface type unless the surface is null or a NullSurface, then the curve type,
    /// then "?"; a NullSurface with no curve prints Kind + ": ?".
    /// </summary>
    public override string ToString() => Kind + ": " + (Surface is not null and not NullSurface
        ? Surface.GetType().Name
        : Curve?.GetType().Name ?? "?");
}

/// <summary>
/// One section of a loft.
/// </summary>
public sealed class LoftSection
{
    /// <summary>
    /// Loft parameter at which this section sits, printed by ToString.
    /// </summary>
    public double Parameter { get; internal set; }

    public int Int1 { get; internal set; }

    public int Int2 { get; internal set; }

    public BSplineCurve? ParameterCurve { get; internal set; }

    public bool Flag1 { get; internal set; }

    public int Code { get; internal set; }

    public int Int3 { get; internal set; }

    public int Int4 { get; internal set; }

    public double Double1 { get; internal set; }

    public double Double2 { get; internal set; }

    public double RangeStart { get; internal set; }

    public double RangeEnd { get; internal set; }

    public double Length1 { get; internal set; }

    public double Length2 { get; internal set; }

    public bool Flag2 { get; internal set; }

    public int Int5 { get; internal set; }

    public int Int6 { get; internal set; }

    /// <summary>
    /// Curve, Surface and Curve2 default to NullCurve and NullSurface objects, never null, so
    /// ToString can read Curve.Kind on an unfilled section.
    /// </summary>
    public Curve Curve { get; internal set; } = new NullCurve();

    public Surface Surface { get; internal set; } = new NullSurface();

    public Curve Curve2 { get; internal set; } = new NullCurve();

    /// <summary>
    /// Uses Curve.Kind, which works even when Curve is still the default NullCurve.
    /// </summary>
    public override string ToString() => $"section at {Parameter}: {Curve.Kind}";
}

using System.Collections.Generic;

namespace Dwg2Step.Core;

/// <summary>Common base for nodes that carry debug metadata.</summary>
public interface IDebugTagged
{
    /// <summary>Opaque string attached by decoders for trace/logging; <c>null</c> by default.</summary>
    string? DebugInfo => null;
}

// ---------------------------------------------------------------------------
// BRep building blocks
// ---------------------------------------------------------------------------

/// <summary>Vertex — a single 3D point in model space.</summary>
public interface IVertex : IBrepNode
{
    /// <summary>Global x,y,z vertex coordinate in model space.</summary>
    (double X, double Y, double Z) Point { get; }

    /// <summary>Index in the source stream for cross-referencing; -1 if not set.</summary>
    int SabIndex => -1;
}

// ---------------------------------------------------------------------------
// Meta-curve derivations
// ---------------------------------------------------------------------------

/// <summary>Curve limited to a sub-parameter range <c>[U0, U1]</c> of the basis curve.</summary>
public sealed record TrimmedCurve(ICurve BasisCurve, double U0, double U1) : ICurve;

/// <summary>Curve displaced from its basis along a reference direction by a signed distance.</summary>
public sealed record OffsetCurve(ICurve BasisCurve, double Distance, (double X, double Y, double Z) RefDirection) : ICurve;

/// <summary>Curve defined as the intersection of two surfaces, with optional face parameter curves.</summary>
public sealed record IntersectionCurve(ICurve BasisCurve, ISurface Surface1, ISurface Surface2, ICurve? PCurve1, ICurve? PCurve2) : ICurve;

/// <summary>Curve expressed in the 2D parameter space of its parent surface.</summary>
public sealed record ParametricCurve(ISurface ParentSurface, ICurve TwoD) : ICurve;

/// <summary>Loop — a closed chain of edge uses bounding a face.</summary>
public interface ILoop : IBrepNode { }

// ---------------------------------------------------------------------------
// Edge — connects two vertices along a support curve
// ---------------------------------------------------------------------------

/// <summary>Edge — a bounded path between two vertices along a support curve.</summary>
public interface IEdge : IBrepNode
{
    /// <summary>The curve that supports this edge (3D geometric path).</summary>
    ICurve? Curve { get; }

    /// <summary>The starting endpoint of this edge.</summary>
    IVertex Start { get; }

    /// <summary>The ending endpoint of this edge.</summary>
    IVertex End { get; }

    /// <summary>
    /// <c>false</c> if the edge's own parameterisation runs from Start to End in
    /// increasing curve-parameter space; <c>true</c> if the Start→End traversal
    /// runs opposite to the natural parameter direction.
    /// </summary>
    bool ParamReversed => false;
}

// ---------------------------------------------------------------------------
// Face — a surface bounded by wires
// ---------------------------------------------------------------------------

/// <summary>Face — a surface region with its supporting surface and placement.</summary>
public interface IFace : IBrepNode
{
    /// <summary>The analytic or NURBS surface this face lies on.</summary>
    ISurface? Surface { get; }

    /// <summary>Placement applied to the surface's parameter space.</summary>
    AxisPlacement Axis { get; }

    /// <summary>
    /// One boolean per bounding edge: <c>true</c> if the edge is traversed in its
    /// natural orientation, <c>false</c> if reversed; <c>null</c> by default.
    /// </summary>
    IReadOnlyList<bool>? BoundOrientations => null;
}

// ---------------------------------------------------------------------------
// Analytic surfaces
// ---------------------------------------------------------------------------

/// <summary>Surface geometry.</summary>
public interface ISurface { }

/// <summary>Planar surface — an infinite plane defined by an <see cref="AxisPlacement"/>.</summary>
public sealed record PlaneSurface(AxisPlacement Axis) : ISurface;

/// <summary>Cylindrical surface — infinite cylinder of given radius and axis placement.</summary>
public sealed record CylindricalSurface(AxisPlacement Axis, double Radius) : ISurface;

/// <summary>Conical surface — a cone given by axis placement, radius and semi-angle.</summary>
public sealed record ConicalSurface(AxisPlacement Axis, double Radius, double SemiAngle) : ISurface;

/// <summary>Spherical surface — a sphere of given radius centred at the axis placement origin.</summary>
public sealed record SphericalSurface(AxisPlacement Axis, double Radius) : ISurface;

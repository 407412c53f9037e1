using Dwg2Step.Core;

namespace Dwg2Step.Structure;

// PCurves: the curve's image on each adjacent surface — 2-D B-splines in that surface's (u,v), keyed by
// the surface record they lie on.
public sealed class EdgeImpl : IEdge, IPCurveCarrier
{
    /// <summary>
    /// The view holds the edge itself, so Children reflects Start and End even after they are
    /// reassigned.
    /// </summary>
    public EdgeImpl(ICurve curve, IVertex s, IVertex e) =>
        (Curve, Start, End, _view) = (curve, s, e, new(this));
    /// <summary>
    /// This stays null until a pcurve is stored, and PCurveOn then returns null for every record.
    /// </summary>
    public Dictionary<int, BSplineCurve>? PCurves;
    /// <summary>The 2-D curve on the given surface record, or null when none is stored.</summary>
    public BSplineCurve? PCurveOn(int surfaceRecord) =>
        PCurves is not null && PCurves.TryGetValue(surfaceRecord, out var curve) ? curve : null;
    public ICurve Curve { get; }

    /// <summary>Parameter range of <see cref="Curve"/> the edge occupies, when the edge is a sub-range of
    /// the underlying curve.</summary>
    public (double Start, double End)? SabRange { get; set; }

    public IVertex Start { get; set; }
    public IVertex End { get; set; }

    /// <summary>
    /// True when the decoded source curve has a natural parameter direction that opposes this edge's
    /// start→end direction.
    /// </summary>
    public bool ParamReversed { get; init; }

    public GeomKind Kind => GeomKind.Edge;
    private readonly EndsView _view;
    public IReadOnlyList<(IBrepNode Node, Orientation Sense)> Children => _view;
    public object? WrittenAs { get; set; }
}

using Dwg2Step.Core;
using Dwg2Step.CurveMaths;
using SabDecoder.Model;
using BSplineCurve = Dwg2Step.Core.BSplineCurve;

namespace Dwg2Step.Structure;

/// <summary>Malformed edge curves: a line with a degenerate direction, a bspline whose ends drift off the edge's vertices.</summary>
public static class EdgeRepair
{
    private const double SliverWidth = 0.01;

    /// <summary>The drift up to which no retrim is attempted: tighter for a closed curve than for an open one.</summary>
    private static double Trigger(BSplineCurve bs) => bs.Closed ? 1e-6 : 1e-4;

    /// <summary>
    /// Repairs an edge's curve against its source record and the edge's end points.
    ///
    /// 1. A line whose own direction, or whose stored straight's direction, is degenerate is rebuilt
    ///    with the direction from start to end; its parameter then runs forward.
    ///
    /// 2. A bspline with a trim range is retrimmed through the vertices when its trimmed ends drift off
    ///    them; with a positive edge tolerance its clamped ends are then snapped onto the vertices.
    /// </summary>
    public static ICurve Repair(ICurve curve, SabDecoder.Model.Edge source, (double X, double Y, double Z) start,
        (double X, double Y, double Z) end, (double a, double b)? range, ref bool paramReversed)
    {
        if (curve is LineCurve line)
        {
            var repaired = RepairStraightDirection(line, source.Curve, start, end);
            if (repaired != null)
            {
                // The rebuilt line runs from start to end, so the edge's parameter no longer
                // opposes it.
                paramReversed = false;
                return repaired;
            }
            // A line with a usable direction is returned as it is. Lines never reach the bspline
            // steps below.
            return line;
        }

        if (curve is not BSplineCurve bs) return curve;
        if (range is { } r)
        {
            var retrimmed = RetrimThroughVertices(bs, r.a, r.b, start, end);
            // A null result keeps the original curve. That happens when the drift is too small or
            // too large, or when the trim fails.
            if (retrimmed != null) bs = retrimmed;
        }

        // Snapping applies only to a TEdge with a nonzero tolerance, and the tolerance's sign is
        // ignored.
        if (source is TEdge tedge && System.Math.Abs(tedge.Tolerance) > 0)
        {
            // The first control point sits at the low parameter end. When the parameter runs
            // against the edge, the end vertex therefore goes first.
            var (forLo, forHi) = paramReversed ? (end, start) : (start, end);
            bs = SnapClampedEndpoints(bs, forLo, forHi, System.Math.Abs(tedge.Tolerance));
        }
        return bs;
    }

    /// <summary>
    /// Rebuilds a line from <paramref name="start"/> toward <paramref name="end"/> when its own direction or
    /// the stored straight's direction is degenerate. Null when neither is degenerate or the ends coincide.
    /// </summary>
    public static LineCurve? RepairStraightDirection(LineCurve line, SabDecoder.Model.Curve stored,
        (double X, double Y, double Z) start, (double X, double Y, double Z) end)
    {
        // The direction counts as degenerate if either the line's own direction or the stored
        // straight's direction is shorter than 1e-12.
        var degenerate = Length(line.Direction) < 1e-12
            || (stored is SabDecoder.Model.StraightCurve straight && straight.Direction.Length < 1e-12);
        if (!degenerate) return null;

        (double X, double Y, double Z) between = (end.X - start.X, end.Y - start.Y, end.Z - start.Z);
        var betweenLen = Length(between);
        // Coincident ends give no direction to rebuild from.
        if (betweenLen < 1e-12) return null;
        return new LineCurve(start, (between.X / betweenLen, between.Y / betweenLen, between.Z / betweenLen));
    }

    /// <summary>
    /// Snaps each end of the curve's control polygon onto its bound vertex when it lies within
    /// <paramref name="tolerance"/> of it but not exactly on it. Returns the curve unchanged otherwise.
    /// </summary>
    public static BSplineCurve SnapClampedEndpoints(BSplineCurve bs, (double X, double Y, double Z) first,
        (double X, double Y, double Z) last, double tolerance)
    {
        if (bs.ControlPoints.Length < 2) return bs;
        var pts = ((double X, double Y, double Z)[])bs.ControlPoints.Clone();
        // The non-short-circuit | makes both ends get snapped even when the first one already
        // changed.
        var changed = SnapPoint(pts, 0, first, tolerance) | SnapPoint(pts, pts.Length - 1, last, tolerance);
        // The clone leaves the input curve's array untouched, and a new curve is made only when a
        // point actually moved.
        return changed ? bs with { ControlPoints = pts } : bs;
    }

    /// <summary>
    /// Moves point <paramref name="i"/> onto <paramref name="onto"/> when it lies within
    /// <paramref name="tolerance"/> of it but not exactly on it.
    /// </summary>
    internal static bool SnapPoint((double X, double Y, double Z)[] points, int i, (double X, double Y, double Z) onto,
        double tolerance)
    {
        var d = Distance(points[i], onto);
        // A point exactly on the vertex is not counted as a change, so an untouched curve comes
        // back as the same instance.
        if (d == 0 || d > tolerance) return false;
        points[i] = onto;
        return true;
    }

    /// <summary>Trims the curve to the edge's parameter range and pins the trimmed ends onto the two vertices
    /// the edge is bound to, when the evaluated ends have drifted off them.</summary>
    /// <remarks>
    /// Only a drift above <see cref="Trigger"/> and below <see cref="SliverWidth"/> is repaired; otherwise,
    /// or when the range is empty or the trim fails, the result is null.
    /// </remarks>
    public static BSplineCurve? RetrimThroughVertices(BSplineCurve bs, double t0, double t1,
        (double X, double Y, double Z) start, (double X, double Y, double Z) end)
    {
        var drift = System.Math.Max(
            Distance(Nurbs.Evaluate(bs, t0), start),
            Distance(Nurbs.Evaluate(bs, t1), end));
        // Drift at or below the trigger is left as noise. Drift of SliverWidth or more is left
        // alone as a real mismatch. For example, on an open curve a drift of 0.001 is repaired but
        // 0.02 is not.
        if (drift <= Trigger(bs) || drift >= SliverWidth) return null;

        // Trim takes the ordered range; a reversed parameterisation (t0 > t1) swaps which vertex each
        // trimmed end is pinned to.
        var (lo, hi) = (System.Math.Min(t0, t1), System.Math.Max(t0, t1));
        // A near-zero range would trim the curve down to a point.
        if (hi - lo < 1e-12) return null;
        var trimmed = Nurbs.Trim(bs, lo, hi);
        if (trimmed == null || trimmed.ControlPoints.Length < 2) return null;

        var reversed = t0 > t1;
        var pts = ((double X, double Y, double Z)[])trimmed.ControlPoints.Clone();
        // On a clamped curve the end control points are the curve's ends, so this places the
        // trimmed ends exactly on the vertices.
        pts[0] = reversed ? end : start;
        pts[pts.Length - 1] = reversed ? start : end;
        return trimmed with { ControlPoints = pts };
    }

    private static double Length((double X, double Y, double Z) v) =>
        System.Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

    private static double Distance((double X, double Y, double Z) a, (double X, double Y, double Z) b) =>
        Length((a.X - b.X, a.Y - b.Y, a.Z - b.Z));
}

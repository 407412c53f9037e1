using Dwg2Step.Core;

namespace Dwg2Step.Structure;

/// <summary>
/// Finds the middle of a conic arc wider than half a turn so it can be rebuilt in two pieces.
/// Full turns are split only when <see cref="SplitFullTurns"/> is set.
/// </summary>
public static class ConicSplit
{
    private const double HalfTurn = System.Math.PI, FullTurn = 2 * System.Math.PI, Tolerance = 1e-6;

    /// <summary>Gate for full arcs. Off by default; turning it on lets the middle split also rebuild full
    /// circles and ellipses.</summary>
    public static bool SplitFullTurns { get; set; }

    /// <summary>Point on the conic at the middle of the swept parameter range, so every piece stays under
    /// half a turn. Null when the curve is not a conic, the arc is not wide enough, or neither parameter
    /// sense reproduces the endpoints.</summary>
    public static (double X, double Y, double Z)? ArcMidpoint(ICurve curve, double startParam, double endParam,
        (double X, double Y, double Z) start, (double X, double Y, double Z) end, double slack = 0)
    {
        // Only circles and ellipses have the cos/sin form that Evaluate assumes, so any other
        // curve gets no split.
        if (!Conic(curve, out var axis, out var a, out var b)) return null;

        // The sweep ignores direction, so a range that runs backwards counts the same as one that
        // runs forwards.
        var sweep = System.Math.Abs(endParam - startParam);
        if (sweep <= HalfTurn) return null;
        // A sweep of a full turn or more is left alone unless the gate is on.
        if (sweep >= FullTurn && !SplitFullTurns) return null;

        // `slack` widens each endpoint check so a reconstruction that doesn't reach the endpoints exactly
        // still splits.
        var endpointSlack = System.Math.Max(Tolerance, System.Math.Abs(slack));

        // The second pair tries the opposite parameter sense. Negating t mirrors the conic across
        // its reference direction, so a curve stored with the other sense can still match its
        // endpoints.
        foreach (var (t0, t1) in new[] { (startParam, endParam), (-startParam, -endParam) })
        {
            if (Dist(Evaluate(axis, a, b, t0), start) > endpointSlack) continue;
            if (Dist(Evaluate(axis, a, b, t1), end) > endpointSlack) continue;
            // This is halfway in parameter. For example, a sweep from 0 to 4 gives t = 2, leaving
            // two arcs of 2 each, and each is under half a turn.
            return Evaluate(axis, a, b, 0.5 * (t0 + t1));
        }
        return null;
    }

    private static bool Conic(ICurve curve, out AxisPlacement axis, out double a, out double b)
    {
        if (curve is CircleCurve c) { axis = c.Axis; a = b = c.Radius; return true; }
        if (curve is EllipseCurve e) { axis = e.Axis; a = e.SemiAxis1; b = e.SemiAxis2; return true; }
        axis = AxisPlacement.Identity; a = b = 0; return false;
    }

    /// <summary>A·cos t + B·sin t on the plane the axis centre and reference direction span.</summary>
    private static (double X, double Y, double Z) Evaluate(AxisPlacement axis, double a, double b, double t)
    {
        var z = Unit(axis.Axis);
        var x = Unit(axis.RefDir);
        // y completes the right-handed frame. It is unit length only when RefDir is perpendicular
        // to Axis.
        var y = Cross(z, x);
        var cos = a * System.Math.Cos(t);
        var sin = b * System.Math.Sin(t);
        return (axis.Origin.X + cos * x.X + sin * y.X,
                axis.Origin.Y + cos * x.Y + sin * y.Y,
                axis.Origin.Z + cos * x.Z + sin * y.Z);
    }

    private static (double X, double Y, double Z) Unit((double X, double Y, double Z) v)
    {
        var len = System.Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A zero-length vector falls back to the z unit vector instead of dividing by zero.
        return len < 1e-15 ? (0, 0, 1) : (v.X / len, v.Y / len, v.Z / len);
    }

    private static (double X, double Y, double Z) Cross((double X, double Y, double Z) a,
        (double X, double Y, double Z) b) =>
        (a.Y * b.Z - a.Z * b.Y,
         a.Z * b.X - a.X * b.Z,
         a.X * b.Y - a.Y * b.X);

    private static double Dist((double X, double Y, double Z) p, (double X, double Y, double Z) q) =>
        System.Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y) + (p.Z - q.Z) * (p.Z - q.Z));
}

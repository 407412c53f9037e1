/*
 * Holds a tensor-product spline surface and evaluates points on it. Evaluate wraps periodic
 * parameters, finds knot spans on knot vectors expanded on first use, then collapses the control
 * net with two de Boor passes: first along v for each contributing u column, then along u. The
 * work is done in homogeneous coordinates, and the result is divided by the weight at the end.
 */
namespace SabDecoder.Model;

/// <summary>B-spline surface: knot vectors, degree(s), control net and optional weights.</summary>
public sealed class BSplineSurface
{
    public bool Rational { get; init; }
    public IReadOnlyList<double> UKnots { get; init; } = [];
    public IReadOnlyList<int> UMultiplicities { get; init; } = [];
    public IReadOnlyList<double> VKnots { get; init; } = [];
    public IReadOnlyList<int> VMultiplicities { get; init; } = [];
    public RationalDirections RationalIn { get; init; }
    public int UDegree { get; init; }
    public int VDegree { get; init; }
    public SplineForm UForm { get; init; }
    public SplineForm VForm { get; init; }
    public SplineSingularity USingularity { get; init; }
    public SplineSingularity VSingularity { get; init; }
    public int NumU { get; init; }
    public int NumV { get; init; }
    /// <summary>Control vertices, u-major: index = j * NumU + i.</summary>
    public IReadOnlyList<Vec3> ControlPoints { get; init; } = [];
    /// <summary>Empty when the surface is not rational.</summary>
    public IReadOnlyList<double> Weights { get; init; } = [];

    /// <summary>
    /// Stored row-major by v: with NumU = 4, i = 2 and j = 1 read entry 6.
    /// </summary>
    public Vec3 ControlPoint(int i, int j) => ControlPoints[j * NumU + i];
    /// <summary>
    /// Missing weights read as 1.0, so non-rational surfaces go through the same homogeneous path
    /// unchanged.
    /// </summary>
    public double Weight(int i, int j) => Weights.Count > 0 ? Weights[j * NumU + i] : 1.0;

    /// <summary>
    /// The expanded knot vectors are built on first use and reused by later Evaluate calls.
    /// </summary>
    private double[]? _uFullKnots, _vFullKnots;
    private double[] UFullKnots => _uFullKnots ??= SplineMath.FullKnotVector(UDegree, UKnots, UMultiplicities, NumU);
    private double[] VFullKnots => _vFullKnots ??= SplineMath.FullKnotVector(VDegree, VKnots, VMultiplicities, NumV);

    private static double Wrap(SplineForm form, IReadOnlyList<double> knots, double t)
    {
        if (form != SplineForm.Periodic || knots.Count < 2)
        {
            return t;
        }
        var start = knots[0];
        var span = knots[^1] - start;
        if (span <= 0 || (t >= start && t <= start + span))
        {
            return t;
        }
        // Maps t into the periodic range with a modulo that stays non-negative: with knots 0 to 4,
        // t = 5 becomes 1 and t = -1 becomes 3.
        return start + (((t - start) % span) + span) % span;
    }

    public Vec3 Evaluate(double u, double v)
    {
        u = Wrap(UForm, UKnots, u);
        v = Wrap(VForm, VKnots, v);
        var kv = UFullKnots;
        var kw = VFullKnots;

        // FindSpan may clamp u and v through ref, so the clamped values are the ones fed to the de
        // Boor passes.
        var spanU = SplineMath.FindSpan(UDegree, kv, NumU, ref u);
        var spanV = SplineMath.FindSpan(VDegree, kw, NumV, ref v);

        var temp = new double[UDegree + 1][];
        for (var l = 0; l <= UDegree; l++)
        {
            var i = spanU - UDegree + l;
            var window = new double[VDegree + 1][];
            for (var k = 0; k <= VDegree; k++)
            {
                var j = spanV - VDegree + k;
                var cp = ControlPoint(i, j);
                var w = Weight(i, j);
                window[k] = [cp.X * w, cp.Y * w, cp.Z * w, w];
            }
            temp[l] = SplineMath.DeBoor(VDegree, kw, window, v, spanV);
        }
        var p = SplineMath.DeBoor(UDegree, kv, temp, u, spanU);
        return new Vec3(p[0] / p[3], p[1] / p[3], p[2] / p[3]);
    }
}

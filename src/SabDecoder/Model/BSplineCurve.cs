using System;
using System.Collections.Generic;
using System.Linq;

namespace SabDecoder.Model;

/// <summary>
/// An explicit (control points + stored knot values with multiplicities) B-spline curve. The full knot
/// vector is obtained with <see cref="SplineMath.FullKnotVector"/>.
/// </summary>
public sealed class BSplineCurve
{
    public int Dimension { get; init; }            // 2 or 3 (control point values per point)
    public bool Rational { get; init; }
    public int Degree { get; init; }
    public SplineForm Form { get; init; }
    /// <summary>Stored (distinct) knot values, strictly increasing.</summary>
    public IReadOnlyList<double> Knots { get; init; } = Array.Empty<double>();
    /// <summary>Multiplicity of each stored knot.</summary>
    public IReadOnlyList<int> Multiplicities { get; init; } = Array.Empty<int>();
    /// <summary>Control points; each entry has <see cref="Dimension"/> values (an extra value per point for rational curves is stored in <see cref="Weights"/>).</summary>
    public IReadOnlyList<double[]> ControlPoints { get; init; } = Array.Empty<double[]>();
    /// <summary>Control-polygon weights (length = ControlPointCount, or empty when not rational).</summary>
    public IReadOnlyList<double> Weights { get; init; } = Array.Empty<double>();

    /// <summary>Number of stored control points.</summary>
    public int ControlPointCount => ControlPoints.Count;

    /// <summary>Control-point count derived from knots and degree (used as a consistency check).</summary>
    public static int ControlPointCountFor(int degree, IEnumerable<int> multiplicities) =>
        multiplicities.Sum() - degree + 1;

    public Vec3 ControlPoint3(int i)
    {
        var p = ControlPoints[i];
        // 2-D points get z = 0.
        return new Vec3(p[0], p[1], p.Length > 2 ? p[2] : 0);
    }

    public Vec2 ControlPoint2(int i)
    {
        var p = ControlPoints[i];
        return new Vec2(p[0], p[1]);
    }

    /// <summary>
    /// Cached on first use; this is sound because knots, degree and control points are init-only.
    /// </summary>
    private double[]? _fullKnots;

    /// <summary>The full knot vector with multiplicities (cached).</summary>
    public double[] FullKnotVector() =>
        _fullKnots ??= SplineMath.FullKnotVector(Degree, Knots, Multiplicities, ControlPointCount);

    /// <summary>First parameter of the knot domain.</summary>
    public double StartParameter => Knots.Count > 0 ? Knots[0] : 0;

    /// <summary>Last parameter of the knot domain.</summary>
    public double EndParameter => Knots.Count > 0 ? Knots[^1] : 0;

    /// <summary>Evaluate the curve (curve dimension 2 or 3) at parameter t.</summary>
    public double[] Evaluate(double t)
    {
        var U = FullKnotVector();
        // Periodic curves accept any parameter and fold it back into the knot domain.
        if (Form == SplineForm.Periodic && Knots.Count > 1)
        {
            var t0 = StartParameter;
            var span = EndParameter - StartParameter;
            // The double modulo keeps negative offsets positive: with t0 = 0 and span = 4, t = -1
            // gives ((-1 % 4) + 4) % 4 = 3.
            if (span > 0 && (t < t0 || t > t0 + span))
                t = t0 + ((t - t0) % span + span) % span;   // wrap to the original interval
        }
        // Weights are passed only for rational curves; otherwise the points are used unweighted.
        return SplineMath.EvaluateCurve(Degree, U, ControlPoints, Rational ? Weights : null, t);
    }

    public Vec3 Evaluate3(double t)
    {
        var p = Evaluate(t);
        // A 2-D curve evaluates with z = 0.
        return new Vec3(p[0], p[1], p.Length > 2 ? p[2] : 0);
    }

    public Vec2 Evaluate2(double t)
    {
        var p = Evaluate(t);
        return new Vec2(p[0], p[1]);
    }
}

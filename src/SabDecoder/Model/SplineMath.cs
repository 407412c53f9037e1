namespace SabDecoder.Model;

/// <summary>B-spline curve/surface evaluation using standard knot semantics.</summary>
public static class SplineMath
{
    /// <summary>
    /// Expand knots into the NURBS book-style vector of length <c>n + degree + 1</c>:
    /// degree+1 repeats of the first knot, interior knots by multiplicity, degree+1 repeats of the last knot.
    /// </summary>
    public static double[] FullKnotVector(int degree, IReadOnlyList<double> knots, IReadOnlyList<int> mults, int n)
    {
        var kv = new List<double>(n + degree + 1);
        for (var i = 0; i < knots.Count; i++)
        {
            for (var j = 0; j < mults[i]; j++)
            {
                kv.Add(knots[i]);
            }
        }
        // An empty knot list yields an empty array, and the padding step is skipped.
        if (kv.Count > 0)
        {
            kv.Insert(0, kv[0]);
            kv.Add(kv[^1]);
        }
        return kv.ToArray();
    }

    /// <summary>Span index k such that knots[k] &lt;= t &lt; knots[k+1], clamping t into the valid range.</summary>
    public static int FindSpan(int degree, double[] knots, int n, ref double t)
    {
        var t0 = knots[degree];
        var tn = knots[n];
        if (t <= t0)
        {
            t = t0;
        }
        if (t >= tn)
        {
            t = tn;
        }

        var k = degree;
        while (k < n - 1 && t >= knots[k + 1])
        {
            k++;
        }
        return k;
    }

    /// <summary>
    /// Run the de Boor recursion over a window of control points (one param direction collapsed).
    /// The arrays in the window are overwritten in place. Meaning of "window" depends on the call site: for surfaces, two
    /// of these passes combine to give the homogeneous control point Cw_k(t) = Σ_i N_{i,q}(t) P^w_{k,i};
    /// for curves, a single pass gives a point as a weighted combination of the control points.
    /// </summary>
    public static double[] DeBoor(int degree, double[] knots, double[][] window, double t, int k)
    {
        var dim = window[0].Length;
        // Each level r blends adjacent entries from the top down, so window[j - 1] still holds the
        // value from the previous level when it is read.
        for (var r = 1; r <= degree; r++)
        {
            for (var j = degree; j >= r; j--)
            {
                var i = k - degree + j;
                var denom = knots[i + degree - r + 1] - knots[i];
                // Coincident knots give a zero denominator; alpha is set to 0 so the lower entry
                // is taken instead of dividing by zero.
                var alpha = denom == 0.0 ? 0.0 : (t - knots[i]) / denom;
                var prev = window[j - 1];
                var cur = window[j];
                for (var c = 0; c < dim; c++)
                {
                    cur[c] = (1 - alpha) * prev[c] + alpha * cur[c];
                }
            }
        }
        // After degree levels, the last window entry holds the point at t.
        return window[degree];
    }

    /// <summary>NURBS curve point at parameter <paramref name="t"/>; result has dimension = ctrl[i].Length (divided by w for rational).</summary>
    public static double[] EvaluateCurve(int degree, double[] knots,
        IReadOnlyList<double[]> ctrl, IReadOnlyList<double>? weights, double t)
    {
        var nCtrl = ctrl.Count;
        if (nCtrl == 0)
        {
            throw new InvalidOperationException("Curve has no control points");
        }

        var dim = ctrl[0].Length;
        // A clamped vector needs n + degree + 1 knots; for example, 4 control points of degree 3
        // need 8 knots.
        if (knots.Length != nCtrl + degree + 1)
        {
            throw new InvalidOperationException(
                $"Knot vector length {knots.Length} does not match {nCtrl} control points of degree {degree}");
        }

        var span = FindSpan(degree, knots, nCtrl, ref t);
        // Weights count as rational only when there is exactly one per control point; otherwise
        // they are ignored.
        var rational = weights != null && weights.Count == nCtrl;
        var dimW = rational ? dim + 1 : dim;

        var window = new double[degree + 1][];
        for (var j = 0; j <= degree; j++)
        {
            var cp = ctrl[span - degree + j];
            var p = new double[dimW];
            if (rational)
            {
                var w = weights![span - degree + j];
                for (var c = 0; c < dim; c++)
                {
                    p[c] = cp[c] * w;
                }
                p[dim] = w;
            }
            else
            {
                // Non-rational points are copied, so DeBoor's in-place writes never touch the
                // caller's control arrays.
                Array.Copy(cp, p, dim);
            }
            window[j] = p;
        }

        var result = DeBoor(degree, knots, window, t, span);
        if (rational)
        {
            var w = result[dim];
            var euc = new double[dim];
            for (var c = 0; c < dim; c++)
            {
                euc[c] = result[c] / w;
            }
            return euc;
        }
        return result;
    }
}

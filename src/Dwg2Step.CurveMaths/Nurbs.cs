using Dwg2Step.Core;

namespace Dwg2Step.CurveMaths;

/// <summary>NURBS construction helpers and extent-based trimming.</summary>
public static class Nurbs
{
    private readonly record struct Vec4(double X, double Y, double Z, double W);
    /// <summary>Circular arc (counter-clockwise about the unit normal <paramref name="axis"/>) as a
    /// rational cubic B-spline, split into segments of at most a quarter turn.</summary>
    public static BSplineCurve? ArcToRationalCubic((double x, double y, double z) centre,
        (double x, double y, double z) axis, (double x, double y, double z) refDir, double radius,
        (double x, double y, double z) p0, (double x, double y, double z) p1)
    {
        double an = Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
        if (an < 1e-12 || radius < 1e-12) return null;
        var w = (x: axis.x / an, y: axis.y / an, z: axis.z / an);
        var r = refDir;
        double d = r.x * w.x + r.y * w.y + r.z * w.z;
        // Removes the component of refDir along the axis, so xu lies in the arc's plane. A refDir
        // parallel to the axis leaves nothing and is rejected below.
        r = (r.x - d * w.x, r.y - d * w.y, r.z - d * w.z);
        double rl = Math.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z);
        if (rl < 1e-12) return null;
        var xu = (x: r.x / rl, y: r.y / rl, z: r.z / rl);
        // yu = w × xu completes a right-handed frame. This makes Atan2 in ParamOf measure angles
        // counter-clockwise about the axis.
        var yu = (x: w.y * xu.z - w.z * xu.y, y: w.z * xu.x - w.x * xu.z, z: w.x * xu.y - w.y * xu.x);
        double ParamOf((double x, double y, double z) p)
        {
            var v = (x: p.x - centre.x, y: p.y - centre.y, z: p.z - centre.z);
            // Returns an angle in (−π, π]. The sweep is corrected to counter-clockwise afterwards.
            return Math.Atan2(v.x * yu.x + v.y * yu.y + v.z * yu.z,
                              v.x * xu.x + v.y * xu.y + v.z * xu.z);
        }
        (double x, double y, double z) PtAt(double a)
            => (centre.x + radius * (Math.Cos(a) * xu.x + Math.Sin(a) * yu.x),
                centre.y + radius * (Math.Cos(a) * xu.y + Math.Sin(a) * yu.y),
                centre.z + radius * (Math.Cos(a) * xu.z + Math.Sin(a) * yu.z));
        (double x, double y, double z) IntersectTangents(double a0, double a1)
        {
            var q0 = PtAt(a0);
            var q2 = PtAt(a1);
            var mid = PtAt((a0 + a1) / 2.0);
            // For segments of at most a quarter turn, c ≥ cos(π/4), so the divisions below never
            // hit zero.
            double c = Math.Cos((a1 - a0) / 2.0);
            // Intersection of the two end tangents, expressed through the mid-arc point.
            return ((mid.x * (1.0 + c) - (q0.x + q2.x) / 2.0) / c,
                    (mid.y * (1.0 + c) - (q0.y + q2.y) / 2.0) / c,
                    (mid.z * (1.0 + c) - (q0.z + q2.z) / 2.0) / c);
        }
        double p0a = ParamOf(p0);
        double aSpan = ParamOf(p1) - p0a;
        // Rotate the span forward by a multiple of 2π (straight into CCW space).
        while (aSpan <= 0) aSpan += 2.0 * Math.PI;
        // A full turn is rejected. When p0 and p1 give the same angle, the span becomes 2π and
        // also lands here.
        if (aSpan > 2 * Math.PI - 1e-9) return null;
        // Splits the sweep into equal segments of at most a quarter turn. The small epsilon keeps
        // a span of exactly π/2 at one segment instead of two. For example, a span of π gives n =
        // 2 and step = π/2.
        int n = Math.Max(1, (int)Math.Ceiling(aSpan / (Math.PI / 2 - 1e-9)));
        double step = aSpan / n;
        // This is the weight of the middle point of the rational quadratic arc for one segment.
        // Because step ≤ π/2 it stays at or above cos(π/4) ≈ 0.707, so it is never zero.
        double half = Math.Cos(step / 2.0);
        var cps = new List<(double x, double y, double z)>();
        var wts = new List<double>();
        for (int k = 0; k < n; k++)
        {
            double a0 = p0a + k * step, a1 = a0 + step;
            var q0 = PtAt(a0);
            var q2 = PtAt(a1);
            // Tangent-intersection middle control point.
            var middle = IntersectTangents(a0, a1);
            // Degree-elevates the quadratic (q0, middle·half, q2) to a cubic in homogeneous form.
            // The weights become 1, (1+2c)/3, (1+2c)/3, 1. For a quarter turn c ≈ 0.7071, so both
            // inner weights are ≈ 0.8047.
            var w1 = ((q0.x + 2.0 * middle.x * half) / 3.0, (q0.y + 2.0 * middle.y * half) / 3.0, (q0.z + 2.0 * middle.z * half) / 3.0, (1.0 + 2.0 * half) / 3.0);
            var w2 = ((2.0 * middle.x * half + q2.x) / 3.0, (2.0 * middle.y * half + q2.y) / 3.0, (2.0 * middle.z * half + q2.z) / 3.0, (2.0 * half + 1.0) / 3.0);
            // Joint points are shared between neighbouring segments, so only the first segment
            // adds its start point. That gives 3n+1 control points.
            if (k == 0) { cps.Add(q0); wts.Add(1.0); }
            cps.Add((w1.Item1 / w1.Item4, w1.Item2 / w1.Item4, w1.Item3 / w1.Item4)); wts.Add(w1.Item4);
            cps.Add((w2.Item1 / w2.Item4, w2.Item2 / w2.Item4, w2.Item3 / w2.Item4)); wts.Add(w2.Item4);
            cps.Add(q2); wts.Add(1.0);
        }
        var knots = new List<double> { 0.0 };
        var mult = new List<int> { 4 };
        // Interior knots of multiplicity 3 (equal to the degree) let each cubic piece stand alone,
        // meeting its neighbours at the shared joint point. Knots are uniform k/n because every
        // segment sweeps the same angle. The multiplicity total is 3n+5, which equals the control
        // count plus degree plus one.
        for (int k = 1; k < n; k++) { knots.Add((double)k / n); mult.Add(3); }
        knots.Add(1.0);
        mult.Add(4);
        return new BSplineCurve(3, cps.ToArray(), knots.ToArray(), mult.ToArray(), false, true, wts.ToArray());
    }

    /// <summary>Re-parametrise a curve onto [0, 1] using the convention of its existing end knots,
    /// then normalise so the outer non-periodic knots are [0,1].</summary>
    public static BSplineCurve NormalizeDomain(BSplineCurve c)
    {
        var uf = ExpandKnots(c.Knots, c.Multiplicities);
        double a = uf[c.Degree], b = uf[uf.Length - 1 - c.Degree];
        // A degenerate domain is returned unchanged, and so is one already on [0,1] within 1e-15.
        if (b - a <= 0.0 || (Math.Abs(a) < 1e-15 && Math.Abs(b - 1.0) < 1e-15)) return c;
        var knots = new double[c.Knots.Length];
        // Affine map of the live range onto [0,1]; multiplicities are kept. Example: with a = 2
        // and b = 6, a knot at 4 maps to 0.5.
        for (int i = 0; i < knots.Length; i++) knots[i] = (c.Knots[i] - a) / (b - a);
        return c with { Knots = knots };
    }

    /// <summary>Insert knots into two same-degree curves so they share the same full knot vector
    /// (union of distinct knots, with per-knot multiplicity = max of the two). Both curves must be
    /// the same degree, non-periodic, and share the same domain. Returns the refined pair (or null if
    /// the control-point counts still differ, which would indicate a degree/compatibility issue).
    /// This is the lofting prerequisite.</summary>
    public static (BSplineCurve A, BSplineCurve B)? RefineToUnion(BSplineCurve a, BSplineCurve b)
    {
        if (a.Degree != b.Degree || a.Closed || b.Closed) return null;
        int p = a.Degree;
        var Ua = ExpandKnots(a.Knots, a.Multiplicities);
        var Ub = ExpandKnots(b.Knots, b.Multiplicities);
        // Sanity: same domain required.
        if (Math.Abs(Ua[p] - Ub[p]) > 1e-9 || Math.Abs(Ua[Ua.Length - 1 - p] - Ub[Ub.Length - 1 - p]) > 1e-9) return null;

        var values = new List<double>();
        // Ua is sorted, so comparing with the last kept value is enough to drop repeats.
        foreach (var v in Ua) { if (values.Count == 0 || Math.Abs(values[values.Count - 1] - v) > 1e-9) values.Add(v); }
        // Ub values are merged using the same 1e-9 tolerance, so near-equal knots of the two
        // curves count as one.
        foreach (var v in Ub) { if (values.FindIndex(x => Math.Abs(x - v) <= 1e-9) < 0) values.Add(v); }
        values.Sort();

        BSplineCurve Refine(BSplineCurve src, double[] Usrc)
        {
            // Copy to grow: knot vector, homogeneous control points
            var U = (double[])Usrc.Clone();
            var Pw = BuildHomogeneous(src);
            foreach (var v in values)
            {
                // Each distinct knot is raised to the larger of its multiplicities in the two
                // inputs. Insertion only ever adds knots and never removes them.
                int target = Math.Max(CountMult(Ua, v, 1e-9), CountMult(Ub, v, 1e-9));
                int cur = CountMult(U, v, 1e-9);
                while (cur < target)
                {
                    var (U2, Pw2) = InsertOne(p, U, Pw, v);
                    U = U2; Pw = Pw2;
                    cur++;
                }
            }
            var (knots, mults) = CompressKnots(U);
            var cps = new (double, double, double)[Pw.Length];
            var ws = new double[Pw.Length];
            bool anyRational = false;
            for (int i = 0; i < Pw.Length; i++)
            {
                var p0 = Pw[i];
                // A zero homogeneous weight is read as 1 here instead of dividing by zero.
                double w = p0.W == 0 ? 1.0 : p0.W;
                cps[i] = (p0.X / w, p0.Y / w, p0.Z / w);
                ws[i] = w;
                if (Math.Abs(w - 1.0) > 1e-12) anyRational = true;
            }
            return new BSplineCurve(p, cps, knots, mults, false, anyRational, anyRational ? ws : null);
        }
        var A = Refine(a, Ua);
        var B = Refine(b, Ub);
        // Equal knot vectors with equal degree should give equal counts. Any mismatch is reported
        // as null.
        if (A.ControlPoints.Length != B.ControlPoints.Length) return null;
        return (A, B);
    }

    /// <summary>Trim a tensor-product NURBS surface to the parameter rectangle
    /// [<paramref name="u0"/>, <paramref name="u1"/>] × [<paramref name="v0"/>, <paramref name="v1"/>].
    /// First trims every row of the control net along u (as if each row were a B-spline curve), then
    /// — for the resulting net — every column along v. The result is a fresh (non-rational or rational
    /// per the input) surface with the requested rectangular domain.</summary>
    public static BSplineSurface? TrimSurface(BSplineSurface s, double u0, double u1, double v0, double v1)
    {
        if (s.UClosed || s.VClosed) return null;          // non-periodic faces only
        if (u1 <= u0 || v1 <= v0) return null;
        int nU = s.ControlPoints.GetLength(0), nV = s.ControlPoints.GetLength(1);
        bool rational = s.Rational && s.Weights != null;

        // Trim along u for each row vi.
        var rows = new BSplineCurve[nV];
        // Every row shares UKnots, so all rows are cut at the same knots and end up with the same
        // control count.
        for (int vi = 0; vi < nV; vi++)
        {
            var cps = new (double, double, double)[nU];
            var ws = rational ? new double[nU] : null;
            for (int ui = 0; ui < nU; ui++) { cps[ui] = s.ControlPoints[ui, vi]; if (ws != null) ws[ui] = s.Weights![ui, vi]; }
            var row = new BSplineCurve(s.UDegree, cps, s.UKnots, s.UMultiplicities, false, rational, ws);
            var trimmed = Trim(row, u0, u1);
            if (trimmed is null) return null;
            rows[vi] = trimmed;
        }

        // After trimming, every row should have the same number of control points. Read the new u-net.
        int newNu = rows[0].ControlPoints.Length;
        var columns = new BSplineCurve[newNu];
        for (int ui = 0; ui < newNu; ui++)
        {
            var cps = new (double, double, double)[nV];
            var ws = rational ? new double[nV] : null;
            for (int vi = 0; vi < nV; vi++) { cps[vi] = rows[vi].ControlPoints[ui]; if (ws != null) ws[vi] = rows[vi].Weights![ui]; }
            var col = new BSplineCurve(s.VDegree, cps, s.VKnots, s.VMultiplicities, false, rational, ws);
            var trimmed = Trim(col, v0, v1);
            if (trimmed is null) return null;
            columns[ui] = trimmed;
        }
        int newNv = columns[0].ControlPoints.Length;

        var P = new (double, double, double)[newNu, newNv];
        var W = rational ? new double[newNu, newNv] : null;
        for (int ui = 0; ui < newNu; ui++)
            for (int vi = 0; vi < newNv; vi++)
            {
                P[ui, vi] = columns[ui].ControlPoints[vi];
                if (W != null) W[ui, vi] = columns[ui].Weights![vi];
            }

        // The u knots come from any trimmed row and the v knots from any trimmed column, since
        // they are identical across rows and across columns.
        return new BSplineSurface(s.UDegree, s.VDegree, P, rows[0].Knots, columns[0].Knots,
            rows[0].Multiplicities, columns[0].Multiplicities, false, false, rational, W);
    }

    /// <summary>Trim the curve to the parameter range [<paramref name="u0"/>, <paramref name="u1"/>],
    /// inserting knots (Boehm/de Boor insertion) to introduce multiplicity-(p+1) knots at the new
    /// boundaries and then cutting away the outside spans. Both endpoints must lie within the curve's
    /// existing domain. Returns the trimmed curve (possibly rational) with its new domain re-indexed
    /// to its existing knot convention, or null if the request is degenerate or out of range.</summary>
    public static BSplineCurve? Trim(BSplineCurve src, double u0, double u1)
    {
        if (u1 <= u0) return null;
        int p = src.Degree;
        var Uf = ExpandKnots(src.Knots, src.Multiplicities);
        double curveStart = Uf[p];
        double curveEnd = Uf[Uf.Length - 1 - p];
        if (u0 < curveStart - 1e-9 || u1 > curveEnd + 1e-9) return null;
        // Clamp inside the live range.
        if (u0 < curveStart) u0 = curveStart;
        if (u1 > curveEnd) u1 = curveEnd;
        // If the requested cut is already a knot above/below the existing live range, snap.
        u0 = SnapToKnot(Uf, u0, 1e-9);
        u1 = SnapToKnot(Uf, u1, 1e-9);

        var Pw = BuildHomogeneous(src);
        // Insert each boundary u until its multiplicity reaches p+1.
        int target = p + 1;
        // Raising a cut to multiplicity p+1 splits the curve there without changing its shape.
        // This lets the spans outside the cut be dropped.
        while (CountMult(Uf, u0, 1e-9) < target) { var (U2, Pw2) = InsertOne(p, Uf, Pw, u0); Uf = U2; Pw = Pw2; }
        while (CountMult(Uf, u1, 1e-9) < target) { var (U2, Pw2) = InsertOne(p, Uf, Pw, u1); Uf = U2; Pw = Pw2; }

        // Slice: keep [first index of u0 .. last index of u1).
        int iStart = FirstIndexEqual(Uf, u0, 1e-9);
        int iEnd = LastIndexEqual(Uf, u1, 1e-9);
        if (iStart < 0 || iEnd <= iStart) return null;
        // The slice runs from the first copy of u0 to the last copy of u1 inclusive, so both ends
        // keep p+1 copies. The control count follows from knots = controls + p + 1.
        int newKnotsLen = iEnd - iStart + 1;          // +1 extra so that first knots[0]..last knots[newKnotsLen-1]
        int newCpLen = newKnotsLen - p - 1;
        if (newCpLen < 1) return null;
        if (iStart + newCpLen > Pw.Length) return null;
        var sliceU = new double[newKnotsLen]; Array.Copy(Uf, iStart, sliceU, 0, newKnotsLen);
        var sliceP = new Vec4[newCpLen]; Array.Copy(Pw, iStart, sliceP, 0, newCpLen);

        var (knotsOut, multsOut) = CompressKnots(sliceU);
        int check = 0; foreach (int m in multsOut) check += m;
        // Consistency check that the compressed multiplicities still describe exactly newCpLen
        // control points.
        if (check != newCpLen + p + 1) return null;

        var cpsOut = new (double, double, double)[newCpLen];
        var wsOut = new double[newCpLen];
        bool anyRational = false;
        for (int i = 0; i < newCpLen; i++)
        {
            var h = sliceP[i];
            double w = h.W;
            // A zero weight cannot be projected back to a point, so the trim fails.
            if (w == 0.0) return null;
            cpsOut[i] = (h.X / w, h.Y / w, h.Z / w);
            wsOut[i] = w;
            if (Math.Abs(w - 1.0) > 1e-12) anyRational = true;
        }

        // The output stays rational if the input was rational, even when every weight came out as
        // 1.
        bool rationalOut = src.Rational || anyRational;
        return new BSplineCurve(p, cpsOut, knotsOut, multsOut, false, rationalOut, rationalOut ? wsOut : null);
    }

    /// <summary>Parameter domain [u0,u1] of the live knots.</summary>
    public static (double u0, double u1) Domain(BSplineCurve bs)
    {
        var U = ExpandKnots(bs.Knots, bs.Multiplicities);
        return (U[bs.Degree], U[U.Length - 1 - bs.Degree]);
    }

    /// <summary>NURBS evaluation of a (possibly rational) B-spline at parameter t (de Boor's
    /// algorithm in homogeneous coordinates).</summary>
    public static (double x, double y, double z) Evaluate(BSplineCurve bs, double t)
    {
        int p = bs.Degree;
        var U = ExpandKnots(bs.Knots, bs.Multiplicities);
        var P = bs.ControlPoints;
        int n = P.Length;
        double uMin = U[p], uMax = U[U.Length - 1 - p];
        if (t < uMin) t = uMin;
        if (t > uMax) t = uMax;
        int span = p;
        // Spans are half-open [U[i], U[i+1]). The first match wins, which skips zero-length spans.
        for (int i = p; i < n; i++)
            if (t >= U[i] && t < U[i + 1]) { span = i; break; }
        // t at the domain end would match no half-open span, so it is assigned the last one.
        if (t >= uMax) span = n - 1;
        bool rat = bs.Rational && bs.Weights != null;
        var d = new Vec4[p + 1];
        for (int j = 0; j <= p; j++)
        {
            var src = P[span - p + j];
            double w = rat ? bs.Weights![span - p + j] : 1.0;
            d[j] = new Vec4(src.X * w, src.Y * w, src.Z * w, w);
        }
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int i = span - p + j;
                double den = U[i + p - r + 1] - U[i];
                // A zero-length knot interval gives a = 0 and keeps the left point, avoiding 0/0.
                double a = den == 0.0 ? 0.0 : (t - U[i]) / den;
                d[j] = new Vec4((1 - a) * d[j - 1].X + a * d[j].X, (1 - a) * d[j - 1].Y + a * d[j].Y, (1 - a) * d[j - 1].Z + a * d[j].Z, (1 - a) * d[j - 1].W + a * d[j].W);
            }
        var c = d[p];
        // Non-rational curves are evaluated with weight 1, so no division is needed.
        if (!rat || c.W == 0.0) return (c.X, c.Y, c.Z);
        return (c.X / c.W, c.Y / c.W, c.Z / c.W);
    }

    // ── Internals ───────────────────────────────────────────────────────────────

    private static double[] ExpandKnots(double[] knots, int[] mults)
    {
        int total = 0; foreach (int m in mults) total += m;
        var U = new double[total];
        int k = 0;
        for (int i = 0; i < knots.Length; i++) for (int j = 0; j < mults[i]; j++) U[k++] = knots[i];
        return U;
    }

    private static (double[] knots, int[] mults) CompressKnots(double[] U)
    {
        var knots = new List<double>();
        var mults = new List<int>();
        int i = 0;
        while (i < U.Length)
        {
            int j = i;
            while (j < U.Length && U[j] == U[i]) j++;
            knots.Add(U[i]);
            mults.Add(j - i);
            i = j;
        }
        return (knots.ToArray(), mults.ToArray());
    }

    private static Vec4[] BuildHomogeneous(BSplineCurve src)
    {
        var n = src.ControlPoints.Length;
        var Pw = new Vec4[n];
        for (int i = 0; i < n; i++)
        {
            double w = src.Weights != null ? src.Weights[i] : 1.0;
            var p = src.ControlPoints[i];
            Pw[i] = new Vec4(p.X * w, p.Y * w, p.Z * w, w);
        }
        return Pw;
    }

    /// <summary>One knot insertion (Algorithm A5.1) at parameter <paramref name="u"/> on a curve of
    /// degree <paramref name="p"/>. Returns a fresh (U, Pw) with one extra control point and one
    /// extra knot — sharing the same polynomial.</summary>
    private static (double[] U, Vec4[] Pw) InsertOne(int p, double[] U, Vec4[] Pw, double u)
    {
        int sp = FindSpan(U, u, p);
        int nOld = Pw.Length;
        var newPw = new Vec4[nOld + 1];
        // Points up to sp−p and from sp onward are unaffected by the insertion; only the p points
        // between are blended.
        for (int i = 0; i <= sp - p; i++) newPw[i] = Pw[i];
        for (int i = sp + 1; i <= nOld; i++) newPw[i] = Pw[i - 1];
        for (int i = sp - p + 1; i <= sp; i++)
        {
            double den = U[i + p] - U[i];
            double a = den == 0.0 ? 0.0 : (u - U[i]) / den;
            // Each new point is a convex blend of its two old neighbours, weighted by where u
            // falls in that point's knot interval.
            newPw[i] = Add(Scale(Pw[i - 1], 1.0 - a), Scale(Pw[i], a));
        }
        var newU = new double[U.Length + 1];
        Array.Copy(U, 0, newU, 0, sp + 1);
        newU[sp + 1] = u;
        Array.Copy(U, sp + 1, newU, sp + 2, U.Length - sp - 1);
        return (newU, newPw);
    }

    private static double SnapToKnot(double[] U, double u, double tol)
    {
        foreach (double k in U) if (Math.Abs(k - u) <= tol) return k;
        return u;
    }

    private static int CountMult(double[] U, double u, double tol)
    {
        // Counts every occurrence within tolerance, not just adjacent ones.
        int n = 0; for (int i = 0; i < U.Length; i++) if (Math.Abs(U[i] - u) <= tol) n++;
        return n;
    }

    private static int FindSpan(double[] U, double u, int p)
    {
        int n = U.Length - p - 2;
        // A value at or beyond the end belongs to the last span, matching Evaluate's end handling.
        if (u >= U[n + 1]) return n;
        if (u <= U[p]) return p;
        int lo = p, hi = n + 1, mid = (lo + hi) / 2;
        // Binary search for the half-open span containing u. The range checks above guarantee it
        // terminates.
        while (u < U[mid] || u >= U[mid + 1])
        { if (u < U[mid]) hi = mid; else lo = mid; mid = (lo + hi) / 2; }
        return mid;
    }

    private static Vec4 Add(Vec4 a, Vec4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    private static Vec4 Scale(Vec4 v, double s) => new(v.X * s, v.Y * s, v.Z * s, v.W * s);

    private static int FirstIndexEqual(double[] U, double u, double tol)
    {
        for (int i = 0; i < U.Length; i++) if (Math.Abs(U[i] - u) <= tol) return i;
        return -1;
    }

    private static int LastIndexEqual(double[] U, double u, double tol)
    {
        for (int i = U.Length - 1; i >= 0; i--) if (Math.Abs(U[i] - u) <= tol) return i;
        return -1;
    }
}

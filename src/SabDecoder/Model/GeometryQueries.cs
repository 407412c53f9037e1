using System.Runtime.CompilerServices;

namespace SabDecoder.Model;

/// <summary>
/// Evaluation: the analytic surfaces have closed-form point distance; swept/spun/
/// fitted splines have no closed-form projection, so those are sampled (with a local
/// refine) using only the spline's own evaluator.
/// </summary>
public static class GeometryQueries
{
    public static double? DistanceTo(this Surface s, Vec3 p, int splineSamples = 64)
    {
        switch (s)
        {
            case PlaneSurface pl:
                return Math.Abs(Vec3.Dot(p - pl.Root, pl.Normal.Normalized()));

            case SphereSurface sp:
                return Math.Abs((p - sp.Center).Length - Math.Abs(sp.Radius));

            case TorusSurface t:
            {
                Vec3 n = t.Normal.Normalized();
                Vec3 d = p - t.Center;
                double zz = Vec3.Dot(d, n);
                double rxy = (d - n * zz).Length;
                // Distance to the tube's centre circle minus the minor radius. For example, R=10,
                // r=2 and a point in the plane at distance 13 gives |3-2| = 1.
                return Math.Abs(Math.Sqrt((rxy - t.MajorRadius) * (rxy - t.MajorRadius) + zz * zz)
                    - Math.Abs(t.MinorRadius));
            }

            case ConeSurface c:
            {
                // Only a circular cross-section (ratio 1 within 1e-9) has this formula; elliptical
                // cones return null.
                if (Math.Abs(c.Ratio - 1) > 1e-9) return null; // elliptical cross-section: no closed form
                Vec3 ax = c.Axis.Normalized();
                Vec3 d = p - c.Center;
                double zz = Vec3.Dot(d, ax);
                double rad = (d - ax * zz).Length;
                double r = c.MajorAxis.Length;
                // For a true cone the radius grows by z·tan(half-angle). Both nappes are tried (that
                // radius, and its negative past the apex) and the smaller perpendicular distance,
                // scaled by cos, is kept.
                return c.IsCylinder
                    ? Math.Abs(rad - r)
                    : Math.Min(Math.Abs(rad - r - zz * c.SinAngle / c.CosAngle) * Math.Abs(c.CosAngle),
                               Math.Abs(rad + r + zz * c.SinAngle / c.CosAngle) * Math.Abs(c.CosAngle));
            }

            case SplineSurface sp:
            {
                // Without fitted knots there is no parameter range to sample, so the distance is
                // unknown.
                if (sp.Definition.Surface is not { } fitted) return null;

                // No closed-form projection: a coarse sample grid over the knot range,
                // then successively halved local search around the best.
                double u0 = fitted.UKnots[0], u1 = fitted.UKnots[^1];
                double v0 = fitted.VKnots[0], v1 = fitted.VKnots[^1];
                double best = double.MaxValue, bu = u0, bv = v0;
                for (int a = 0; a <= splineSamples; a++)
                    for (int b = 0; b <= splineSamples; b++)
                    {
                        double u = u0 + (u1 - u0) * a / splineSamples, v = v0 + (v1 - v0) * b / splineSamples;
                        // The null-forgiving operator assumes every (u,v) inside the knot range
                        // evaluates to a point.
                        double dd = (sp.EvaluatePoint(u, v)!.Value - p).Length;
                        if (dd < best) { best = dd; bu = u; bv = v; }
                    }

                double du = (u1 - u0) / splineSamples, dv = (v1 - v0) / splineSamples;
                // Each pass searches a 5×5 neighbourhood at half-steps around the best point, then
                // halves the step. Six passes shrink it by 64 from one grid cell.
                for (int pass = 0; pass < 6; pass++)
                {
                    double bu0 = bu, bv0 = bv;
                    for (int i = -2; i <= 2; i++)
                        for (int j = -2; j <= 2; j++)
                        {
                            double u = Math.Clamp(bu0 + du * i / 2, u0, u1), v = Math.Clamp(bv0 + dv * j / 2, v0, v1);
                            double dd = (sp.EvaluatePoint(u, v)!.Value - p).Length;
                            if (dd < best) { best = dd; bu = u; bv = v; }
                        }
                    du /= 2; dv /= 2;
                }
                return best;
            }
        }
        return null;
    }

    /// <summary>Shortest distance from a world point to a body's face surfaces
    /// (analytic exactly, spline surfaces by fit samples + refine).</summary>
    public static double? DistanceToWorldSurfaces(this Body body, Vec3 worldPoint, out Face? nearest)
        => Indexes.GetValue(body, b => new BodySurfaceIndex(b)).Nearest(worldPoint, out nearest);

    /// <summary>
    /// Keyed weakly by body, so each index is built once per body and is dropped together with the
    /// body.
    /// </summary>
    static readonly ConditionalWeakTable<Body, BodySurfaceIndex> Indexes = new();
}

/// <summary>A precomputed nearest-surface index for one body: analytic surfaces keep
/// their closed-form distance, spline surfaces are gridded once into world samples
/// with a padded bounding box. A query then skips whole faces by bounding box before
/// refining the best samples of the remaining ones.</summary>
public sealed class BodySurfaceIndex
{
    /// <summary>
    /// A 13×13 grid gives 169 evaluations per spline face, made once per body.
    /// </summary>
    const int GridSamples = 12; // evaluated per (u,v) per spline surface
    const int SeedsPerFace = 3; // best grid points to refine per spline face

    readonly List<(Face Face, Surface Surface)> _analytic = [];

    sealed class SplineEntry
    {
        public required Face Face { get; init; }
        public required SplineSurface Surface { get; init; }
        public required BSplineSurface Fitted { get; init; }
        public required Vec3[] Samples { get; init; } // laid out row-major, (GridSamples+1)^2
        public required Vec3 Min { get; init; }
        public required Vec3 Max { get; init; }
        public required double U0 { get; init; }
        public required double U1 { get; init; }
        public required double V0 { get; init; }
        public required double V1 { get; init; }
    }

    readonly List<SplineEntry> _spline = [];

    public BodySurfaceIndex(Body body)
    {
        foreach (Face face in body.Faces)
        {
            Surface? ws = face.WorldSurface;
            // Faces without a world surface take no part in any query.
            if (ws is null) continue;
            if (ws is SplineSurface sp && sp.Definition.Surface is { } fitted)
            {
                double u0 = fitted.UKnots[0], u1 = fitted.UKnots[^1];
                double v0 = fitted.VKnots[0], v1 = fitted.VKnots[^1];
                // The sample at (a, b) is stored at a·13 + b.
                Vec3[] samples = new Vec3[(GridSamples + 1) * (GridSamples + 1)];
                BoundingBox box = new();
                double maxStep = 0;
                for (int a = 0; a <= GridSamples; a++)
                    for (int b = 0; b <= GridSamples; b++)
                    {
                        Vec3 p = sp.EvaluatePoint(u0 + (u1 - u0) * a / GridSamples,
                            v0 + (v1 - v0) * b / GridSamples)!.Value;
                        samples[a * (GridSamples + 1) + b] = p;
                        box.Add(p);
                        // The largest neighbouring-sample distance pads the box, giving a
                        // surface-specific error allowance without a hand-tuned
                        // world-space constant.
                        if (b > 0) maxStep = Math.Max(maxStep,
                            (p - samples[a * (GridSamples + 1) + b - 1]).Length);
                        if (a > 0) maxStep = Math.Max(maxStep,
                            (p - samples[(a - 1) * (GridSamples + 1) + b]).Length);
                    }
                // Padding by the largest step means the box distance stays a lower bound even
                // where the surface bulges between samples.
                Vec3 pad = new(maxStep, maxStep, maxStep);
                _spline.Add(new SplineEntry
                {
                    Face = face,
                    Surface = sp,
                    Fitted = fitted,
                    Samples = samples,
                    Min = box.Min - pad,
                    Max = box.Max + pad,
                    U0 = u0,
                    U1 = u1,
                    V0 = v0,
                    V1 = v1,
                });
            }
            else _analytic.Add((face, ws));
        }
    }

    public int FaceCount => _analytic.Count + _spline.Count;

    public double? Nearest(Vec3 p, out Face? nearest)
    {
        nearest = null;
        double? best = null;

        // Analytic distances run first; they are cheap and give a bound that prunes spline faces.
        foreach ((Face face, Surface surface) in _analytic)
        {
            double? d = surface.DistanceTo(p);
            // Null distances (unsupported cones, splines without fitted data) never become the
            // nearest face.
            if (d is not null && (best is null || d < best)) { best = d; nearest = face; }
        }

        // Visit the most promising spline faces first, skipping any whose bounding box
        // cannot beat what the analytic faces already established.
        List<(double Lower, SplineEntry Entry)> ordered = new();
        foreach (SplineEntry entry in _spline)
        {
            double lower = BoxDistance(p, entry.Min, entry.Max);
            if (best is not null && lower >= best) continue;
            ordered.Add((lower, entry));
        }
        // Ascending order of the lower bound lets the loop below stop at the first box that cannot
        // win.
        ordered.Sort((a, b) => a.Lower.CompareTo(b.Lower));

        foreach ((double lower, SplineEntry entry) in ordered)
        {
            if (best is not null && lower >= best) break; // sorted: nothing closer remains
            double d = NearestOn(entry, p);
            if (best is null || d < best) { best = d; nearest = entry.Face; }
        }
        return best;
    }

    static double NearestOn(SplineEntry e, Vec3 p)
    {
        // Seed with the few best samples, then refine inside each one's cell.
        int gs = GridSamples + 1;
        // Keeps the three nearest sample indexes in ascending distance, an insertion-sorted list
        // with -1 for an empty slot.
        Span<int> order = stackalloc int[SeedsPerFace];
        Span<double> orderD = stackalloc double[SeedsPerFace];
        for (int i = 0; i < SeedsPerFace; i++) { order[i] = -1; orderD[i] = double.MaxValue; }
        for (int i = 0; i < e.Samples.Length; i++)
        {
            double d = (e.Samples[i] - p).Length;
            for (int k = 0; k < SeedsPerFace; k++)
                if (d < orderD[k])
                {
                    // Shifts the worse entries down by one slot, so the entry in the last slot
                    // drops out.
                    for (int j = SeedsPerFace - 1; j > k; j--) { orderD[j] = orderD[j - 1]; order[j] = order[j - 1]; }
                    orderD[k] = d; order[k] = i;
                    break;
                }
        }

        // Starts from the best sample distance, so refinement can only lower the result.
        double best = orderD[0];
        double du = (e.U1 - e.U0) / GridSamples, dv = (e.V1 - e.V0) / GridSamples;
        foreach (int idx in order)
        {
            // A slot stays -1 only if there are fewer samples than seeds.
            if (idx < 0) continue;
            // The row-major index is decoded back to parameters: the row gives u and the column
            // gives v.
            double u = e.U0 + du * (idx / gs), v = e.V0 + dv * (idx % gs);
            double su = du, sv = dv;

            // Eight halvings take the step from one cell down to 1/256 of a cell. The best value
            // is shared across seeds, so a seed only moves when it beats every earlier one.
            for (int pass = 0; pass < 8; pass++)
            {
                double u0 = u, v0 = v;
                for (int i = -2; i <= 2; i++)
                    for (int j = -2; j <= 2; j++)
                    {
                        if (i == 0 && j == 0) continue;
                        double uu = Math.Clamp(u0 + su * i / 2, e.U0, e.U1);
                        double vv = Math.Clamp(v0 + sv * j / 2, e.V0, e.V1);
                        double d = (e.Surface.EvaluatePoint(uu, vv)!.Value - p).Length;
                        if (d < best) { best = d; u = uu; v = vv; }
                    }
                su /= 2; sv /= 2;
            }
        }
        return best;
    }

    /// <summary>
    /// Euclidean distance to an axis-aligned box, zero when p is inside. For example, p=(3,0,0) and
    /// a box from (0,0,0) to (1,1,1) gives 2.
    /// </summary>
    static double BoxDistance(Vec3 p, Vec3 min, Vec3 max)
    {
        double dx = Math.Max(0, Math.Max(min.X - p.X, p.X - max.X));
        double dy = Math.Max(0, Math.Max(min.Y - p.Y, p.Y - max.Y));
        double dz = Math.Max(0, Math.Max(min.Z - p.Z, p.Z - max.Z));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}

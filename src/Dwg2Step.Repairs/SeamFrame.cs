using Dwg2Step.Core;
using Dwg2Step.Structure;
using Dwg2Step.CurveMaths;

namespace Dwg2Step.Repairs;

// SeamFrame: the angle coordinate about the axis of a periodic surface. It finds where a
// loop crosses a seam line at a given angle and splits the crossing edge there.
public sealed class SeamFrame
{
    readonly (double,double,double) _o, _z, _x, _y;
    // major radius for torus surfaces: when set, U is the angle about the tube rather
    // than the angle about the axis.
    readonly double? _tubeR;

    public (double,double,double) Origin => _o;

    public SeamFrame(AxisPlacement a, double? tubeMajorRadius = null)
    {
        _o = a.Origin;
        _z = Norm(a.Axis);
        var rd = a.RefDir; var d = Dot(rd, _z);
        // RefDir has its component along the axis removed, so x is perpendicular to z even when
        // RefDir is not.
        _x = Norm((rd.Item1 - d * _z.Item1, rd.Item2 - d * _z.Item2, rd.Item3 - d * _z.Item3));
        // y = z × x, a right-handed frame, so angles increase anticlockwise seen from the tip of
        // the axis.
        _y = (_z.Item2 * _x.Item3 - _z.Item3 * _x.Item2, _z.Item3 * _x.Item1 - _z.Item1 * _x.Item3, _z.Item1 * _x.Item2 - _z.Item2 * _x.Item1);
        _tubeR = tubeMajorRadius;
    }

    // point on the circle of the given radius about centre c, at angle u
    public (double,double,double) MajorPoint(double u, double radius, (double,double,double) c) =>
        (c.Item1 + radius * (Math.Cos(u) * _x.Item1 + Math.Sin(u) * _y.Item1),
         c.Item2 + radius * (Math.Cos(u) * _x.Item2 + Math.Sin(u) * _y.Item2),
         c.Item3 + radius * (Math.Cos(u) * _x.Item3 + Math.Sin(u) * _y.Item3));

    // put a point onto the seam generator at angle u, keeping its height and its distance
    // from the axis.
    public (double,double,double) SnapToSeam((double,double,double) p, double u)
    {
        var v = (p.Item1 - _o.Item1, p.Item2 - _o.Item2, p.Item3 - _o.Item3);
        var h = Dot(v, _z);
        var rv = (v.Item1 - h * _z.Item1, v.Item2 - h * _z.Item2, v.Item3 - h * _z.Item3);
        var r = Math.Sqrt(Dot(rv, rv));
        // A point on the axis has no angle and is returned unchanged.
        if (r < 1e-12) return p;
        var cu = Math.Cos(u); var su = Math.Sin(u);
        return (_o.Item1 + r * (cu * _x.Item1 + su * _y.Item1) + h * _z.Item1,
                _o.Item2 + r * (cu * _x.Item2 + su * _y.Item2) + h * _z.Item2,
                _o.Item3 + r * (cu * _x.Item3 + su * _y.Item3) + h * _z.Item3);
    }

    // sibling of SnapToSeam for a torus of major radius R: keeps the point's angle about the
    // axis and its distance from the centre circle, and puts it at tube angle v.
    public (double,double,double) SnapToTube((double,double,double) p, double v, double R)
    {
        var d = (p.Item1 - _o.Item1, p.Item2 - _o.Item2, p.Item3 - _o.Item3);
        var px = Dot(d, _x); var py = Dot(d, _y); var pz = Dot(d, _z);
        var q = Math.Sqrt(px * px + py * py);
        var r = Math.Sqrt((q - R) * (q - R) + pz * pz);
        double cx, cy;
        // A point on the axis has no direction about it, so the x direction is used.
        if (q < 1e-12) { cx = 1; cy = 0; }
        else { cx = px / q; cy = py / q; }
        var w = R + r * Math.Cos(v); var h = r * Math.Sin(v);
        return (_o.Item1 + w * (cx * _x.Item1 + cy * _y.Item1) + h * _z.Item1,
                _o.Item2 + w * (cx * _x.Item2 + cy * _y.Item2) + h * _z.Item2,
                _o.Item3 + w * (cx * _x.Item3 + cy * _y.Item3) + h * _z.Item3);
    }

    /// <summary>
    /// The angle about the axis, even on a torus; U gives the tube angle there.
    /// </summary>
    public double MajorU((double,double,double) p)
    {
        var v = (p.Item1 - _o.Item1, p.Item2 - _o.Item2, p.Item3 - _o.Item3);
        return Math.Atan2(Dot(v, _y), Dot(v, _x));
    }

    public (double,double,double) AxisDir => _z;

    static double Dot((double,double,double) a, (double,double,double) b) => a.Item1*b.Item1+a.Item2*b.Item2+a.Item3*b.Item3;
    /// <summary>
    /// A near-zero vector falls back to the unit z direction instead of dividing by zero.
    /// </summary>
    static (double,double,double) Norm((double,double,double) v){ var n=Math.Sqrt(Dot(v,v)); return n<1e-15?(0,0,1):(v.Item1/n,v.Item2/n,v.Item3/n);}

    // how far out along the surface axis a point is (for cylinders, cones, planes)
    public double Height((double,double,double) p) => Dot((p.Item1-_o.Item1,p.Item2-_o.Item2,p.Item3-_o.Item3), _z);

    /// <summary>
    /// Angle in (-π, π], measured from x towards y.
    /// </summary>
    public double U((double,double,double) p)
    {
        var v = (p.Item1-_o.Item1, p.Item2-_o.Item2, p.Item3-_o.Item3);
        // on a torus the seam wraps the tube, so the angle is taken about the tube:
        // atan2(height, distance from axis - R).
        if (_tubeR is double R)
        {
            var px = Dot(v,_x); var py = Dot(v,_y); var pz = Dot(v,_z);
            return Math.Atan2(pz, Math.Sqrt(px*px+py*py) - R);
        }
        return Math.Atan2(Dot(v,_y), Dot(v,_x));
    }

    // whether two successive angle differences cross zero: opposite signs, or leaving zero
    public static bool Crosses(double a, double b) =>
        a*b < 0 || (Math.Abs(a) < 1e-12 && Math.Abs(b) >= 1e-12);

    /// <summary>
    /// Result lies in (-π, π]; C# % keeps the dividend's sign, so both ends are corrected. Example:
    /// Wrap(3π/2) = -π/2 and Wrap(-π) = π.
    /// </summary>
    public static double Wrap(double a) { a %= 2*Math.PI; if (a <= -Math.PI) a += 2*Math.PI; if (a > Math.PI) a -= 2*Math.PI; return a; }

    // sample an edge's 3D curve in the direction it is traversed in its loop; null for a
    // curve kind that cannot be sampled.
    //
    // emitterConvention: a closed circle or ellipse edge runs a full turn, and with this set
    // its direction also flips when the edge is ParamReversed.
    public static List<(double,double,double)>? Trace(IEdge e, Orientation sense) => Trace(e, sense, false);
    public static List<(double,double,double)>? Trace(IEdge e, Orientation sense, bool emitterConvention)
    {
        var pts = new List<(double,double,double)>();
        var p0 = sense == Orientation.Forward ? e.Start.Point : e.End.Point;
        var p1 = sense == Orientation.Forward ? e.End.Point : e.Start.Point;
        switch (e.Curve)
        {
            case LineCurve: pts.Add(p0); pts.Add(p1); break;
            case CircleCurve or EllipseCurve:
                var ax = e.Curve is CircleCurve cc ? cc.Axis : ((EllipseCurve)e.Curve).Axis;
                double a1 = e.Curve is CircleCurve c0 ? c0.Radius : ((EllipseCurve)e.Curve).SemiAxis1, b1 = e.Curve is CircleCurve c1 ? c1.Radius : ((EllipseCurve)e.Curve).SemiAxis2;
                var f = new SeamFrame(ax);
                // Dividing by b1 and a1 gives the ellipse parameter, not the polar angle; the two
                // differ unless a1 equals b1.
                double t0 = Math.Atan2(Dot((p0.Item1-ax.Origin.Item1, p0.Item2-ax.Origin.Item2, p0.Item3-ax.Origin.Item3), f._y)/b1,
                                       Dot((p0.Item1-ax.Origin.Item1, p0.Item2-ax.Origin.Item2, p0.Item3-ax.Origin.Item3), f._x)/a1);
                // the sweep between distinct endpoints is taken as the shorter way round
                double sweep = Wrap(Math.Atan2(Dot((p1.Item1-ax.Origin.Item1, p1.Item2-ax.Origin.Item2, p1.Item3-ax.Origin.Item3), f._y)/b1,
                                               Dot((p1.Item1-ax.Origin.Item1, p1.Item2-ax.Origin.Item2, p1.Item3-ax.Origin.Item3), f._x)/a1) - t0);
                // A half turn is either way round: its direction comes from the edge's parameter sense.
                if (Math.Abs(Math.Abs(sweep) - Math.PI) < 1e-6) sweep = e.ParamReversed == (sense == Orientation.Forward) ? -Math.PI : Math.PI;
                // Coincident endpoints mean a closed edge, whose shorter-way sweep would be zero,
                // so a full turn is used instead.
                if (Dist(p0, p1) < 1e-9)
                {
                    bool fwd = sense == Orientation.Forward;
                    if (emitterConvention && e.ParamReversed) fwd = !fwd;
                    sweep = fwd ? 2*Math.PI : -2*Math.PI;
                }
                // 13 samples over at most a full turn leave at most π/6 between samples, so the
                // wrapped angle steps in Winding stay under half a turn.
                for (int i = 0; i <= 12; i++){ double u = t0 + sweep*i/12; pts.Add((ax.Origin.Item1 + a1*Math.Cos(u)*f._x.Item1 + b1*Math.Sin(u)*f._y.Item1, ax.Origin.Item2 + a1*Math.Cos(u)*f._x.Item2 + b1*Math.Sin(u)*f._y.Item2, ax.Origin.Item3 + a1*Math.Cos(u)*f._x.Item3 + b1*Math.Sin(u)*f._y.Item3)); }
                break;
            case BSplineCurve bs:
                if (!EdgeRange(bs, e, out double lo, out double hi)) return null;
                if (sense == Orientation.Reversed) (lo, hi) = (hi, lo);
                var (tmin, tmax) = Nurbs.Domain(bs);
                double period = tmax - tmin;
                for (int i = 0; i <= 24; i++)
                {
                    // On a closed spline a span shifted by a period is folded back into the domain
                    // before evaluation.
                    double t = lo + (hi - lo) * i / 24; if (bs.Closed) { while (t > tmax) t -= period; while (t < tmin) t += period; }
                    pts.Add(Nurbs.Evaluate(bs, t));
                }
                break;
            default: return null;
        }
        return pts;
    }

    public static double Dist((double,double,double) a, (double,double,double) b) => Math.Sqrt((a.Item1-b.Item1)*(a.Item1-b.Item1) + (a.Item2-b.Item2)*(a.Item2-b.Item2) + (a.Item3-b.Item3)*(a.Item3-b.Item3));

    // The parameter span of an edge on its spline: the edge's stored range where it belongs
    // to this curve, the whole domain where its ends meet the vertices, otherwise the
    // vertices projected onto the curve. On a closed curve the end is moved by a period so
    // the span runs the way ParamReversed says; on an open one a span running the wrong way
    // is refused.
    public static bool EdgeRange(BSplineCurve bs, IEdge e, out double ta, out double tb)
    {
        // A stored range is used only when it refers to this very curve instance.
        if (e is EdgeImpl ei && ei.SabRange is (double ra, double rb) && ReferenceEquals(ei.Curve, bs)) { ta = ra; tb = rb; return true; }
        var (tmin, tmax) = Nurbs.Domain(bs);
        ta = tmin; tb = tmax;
        var p = Nurbs.Evaluate(bs, tmin);
        var q = Nurbs.Evaluate(bs, tmax);
        // either pairing of the domain ends with the edge's vertices counts as the edge's
        // own range; where the vertices coincide, ParamReversed picks the pairing.
        if (Dist(p, e.Start.Point) < 1e-4 && Dist(q, e.End.Point) < 1e-4 && !(e.ParamReversed && Dist(e.Start.Point, e.End.Point) < 1e-9)) return true;
        if (Dist(p, e.End.Point) < 1e-4 && Dist(q, e.Start.Point) < 1e-4) { ta = tmax; tb = tmin; return true; }
        double ka = Project(e.Start.Point, bs, tmin, tmax), kb = Project(e.End.Point, bs, tmin, tmax);
        // A vertex 0.01 or more from the curve has no parameter, and the range is refused.
        if (double.IsNaN(ka) || double.IsNaN(kb)) return false;
        // a whole-period closing edge (start == end) has no geometric displacement for
        // the parameters to make up: the direction rides on ParamReversed alone.
        if (bs.Closed && Dist(e.Start.Point, e.End.Point) < 1e-9) { ta = ka; tb = e.ParamReversed ? ka - (tmax - tmin) : ka + (tmax - tmin); return true; }
        // A span running against ParamReversed is extended by one period on a closed curve; an
        // open curve cannot wrap, so the edge is refused.
        if (!e.ParamReversed && kb < ka) { if (!bs.Closed) return false; kb += (tmax - tmin); }
        if (e.ParamReversed && kb > ka) { if (!bs.Closed) return false; kb -= (tmax - tmin); }
        ta = ka; tb = kb; return true;
    }

    // parameter of the curve point nearest q: a coarse scan of the domain, then a
    // golden-section refinement around the best sample. NaN when that point is 0.01 or
    // more away from q.
    static double Project((double,double,double) q, BSplineCurve bs, double tmin, double tmax)
    {
        double best = tmin, bestD = double.MaxValue;
        // 257 evenly spaced samples; the refinement below brackets one step either side of the
        // best one, clamped to the domain.
        for (int i = 0; i <= 256; i++)
        {
            double t = tmin + (tmax - tmin) * i / 256;
            double d = Dist(Nurbs.Evaluate(bs, t), q);
            if (d < bestD) { bestD = d; best = t; }
        }
        double step = (tmax - tmin) / 256;
        double lo = Math.Max(tmin, best - step), hi = Math.Min(tmax, best + step);
        // 40 golden-section steps shrink the two-step bracket by 0.618^40, roughly 4e-9 of its
        // width.
        for (int i = 0; i < 40; i++)
        {
            double s = lo + (hi - lo) * 0.382, t = lo + (hi - lo) * 0.618;
            if (Dist(Nurbs.Evaluate(bs, s), q) < Dist(Nurbs.Evaluate(bs, t), q)) hi = t; else lo = s;
        }
        best = (lo + hi) / 2;
        double miss = Dist(Nurbs.Evaluate(bs, best), q);
        if (miss >= 0.01 && Environment.GetEnvironmentVariable("DWG2STEP_FACE_DEBUG") != null)
            Console.Error.WriteLine($"SEAMDBG     projection miss: vertex {q} nearest curve point {Nurbs.Evaluate(bs, best)} dist={miss:G4} dom=[{tmin:G6},{tmax:G6}] ncp={bs.ControlPoints.Length} deg={bs.Degree} closed={bs.Closed}");
        return miss < 0.01 ? best : double.NaN;
    }

    // The span of angle a loop occupies: everything but the largest gap between adjacent
    // sampled angles, as (start, end). Null when nothing is sampled or there is no gap.
    public (double, double)? USpan(LoopImpl l)
    {
        var us = new List<double>();
        for (int i = 0; i < l.Edges.Count; i++)
        {
            var tr = Trace(l.Edges[i], l.Senses[i]);
            // A null trace means a curve kind Trace cannot sample.
            if (tr == null)
            {
                // an edge that cannot be traced is sampled by its control polygon instead -
                // whole and untrimmed, so a conservative enclosure - and without one the
                // span is refused.
                if (l.Edges[i].Curve is not BSplineCurve b0) return null;
                foreach (var cp in b0.ControlPoints) us.Add(U(cp));
                continue;
            }
            foreach (var pt in tr) us.Add(U(pt));
        }
        if (us.Count == 0) return null;
        us.Sort();
        double best = -1; int gap = -1;
        // Gaps are cyclic: the last angle is compared with the first, and a negative wrapped
        // difference is taken the long way round.
        for (int j = 0; j < us.Count; j++)
        {
            double d = Wrap(us[(j+1)%us.Count] - us[j]);
            if (d < 0) d += 2*Math.PI;
            if (d > best) { best = d; gap = j; }
        }
        // A single sample, or all samples at one angle, leaves no gap.
        if (best <= 1e-9) return null;
        // The span starts just after the largest gap and ends just before it. Example: samples -3
        // and 3 give gaps of about 6.0 and 0.28, so the span is (3, -3), running through π.
        return (us[(gap+1)%us.Count], us[gap]);
    }

    // How many whole turns the loop makes about the axis: +1 anticlockwise, -1 clockwise.
    // Null when an edge cannot be traced.
    public int? Winding(LoopImpl l, Action<string>? dbg = null, bool emitterConvention = false)
    {
        double total = 0;
        for (int i = 0; i < l.Edges.Count; i++)
        {
            var tr = Trace(l.Edges[i], l.Senses[i], emitterConvention);
            if (tr == null) { dbg?.Invoke($"SEAMDBG   untraceable edge {i}: {l.Edges[i].Curve.GetType().Name} start={l.Edges[i].Start.Point} end={l.Edges[i].End.Point}"); return null; }
            // Each sample step is assumed to be less than half a turn, so its wrapped difference
            // is the true change in angle.
            for (int j = 1; j < tr.Count; j++) total += Wrap(U(tr[j]) - U(tr[j-1]));
        }
        // Rounding absorbs the sampling error in the total; a loop that does not go round the axis
        // gives 0.
        return (int)Math.Round(total / (2*Math.PI));
    }

    // Is there a generator line at angle u0: a straight edge whose ends are both on it?
    public bool HasGeneratorAt(LoopImpl l, double u0)
    {
        foreach (var e in l.Edges)
        {
            if (e.Curve is not LineCurve) continue;
            if (Math.Abs(Wrap(U(e.Start.Point) - u0)) > 1e-6) continue;
            if (Math.Abs(Wrap(U(e.End.Point) - u0)) > 1e-6) continue;
            // Both ends must lie on the line at distinct heights; an edge whose ends share a
            // height is not a generator.
            if (Math.Abs(Height(e.Start.Point) - Height(e.End.Point)) > 1e-9) return true;
        }
        return false;
    }

    // The loop vertex that actually lies at angle u0, if any.
    public int FindVertexAt(LoopImpl l, double u0)
    {
        for (int i = 0; i < l.Edges.Count; i++)
        {
            // The returned index is that of the edge ending at the vertex in loop direction; -1
            // when none matches.
            var v = l.Senses[i] == Orientation.Forward ? l.Edges[i].End : l.Edges[i].Start;
            if (Math.Abs(Wrap(U(v.Point) - u0)) < 1e-6) return i;
        }
        return -1;
    }

    // How often the loop crosses the line at angle u0: sign changes of the angle difference
    // between successive samples, counted only within a quarter turn of the line so the
    // jump on the opposite side is not taken for a crossing. -1 when an edge cannot be
    // traced.
    public int Crossings(LoopImpl l, double u0)
    {
        int n = 0;
        double? prev = null;
        for (int i = 0; i < l.Edges.Count; i++)
        {
            var tr = Trace(l.Edges[i], l.Senses[i]);
            if (tr == null) return -1;
            foreach (var pt in tr)
            {
                double du = Wrap(U(pt) - u0);
                // Samples within 1e-9 of the line are snapped to zero, so that Crosses counts them
                // once.
                if (Math.Abs(du) < 1e-9) du = 0;
                // prev is carried across edges, so a crossing at a vertex shared by two edges is
                // still found.
                if (prev != null)
                {
                    // A wrap from near +π to near -π lies on the opposite side of the axis and is
                    // excluded here.
                    if (Math.Abs(prev.Value) < Math.PI/2 && Math.Abs(du) < Math.PI/2 && Crosses(prev.Value, du)) n++;
                }
                prev = du;
            }
        }
        return n;
    }

    // The first edge other than a line that crosses the line at angle u0, its index in the
    // loop, and its kind.
    public (IEdge? curve, int index, int kind) FindCrossing(LoopImpl l, double u0)
    {
        for (int i = 0; i < l.Edges.Count; i++)
        {
            var e = l.Edges[i];
            if (e.Curve is LineCurve) continue;
            var tr = Trace(e, l.Senses[i]);
            if (tr == null) continue;
            for (int k = 1; k < tr.Count; k++)
            {
                double a = Wrap(U(tr[k-1]) - u0), b = Wrap(U(tr[k]) - u0);
                if (Math.Abs(a) < Math.PI/2 && Math.Abs(b) < Math.PI/2 && Crosses(a, b))
                    return (e, i, e.Curve is BSplineCurve ? 2 : 1);
            }
        }
        // Lines are skipped: only circle, ellipse and spline edges are reported. Edges that cannot
        // be traced are passed over.
        return (null, -1, 0);   // kind: 0 none, 1 circle or ellipse, 2 spline
    }

    // Split an edge that crosses the line at angle u0 there. Returns the pieces in order,
    // the original vertices at the two ends; mid is the new vertex on the line.
    public IEdge[]? SplitAt(IEdge e, double u0, out IVertex? mid)
    {
        mid = null;
        bool rev = e.ParamReversed;
        switch (e.Curve)
        {
            case CircleCurve or EllipseCurve:
            {
                // locate the crossing by sampling, then bisect between brackets
                var pts = Trace(e, Orientation.Forward);
                if (pts == null) return null;
                int br = -1;
                for (int i = 1; i < pts.Count; i++)
                {
                    double a = Wrap(U(pts[i-1]) - u0), b = Wrap(U(pts[i]) - u0);
                    if (Math.Abs(a) < Math.PI/2 && Math.Abs(b) < Math.PI/2 && Crosses(a, b)) { br = i; break; }
                }
                if (br < 0) return null;
                var ax = e.Curve is CircleCurve cc ? cc.Axis : ((EllipseCurve)e.Curve).Axis;
                double a1 = e.Curve is CircleCurve c0 ? c0.Radius : ((EllipseCurve)e.Curve).SemiAxis1, b1 = e.Curve is CircleCurve c1 ? c1.Radius : ((EllipseCurve)e.Curve).SemiAxis2;
                var fr = new SeamFrame(ax);
                double ang((double,double,double) q) { var d = (q.Item1-ax.Origin.Item1, q.Item2-ax.Origin.Item2, q.Item3-ax.Origin.Item3); return Math.Atan2(Dot(d, fr._y)/b1, Dot(d, fr._x)/a1); }
                (double,double,double) p(double t) => (ax.Origin.Item1 + a1*Math.Cos(t)*fr._x.Item1 + b1*Math.Sin(t)*fr._y.Item1, ax.Origin.Item2 + a1*Math.Cos(t)*fr._x.Item2 + b1*Math.Sin(t)*fr._y.Item2, ax.Origin.Item3 + a1*Math.Cos(t)*fr._x.Item3 + b1*Math.Sin(t)*fr._y.Item3);
                // tb is ta plus a wrapped difference, so the bisection bracket never straddles the
                // ±π jump of atan2.
                double ta = ang(pts[br-1]), tb = ta + Wrap(ang(pts[br]) - ta);
                double sa = Wrap(U(p(ta)) - u0);
                // 60 halvings shrink the bracket by 2^-60; sa*sm <= 0 keeps the sign change inside
                // [ta, tb].
                for (int i = 0; i < 60; i++) { double m = (ta + tb)/2, sm = Wrap(U(p(m)) - u0); if (sa*sm <= 0) tb = m; else { ta = m; sa = sm; } }
                // The bisected point is only close to the line, so it is snapped onto it exactly;
                // on a torus it is snapped in tube angle instead.
                var midPoint = _tubeR is double rr ? SnapToTube(p((ta+tb)/2), u0, rr) : SnapToSeam(p((ta+tb)/2), u0);
                mid = new VertexImpl(midPoint, -1);

                // the sweep follows the edge's own direction: between distinct vertices the
                // shorter way round, and a closed edge a full turn, backward when the edge
                // is ParamReversed.
                double ts = ang(e.Start.Point), es = Dist(e.Start.Point, e.End.Point) < 1e-9
                    ? (rev ? -2*Math.PI : 2*Math.PI)
                    : Wrap(ang(e.End.Point) - ts);
                // mp is forced to the same sign as the sweep es, so the split point is measured
                // along the edge's own direction rather than the shorter way from the start.
                double mp = Wrap(ang(midPoint) - ts);
                if (es > 0 && mp < 0) mp += 2*Math.PI;
                if (es < 0 && mp > 0) mp -= 2*Math.PI;
                double ml = es - mp;
                var vs = new List<IVertex> { e.Start };
                // a piece longer than half a turn gets an extra vertex at its middle, so
                // no piece spans more than half a turn.
                if (Math.Abs(mp) > Math.PI + 1e-9) vs.Add(new VertexImpl(p(ts + mp/2), -1));
                vs.Add(mid);
                if (Math.Abs(ml) > Math.PI + 1e-9) vs.Add(new VertexImpl(p(ts + mp + ml/2), -1));
                vs.Add(e.End);
                var parts = new IEdge[vs.Count - 1];
                // Every piece shares the original curve and ParamReversed, with vertices in the
                // order start, optional middle, mid, optional middle, end.
                for (int i = 0; i < parts.Length; i++) parts[i] = new EdgeImpl(e.Curve, vs[i], vs[i+1]) { ParamReversed = rev };
                return parts;
            }
            case BSplineCurve bs:
            {
                if (!EdgeRange(bs, e, out double ta, out double tb)) return null;
                var (tmin, tmax) = Nurbs.Domain(bs);
                double period = tmax - tmin;
                double Cl(double t) { if (bs.Closed) { while (t > tmax) t -= period; while (t < tmin) t += period; } return t; }
                double A = ta, B = tb;
                bool found = false;
                // The 64 samples run from ta towards tb even when tb < ta, following the edge
                // along its parameter.
                double prevDu = Wrap(U(Nurbs.Evaluate(bs, Cl(ta))) - u0);
                for (int i = 1; i <= 64; i++)
                {
                    double m = ta + (tb - ta)*i/64;
                    double du = Wrap(U(Nurbs.Evaluate(bs, Cl(m))) - u0);
                    if (Math.Abs(prevDu) < Math.PI/2 && Math.Abs(du) < Math.PI/2 && Crosses(prevDu, du)) { A = ta + (tb - ta)*(i-1)/64; B = m; found = true; break; }
                    prevDu = du;
                }
                if (!found) return null;
                double sa = Wrap(U(Nurbs.Evaluate(bs, Cl(A))) - u0);
                for (int i = 0; i < 60; i++){ double m = (A+B)/2; double sm = Wrap(U(Nurbs.Evaluate(bs, Cl(m))) - u0); if (sa*sm <= 0) B = m; else { A = m; sa = sm; } }
                double tm = (A+B)/2;
                // a span that leaves the curve's own domain cannot be trimmed
                double lo = Math.Min(ta, tb), hi = Math.Max(ta, tb);
                // Trim needs parameters within the curve's own domain; a span shifted by a period
                // falls outside it.
                if (lo < tmin - 1e-12 || hi > tmax + 1e-12) return null;
                // Nurbs.Trim returns null where the span cannot be cut; then the split
                // cannot be built.
                var first = Nurbs.Trim(bs, lo, tm);
                var second = Nurbs.Trim(bs, tm, hi);
                if (first == null || second == null) return null;
                mid = new VertexImpl(Nurbs.Evaluate(bs, tm), -1);
                // order the parts by the direction the edge runs along the parameter: an
                // edge running backward starts on the upper part.
                bool rising = tb > ta;
                BSplineCurve lower, higher;
                if (rising) { lower = first; higher = second; }
                else { lower = second; higher = first; }
                return new IEdge[]
                {
                    new EdgeImpl(lower, e.Start, mid) { ParamReversed = !rising },
                    new EdgeImpl(higher, mid, e.End) { ParamReversed = !rising },
                };
            }
            default: return null;
        }
    }
}

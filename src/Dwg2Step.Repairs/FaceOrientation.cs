namespace Dwg2Step.Repairs
{
    using System.Linq;
    using Dwg2Step.Core;
    using Dwg2Step.Structure;

    /// <summary>
    /// Settles orientation and surface questions on curved faces. Cones are moved onto their
    /// rim circle. The loop orientations of sphere, cylinder and cone faces come from their
    /// winding or their area in the parameter plane of <see cref="SeamFrame"/>. Spindle torus
    /// caps are rebuilt as surfaces of revolution.
    /// </summary>
    public sealed class FaceOrientation
    {
        private readonly RepairContext _ctx;

        public FaceOrientation(RepairContext ctx) => _ctx = ctx;

        /// <summary>
        /// Re-anchors each cone whose face has exactly one circle edge centred on the cone
        /// axis. When the cone's radius at the height of that circle misses the circle's
        /// radius by a small amount, the surface is rebuilt with its origin at the circle's
        /// centre and the circle's radius.
        /// </summary>
        public void ReconcileConeTips()
        {
            // Any value of DWG2STEP_HEAL_VERBOSE, even an empty one, enables one trace line per
            // cone.
            bool dbg = System.Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null;
            int fixedCount = 0;
            foreach (var f in _ctx.Faces)
            {
                if (f.Surface is not ConicalSurface cone) continue;
                var raw = cone.Axis.Axis;
                double rl = System.Math.Sqrt(raw.Item1 * raw.Item1 + raw.Item2 * raw.Item2 + raw.Item3 * raw.Item3);
                // Skipped are a zero axis, a semi-angle under 1e-6 that is nearly a cylinder, and
                // a semi-angle past π/2.
                if (rl < 1e-15 || cone.SemiAngle < 1e-6 || cone.SemiAngle > System.Math.PI / 2) continue;
                var axis = (raw.Item1 / rl, raw.Item2 / rl, raw.Item3 / rl);
                CircleCurve rim = null; int rims = 0;
                foreach (var l in f.Loops)
                {
                    if (l is not LoopImpl li) continue;
                    foreach (var e in li.Edges)
                    {
                        if (e.Curve is not CircleCurve c) continue;
                        var d = asub(c.Axis.Origin, cone.Axis.Origin);
                        double h = d.Item1 * axis.Item1 + d.Item2 * axis.Item2 + d.Item3 * axis.Item3;
                        var perp = asub(d, ascale(axis, h));
                        // The circle's centre must lie within 1e-4 of the cone axis, since 1e-8 is
                        // a squared distance.
                        if (perp.Item1 * perp.Item1 + perp.Item2 * perp.Item2 + perp.Item3 * perp.Item3 <= 1e-8)
                        { rims++; rim = c; }
                    }
                }
                // With no rim or several rims, the cone is left as it is.
                if (rims != 1 || rim == null) continue;
                var dr = asub(rim.Axis.Origin, cone.Axis.Origin);
                double height = dr.Item1 * axis.Item1 + dr.Item2 * axis.Item2 + dr.Item3 * axis.Item3;
                double tan = System.Math.Tan(cone.SemiAngle);
                // the radius at that height must be reproduced one way or the other
                double miss = System.Math.Abs(cone.Radius + height * tan - rim.Radius);
                double flip = System.Math.Abs(cone.Radius - height * tan - rim.Radius);
                double best = System.Math.Min(miss, flip);
                if (dbg)
                    _ctx.Warn($"TIPDBG cone semi={cone.SemiAngle * 180 / System.Math.PI:F1} coneR={cone.Radius:G6} rimR={rim.Radius:G6} h={height:G4} miss={best:G3}");
                // A miss under 1e-6 already fits, and one over 0.1 is taken as a different circle,
                // so only small absolute mismatches are repaired.
                if (best < 1e-6 || best > 0.1) continue;
                var moved = cone.Axis with { Origin = rim.Axis.Origin };
                // Direction and reference stay as they were. Only the origin moves, and the radius
                // there is the rim's radius whichever sign matched.
                f.Surface = new ConicalSurface(moved, rim.Radius, cone.SemiAngle);
                // The face placement is kept equal to the new surface placement.
                f.Axis = moved;
                fixedCount++;
            }
            if (fixedCount > 0)
                _ctx.Warn($"reconciled {fixedCount} cone(s): surface re-derived through the face's rim circle");
        }

        /// <summary>
        /// Records the loop orientations of every face that is alone on its sphere. A face
        /// with several loops keeps each loop as drawn. A single loop that bounds a small cap
        /// takes the winding found by <see cref="SmallCapBound"/>. Where the cap's points
        /// spread widely, the face sense is flipped instead so that the parametric area
        /// comes out positive.
        /// </summary>
        public void OrientSphereBounds()
        {
            var spheres = new System.Collections.Generic.Dictionary<(double, double, double, double), int>();
            foreach (var face in _ctx.Faces)
            {
                if (face.Surface is not SphericalSurface sph) continue;
                // Faces share a sphere when centre and radius agree to six decimals. 1.0000001 and
                // 1.0000004 share a key, while 1.0000004 and 1.0000006 do not.
                var key = (System.Math.Round(sph.Axis.Origin.Item1, 6), System.Math.Round(sph.Axis.Origin.Item2, 6), System.Math.Round(sph.Axis.Origin.Item3, 6), System.Math.Round(sph.Radius, 6));
                spheres.TryGetValue(key, out int seen);
                spheres[key] = seen + 1;
            }

            foreach (var face in _ctx.Faces)
            {
                if (face.Surface is not SphericalSurface sph) continue;
                var key = (System.Math.Round(sph.Axis.Origin.Item1, 6), System.Math.Round(sph.Axis.Origin.Item2, 6), System.Math.Round(sph.Axis.Origin.Item3, 6), System.Math.Round(sph.Radius, 6));
                // Faces that share a sphere keep whatever orientations they had.
                if (!spheres.TryGetValue(key, out int shared) || shared != 1) continue;

                var frame = new SeamFrame(face.Axis);
                var orients = new System.Collections.Generic.List<bool>();
                bool ok = true;
                foreach (var lp in face.Loops)
                {
                    if (lp is not LoopImpl li) { ok = false; break; }

                    var area = ParametricArea(li, frame, sph.Radius);
                    if (area == null) { ok = false; break; }
                    // share of the whole parameter rectangle (2pi by pi)
                    double frac = System.Math.Abs(area.Value) / (2 * System.Math.PI * System.Math.PI);
                    // Multi-loop faces still need a non-null area, but each of their loops is
                    // recorded as drawn.
                    if (face.Loops.Length != 1) { orients.Add(true); continue; }

                    if (System.Environment.GetEnvironmentVariable("DWG2STEP_SPHERE_DEBUG") != null)
                    {
                        double latSum = 0;
                        int latCount = 0;
                        foreach (var e in li.Edges)
                            foreach (var pt in new[] { e.Start.Point, e.End.Point })
                            {
                                var d = asub(pt, sph.Axis.Origin);
                                double len = alen(d);
                                if (len < 1e-12) continue;
                                latSum += System.Math.Asin(System.Math.Clamp(adot(d, sph.Axis.Axis) / len, -1, 1));
                                latCount++;
                            }
                        System.Console.Error.WriteLine($"SPHDBG meanLatitudeDeg={(latCount > 0 ? latSum / latCount * 180 / System.Math.PI : double.NaN):F1}");
                        System.Console.Error.WriteLine($"SPHDBG r={sph.Radius:G4} loops={face.Loops.Length} edges={li.Edges.Count} area={area.Value:G4} frac={frac:G3} faceSense={face.Sense} axis=({face.Axis.Axis.Item1:F2},{face.Axis.Axis.Item2:F2},{face.Axis.Axis.Item3:F2}) ref=({face.Axis.RefDir.Item1:F2},{face.Axis.RefDir.Item2:F2},{face.Axis.RefDir.Item3:F2}) origin=({face.Axis.Origin.Item1:F1},{face.Axis.Origin.Item2:F1},{face.Axis.Origin.Item3:F1})");
                    }

                    // The returned length is the mean position vector over the radius. For points
                    // spread evenly on a circle 60° from the cap centre it is about 0.5, so the
                    // bands 0.46 and 0.6 below stand for roughly 63° and 53°.
                    var (ccw, centroidLen) = SmallCapBound(li, sph);
                    // A loop with no winding, an almost empty area, or a fifth or more of the
                    // rectangle is kept as drawn.
                    if (ccw == null || frac <= 1e-6 || frac >= 0.2)
                        orients.Add(true);
                    else if (centroidLen < 0.46)
                        orients.Add(true);
                    else if (centroidLen < 0.6)
                    {
                        // In the middle band a negative area flips the face sense and records the
                        // loop as false. A positive area keeps both as they are.
                        bool negative = area.Value < 0;
                        if (negative)
                        {
                            face.Sense = face.Sense == Orientation.Forward ? Orientation.Reversed : Orientation.Forward;
                            // The shell's stored side is what the writer reads, so it turns with the face.
                            if (_ctx.ShellOf.TryGetValue(face, out var shell)) shell.FlipSide(face);
                        }
                        orients.Add(!negative);
                    }
                    else
                        orients.Add(ccw.Value);
                }
                // Any failed loop leaves the face's orientations untouched.
                if (ok && orients.Count == face.Loops.Length)
                    face.BoundOrientations = orients;
            }
        }

        /// <summary>
        /// Records the loop orientations of every cylinder and cone face. A cone loop with
        /// one vertex on the axis and one off it is decided by its winding about the axis.
        /// Any other loop is decided by the sign of its unwrapped parametric area.
        /// </summary>
        public void OrientCylinderBounds()
        {
            // Any value of DWG2STEP_NO_CYLBOUND, even an empty one, turns the pass off.
            if (System.Environment.GetEnvironmentVariable("DWG2STEP_NO_CYLBOUND") != null)
                return;

            foreach (var face in _ctx.Faces)
            {
                SeamFrame frame;
                double factor;
                switch (face.Surface)
                {
                    case CylindricalSurface cy:
                        frame = new SeamFrame(cy.Axis);
                        factor = 1;
                        break;
                    case ConicalSurface co:
                        frame = new SeamFrame(co.Axis);
                        // A semi-angle past π/2 has a negative cosine, which inverts the side that
                        // the area and height comparisons favour.
                        factor = System.Math.Cos(co.SemiAngle) < 0 ? -1 : 1;
                        break;
                    default:
                        continue;
                }

                var orients = new System.Collections.Generic.List<bool>();
                bool ok = true;
                foreach (var lp in face.Loops)
                {
                    if (lp is not LoopImpl li) { ok = false; break; }

                    // a cone loop touching the apex: its winding about the axis, read
                    // against the way it climbs from the apex vertex, gives the side
                    IVertex onEnd = null, offEnd = null;
                    if (face.Surface is ConicalSurface)
                        foreach (var e in li.Edges)
                            foreach (var v in new[] { e.Start, e.End })
                            {
                                var d = asub(v.Point, frame.Origin);
                                double h = frame.Height(v.Point);
                                // This is the squared distance to the frame origin minus the
                                // squared height. Below 1e-12 the vertex lies within 1e-6 of the
                                // axis, which on a cone is the apex.
                                if (d.Item1 * d.Item1 + d.Item2 * d.Item2 + d.Item3 * d.Item3 - h * h < 1e-12)
                                { onEnd ??= v; }
                                else offEnd ??= v;
                            }
                    if (onEnd != null && offEnd != null)
                    {
                        int? winding = frame.Winding(li);
                        // A loop with no clear winding leaves the whole face unoriented.
                        if (winding == null || winding == 0) { ok = false; break; }
                        // The side holds when the first apex vertex sits above the first off-axis
                        // vertex, and factor reverses it.
                        bool side = (frame.Height(onEnd.Point) - frame.Height(offEnd.Point)) * factor > 0;
                        orients.Add(winding.Value > 0 == side);
                        continue;
                    }

                    var area = CylinderLoopArea(li, frame);
                    // A zero area gives no sign, so the face is left as it was.
                    if (area == null || System.Math.Abs(area.Value) < 1e-12)
                    { ok = false; break; }
                    orients.Add(area.Value * factor > 0);
                }
                if (ok && orients.Count == face.Loops.Length)
                    face.BoundOrientations = orients;
            }
        }

        /// <summary>
        /// Re-emits every torus face that carries spindle apex loops as a surface of
        /// revolution of its meridian arc, closing the rim with a seam edge. A face that
        /// cannot be closed stays a torus and a warning is logged. Setting
        /// DWG2STEP_SPINDLE_CAP to 0 turns this off.
        /// </summary>
        public void RevolveSpindleCaps()
        {
            // Only the exact value "0" turns the pass off.
            if (System.Environment.GetEnvironmentVariable("DWG2STEP_SPINDLE_CAP") == "0") return;
            foreach (var f in _ctx.Faces.ToArray())
            {
                if (f.SpindleApexU == null) continue;
                if (f.Surface is not ToroidalSurface tor) continue;
                // A failing face is logged, and the remaining faces are still processed.
                try { RevolveSpindleCap(f, tor); }
                catch (System.Exception ex) { _ctx.Warn("spindle cap: face left as a torus: " + ex.Message); }
            }
        }

        private static double? CylinderLoopArea(LoopImpl l, SeamFrame frame)
        {
            var points = new System.Collections.Generic.List<(double, double)>();
            double u = 0;
            bool first = true;
            for (int i = 0; i < l.Edges.Count; i++)
            {
                var trace = SeamFrame.Trace(l.Edges[i], l.Senses[i]);
                if (trace == null) return null;
                foreach (var p in trace)
                {
                    var cu = frame.U(p);
                    if (first) { u = cu; first = false; }
                    else
                    {
                        // Steps are wrapped into [-π, π] so a loop crossing the seam stays
                        // continuous. Going from u 6.2 to 0.1 adds about 0.18 rather than -6.1.
                        var du = cu - u;
                        while (du > System.Math.PI) du -= System.Math.PI * 2;
                        while (du < -System.Math.PI) du += System.Math.PI * 2;
                        u += du;
                    }
                    points.Add((u, frame.Height(p)));
                }
            }
            if (points.Count < 3) return null;
            double a = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var q = points[(i + 1) % points.Count];
                // This is a shoelace over (u, height), positive for a counterclockwise walk in
                // that plane.
                a += p.Item1 * q.Item2 - q.Item1 * p.Item2;
            }
            return a / 2;
        }

        /// <summary>
        /// Signed area of a sphere face loop in the parameter plane. The longitude is unwrapped
        /// off the seam frame, the latitude comes from height over radius, and the area is a
        /// shoelace over the traced points.
        /// </summary>
        private static double? ParametricArea(LoopImpl l, SeamFrame frame, double radius)
        {
            var points = new System.Collections.Generic.List<(double, double)>();
            double u = 0;
            bool first = true;
            for (int i = 0; i < l.Edges.Count; i++)
            {
                var trace = SeamFrame.Trace(l.Edges[i], l.Senses[i]);
                if (trace == null) return null;
                foreach (var p in trace)
                {
                    var cu = frame.U(p);
                    if (first) { u = cu; first = false; }
                    else
                    {
                        var du = cu - u;
                        while (du > System.Math.PI) du -= System.Math.PI * 2;
                        while (du < -System.Math.PI) du += System.Math.PI * 2;
                        u += du;
                    }
                    double h = frame.Height(p);
                    // A zero radius puts every point at latitude 0, which gives a zero area. The
                    // clamp keeps Asin defined when rounding puts h slightly past the radius.
                    double lat = System.Math.Asin(System.Math.Clamp(radius == 0 ? 0 : h / radius, -1, 1));
                    points.Add((u, lat));
                }
            }
            if (points.Count < 3) return null;
            double a = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                var q = points[(i + 1) % points.Count];
                a += p.Item1 * q.Item2 - q.Item1 * p.Item2;
            }
            return a / 2;
        }

        /// <summary>
        /// Winding of a sphere loop about the mean direction of its points from the centre, and
        /// the length of that mean relative to the radius. Returns a null winding when either
        /// value is degenerate.
        /// </summary>
        private static (bool? ccw, double len) SmallCapBound(LoopImpl li, SphericalSurface sph)
        {
            var pts = new System.Collections.Generic.List<(double, double, double)>();
            for (int i = 0; i < li.Edges.Count; i++)
            {
                var t = SeamFrame.Trace(li.Edges[i], li.Senses[i], true);
                // An edge that traces to fewer than two points gives no winding.
                if (t == null || t.Count < 2) return (null, 0);
                // The last point of each trace is dropped, so a vertex shared by consecutive edges
                // counts once when each trace ends where the next begins.
                pts.AddRange(System.Linq.Enumerable.Take(t, t.Count - 1));
            }
            if (pts.Count < 3) return (null, 0);

            // winding about the mean direction of the points seen from the centre
            var o = sph.Axis.Origin;
            double cx = 0, cy = 0, cz = 0;
            foreach (var p in pts) { cx += p.Item1 - o.Item1; cy += p.Item2 - o.Item2; cz += p.Item3 - o.Item3; }
            double ln = System.Math.Sqrt(cx * cx + cy * cy + cz * cz);
            // Points balanced around the centre leave no mean direction.
            if (ln < 1e-12) return (null, 0);
            cx /= ln; cy /= ln; cz /= ln;
            double sum = 0;
            for (int k = 0; k < pts.Count; k++)
            {
                var p = pts[k]; var q = pts[(k + 1) % pts.Count];
                var va = (p.Item1 - o.Item1, p.Item2 - o.Item2, p.Item3 - o.Item3);
                var vb = (q.Item1 - o.Item1, q.Item2 - o.Item2, q.Item3 - o.Item3);
                // Triple product of consecutive position vectors with the mean direction. Its sign
                // is the winding seen from outside along that direction.
                sum += (va.Item2 * vb.Item3 - va.Item3 * vb.Item2) * cx
                     + (va.Item3 * vb.Item1 - va.Item1 * vb.Item3) * cy
                     + (va.Item1 * vb.Item2 - va.Item2 * vb.Item1) * cz;
            }
            if (System.Math.Abs(sum) < 1e-12) return (null, 0);
            if (System.Environment.GetEnvironmentVariable("DWG2STEP_SPHERE_DEBUG") != null)
                System.Console.Error.WriteLine($"CAPDBG r={sph.Radius:G4} pts={pts.Count} centroidLen={ln / (pts.Count * sph.Radius):F3} winding={(sum > 0 ? "CCW" : "CW")}");
            // The length is 1 when every point coincides and shrinks as the points spread.
            return ((sum > 0), ln / (pts.Count * sph.Radius));
        }

        private static (double, double, double) asub((double, double, double) a, (double, double, double) b) => (a.Item1 - b.Item1, a.Item2 - b.Item2, a.Item3 - b.Item3);
        private static (double, double, double) aadd((double, double, double) a, (double, double, double) b) => (a.Item1 + b.Item1, a.Item2 + b.Item2, a.Item3 + b.Item3);
        private static (double, double, double) ascale((double, double, double) a, double s) => (a.Item1 * s, a.Item2 * s, a.Item3 * s);
        private static (double, double, double) across((double, double, double) a, (double, double, double) b) => (a.Item2 * b.Item3 - a.Item3 * b.Item2, a.Item3 * b.Item1 - a.Item1 * b.Item3, a.Item1 * b.Item2 - a.Item2 * b.Item1);
        private static double adot((double, double, double) a, (double, double, double) b) => a.Item1 * b.Item1 + a.Item2 * b.Item2 + a.Item3 * b.Item3;
        private static double alen((double, double, double) a) => System.Math.Sqrt(adot(a, a));
        private static (double, double, double) anorm((double, double, double) a) { var l = alen(a); return (a.Item1 / l, a.Item2 / l, a.Item3 / l); }

        /// <summary>
        /// Rebuilds one spindle torus face as a surface of revolution of its meridian arc.
        /// A seam edge along that arc closes the rim loop, or forms a loop of its own when
        /// there is no rim.
        /// </summary>
        private void RevolveSpindleCap(FaceImpl f, ToroidalSurface tor)
        {
            // the torus frame and the meridian angles of its apex loops
            var C = tor.Axis.Origin;
            var Z = anorm(tor.Axis.Axis);
            double R = tor.MajorRadius, r = tor.MinorRadius;
            var apex = f.SpindleApexU;

            // every loop made of one circle about the axis, with that circle's meridian angle
            var rims = new System.Collections.Generic.List<(LoopImpl loop, double phi, CircleCurve c)>();
            foreach (var lo in f.Loops)
            {
                if (lo is not LoopImpl lx || lx.Edges.Count == 0) continue;
                CircleCurve rc = null; bool rimSet = true;
                foreach (var e in lx.Edges)
                {
                    if (e.Curve is not CircleCurve c
                        || System.Math.Abs(adot(anorm(c.Axis.Axis), Z)) < 1 - 1e-9
                        || alen(OffAxis(c.Axis.Origin)) > 1e-6 * r) { rimSet = false; break; }
                    if (rc == null) rc = c;
                    else if (System.Math.Abs(c.Radius - rc.Radius) > 1e-6 * r || alen(asub(c.Axis.Origin, rc.Axis.Origin)) > 1e-6 * r) { rimSet = false; break; }
                }
                if (!rimSet || rc == null) continue;
                var d = asub(rc.Axis.Origin, C);
                double h = adot(d, Z);
                // Meridian angle on the tube, from radius R + r·cos φ and height r·sin φ. A rim of
                // radius R + r at height 0 gives 0, and one of radius R at height r gives π/2.
                rims.Add((lx, System.Math.Atan2(h / r, (rc.Radius - R) / r), rc));
            }

            // the meridian arc spanned by the apex loops and the rims
            double uLo = apex.Concat(rims.Select(x => x.phi)).Min(),
                   uHi = apex.Concat(rims.Select(x => x.phi)).Max();
            double Gap(double phi, System.Collections.Generic.List<double> others)
            {
                double g = System.Math.PI;
                foreach (double o in others)
                { var d = System.Math.Abs(phi - o); d = System.Math.Min(d, 2 * System.Math.PI - d); if (d < g) g = d; }
                return g;
            }

            // at least one end of the arc must be an apex
            bool loAt = apex.Any(a => System.Math.Abs(a - uLo) < 1e-9), hiAt = apex.Any(a => System.Math.Abs(a - uHi) < 1e-9);
            if (!loAt && !hiAt)
            {
                _ctx.Warn($"spindle cap (R={R:G5}, r={r:G5}): no apex at a meridian extreme; left as a torus");
                return;
            }
            // A zero-length arc returns without a warning, and the face stays a torus.
            if (uHi - uLo < 1e-9) return;

            (double, double, double) OffAxis((double, double, double) p) { var q = asub(p, C); return asub(q, ascale(Z, adot(q, Z))); }

            // a rim at an end of the arc that is no apex receives the seam
            LoopImpl rimLoop = null;
            int ri = -1;
            // Only a rim at an extreme without an apex can take the seam, and the first such rim
            // is used.
            for (int i = 0; i < rims.Count; i++)
                if ((!loAt && System.Math.Abs(rims[i].phi - uLo) < 1e-9) || (!hiAt && System.Math.Abs(rims[i].phi - uHi) < 1e-9))
                { ri = i; break; }

            VertexImpl poleVertex = null;
            (double, double, double) dRef;
            if (ri >= 0)
            {
                rimLoop = rims[ri].loop;
                // phase about the axis of the other loops' vertices; the seam starts at the
                // rim vertex farthest from all of them
                var d0 = anorm(OffAxis(rimLoop.Edges[0].Start.Point));
                var Y0 = across(Z, d0);
                double Phase((double, double, double) p)
                {
                    var ph = OffAxis(p);
                    return System.Math.Atan2(adot(ph, Y0), adot(ph, d0));
                }
                var others = new System.Collections.Generic.List<double>();
                foreach (var q in f.Loops)
                {
                    if (ReferenceEquals(q, rimLoop) || q is not LoopImpl lq) continue;
                    foreach (var pedge in lq.Edges)
                        foreach (var v in new[] { pedge.Start, pedge.End })
                            if (alen(OffAxis(v.Point)) > 1e-9 * r) others.Add(Phase(v.Point));
                }
                VertexImpl best = null; double bestGap = -1;
                foreach (var a in rimLoop.Edges)
                    foreach (var v in new[] { a.Start, a.End })
                    {
                        double g = Gap(Phase(v.Point), others);
                        // The strict comparison keeps the first vertex on a tie.
                        if (g > bestGap) { bestGap = g; best = (VertexImpl)v; }
                    }

                // a rim that is one closed edge with no free vertex is split in the middle of
                // the widest phase gap instead
                if (bestGap < 0.02 && rimLoop.Edges.Count == 1 && ReferenceEquals(rimLoop.Edges[0].Start, rimLoop.Edges[0].End))
                {
                    // Phases are moved into [0, 2π) and sorted, and the last gap wraps to the
                    // first. Phases 0.5 and 5.0 leave gaps of 4.5 and about 1.78, so the split
                    // goes at 2.75.
                    var all = others.Append(Phase(best.Point)).Select(p => p < 0 ? p + 2 * System.Math.PI : p).OrderBy(p => p).ToList();
                    double gBest = -1, phim = 0;
                    for (int k = 0; k < all.Count; k++)
                    {
                        double a0 = all[k], a1 = k + 1 < all.Count ? all[k + 1] : all[0] + 2 * System.Math.PI;
                        if (a1 - a0 > gBest) { gBest = a1 - a0; phim = (a0 + a1) / 2; }
                    }
                    // Half the widest gap is the distance from the split point to its nearest
                    // neighbour.
                    if (gBest / 2 < 0.02)
                    {
                        _ctx.Warn($"spindle cap (R={R:G5}, r={r:G5}): no clear meridian for the seam; left as a torus");
                        return;
                    }
                    var poleDir = anorm(aadd(ascale(d0, System.Math.Cos(phim)), ascale(Y0, System.Math.Sin(phim))));
                    var cPole = aadd(rims[ri].c.Axis.Origin, ascale(poleDir, rims[ri].c.Radius));
                    poleVertex = (VertexImpl)SplitEdgeAt(rimLoop.Edges[0], cPole);
                }
                else
                {
                    if (bestGap < 0.02)
                    {
                        _ctx.Warn($"spindle cap (R={R:G5}, r={r:G5}): every rim vertex has another loop within {0.02:G2} rad; left as a torus");
                        return;
                    }
                    poleVertex = best;
                }
                // The seam's meridian plane passes through the pole vertex.
                dRef = anorm(OffAxis(poleVertex.Point));
            }
            else
            {
                var refDir = tor.Axis.RefDir;
                // Without a rim, the seam lies in the plane of the torus reference direction,
                // projected off the axis.
                dRef = anorm(asub(refDir, ascale(Z, adot(refDir, Z))));
            }

            var centre = aadd(C, ascale(dRef, R));
            // The circle's second in-plane axis is (dRef × Z) × dRef, which is Z, so its parameter
            // u is the same meridian angle used for the rims and for pLo and pHi.
            var sCircle = new CircleCurve(new AxisPlacement(centre, across(dRef, Z), dRef), r);

            // seam ends: the pole vertex where it lies on an end of the arc, else new vertices
            var pLo = aadd(centre, aadd(ascale(dRef, r * System.Math.Cos(uLo)), ascale(Z, r * System.Math.Sin(uLo))));
            var pHi = aadd(centre, aadd(ascale(dRef, r * System.Math.Cos(uHi)), ascale(Z, r * System.Math.Sin(uHi))));
            // An arc end reuses the pole vertex when it lies within 1e-6·r of it, so the seam
            // meets the rim there.
            VertexImpl vLo = poleVertex != null && alen(asub(poleVertex.Point, pLo)) < 1e-6 * r
                ? poleVertex : new VertexImpl(pLo, -1);
            VertexImpl vHi = poleVertex != null && alen(asub(poleVertex.Point, pHi)) < 1e-6 * r
                ? poleVertex : new VertexImpl(pHi, -1);
            // A pole vertex at neither end of the arc would leave the seam detached from the rim.
            if (poleVertex != null && !ReferenceEquals(vLo, poleVertex) && !ReferenceEquals(vHi, poleVertex))
            {
                _ctx.Warn($"spindle cap (R={R:G5}, r={r:G5}): rim vertex {alen(asub(poleVertex.Point, pHi)):G3} from the meridian; left as a torus");
                return;
            }

            // the new loop walks the rim and runs up and back along the seam at the pole vertex
            var poleSeg = new EdgeImpl(sCircle, vLo, vHi);
            // Whichever end holds the pole, the seam is walked first away from the pole and then
            // back to it.
            bool poleEnd = ReferenceEquals(poleSeg.Start, poleVertex);
            var spokeEdges = new System.Collections.Generic.List<IEdge>();
            var spokeSenses = new System.Collections.Generic.List<Orientation>();
            if (rimLoop != null)
            {
                bool done = false;
                for (int i = 0; i < rimLoop.Edges.Count; i++)
                {
                    var e = rimLoop.Edges[i]; var s = rimLoop.Senses[i];
                    spokeEdges.Add(e); spokeSenses.Add(s);
                    // This is the vertex the walk reaches at the end of this edge. The seam goes
                    // in once, right after the walk arrives at the pole.
                    var reached = (s == Orientation.Forward ? e.End : e.Start);
                    if (!done && ReferenceEquals(reached, poleVertex))
                    {
                        spokeEdges.Add(poleSeg); spokeSenses.Add(poleEnd ? Orientation.Forward : Orientation.Reversed);
                        spokeEdges.Add(poleSeg); spokeSenses.Add(poleEnd ? Orientation.Reversed : Orientation.Forward);
                        done = true;
                    }
                }
                if (!done)
                {
                    _ctx.Warn($"spindle cap (R={R:G5}, r={r:G5}): seam vertex not on the rim walk; left as a torus");
                    return;
                }
            }
            else
            {
                // no rim: the loop is the seam walked both ways
                spokeEdges.Add(poleSeg); spokeSenses.Add(Orientation.Forward);
                spokeEdges.Add(poleSeg); spokeSenses.Add(Orientation.Reversed);
            }
            var spoke = new LoopImpl(spokeEdges.ToArray(), spokeSenses.ToArray());
            // The new loop joins the context list and the rim loop leaves it, so later SplitEdgeAt
            // calls reach the loop in use.
            _ctx.Loops.Add(spoke);
            if (rimLoop != null) _ctx.Loops.Remove(rimLoop);

            var loops = new System.Collections.Generic.List<ILoop> { spoke };
            foreach (var l in f.Loops) if (!ReferenceEquals(l, rimLoop)) loops.Add(l);

            // The tube circle trimmed from uLo to uHi is swept about the torus axis.
            f.Surface = new RevolutionSurface(new TrimmedCurve(sCircle, uLo, uHi),
                new AxisPlacement(C, Z, dRef));
            f.Loops = loops.ToArray();
            // Cleared so the face is not rebuilt again.
            f.SpindleApexU = null;
            _ctx.Warn($"spindle torus cap (R={R:G5}, r={r:G5}) emitted as a surface of revolution, meridian u=[{uLo:G5},{uHi:G5}], {apex.Count} apex loop(s), rim={(rimLoop == null ? "none" : rimLoop.Edges.Count + " edge(s)")}, holes={loops.Count - 1}");
        }

        /// <summary>
        /// Splits an edge at a point into two edges on the same curve that share a new vertex.
        /// Every loop that uses the edge takes the two halves, and the new vertex is returned.
        /// </summary>
        private IVertex SplitEdgeAt(IEdge e, (double, double, double) at)
        {
            var v = new VertexImpl(at, -1);
            var halves = new IEdge[]
            {
                new EdgeImpl(e.Curve, e.Start, v) { ParamReversed = e.ParamReversed },
                new EdgeImpl(e.Curve, v, e.End) { ParamReversed = e.ParamReversed },
            };
            // Only loops listed in the context take the halves.
            foreach (LoopImpl l in _ctx.Loops)
                l.Replace(e, halves);
            return v;
        }
    }
}

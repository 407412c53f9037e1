/*
 * Repairs periodic faces (cylinders, cones, tori, spheres) in the face, loop and shell data held
 * by a shared RepairContext. InsertSeams turns a face with two oppositely wound wrap-around loops
 * into one loop: it walks the first loop, then a seam path back, then the second loop, then the
 * seam forward again. A cone apex ring instead gets a slit to its rim. SplitSeamedBands cuts a
 * seamed band into two faces. SplitDetailedRims breaks closed circle edges at the point opposite
 * their vertex. Every edge split is pushed through all loops in the context with Replace, so loops
 * that share an edge keep using the same pieces.
 */
using System.Collections.Generic;
using System.Linq;
using Dwg2Step.Core;
using Dwg2Step.Structure;
using Vec = System.ValueTuple<double, double, double>;

namespace Dwg2Step.Repairs;

/// <summary>
/// Seam and band repairs for periodic faces (cylinders, cones, tori, spheres): inserting seams
/// between wrap-around loops, splitting seamed bands with long B-spline rims, and splitting
/// closed rim edges on detailed faces.
/// </summary>
public sealed class SeamsAndBands
{
    /// <summary>
    /// Shared repair state read and changed by every pass: Faces, Loops, ShellOf and the Warn
    /// callback.
    /// </summary>
    private readonly RepairContext _ctx;

    public SeamsAndBands(RepairContext ctx) => _ctx = ctx;

    /// <summary>
    /// Walk every face and apply <see cref="InsertSeam"/> to it; a face that fails is skipped
    /// with a warning.
    /// </summary>
    public void InsertSeams()
    {
        // InsertSeam only rewrites loops and never adds faces, so the face collection can be
        // enumerated directly.
        foreach (var f in _ctx.Faces)
        {
            // Any exception from one face becomes a warning, and the remaining faces are still
            // processed.
            try { InsertSeam(f); }
            catch (System.Exception e) { _ctx.Warn("seam insertion skipped on a face: " + e.Message); }
        }
    }

    /// <summary>
    /// Each single-loop cylindrical or conical face whose loop carries a seam (a line edge used
    /// once in each direction) and a B-spline rim edge wrapping more than π around the axis is
    /// cut at the angle opposite the seam and written as two faces, joined by a new line edge
    /// between the two cut points.
    /// </summary>
    public void SplitSeamedBands()
    {
        // Counts the faces split, only for the debug line at the end.
        int split = 0;
        // Works on a snapshot, because a split adds a twin face to _ctx.Faces; twins added in this
        // pass are not visited again.
        foreach (var face in _ctx.Faces.ToArray())
        {
            AxisPlacement axis;
            switch (face.Surface)
            {
                case CylindricalSurface c: axis = c.Axis; break;
                case ConicalSurface co: axis = co.Axis; break;
                default: continue;
            }
            // Only a single LoopImpl boundary is handled, since both halves are built from this
            // one loop's edge list.
            if (face.Loops.Length != 1) continue;
            if (face.Loops[0] is not LoopImpl loop) continue;

            // Collects the oriented edges strictly between positions from and to, going forward
            // and wrapping past the end of the list. For example, with 6 edges, from=4 and to=1,
            // it yields indices 5 and 0.
            static List<(IEdge edge, Orientation sense)> chainFor(LoopImpl l, int from, int to)
            {
                var chain = new List<(IEdge, Orientation)>();
                int n = l.Edges.Count;
                // If from+1 equals to the chain is empty, and if from equals to the loop would run
                // all the way round; both cases depend on the seam indices being two different
                // positions.
                int k = (from + 1) % n;
                while (k != to) { chain.Add((l.Edges[k], l.Senses[k])); k = (k + 1) % n; }
                return chain;
            }

            // Find the seam: a line edge that the loop uses once in each direction.
            var frame = new SeamFrame(axis, null);
            // pairA is always the forward use of the seam and pairB the reversed one, whichever
            // order they appear in the loop.
            int pairA = -1, pairB = -1;
            IEdge? seamEdge = null;
            // The search stops at the first line edge that appears twice with opposite senses.
            for (int i = 0; i < loop.Edges.Count && seamEdge is null; i++)
            {
                if (loop.Edges[i].Curve is not LineCurve) continue;
                for (int j = i + 1; j < loop.Edges.Count; j++)
                    if (loop.Edges[j] == loop.Edges[i] && loop.Senses[i] != loop.Senses[j])
                    { seamEdge = loop.Edges[i]; if (loop.Senses[i] == Orientation.Forward) { pairA = i; pairB = j; } else { pairA = j; pairB = i; } break; }
            }
            if (seamEdge is null) continue;

            // Probe for a B-spline edge whose trace wraps more than π around the axis.
            bool largeRim = false;
            foreach (var edge in loop.Edges)
            {
                if (edge.Curve is not BSplineCurve) continue;
                var samples = SeamFrame.Trace(edge, Orientation.Forward);
                // A trace with two or fewer samples gives no usable angular sweep, so that edge is
                // ignored.
                if (samples is not { Count: > 2 }) continue;
                double span = 0;
                // Each step between samples is wrapped before it is summed, so crossing the ±π
                // boundary adds a small signed step rather than a jump of about 2π. Only a total
                // sweep beyond π+1e-6 counts as a long rim.
                for (int i = 1; i < samples.Count; i++) span += SeamFrame.Wrap(frame.U(samples[i]) - frame.U(samples[i - 1]));
                if (System.Math.Abs(span) > System.Math.PI + 1e-6) { largeRim = true; break; }
            }
            if (!largeRim) continue;

            // Cut both sides of the seam at the angle opposite the seam's start.
            double midReferenceU = SeamFrame.Wrap(frame.U(seamEdge.Start.Point) + System.Math.PI);
            IVertex? mid1 = null, mid2 = null;
            bool ok = true;
            foreach (var which in new[] { 1, 2 })
            {
                // Pass 1 searches the edges running from the forward seam use to the reversed one,
                // and pass 2 searches the other side.
                var (from, to) = which == 1 ? (pairA, pairB) : (pairB, pairA);
                var chain = chainFor(loop, from, to);
                // A temporary loop made of just this chain, so FindCrossing can only pick an edge
                // on this side of the seam.
                var probe = new LoopImpl(chain.Select(t => t.edge).ToArray(), chain.Select(t => t.sense).ToArray());
                IEdge? cut = frame.FindCrossing(probe, midReferenceU).Item1;
                if (cut is null) { ok = false; break; }
                IEdge[] halves = frame.SplitAt(cut, midReferenceU, out IVertex cutMid);
                if (halves is null) { ok = false; break; }
                // A cut within 0.01 of an existing end vertex reuses that vertex, and the edge is
                // left whole instead of splitting off a sliver.
                if (SeamFrame.Dist(cutMid.Point, cut.Start.Point) < 0.01) cutMid = cut.Start;
                else if (SeamFrame.Dist(cutMid.Point, cut.End.Point) < 0.01) cutMid = cut.End;
                else foreach (var l in _ctx.Loops) l.Replace(cut, halves);
                if (which == 1) mid1 = cutMid; else mid2 = cutMid;

                // The loop may have grown: re-find the seam's two uses.
                pairA = pairB = -1;
                for (int k = 0; k < loop.Edges.Count; k++)
                {
                    if (loop.Edges[k] != seamEdge) continue;
                    if (loop.Senses[k] == Orientation.Forward) pairA = k; else pairB = k;
                }
            }
            // Both sides need their own cut vertex; if both landed on the same vertex there is
            // nothing for the bridge to connect.
            if (!ok || mid1 is null || mid2 is null || mid1 == mid2) continue;

            var chainAB = chainFor(loop, pairA, pairB);
            var chainBA = chainFor(loop, pairB, pairA);
            // FindIndex+1 is the number of chain edges up to and including the one ending at the
            // cut vertex. A miss gives -1+1 = 0, which the next check rejects.
            int cutAB = chainAB.FindIndex(t => EndVertex(t) == mid1) + 1;
            int cutBA = chainBA.FindIndex(t => EndVertex(t) == mid2) + 1;
            if (cutAB <= 0 || cutBA <= 0) continue;

            // The bridge is a straight line from mid2 toward mid1, so its start is mid2 and its
            // end is mid1.
            Vec d = (mid1.Point.Item1 - mid2.Point.Item1, mid1.Point.Item2 - mid2.Point.Item2, mid1.Point.Item3 - mid2.Point.Item3);
            double len = System.Math.Sqrt(d.Item1 * d.Item1 + d.Item2 * d.Item2 + d.Item3 * d.Item3);
            if (len < 1e-9) continue;
            // Both new loops use this one bridge edge, once in each direction.
            var bridge = new EdgeImpl(new LineCurve(mid2.Point, (d.Item1 / len, d.Item2 / len, d.Item3 / len)), mid2, mid1);

            // Loop A: the first side up to mid1, the bridge reversed (mid1 to mid2), the rest of
            // the second side, then the seam forward.
            var edgesA = new List<IEdge>();
            var sensesA = new List<Orientation>();
            foreach (var (e1, s1) in chainAB.Take(cutAB)) { edgesA.Add(e1); sensesA.Add(s1); }
            edgesA.Add(bridge); sensesA.Add(Orientation.Reversed);
            foreach (var (e1, s1) in chainBA.Skip(cutBA)) { edgesA.Add(e1); sensesA.Add(s1); }
            edgesA.Add(seamEdge); sensesA.Add(Orientation.Forward);

            // Loop B uses the leftover halves: the rest of the first side, the seam reversed, the
            // second side up to mid2, then the bridge forward (mid2 to mid1).
            var edgesB = new List<IEdge>();
            var sensesB = new List<Orientation>();
            foreach (var (e1, s1) in chainAB.Skip(cutAB)) { edgesB.Add(e1); sensesB.Add(s1); }
            edgesB.Add(seamEdge); sensesB.Add(Orientation.Reversed);
            foreach (var (e1, s1) in chainBA.Take(cutBA)) { edgesB.Add(e1); sensesB.Add(s1); }
            edgesB.Add(bridge); sensesB.Add(Orientation.Forward);

            var loopA = new LoopImpl(edgesA.ToArray(), sensesA.ToArray());
            var loopB = new LoopImpl(edgesB.ToArray(), sensesB.ToArray());
            // Both halves must close end to end within 1e-6 before anything in the context is
            // replaced.
            if (!Closes(loopA) || !Closes(loopB)) continue;

            _ctx.Loops.Remove(loop);
            _ctx.Loops.Add(loopA);
            _ctx.Loops.Add(loopB);
            face.Loops = new ILoop[] { loopA };
            // Cleared because the face's loop list has just been replaced.
            face.BoundOrientations = null;
            var twin = new FaceImpl(face.Surface, face.Axis, new ILoop[] { loopB })
            {
                Sense = face.Sense,
                SurfaceRecord = face.SurfaceRecord,
                DoubleSided = face.DoubleSided,
                NormalInverted = face.NormalInverted,
                DebugInfo = face.DebugInfo,
            };
            _ctx.Faces.Add(twin);
            // A face that belongs to a shell passes that shell, and its side within it, on to the
            // twin.
            if (_ctx.ShellOf.TryGetValue(face, out var shell))
            {
                _ctx.ShellOf[twin] = shell;
                shell.Add(twin, shell.SideOf(face));
            }
            split++;
        }
        // Debug output appears only when DWG2STEP_FACE_DEBUG is set to any value.
        if (split > 0 && System.Environment.GetEnvironmentVariable("DWG2STEP_FACE_DEBUG") is not null)
            System.Console.Error.WriteLine($"BANDSPLIT {split} seamed band(s) with a long B-spline rim written as two halves");
    }

    /// <summary>
    /// Split the first closed circular edge of each detailed loop (a single-loop sphere, or a
    /// cone / cylinder / torus loop with more than four edges) at the point opposite its vertex,
    /// so the ring can be matched vertex by vertex against a detailed partner.
    /// </summary>
    public void SplitDetailedRims()
    {
        // Only counts splits for the debug summary.
        int split = 0;
        foreach (var f in _ctx.Faces)
        {
            // A one-loop sphere qualifies with any edge count; cone, cylinder and torus loops need
            // more than four edges.
            bool slitFace = f.Surface is SphericalSurface && f.Loops.Length == 1;
            if (!slitFace && f.Surface is not (ConicalSurface or CylindricalSurface or ToroidalSurface)) continue;
            // A detailed rim is never a 1-edge ring.
            foreach (var ilLoop in f.Loops)
              if (ilLoop is LoopImpl loop && (slitFace || loop.Edges.Count > 4))
                for (int i = 0; i < loop.Edges.Count; i++)
                {
                    var e = loop.Edges[i];
                    // A closed circle edge starts and ends at the same vertex.
                    if (e.Start != e.End || e.Curve is not CircleCurve cc) continue;
                    var c = cc.Axis.Origin;
                    // Reflects the start vertex through the circle centre (2c − p). For centre
                    // (0,0,0) and start (5,0,0), the split point is (−5,0,0).
                    Vec far = new(2 * c.Item1 - e.Start.Point.Item1, 2 * c.Item2 - e.Start.Point.Item2,
                                  2 * c.Item3 - e.Start.Point.Item3);
                    // The point reflects onto itself only when the vertex sits on the centre,
                    // which leaves nothing to split.
                    if (SeamFrame.Dist(far, e.Start.Point) < 1e-9) continue; // seamless
                    SplitEdgeAt(e, far);
                    split++;
                    // Only the first qualifying rim in each loop is split. Leaving the loop at
                    // once also stops the loop from iterating over an edge list that Replace has
                    // just changed.
                    break;
                }
        }
        if (split > 0 && System.Environment.GetEnvironmentVariable("DWG2STEP_FACE_DEBUG") is not null)
            System.Console.Error.WriteLine($"RIMDBG split {split} closed rim(s) on detailed faces");
    }

    /// <summary>Relaxed closedness check: consecutive edges must share a vertex or meet
    /// within a micron.</summary>
    private static bool Closes(LoopImpl l)
    {
        // Fewer than three edges never counts as closed.
        int n = l.Edges.Count;
        if (n < 3) return false;
        for (int i = 0; i < n; i++)
        {
            var end = l.Senses[i] == Orientation.Forward ? l.Edges[i].End : l.Edges[i].Start;
            int j = (i + 1) % n;
            var start = l.Senses[j] == Orientation.Forward ? l.Edges[j].Start : l.Edges[j].End;
            // Each oriented end must be the same vertex object as the next oriented start, or lie
            // within 1e-6 of it; the check wraps from the last edge back to the first.
            if (!ReferenceEquals(end, start) && SeamFrame.Dist(end.Point, start.Point) > 1e-6)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Split one edge into two halves through a new vertex at <paramref name="at"/>, in every
    /// loop that uses it.
    /// </summary>
    private IVertex SplitEdgeAt(IEdge e, Vec at)
    {
        // The new vertex is created with -1 as its second argument, as are the other vertices
        // created in this file.
        var mid = new VertexImpl(at, -1);
        var halves = new IEdge[]
        {
            new EdgeImpl(e.Curve, e.Start, mid) { ParamReversed = e.ParamReversed },
            new EdgeImpl(e.Curve, mid, e.End) { ParamReversed = e.ParamReversed },
        };
        foreach (var l in _ctx.Loops) l.Replace(e, halves);
        return mid;
    }

    /// <summary>End vertex of an oriented edge.</summary>
    internal static IVertex EndVertex((IEdge, Orientation) t) => t.Item2 == Orientation.Forward ? t.Item1.End : t.Item1.Start;

    /// <summary>Angle wrapped into [0, 2π).</summary>
    internal static double WrapPositive(double a) => (a = SeamFrame.Wrap(a)) < 0 ? a + 2.0 * System.Math.PI : a;

    /// <summary>
    /// Works only on cylinder, cone and torus faces. First it classifies loops by their winding
    /// around the axis. It then either slits a lone apex ring to the single wrap loop, or picks a
    /// seam angle that two oppositely wound loops can be joined along. It splits the second loop
    /// there if needed and builds the seam edges: one line for a cylinder or cone, or one or more
    /// arcs of a major circle for a torus. Finally it replaces the two loops with one merged loop.
    /// Every early return leaves the face unchanged, except that a split already pushed through the
    /// context stays in place.
    /// </summary>
    private void InsertSeam(FaceImpl face)
    {
        // ── which kind of seam does this surface need? ─────────────────────
        AxisPlacement axis;                   // the surface's own axis
        ToroidalSurface? torus = null;
        switch (face.Surface)
        {
            case CylindricalSurface c: axis = c.Axis; break;
            case ConicalSurface cone: axis = cone.Axis; break;
            case ToroidalSurface tor: axis = tor.Axis; torus = tor; break;
            default: return;
        }
        // At least two loops are needed, because a seam always joins two boundaries.
        if (face.Loops.Length < 2) return; // closed tube ends and one-loop sliver caps need no seam

        bool dbg = System.Environment.GetEnvironmentVariable("DWG2STEP_FACE_DEBUG") is not null;
        if (dbg) System.Console.Error.WriteLine($"SEAMDBG enter {face.Surface.GetType().Name} origin={axis.Origin} loops={face.Loops.Length}");

        // A torus frame is given the major radius; cylinders and cones pass null.
        var frame = torus is null ? new SeamFrame(axis, null) : new SeamFrame(axis, torus.MajorRadius);

        // classify every loop
        var wraps = new List<(LoopImpl, int)>();
        // Wrap loops are paired with their nonzero winding count, and loops with zero winding are
        // left out.
        LoopImpl? apexLoop = null;
        foreach (var ilLoop in face.Loops)
        {
            if (ilLoop is not LoopImpl loop) return; // free shells: leave entirely alone
            int? turns = frame.Winding(loop, dbg ? new System.Action<string>(_ctx.Warn) : null, false);
            if (dbg) System.Console.Error.WriteLine($"SEAMDBG face({face.Surface.GetType().Name}) loop edges={loop.Edges.Count} turns={(turns?.ToString() ?? "untraceable")}");
            if (turns is null) return;
            // A single closed circle edge with radius below 1e-6 is a collapsed apex. It is kept
            // aside and not counted as a wrap loop.
            if (loop.Edges.Count == 1 && loop.Edges[0].Curve is CircleCurve { Radius: < 1e-6 }
                && SeamFrame.Dist(loop.Edges[0].Start.Point, loop.Edges[0].End.Point) < 1e-9)
            { apexLoop = loop; continue; }   // a degenerate apex circle: not a wrap loop
            if (turns != 0) wraps.Add((loop, turns.Value));
        }

        // An apex together with exactly one wrap loop gets a slit line from the apex to the rim,
        // traversed in both directions, instead of a seam between two rings.
        if (apexLoop is not null && wraps.Count == 1)
        {
            var rim = wraps[0].Item1;
            var apexV = apexLoop.Edges[0].Start;
            // The slit lands on the end vertex of the rim's first oriented edge.
            var rimV = rim.Senses[0] == Orientation.Forward ? rim.Edges[0].End : rim.Edges[0].Start;
            Vec ad = (rimV.Point.Item1 - apexV.Point.Item1, rimV.Point.Item2 - apexV.Point.Item2, rimV.Point.Item3 - apexV.Point.Item3);
            double adlen = System.Math.Sqrt(ad.Item1*ad.Item1 + ad.Item2*ad.Item2 + ad.Item3*ad.Item3);
            if (adlen < 1e-9) return; // the ring starts at the apex: nothing to slit
            var slit = new EdgeImpl(new LineCurve(apexV.Point, (ad.Item1/adlen, ad.Item2/adlen, ad.Item3/adlen)),
                                    apexV, rimV);
            var slitted = new List<IEdge>();
            var slittedSenses = new List<Orientation>();
            {
                int n = rim.Edges.Count;
                // Rotates the rim so that it starts after edge 0 and ends with edge 0. For
                // example, with 3 edges the order is 1, 2, 0, so the rotated rim finishes at rimV.
                for (int i = 1; i <= n; i++) { int j = (i) % n; slitted.Add(rim.Edges[j]); slittedSenses.Add(rim.Senses[j]); }
            }
            // From rimV the slit runs reversed to the apex, then forward back to rimV, which
            // closes the loop. The apex loop itself is dropped from the face.
            slitted.Add(slit); slittedSenses.Add(Orientation.Reversed);
            slitted.Add(slit); slittedSenses.Add(Orientation.Forward);
            var newRim = new LoopImpl(slitted.ToArray(), slittedSenses.ToArray());
            _ctx.Loops.Add(newRim);
            face.Loops = face.Loops.Where(l => l != rim && l != apexLoop).Prepend<ILoop>(newRim).ToArray();
            if (dbg) System.Console.Error.WriteLine("SEAMDBG   apex slit inserted");
            return;
        }
        // Otherwise exactly two wrap loops are needed.
        if (wraps.Count != 2) { if (dbg) System.Console.Error.WriteLine($"SEAMDBG   bail: winding.Count={wraps.Count}"); return; }
        // The two loops must wind differently, for example +1 and −1.
        if (wraps[0].Item2 == wraps[1].Item2) { if (dbg) System.Console.Error.WriteLine($"SEAMDBG   bail: same turns {wraps[0].Item2}"); return; }
        var la = wraps[0].Item1;
        var lb = wraps[1].Item1;

        // ── find the seam's angle ───────────────────────────────────────────
        // Other loops' angular spans (the caps or torus rings in the way).
        var blocked = new List<(double lo, double hi)>();
        foreach (var ilLoop in face.Loops)
        {
            if (ilLoop is not LoopImpl other || other == la || other == lb) continue;
            var span = frame.USpan(other);
            if (span is not null) blocked.Add(span.Value);
            if (dbg) System.Console.Error.WriteLine($"SEAMDBG   other loop edges={other.Edges.Count} first={other.Edges[0].Curve.GetType().Name} span={(span is null ? "null" : $"[{span.Value.Item1:G4},{span.Value.Item2:G4}]")}");
        }
        // True when u0 lies on the arc from lo going up to hi, with both differences taken mod 2π.
        // With lo=5.9 and hi=0.3, the blocked width is about 0.68 and u0=0.1 sits about 0.48 past
        // lo, so it is blocked.
        bool uInBlocked(double u0) { foreach (var b in blocked) { if (WrapPositive(u0 - b.lo) <= WrapPositive(b.hi - b.lo)) return true; } return false; }

        (IVertex vertex, int laIdx, IEdge? edge, int edgeIdx, double u, int kind)? seam = null;
        // Candidate seam angles are the end vertices of la's oriented edges, tried in loop order.
        for (int i = 0; i < la.Edges.Count; i++)
        {
            var v = la.Senses[i] == Orientation.Forward ? la.Edges[i].End : la.Edges[i].Start;
            double u = frame.U(v.Point);
            if (uInBlocked(u)) continue;               // sees through a hole/torus: not the seam
            int wa = frame.Crossings(la, u), wb = frame.Crossings(lb, u);
            // A candidate is kept only when the crossing count at that angle is negative or
            // exactly 1 on both loops.
            if (wa is not (< 0 or 1) || wb is not (< 0 or 1)) continue;
            if (frame.HasGeneratorAt(la, u) || frame.HasGeneratorAt(lb, u)) continue;
            int vi = frame.FindVertexAt(lb, u);
            // Landing on a vertex of lb needs no split, and ends the search at once.
            if (vi >= 0) { seam = (v, i, null, vi, u, 0); break; }
            var (cut, cutIdx, cutKind) = frame.FindCrossing(lb, u);
            if (cut is null) continue;
            // prefer a circle or ellipse crossing to a spline one
            if (seam is null || cutKind < seam.Value.kind) seam = (v, i, cut, cutIdx, u, cutKind);
        }
        if (seam is null) { if (dbg) System.Console.Error.WriteLine("SEAMDBG   bail: no seam angle found"); return; }
        if (dbg) System.Console.Error.WriteLine($"SEAMDBG   seam at u={seam.Value.u:G4} viaVertex={seam.Value.edge is null}");

        IVertex mid;
        int lbIdx;
        // In the vertex case, mid is the end vertex of lb's oriented edge at the found index.
        if (seam.Value.edge is null) { lbIdx = seam.Value.edgeIdx; mid = lb.Senses[seam.Value.edgeIdx] == Orientation.Forward ? lb.Edges[seam.Value.edgeIdx].End : lb.Edges[seam.Value.edgeIdx].Start; }
        else
        {
            var m = frame.SplitAt(seam.Value.edge, seam.Value.u, out mid);
            if (m is null) { if (dbg) System.Console.Error.WriteLine("SEAMDBG   bail: SplitAt failed"); return; }
            // As in the band split, a cut within 0.01 of an edge end snaps to that vertex, and the
            // edge is not replaced.
            if (SeamFrame.Dist(mid.Point, seam.Value.edge.Start.Point) < 0.01) mid = seam.Value.edge.Start;
            else if (SeamFrame.Dist(mid.Point, seam.Value.edge.End.Point) < 0.01) mid = seam.Value.edge.End;
            else foreach (var loop0 in _ctx.Loops) loop0.Replace(seam.Value.edge, m);
            lbIdx = -1;
            for (int i = 0; i < lb.Edges.Count; i++)
                if (lb.Senses[i] == Orientation.Forward ? lb.Edges[i].End == mid : lb.Edges[i].Start == mid) { lbIdx = i; break; }
            if (lbIdx < 0) { if (dbg) System.Console.Error.WriteLine("SEAMDBG   bail: seam vertex not found after split"); return; }
        }

        // ── build the seam: one rule, per surface ───────────────────────────
        var seamPath = new List<IEdge>();     // from mid to la's boundary vertex, along the seam
        // For a cylinder or cone the seam is one straight line from mid to the seam vertex on la.
        if (torus is null)
        {
            Vec d = (seam.Value.vertex.Point.Item1 - mid.Point.Item1, seam.Value.vertex.Point.Item2 - mid.Point.Item2, seam.Value.vertex.Point.Item3 - mid.Point.Item3);
            double len = System.Math.Sqrt(d.Item1*d.Item1 + d.Item2*d.Item2 + d.Item3*d.Item3);
            if (len < 1e-9) { if (dbg) System.Console.Error.WriteLine("SEAMDBG   bail: zero-length seam"); return; }
            seamPath.Add(new EdgeImpl(new LineCurve(mid.Point, (d.Item1/len, d.Item2/len, d.Item3/len)), mid, seam.Value.vertex));
        }
        else
        {
            // A torus's seam follows the major circle at the seam vertex's minor angle.
            int dirA = wraps[0].Item2 > 0 ? 1 : -1;
            // First guess of the direction: the sign of la's winding, flipped on a reversed face.
            if (face.Sense == Orientation.Reversed) dirA = -dirA;

            // Geometric side check: the direction of la's edge leaving the seam vertex, crossed
            // with the outward tube normal there, decides which way the seam runs round.
            int startEdge = -1;
            for (int i = 0; i < la.Edges.Count; i++)
                if ((la.Senses[i] == Orientation.Forward ? la.Edges[i].Start : la.Edges[i].End) == seam.Value.vertex) { startEdge = i; break; }
            // The geometric check runs unless DWG2STEP_TORUS_SIDE is exactly "0", and only when la
            // has an edge starting at the seam vertex.
            if (System.Environment.GetEnvironmentVariable("DWG2STEP_TORUS_SIDE") != "0" && startEdge >= 0)
            {
                var pts = SeamFrame.Trace(la.Edges[startEdge], la.Senses[startEdge], true);
                if (pts != null && pts.Count > 1)
                {
                    // The tangent is approximated by the first two trace samples of la's edge
                    // leaving the seam vertex.
                    Vec tangent = (pts[1].Item1 - pts[0].Item1, pts[1].Item2 - pts[0].Item2, pts[1].Item3 - pts[0].Item3);
                    Vec ax = frame.AxisDir;
                    Vec p = seam.Value.vertex.Point;
                    Vec rel = (p.Item1 - axis.Origin.Item1, p.Item2 - axis.Origin.Item2, p.Item3 - axis.Origin.Item3);
                    double h = rel.Item1 * ax.Item1 + rel.Item2 * ax.Item2 + rel.Item3 * ax.Item3;
                    Vec radial = (rel.Item1 - h * ax.Item1, rel.Item2 - h * ax.Item2, rel.Item3 - h * ax.Item3);
                    double rlen = System.Math.Sqrt(radial.Item1 * radial.Item1 + radial.Item2 * radial.Item2 + radial.Item3 * radial.Item3);
                    if (rlen > 1e-9)
                    {
                        Vec radialDir = (radial.Item1 / rlen, radial.Item2 / rlen, radial.Item3 / rlen);
                        Vec tubeCenter = (axis.Origin.Item1 + torus.MajorRadius * radialDir.Item1,
                                          axis.Origin.Item2 + torus.MajorRadius * radialDir.Item2,
                                          axis.Origin.Item3 + torus.MajorRadius * radialDir.Item3);
                        Vec normal = (p.Item1 - tubeCenter.Item1, p.Item2 - tubeCenter.Item2, p.Item3 - tubeCenter.Item3);
                        if (face.Sense == Orientation.Reversed) normal = (-normal.Item1, -normal.Item2, -normal.Item3);
                        // normal × tangent is the in-surface direction perpendicular to la's
                        // travel at the seam vertex.
                        Vec cross = (normal.Item2 * tangent.Item3 - normal.Item3 * tangent.Item2,
                                     normal.Item3 * tangent.Item1 - normal.Item1 * tangent.Item3,
                                     normal.Item1 * tangent.Item2 - normal.Item2 * tangent.Item1);
                        // axis × radial is the direction round the major circle at the seam
                        // vertex; the sign of the dot product picks the seam's travel direction.
                        Vec around = (ax.Item2 * radialDir.Item3 - ax.Item3 * radialDir.Item2,
                                      ax.Item3 * radialDir.Item1 - ax.Item1 * radialDir.Item3,
                                      ax.Item1 * radialDir.Item2 - ax.Item2 * radialDir.Item1);
                        // A near-zero dot product (1e-12 or less) leaves the winding-based
                        // direction in place.
                        double side = cross.Item1 * around.Item1 + cross.Item2 * around.Item2 + cross.Item3 * around.Item3;
                        if (System.Math.Abs(side) > 1e-12)
                        {
                            int geomDir = side > 0 ? 1 : -1;
                            if (dbg && geomDir != dirA) System.Console.Error.WriteLine($"SEAMDBG   torus side: geometric dir {geomDir} overrides empirical {dirA}");
                            dirA = geomDir;
                        }
                    }
                }
            }

            double uA = frame.MajorU(seam.Value.vertex.Point);
            double uB = frame.MajorU(mid.Point);
            if (dbg)
            {
                var uv = ((IUvHint)face).UvRange;
                string hint = uv is { } hb ? $"[{hb.Item1:G4},{hb.Item2:G4}]x[{hb.Item3:G4},{hb.Item4:G4}]" : "none";
                System.Console.Error.WriteLine($"SEAMDBG   torus pre: uA={uA:G4} uB={uB:G4} dirA={dirA} sense={face.Sense} uvHint={hint}");
            }
            // dsU is the sweep from uA to uB in direction dirA, brought into [0, 2π). For uA=0.5,
            // uB=−0.5 and dirA=1, the difference −1 becomes about 5.28; with dirA=−1 it is 1.
            double dsU = (uB - uA) * dirA;
            dsU %= 2.0 * System.Math.PI;
            if (dsU < 0) dsU += 2.0 * System.Math.PI;
            if (dsU < 1e-9) { if (dbg) System.Console.Error.WriteLine("SEAMDBG   bail: rings at the same major angle"); return; }

            // This angle is used as the minor angle for placing the seam circle.
            double vCircle = frame.U(seam.Value.vertex.Point);
            var axisDir = frame.AxisDir;
            double r = torus.MinorRadius;
            // The seam circle lies in the plane lifted along the axis by r·sin v, with radius R +
            // r·cos v. For R=10 and r=2: v=0 gives radius 12 at the origin, and v=π/2 gives radius
            // 10 lifted 2 along the axis.
            var arcCenter = (axis.Origin.Item1 + axisDir.Item1 * r * System.Math.Sin(vCircle),
                             axis.Origin.Item2 + axisDir.Item2 * r * System.Math.Sin(vCircle),
                             axis.Origin.Item3 + axisDir.Item3 * r * System.Math.Sin(vCircle));
            // A circle that collapses at the inner side of the torus has no length to carry a
            // seam.
            double radius = torus.MajorRadius + r * System.Math.Cos(vCircle);
            if (radius < 1e-9) { if (dbg) System.Console.Error.WriteLine("SEAMDBG   bail: seam arc radius"); return; }
            var arc = new CircleCurve(new AxisPlacement(arcCenter, axis.Axis, axis.RefDir), radius);

            // The sweep is cut into pieces each shorter than π. For dsU=4.0 that is
            // ceil(4.0/3.14159…) = 2 pieces.
            int pieces = (int)System.Math.Ceiling(dsU / (System.Math.PI - 1e-6));
            var ring = new List<IVertex> { mid };
            // The ring runs from mid back toward the seam vertex, with intermediate points placed
            // from k=pieces−1 down to 1.
            for (int k = pieces - 1; k >= 1; k--)
                ring.Add(new VertexImpl(frame.MajorPoint(uA + dirA * dsU * k / pieces, radius, arcCenter), -1));
            ring.Add(seam.Value.vertex);
            for (int k = 0; k + 1 < ring.Count; k++)
            {
                // signed arc angle from ring[k] to ring[k+1]; adjacent points are less than π
                // apart, so the wrap is safe
                var d = frame.MajorU(ring[k + 1].Point) - frame.MajorU(ring[k].Point);
                d = SeamFrame.Wrap(d);
                // Every piece shares one circle, and ParamReversed marks pieces that run against
                // the angle direction MajorU measures.
                seamPath.Add(new EdgeImpl(arc, ring[k], ring[k + 1]) { ParamReversed = d < 0 });
            }
            if (dbg) System.Console.Error.WriteLine($"SEAMDBG   torus seam: dirA={dirA} span={dsU:G4} pieces={pieces} v0={vCircle:G4}");
        }

        // ── assemble loopA + v̄ + loopB + v ─────────────────────────────────
        var edges = new List<IEdge>();
        // The merged edge and sense lists are filled in order by the local add helper and the seam
        // steps below.
        var senses = new List<Orientation>();
        void add(LoopImpl l, int startAfter)                       // l's boundary from startAfter's vertex round to startAfter again
        {
            int n = l.Edges.Count;
            for (int k = 1; k <= n; k++) { int j = (startAfter + k) % n; edges.Add(l.Edges[j]); senses.Add(l.Senses[j]); }
        }
        add(la, seam.Value.laIdx);                 // ends at seam.vertex
        for (int k = seamPath.Count - 1; k >= 0; k--) { edges.Add(seamPath[k]); senses.Add(Orientation.Reversed); }   // seam back to the cut point
        add(lb, lbIdx);                            // round lb, ending at the cut point
        foreach (var e in seamPath) { edges.Add(e); senses.Add(Orientation.Forward); }                             // seam back to seam.vertex
        // The merged loop is added to the context. la and lb stay in _ctx.Loops but are removed
        // from the face.
        var merged = new LoopImpl(edges.ToArray(), senses.ToArray());
        _ctx.Loops.Add(merged);
        // The merged loop is put first in the face's loop list, with any other loops kept after
        // it.
        face.Loops = face.Loops.Where(l => l != la && l != lb).Prepend<ILoop>(merged).ToArray();
        if (dbg)
        {
            int? windLoop = frame.Winding(merged, null, false);
            string sx = string.Join(" ", merged.Edges.Select((e2, i2) =>
                e2.Curve.GetType().Name.Substring(0, 4) + ":" + (merged.Senses[i2] == Orientation.Forward ? "F" : "R") + (e2.ParamReversed ? "p" : "")));
            System.Console.Error.WriteLine($"SEAMDBG   merged loop edges={merged.Edges.Count} turns={(windLoop?.ToString() ?? "untraceable")} [{sx}]");
        }
    }
}

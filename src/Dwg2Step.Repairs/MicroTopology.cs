/*
 * Repairs small-scale topology defects in the loops and faces held by a shared RepairContext,
 * rewriting its Loops, Faces and ShellOf collections in place. Each public pass walks the whole
 * context, can be switched by environment variables, and reports what it changed through the
 * context's Warn. Edges and vertices are compared by reference, so a count of how many loop slots
 * hold each edge drives most decisions about spurs, slits and hairpins. The geometric helpers
 * build on SeamFrame distances and an arc-length table per edge: ClipWedge walks two edges apart
 * to a 0.01 gap and cuts both with SplitEdgeAt, which swaps the halves into every loop that used
 * the edge. Passes that join or cut loops finish by passing 0.01 to the context's Widen.
 */
using Dwg2Step.Core;
using Dwg2Step.CurveMaths;
using Dwg2Step.Structure;

namespace Dwg2Step.Repairs;

/// <summary>
/// Small-scale topology repairs on the collected loops and faces.
/// Seam snapping puts loop vertices that lie within a micron of their surface's seam exactly on it,
/// so neighbouring loops meet without a crack.
/// Spur dropping removes edges a loop walks out and back along (zero area, zero-width crack),
/// which would otherwise leave free boundaries behind.
/// </summary>
public sealed partial class MicroTopology
{
    /// <summary>
    /// The only state the class holds. Every pass reads and rewrites the context's collections
    /// directly, so each pass sees exactly what earlier passes left behind.
    /// </summary>
    private readonly RepairContext _ctx;

    public MicroTopology(RepairContext ctx)
    {
        _ctx = ctx;
    }

    /// <summary>
    /// Move vertices of loops on cylinders, cones, spheres and tori exactly onto the surface's seam
    /// when they lie within a micron of it and the move keeps them on every incident curve.
    /// </summary>
    public void SnapSeamVertices()
    {
        // Counts snapped vertices for the closing debug line only.
        int moved = 0;
        // Maps each vertex to every edge slot that ends at it, across all loops. An edge shared by
        // two loops, or a closed edge whose Start equals End, is listed more than once, which only
        // repeats the same check in StaysOnIncidentCurves.
        var incident = new Dictionary<IVertex, List<IEdge>>(ReferenceEqualityComparer.Instance);
        foreach (LoopImpl loop in _ctx.Loops)
        {
            foreach (IEdge e in loop.Edges)
            {
                foreach (IVertex v in new[] { e.Start, e.End })
                {
                    if (!incident.TryGetValue(v, out List<IEdge> list))
                        incident[v] = list = new List<IEdge>();
                    list.Add(e);
                }
            }
        }
        // Unset means "all" and "0" turns the pass off. Any other value limits snapping to
        // straight edges that already lie within 0.001 of the seam at both ends.
        string mode = Environment.GetEnvironmentVariable("DWG2STEP_SEAM_SNAP") ?? "all";
        if (mode == "0")
            return;
        // Only these four analytic surfaces get a seam frame here. Planes, splines and any other
        // surface type fall to the default branch and are skipped.
        foreach (FaceImpl face in _ctx.Faces)
        {
            AxisPlacement axis;
            switch (face.Surface)
            {
                case CylindricalSurface cyl:
                    axis = cyl.Axis;
                    break;
                case ConicalSurface cone:
                    axis = cone.Axis;
                    break;
                case SphericalSurface sph:
                    axis = sph.Axis;
                    break;
                case ToroidalSurface tor:
                    axis = tor.Axis;
                    break;
                default:
                    continue;
            }
            // SnapToSeam(point, 0) on this frame gives the seam point that is used both for the
            // eligibility test and as the snap target.
            var frame = new SeamFrame(axis, null);
            foreach (ILoop il in face.Loops)
            {
                // Only LoopImpl exposes the edge list walked here; other ILoop types are passed
                // over.
                if (il is not LoopImpl loop)
                    continue;
                foreach (IEdge e in loop.Edges)
                {
                    // Outside "all" mode only straight seam lines lying on the seam at both ends qualify.
                    bool eligible = mode == "all"
                        || (e.Curve is LineCurve
                            && SeamFrame.Dist(e.Start.Point, frame.SnapToSeam(e.Start.Point, 0)) < 0.001
                            && SeamFrame.Dist(e.End.Point, frame.SnapToSeam(e.End.Point, 0)) < 0.001);
                    // An edge that does not qualify leaves both of its vertices where they are for
                    // this face, though the same vertex can still be snapped through another edge.
                    if (!eligible)
                        continue;
                    foreach (IVertex v in new[] { e.Start, e.End })
                    {
                        // Only VertexImpl has a settable Point, so other vertex types are never
                        // moved.
                        if (v is not VertexImpl vi)
                            continue;
                        (double X, double Y, double Z) snapped = frame.SnapToSeam(vi.Point, 0);
                        // d is the straight distance from the vertex to its seam point, in model
                        // units.
                        double d = SeamFrame.Dist(vi.Point, snapped);
                        // d > 0 skips vertices already exactly on the seam, and d < 0.001 bounds
                        // the move. The incident-curve check refuses any move that would take the
                        // vertex off a circle or line it ends, and refuses every vertex that ends
                        // a spline.
                        if (d > 0 && d < 0.001 && StaysOnIncidentCurves(vi, snapped, incident))
                        {
                            if (Environment.GetEnvironmentVariable("DWG2STEP_FACE_DEBUG") != null)
                                Console.Error.WriteLine($"SEAMSNAP d={d:E2} {face.Surface.GetType().Name} edge={e.Curve.GetType().Name} from=({vi.Point.X:F6},{vi.Point.Y:F6},{vi.Point.Z:F6}) to=({snapped.X:F6},{snapped.Y:F6},{snapped.Z:F6}) axis=({axis.Axis.X:F3},{axis.Axis.Y:F3},{axis.Axis.Z:F3}) ref=({axis.RefDir.X:F3},{axis.RefDir.Y:F3},{axis.RefDir.Z:F3})");
                            // Vertices are shared by reference, so this moves the endpoint of
                            // every edge that uses vi, in every loop and face at once.
                            vi.Point = snapped;
                            moved++;
                        }
                    }
                }
            }
        }
        // The summary line is printed only when something moved and face debugging is on.
        if (moved > 0 && Environment.GetEnvironmentVariable("DWG2STEP_FACE_DEBUG") != null)
            Console.Error.WriteLine($"SEAMSNAP moved {moved} vertex/vertices onto their seam");
    }

    /// <summary>
    /// Remove spur edges walked out and back by their own loop, zero-area slit loops of one edge
    /// out and back, and micro hairpins of two tiny edges doubling back on each other.
    /// </summary>
    public void DropSpurs()
    {
        // "0" skips all three stages: spurs, slits and hairpins.
        if (Environment.GetEnvironmentVariable("DWG2STEP_HEAL_SPURS") == "0")
            return;
        bool verbose = Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null;
        // users counts, across all loops, how many loop slots hold each edge. A spur walked out
        // and back by one loop scores 2 from that loop alone. An edge that one loop walks twice
        // and a neighbouring face also uses scores 3, so it fails the exact-2 test below.
        var users = new Dictionary<IEdge, int>(ReferenceEqualityComparer.Instance);
        foreach (LoopImpl l in _ctx.Loops)
            foreach (IEdge e in l.Edges)
                users[e] = users.GetValueOrDefault(e) + 1;
        // Maps loops back to their face. Entries are added for loops created by splitting, so the
        // pinprick stage can still find their owner.
        var faceOf = new Dictionary<ILoop, FaceImpl>(ReferenceEqualityComparer.Instance);
        foreach (FaceImpl f in _ctx.Faces)
            foreach (ILoop l in f.Loops)
                faceOf[l] = f;

        int spurs = 0;
        // Walks a snapshot because splitting adds to and removes from _ctx.Loops. Loops added
        // during this stage are not in the snapshot and are not spur-checked in this call.
        foreach (LoopImpl loop in _ctx.Loops.ToArray())
        {
            // axis is set only for loops on a surface of revolution and guards spurs that end on
            // the axis. A loop with no face gets a null face, which also rules out splitting it
            // below.
            AxisPlacement? axis = faceOf.TryGetValue(loop, out FaceImpl face) ? RevolutionAxis(face.Surface) : null;
            // Every removal sets changed and restarts the scan from slot 0, because indices have
            // shifted. Loops of fewer than three slots are left to the slit stage.
            bool changed = true;
            while (changed && loop.Edges.Count >= 3)
            {
                changed = false;
                for (int i = 0; i < loop.Edges.Count; i++)
                {
                    IEdge e = loop.Edges[i];
                    if (verbose && e.Curve is LineCurve && loop.Edges.Count(x => x == e) == 2)
                        Console.Error.WriteLine($"SPURDBG visit line-in-loop-twice users={users.GetValueOrDefault(e)} loopEdges={loop.Edges.Count} i={i} senses={string.Join(",", loop.Senses)} at=({e.Start.Point.X:F2},{e.Start.Point.Y:F2},{e.Start.Point.Z:F2})");
                    // Only edges held by exactly two slots overall can be spurs.
                    if (users.GetValueOrDefault(e) != 2)
                        continue;
                    int n = loop.Edges.Count;
                    int twin = -1;
                    // On a plane, a straight edge appearing twice anywhere in the loop counts as a
                    // twin, whatever the senses or the distance between the slots. The first other
                    // occurrence wins.
                    if (face?.Surface is PlaneSurface && e.Curve is LineCurve)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            if (j != i && loop.Edges[j] == e)
                            {
                                twin = j;
                                break;
                            }
                        }
                    }
                    if (twin < 0)
                    {
                        // Otherwise the twin must be an immediate neighbour, the next slot first,
                        // then the previous one, with the opposite sense, or either neighbour if
                        // the edge is straight. For 3 slots and i = 2 the candidates are 0, then
                        // 1.
                        foreach (int j in new[] { (i + 1) % n, (i + n - 1) % n })
                        {
                            if (j != i && loop.Edges[j] == e && (loop.Senses[j] != loop.Senses[i] || e.Curve is LineCurve))
                            {
                                twin = j;
                                break;
                            }
                        }
                    }
                    // With no twin found this edge is not a spur.
                    if (twin < 0)
                        continue;
                    if (axis.HasValue)
                    {
                        AxisPlacement ax = axis.Value;
                        IVertex tip;
                        // tip is the vertex where the walk turns back. If the twin follows slot i,
                        // the turn is where slot i ends in travel order (End when Forward). If the
                        // twin precedes it, the turn is where slot i starts.
                        if (twin == (i + 1) % loop.Edges.Count)
                            tip = loop.Senses[i] == Core.Orientation.Forward ? e.End : e.Start;
                        else
                            tip = loop.Senses[i] == Core.Orientation.Forward ? e.Start : e.End;
                        // Projects the tip, taken relative to the axis origin, onto the axis
                        // direction and subtracts that projection, leaving the offset at right
                        // angles to the axis. Dividing by len keeps this right when Axis is not
                        // unit length. Example: origin at 0, axis (0,0,2), tip (0.003,0,5): along
                        // is 10/2 = 5, the offset is (0.003,0,0), and 0.003 < 0.01 keeps the spur.
                        var rel = (X: tip.Point.X - ax.Origin.X, Y: tip.Point.Y - ax.Origin.Y, Z: tip.Point.Z - ax.Origin.Z);
                        var dir = ax.Axis;
                        double len = Math.Sqrt((dir.X * dir.X) + (dir.Y * dir.Y) + (dir.Z * dir.Z));
                        if (len > 1e-15)
                        {
                            double along = ((rel.X * dir.X) + (rel.Y * dir.Y) + (rel.Z * dir.Z)) / len;
                            double px = rel.X - (along * dir.X / len);
                            double py = rel.Y - (along * dir.Y / len);
                            double pz = rel.Z - (along * dir.Z / len);
                            // A spur ending on the axis of revolution is the surface's own pole line.
                            if (Math.Sqrt((px * px) + (py * py) + (pz * pz)) < 0.01)
                                continue;
                        }
                    }
                    // The twin slots are ordered so that the removals and slices below can use lo
                    // and hi directly.
                    int hi = Math.Max(i, twin), lo = Math.Min(i, twin);
                    if (verbose)
                        Console.Error.WriteLine($"SPURDBG {e.Curve.GetType().Name} len={SeamFrame.Dist(e.Start.Point, e.End.Point):G4} extent={MaxEdgeExtent(e):G4} loopEdges={loop.Edges.Count} at={i},{twin} sameVertex={e.Start == e.End}");
                    // Splits only when each side between the twins holds at least one slot.
                    // Example: 8 slots, twins at 1 and 5. hi - lo = 4 and 1 + 8 - 5 = 4, so inner
                    // takes slots 2, 3, 4 and outer takes slots 0, 6, 7. The spur edge itself is
                    // in neither loop.
                    if (hi - lo >= 2 && lo + loop.Edges.Count - hi >= 2 && face != null)
                    {
                        // The spur separates two real loops: split instead of just cutting it out.
                        var inner = new LoopImpl(
                            loop.Edges.Skip(lo + 1).Take(hi - lo - 1).ToArray(),
                            loop.Senses.Skip(lo + 1).Take(hi - lo - 1).ToArray());
                        // The outer loop joins the slots before lo to those after hi, keeping
                        // their order around the loop.
                        IEdge[] outerEdges = loop.Edges.Take(lo).Concat(loop.Edges.Skip(hi + 1)).ToArray();
                        Core.Orientation[] outerSenses = loop.Senses.Take(lo).Concat(loop.Senses.Skip(hi + 1)).ToArray();
                        var outer = new LoopImpl(outerEdges, outerSenses);
                        // The original loop leaves _ctx.Loops. faceOf still maps it, which does no
                        // harm, because later lookups start from loops that are still present.
                        _ctx.Loops.Add(inner);
                        _ctx.Loops.Add(outer);
                        _ctx.Loops.Remove(loop);
                        faceOf[inner] = face;
                        faceOf[outer] = face;
                        // Drops the original from the face and appends outer, then inner, at the
                        // end of its loop list.
                        face.Loops = face.Loops.Where(x => x != loop).Append(outer).Append(inner).ToArray();
                        // Both slots of e are gone, so its count is zeroed and it cannot match
                        // again as a spur.
                        users[e] = 0;
                        spurs++;
                        // Leaves the for loop with changed still false, which ends work on this
                        // now-replaced loop.
                        break;
                    }
                    // hi is removed before lo so that lo's index still points at the right slot.
                    loop.Edges.RemoveAt(hi);
                    loop.Senses.RemoveAt(hi);
                    loop.Edges.RemoveAt(lo);
                    loop.Senses.RemoveAt(lo);
                    users[e] = 0;
                    spurs++;
                    // Rescans the same loop, since removing one spur can bring another pair of
                    // twins next to each other.
                    changed = true;
                    break;
                }
            }
        }
        if (spurs > 0)
            _ctx.Warn($"dropped {spurs} spur edge(s) walked out and back by their own loop");

        // Second stage: loops of exactly two slots that enclose no area.
        int slits = 0, emptied = 0;
        foreach (FaceImpl face in _ctx.Faces.ToArray())
        {
            // Faces with no shell entry are never touched by this stage.
            if (!_ctx.ShellOf.TryGetValue(face, out NodeImpl shell))
                continue;
            // A face alone in its shell with a single loop is left as it is.
            if (!_ctx.Faces.Any(f => f != face && _ctx.ShellOf.TryGetValue(f, out NodeImpl otherShell) && otherShell == shell)
                && face.Loops.Length == 1)
                continue;
            // Set when any slit is taken out of this face; only then is an empty face removed.
            bool dropped = false;
            foreach (ILoop il in face.Loops)
            {
                // Only two-slot LoopImpl loops are candidates.
                if (il is not LoopImpl slit || slit.Edges.Count != 2)
                    continue;
                IEdge first = slit.Edges[0];
                IEdge second = slit.Edges[1];
                if (verbose && SeamFrame.Dist(first.Start.Point, first.End.Point) < 0.1)
                    Console.Error.WriteLine($"SPURDBG 2-edge loop {first.Curve.GetType().Name}/{second.Curve.GetType().Name} same={first == second} sameEnds={(first.Start == second.Start && first.End == second.End) || (first.Start == second.End && first.End == second.Start)} chord={SeamFrame.Dist(first.Start.Point, first.End.Point):G3} v0gap={Math.Min(SeamFrame.Dist(first.Start.Point, second.Start.Point), SeamFrame.Dist(first.Start.Point, second.End.Point)):G3} users={users.GetValueOrDefault(first)},{users.GetValueOrDefault(second)} faceLoops={face.Loops.Length} at=({first.Start.Point.X:F3},{first.Start.Point.Y:F3},{first.Start.Point.Z:F3})");
                // The same edge twice is a slit only when the two senses differ (out and back) and
                // its count is even. Example: a count of 2 means only this slit uses it, so it is
                // dropped and falls to 0 below. A count of 3 skips it.
                if (first == second)
                {
                    if (slit.Senses[0] == slit.Senses[1] || users.GetValueOrDefault(first) % 2 != 0)
                        continue;
                }
                else
                {
                    // Two distinct edges qualify only when both are lines joining the same two
                    // vertices, in the same or the opposite order.
                    if (first.Curve is not LineCurve || second.Curve is not LineCurve)
                        continue;
                    if (!((first.Start == second.Start && first.End == second.End) || (first.Start == second.End && first.End == second.Start)))
                        continue;
                    // Two coincident lines: everyone else uses the first one from now on.
                    bool flipped = first.Start == second.End;
                    // Every other loop, on any face, is redirected from second to first.
                    foreach (LoopImpl other in _ctx.Loops)
                    {
                        if (other == slit)
                            continue;
                        for (int k = 0; k < other.Edges.Count; k++)
                        {
                            if (other.Edges[k] == second)
                            {
                                other.Edges[k] = first;
                                if (flipped)
                                    other.Senses[k] = other.Senses[k] == Core.Orientation.Forward ? Core.Orientation.Reversed : Core.Orientation.Forward;
                            }
                        }
                    }
                    // The slit's own two slots disappear, so first takes over second's other uses.
                    // Example: first and second each count 2 (the slit plus one face), so first
                    // ends with 2 + 2 - 2 = 2, one slot per neighbouring face.
                    users[first] = users.GetValueOrDefault(first) + users.GetValueOrDefault(second) - 2;
                    users[second] = 0;
                }
                if (verbose)
                    Console.Error.WriteLine($"SPURDBG slit loop {slit.Edges[0].Curve.GetType().Name} len={SeamFrame.Dist(slit.Edges[0].Start.Point, slit.Edges[0].End.Point):G4} faceLoops={face.Loops.Length} at=({slit.Edges[0].Start.Point.X:F2},{slit.Edges[0].Start.Point.Y:F2},{slit.Edges[0].Start.Point.Z:F2})");
                // Removes the slit from both the face and the context. The foreach continues over
                // the face's old array, so several slits of one face can go in one pass.
                face.Loops = face.Loops.Where(x => x != slit).ToArray();
                _ctx.Loops.Remove(slit);
                // A self-slit loses both of its slots from the count.
                if (first == second)
                    users[first] -= 2;
                slits++;
                dropped = true;
            }
            // A face left with no loops is removed from its shell and from the face list.
            if (dropped && face.Loops.Length == 0)
            {
                shell.Remove(face);
                _ctx.Faces.Remove(face);
                emptied++;
            }
        }
        // The face count is added to the message only when at least one face went.
        if (slits > 0)
            _ctx.Warn($"dropped {slits} zero-area slit loop(s) (one edge out and back)" + (emptied > 0 ? $", {emptied} face(s) with them" : ""));

        // Third stage: pairs of tiny edges that run out to a vertex and straight back.
        var hairpins = new HashSet<IEdge>(ReferenceEqualityComparer.Instance);
        foreach (LoopImpl loop in _ctx.Loops)
        {
            int n = loop.Edges.Count;
            if (n < 2)
                continue;
            for (int i = 0; i < n; i++)
            {
                IEdge cur = loop.Edges[i];
                IEdge next = loop.Edges[(i + 1) % n];
                // Skips a slot followed by the same edge. In a two-slot loop it also skips the
                // wrap-around pair (1,0), which is the pair (0,1) seen again.
                if (cur == next || (n == 2 && i == 1))
                    continue;
                // The from and to vertices of both slots are taken in travel order, which is why
                // the senses are consulted.
                IVertex curFrom = loop.Senses[i] == Core.Orientation.Forward ? cur.Start : cur.End;
                IVertex curTo = loop.Senses[i] == Core.Orientation.Forward ? cur.End : cur.Start;
                IVertex nextFrom = loop.Senses[(i + 1) % n] == Core.Orientation.Forward ? next.Start : next.End;
                IVertex nextTo = loop.Senses[(i + 1) % n] == Core.Orientation.Forward ? next.End : next.Start;
                // A hairpin is two distinct edges that join the same two distinct vertices in
                // opposite directions, with those vertices at most 0.01 apart. Each edge must be
                // held by exactly two slots and be no larger than 0.02 by MaxEdgeExtent.
                if (curTo == nextFrom && curFrom == nextTo && curFrom != curTo
                    && SeamFrame.Dist(curFrom.Point, curTo.Point) <= 0.01
                    && users.GetValueOrDefault(cur) == 2 && users.GetValueOrDefault(next) == 2
                    && MaxEdgeExtent(cur) <= 0.02 && MaxEdgeExtent(next) <= 0.02)
                {
                    if (verbose)
                        Console.Error.WriteLine($"SPURDBG hairpin {cur.Curve.GetType().Name}/{next.Curve.GetType().Name} gap={SeamFrame.Dist(curFrom.Point, curTo.Point):G3} extents={MaxEdgeExtent(cur):G3},{MaxEdgeExtent(next):G3} loopEdges={n} at=({curFrom.Point.X:F3},{curFrom.Point.Y:F3},{curFrom.Point.Z:F3})");
                    // Both edges are marked. They are then removed from every loop that holds
                    // them, not just this one.
                    hairpins.Add(cur);
                    hairpins.Add(next);
                }
            }
        }
        // Without hairpins the stage ends quietly, with no warning and no loop changes.
        if (hairpins.Count == 0)
            return;
        int pinpricks = 0;
        // Walks a snapshot because emptied loops are removed. Slots are removed from the back so
        // that the indices still to be checked do not shift.
        foreach (LoopImpl loop in _ctx.Loops.ToArray())
        {
            for (int i = loop.Edges.Count - 1; i >= 0; i--)
            {
                if (hairpins.Contains(loop.Edges[i]))
                {
                    loop.Edges.RemoveAt(i);
                    loop.Senses.RemoveAt(i);
                }
            }
            // A loop left with no slots was made only of hairpins. It goes from the context and
            // from its owning face, found through faceOf, which also knows the loops split off
            // earlier.
            if (loop.Edges.Count > 0)
                continue;
            pinpricks++;
            _ctx.Loops.Remove(loop);
            if (faceOf.TryGetValue(loop, out FaceImpl owner))
                owner.Loops = owner.Loops.Where(l => l != loop).ToArray();
        }
        // Each hairpin adds two edges to the set, so half its size is reported as the hairpin
        // count.
        _ctx.Warn($"dropped {hairpins.Count / 2} micro hairpin(s) within {10.0:G3} um" + (pinpricks > 0 ? $", {pinpricks} pinprick loop(s) with them" : ""));
    }

    /// <summary>Join loops of one face that touch at a vertex or where one's vertex lies on the other's edge.</summary>
    public void MergeTouchingLoops()
    {
        // Setting DWG2STEP_NO_HEAL to any value turns this pass off.
        if (Environment.GetEnvironmentVariable("DWG2STEP_NO_HEAL") != null)
            return;
        int merged = 0;
        foreach (FaceImpl face in _ctx.Faces.ToArray())
        {
            // Each round joins at most one pair. A face gets at most 8 joins and stops as soon as
            // it has fewer than two loops or a round joins nothing.
            for (int round = 0; round < 8 && face.Loops.Length >= 2; round++)
            {
                bool joined;
                try
                {
                    // An exception on one face costs only a warning and ends the rounds for that
                    // face; the other faces are still processed.
                    joined = MergeTouchingLoopPair(face);
                }
                catch (Exception ex)
                {
                    _ctx.Warn("touching-loop merge skipped on a face: " + ex.Message);
                    break;
                }
                if (!joined)
                    break;
                merged++;
            }
        }
        if (merged == 0)
            return;
        // Widen is called once, with 0.01, and only if something was joined, matching the clip
        // width reported in the message.
        _ctx.Widen(0.01);
        _ctx.Warn($"joined {merged} touching loop pair(s); contact wedges clipped to {10.0:G3} um");
    }

    /// <summary>Open loops that pass through the same point twice.</summary>
    public void UnpinchLoops()
    {
        // Any value of DWG2STEP_NO_HEAL turns unpinching off.
        if (Environment.GetEnvironmentVariable("DWG2STEP_NO_HEAL") != null)
            return;
        int unpinched = 0;
        foreach (FaceImpl face in _ctx.Faces.ToArray())
        {
            // Up to 16 unpinches per face, ending at the first round in which UnpinchOne finds
            // nothing. Faces with a single loop are tried too.
            for (int round = 0; round < 16; round++)
            {
                bool done;
                try
                {
                    done = UnpinchOne(face);
                }
                catch (Exception ex)
                {
                    _ctx.Warn("unpinch skipped on a face: " + ex.Message);
                    break;
                }
                if (!done)
                    break;
                unpinched++;
            }
        }
        if (unpinched == 0)
            return;
        // As with touching loops, one Widen of 0.01 follows any success.
        _ctx.Widen(0.01);
        _ctx.Warn($"unpinched {unpinched} self-touching loop(s); contact wedges clipped to {10.0:G3} um");
    }

    /// <summary>
    /// Looks for the first pair of slots in one loop whose start vertices are the same vertex or
    /// lie within 0.005. It cuts the loop there into two loops, tries ClipAndJoin on them, and
    /// returns true on the first success. A failed attempt is undone and the search goes on.
    /// </summary>
    private bool UnpinchOne(FaceImpl face)
    {
        // face.Loops is replaced on success, but the method returns straight away, so the loop
        // index never outlives the array it indexes.
        for (int li = 0; li < face.Loops.Length; li++)
        {
            if (face.Loops[li] is not LoopImpl loop)
                continue;
            int n = loop.Edges.Count;
            if (n < 2)
                continue;
            // from[k] is the vertex that slot k leaves, in travel order.
            var from = new IVertex[n];
            for (int k = 0; k < n; k++)
                from[k] = loop.Senses[k] == Core.Orientation.Forward ? loop.Edges[k].Start : loop.Edges[k].End;
            // Edges held by more than one slot of this loop. A pinch next to one of them is not
            // cut.
            var repeated = new HashSet<IEdge>(ReferenceEqualityComparer.Instance);
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                    if (loop.Edges[a] == loop.Edges[b])
                        repeated.Add(loop.Edges[a]);
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Example of the cut that follows: with n = 6, i = 1 and j = 4, the first loop
                    // gets slots 1, 2, 3 and the rest gets slots 4, 5, 0, so each side starts at
                    // one of the two pinch points.
                    if (from[i] != from[j] && SeamFrame.Dist(from[i].Point, from[j].Point) >= 0.005)
                        continue;
                    if (Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null)
                        _ctx.Warn($"UNPINCHDBG candidate on {face.Surface.GetType().Name} loop edges={n} i={i} j={j} sameVertex={from[i] == from[j]} gap={SeamFrame.Dist(from[i].Point, from[j].Point):G3} at=({from[i].Point.X:F3},{from[i].Point.Y:F3},{from[i].Point.Z:F3})");
                    // Checks the slot leaving each pinch point and the slot arriving there, (i + n
                    // - 1) % n and (j + n - 1) % n. If any of the four is a repeated edge, the
                    // pair is skipped.
                    if (repeated.Contains(loop.Edges[i]) || repeated.Contains(loop.Edges[j])
                        || repeated.Contains(loop.Edges[(i + n - 1) % n]) || repeated.Contains(loop.Edges[(j + n - 1) % n]))
                        continue;
                    // pinch is the contact on the first side and other, taken from from[j], is the
                    // contact on the second. They may be two distinct vertices up to 0.005 apart.
                    IVertex pinch = from[i];
                    var firstEdges = new List<IEdge>();
                    var firstSenses = new List<Core.Orientation>();
                    for (int k = i; k < j; k++)
                    {
                        firstEdges.Add(loop.Edges[k]);
                        firstSenses.Add(loop.Senses[k]);
                    }
                    var restEdges = new List<IEdge>();
                    var restSenses = new List<Core.Orientation>();
                    for (int k = j; k < n; k++)
                    {
                        restEdges.Add(loop.Edges[k]);
                        restSenses.Add(loop.Senses[k]);
                    }
                    for (int k = 0; k < i; k++)
                    {
                        restEdges.Add(loop.Edges[k]);
                        restSenses.Add(loop.Senses[k]);
                    }
                    // The closed-edge split below is tried only when every edge on both sides is a
                    // line, circle or ellipse.
                    bool conicsOnly = firstEdges.Concat(restEdges).All(x => x.Curve is CircleCurve or EllipseCurve or LineCurve);
                    if (conicsOnly)
                    {
                        foreach (List<IEdge> side in new[] { firstEdges, restEdges })
                        {
                            // A side made of one closed edge needs a vertex of its own before it can be a loop.
                            if (side.Count == 1 && side[0].Start == side[0].End)
                            {
                                // Splitting at the middle traced point gives the closed edge a
                                // second vertex. The split rewrites every loop holding the edge,
                                // so from, repeated and the indices are stale, and the search
                                // restarts from scratch by recursion.
                                List<(double X, double Y, double Z)> trace = SeamFrame.Trace(side[0], Core.Orientation.Forward);
                                if (trace != null && trace.Count >= 3)
                                {
                                    SplitEdgeAt(side[0], trace[trace.Count / 2]);
                                    return UnpinchOne(face);
                                }
                            }
                        }
                    }
                    // A side of fewer than two slots cannot become a loop of its own, so this pair
                    // is passed over.
                    if (firstEdges.Count < 2 || restEdges.Count < 2)
                        continue;
                    // The trial loops get their own copies of the slot lists, so the original loop
                    // is not changed by the attempt.
                    var la = new LoopImpl(firstEdges.ToArray(), firstSenses.ToArray());
                    var lb = new LoopImpl(restEdges.ToArray(), restSenses.ToArray());
                    IVertex other = from[j];
                    _ctx.Loops.Add(la);
                    _ctx.Loops.Add(lb);
                    // la takes the original loop's place in the face and lb is appended. The
                    // original stays in _ctx.Loops until the join succeeds.
                    face.Loops = face.Loops.Select(l => l == loop ? la : l).Append(lb).ToArray();
                    // The final true marks this as a self-touch, unlike the false passed when
                    // joining two separate loops.
                    if (ClipAndJoin(face, la, pinch, lb, other, true))
                    {
                        _ctx.Loops.Remove(loop);
                        return true;
                    }
                    // A failed clip puts the original loop back in the face's loop list, and takes
                    // the trial loops out of the context's.
                    face.Loops = face.Loops.Where(l => l != lb).Select(l => l == la ? loop : l).ToArray();
                    _ctx.Loops.Remove(la);
                    _ctx.Loops.Remove(lb);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Finds one contact between two loops of a face: a vertex of loop B that coincides, within
    /// 1e-6, with a vertex of loop A or lies strictly inside one of A's edges. It then tries to
    /// join the pair there. The first contact found decides the result, and no other contact is
    /// tried in this call.
    /// </summary>
    private bool MergeTouchingLoopPair(FaceImpl face)
    {
        // A face with any loop that is not a LoopImpl is left alone.
        LoopImpl[] loops = face.Loops.OfType<LoopImpl>().ToArray();
        if (loops.Length != face.Loops.Length)
            return false;
        // The verbose block only reports, for each loop pair, the closest pair of vertices when
        // they are under 0.05 apart. It changes nothing.
        bool verbose = Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null;
        if (verbose)
        {
            for (int a = 0; a < loops.Length; a++)
            {
                for (int b = a + 1; b < loops.Length; b++)
                {
                    double best = double.MaxValue;
                    (double X, double Y, double Z) at = default;
                    foreach (IEdge ea in loops[a].Edges)
                        foreach (IEdge eb in loops[b].Edges)
                            foreach (IVertex va in new[] { ea.Start, ea.End })
                                foreach (IVertex vb in new[] { eb.Start, eb.End })
                                {
                                    double d = SeamFrame.Dist(va.Point, vb.Point);
                                    if (d < best)
                                    {
                                        best = d;
                                        at = va.Point;
                                    }
                                }
                    if (best < 0.05)
                        _ctx.Warn($"TOUCHDBG near-miss {face.Surface.GetType().Name} loops {loops[a].Edges.Count}/{loops[b].Edges.Count} vertex gap={best:G3} at=({at.X:F3},{at.Y:F3},{at.Z:F3})");
                }
            }
        }
        // x and y cover ordered pairs, so each loop is tried both as A and as B.
        for (int x = 0; x < loops.Length; x++)
        {
            for (int y = 0; y < loops.Length; y++)
            {
                if (x == y)
                    continue;
                LoopImpl loopA = loops[x];
                LoopImpl loopB = loops[y];
                for (int k = 0; k < loopB.Edges.Count; k++)
                {
                    // touch is the vertex where B's slot k arrives, in travel order.
                    IVertex touch = loopB.Senses[k] == Core.Orientation.Forward ? loopB.Edges[k].End : loopB.Edges[k].Start;
                    IVertex onA = null;
                    IEdge crossed = null;
                    // The scan stops at the first edge of A that touches. Vertex matches are
                    // tested before the edge-interior test.
                    for (int m = 0; m < loopA.Edges.Count && onA == null && crossed == null; m++)
                    {
                        IEdge ea = loopA.Edges[m];
                        if (SeamFrame.Dist(ea.Start.Point, touch.Point) < 1e-6)
                            onA = ea.Start;
                        else if (SeamFrame.Dist(ea.End.Point, touch.Point) < 1e-6)
                            onA = ea.End;
                        else if (LiesInside(ea, touch.Point, 1e-6))
                            crossed = ea;
                    }
                    if (onA == null && crossed == null)
                        continue;
                    IEdge[] split = null;
                    // When touch lies inside an edge of A, that edge is cut at touch.
                    if (crossed != null)
                    {
                        // Both halves reuse the touch vertex object itself, so after the cut A and
                        // B share one vertex. The halves keep the parent's ParamReversed so they
                        // still run the same way along the curve.
                        split =
                        [
                            new EdgeImpl(crossed.Curve, crossed.Start, touch) { ParamReversed = crossed.ParamReversed },
                            new EdgeImpl(crossed.Curve, touch, crossed.End) { ParamReversed = crossed.ParamReversed },
                        ];
                        // The split goes into every loop in the context, including loops of other
                        // faces that share the crossed edge.
                        foreach (LoopImpl l in _ctx.Loops)
                            l.Replace(crossed, split);
                        // From here on the contact on A is the shared vertex itself.
                        onA = touch;
                    }
                    if (verbose)
                        _ctx.Warn($"TOUCHDBG pair on {face.Surface.GetType().Name}: loopA edges={loopA.Edges.Count} loopB edges={loopB.Edges.Count} sameVertex={onA == touch} cross={crossed != null} at=({touch.Point.X:F3},{touch.Point.Y:F3},{touch.Point.Z:F3})");
                    // The final false marks separate loops, not a self-touch.
                    bool joined = ClipAndJoin(face, loopA, onA, loopB, touch, false);
                    // If the join fails, each loop that still holds the two halves one after the
                    // other, in either order, gets the crossed edge back in one slot. Only the
                    // first such pair per loop is merged.
                    if (!joined && split != null)
                    {
                        // Put the crossed edge back together where the split halves still run consecutively.
                        foreach (LoopImpl l in _ctx.Loops)
                        {
                            for (int i = 0; i < l.Edges.Count; i++)
                            {
                                // The wrap-around index also lets halves that straddle the end of
                                // the list be found.
                                int next = (i + 1) % l.Edges.Count;
                                bool forward = l.Edges[i] == split[0] && l.Edges[next] == split[1];
                                bool backward = l.Edges[i] == split[1] && l.Edges[next] == split[0];
                                if (forward || backward)
                                {
                                    l.Edges[i] = crossed;
                                    l.Edges.RemoveAt(next);
                                    l.Senses.RemoveAt(next);
                                    break;
                                }
                            }
                        }
                    }
                    // The result of this single attempt is returned as is, even when the join
                    // failed.
                    return joined;
                }
            }
        }
        return false;
    }

    /// <summary>Debug summary of shells, empty loops and faces without edges.</summary>
    public void Census(string tag)
    {
        // This census only reports, and only when DWG2STEP_HEAL_VERBOSE is set.
        if (Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") == null)
            return;
        // One entry per distinct shell, giving how many children it holds.
        List<int> shells = _ctx.ShellOf.Values.Distinct().Select(sh => sh.Children.Count).ToList();
        int emptyLoops = _ctx.Loops.Count(l => l.Edges.Count == 0);
        // A face counts as bare when it has no loops, or when every loop is a LoopImpl with no
        // slots.
        int bareFaces = _ctx.Faces.Count(f => f.Loops.Length == 0 || f.Loops.All(l => l is LoopImpl li && li.Edges.Count == 0));
        _ctx.Warn($"HEALDBG {tag}: shells={shells.Count} faces/shell=[{string.Join(",", shells)}] emptyLoops={emptyLoops} facesWithNoEdges={bareFaces}");
    }

    /// <summary>Largest distance of any of the points from the polyline.</summary>
    private static double Deviation(List<(double X, double Y, double Z)> pts, List<(double X, double Y, double Z)> path)
    {
        // Starting at 0 means an empty point list gives a deviation of 0.
        double worst = 0;
        foreach ((double X, double Y, double Z) p in pts)
        {
            double best = double.MaxValue;
            // With fewer than two path points no segment exists, best stays at double.MaxValue,
            // and any point makes the result that value.
            for (int i = 1; i < path.Count; i++)
                best = Math.Min(best, DistToSegment(p, path[i - 1], path[i]));
            worst = Math.Max(worst, best);
        }
        return worst;
    }

    /// <summary>
    /// Remove stub edges shorter than 10 um from loops that are not themselves tiny, widening the
    /// tolerance by each stub's gap.
    /// </summary>
    public void DropMicroEdges()
    {
        // Takes the farthest edge endpoint from the start of the loop's first edge. This is a
        // cheap measure of loop size: 0 for an empty loop and at least half the loop's true
        // diameter.
        static double LoopSpan(LoopImpl loop)
        {
            double span = 0;
            (double X, double Y, double Z) origin = loop.Edges.Count > 0 ? loop.Edges[0].Start.Point : default;
            foreach (IEdge edge in loop.Edges)
            {
                span = Math.Max(span, SeamFrame.Dist(origin, edge.Start.Point));
                span = Math.Max(span, SeamFrame.Dist(origin, edge.End.Point));
            }
            return span;
        }

        // Stores, for each edge, the smallest span among the loops that use it. An edge is treated
        // as a stub only if every loop holding it spans at least 1.0.
        var minSpan = new Dictionary<IEdge, double>(ReferenceEqualityComparer.Instance);
        foreach (LoopImpl l in _ctx.Loops)
        {
            double loopSpan = LoopSpan(l);
            foreach (IEdge e in l.Edges)
                minSpan[e] = Math.Min(minSpan.GetValueOrDefault(e, double.MaxValue), loopSpan);
        }
        var drop = new HashSet<IEdge>(ReferenceEqualityComparer.Instance);
        bool verbose = Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null;
        // Each edge is judged once, however many loops hold it.
        foreach ((IEdge e, double span) in minSpan)
        {
            if (verbose && MaxEdgeExtent(e) <= 0.01)
                Console.Error.WriteLine($"STUBDBG micro-candidate {e.Curve.GetType().Name} closed={e.Start == e.End} vgap={SeamFrame.Dist(e.Start.Point, e.End.Point):G3} extent={MaxEdgeExtent(e):G3} minLoopSpan={span:G4} at=({e.Start.Point.X:F2},{e.Start.Point.Y:F2},{e.Start.Point.Z:F2})");
            // An edge of a tiny loop is that loop's own geometry, not a stub.
            if (span < 1.0)
                continue;
            // A closed edge is dropped when its whole extent is at most 0.01.
            if (e.Start == e.End)
            {
                if (MaxEdgeExtent(e) <= 0.01)
                    drop.Add(e);
            }
            else
            {
                // An open edge needs a chord and an extent of at most 0.01 each. Example: a line
                // with chord 0.004 has extent max(0.004, 0) = 0.004 and is dropped. An arc of a
                // circle of radius 0.5 with the same chord has extent max(0.004, 1.0) = 1.0 and is
                // kept.
                double chord = SeamFrame.Dist(e.Start.Point, e.End.Point);
                if (chord > 0.01)
                    continue;
                double extent = MaxEdgeExtent(e);
                if (extent > 0.01)
                    continue;
                // An open edge whose ends coincide and which has no size at all is left in place
                // rather than dropped.
                if (chord < 1e-9 && extent < 1e-9)
                    continue;
                drop.Add(e);
            }
        }
        // The debug counts give how many slots hold each doomed edge, and how many kept edge ends
        // meet at each of its vertices.
        if (drop.Count > 0 && verbose)
        {
            var vertexUsers = new Dictionary<IVertex, int>(ReferenceEqualityComparer.Instance);
            var inLoops = new Dictionary<IEdge, int>(ReferenceEqualityComparer.Instance);
            foreach (LoopImpl l in _ctx.Loops)
            {
                foreach (IEdge e in l.Edges)
                {
                    if (drop.Contains(e))
                    {
                        inLoops[e] = inLoops.GetValueOrDefault(e) + 1;
                    }
                    else
                    {
                        vertexUsers[e.Start] = vertexUsers.GetValueOrDefault(e.Start) + 1;
                        vertexUsers[e.End] = vertexUsers.GetValueOrDefault(e.End) + 1;
                    }
                }
            }
            foreach (IEdge e in drop)
                Console.Error.WriteLine($"STUBDBG {e.Curve.GetType().Name} len={SeamFrame.Dist(e.Start.Point, e.End.Point):G3} extent={MaxEdgeExtent(e):G3} loopSpan={minSpan[e]:G4} inLoops={inLoops.GetValueOrDefault(e)} usersStart={vertexUsers.GetValueOrDefault(e.Start)} usersEnd={vertexUsers.GetValueOrDefault(e.End)} sabStart={e.Start.SabIndex} sabEnd={e.End.SabIndex} at=({e.Start.Point.X:F2},{e.Start.Point.Y:F2},{e.Start.Point.Z:F2})");
        }
        if (drop.Count == 0)
            return;
        // Each dropped edge widens the tolerance by its chord, so a closed stub adds 0.
        foreach (IEdge e in drop)
            _ctx.Widen(SeamFrame.Dist(e.Start.Point, e.End.Point));
        // Slots are removed from the back of each loop. The stub's two end vertices stay distinct,
        // and closing that gap is left to MergeMicroGaps.
        foreach (LoopImpl l in _ctx.Loops)
        {
            for (int i = l.Edges.Count - 1; i >= 0; i--)
            {
                if (drop.Contains(l.Edges[i]))
                {
                    l.Edges.RemoveAt(i);
                    l.Senses.RemoveAt(i);
                }
            }
        }
        _ctx.Warn($"dropped {drop.Count} micro stub edge(s) shorter than {10.0:G3} um");
        // MergeMicroGaps does nothing unless DWG2STEP_HEAL_GAPMERGE is "1".
        MergeMicroGaps();
    }

    /// <summary>Remove faces whose every edge lies within 10 um of their first vertex.</summary>
    public void DropMicroFaces()
    {
        // A face is dropped when all of its edges stay near one point. Any loop that is not a
        // LoopImpl keeps the face, as do faces with no loops.
        foreach (FaceImpl face in _ctx.Faces.ToArray())
        {
            if (face.Loops.Length == 0)
                continue;
            // micro starts true and is cleared by the first loop or edge that fails a test.
            bool micro = true;
            (double X, double Y, double Z)? anchor = null;
            foreach (ILoop il in face.Loops)
            {
                if (il is not LoopImpl loop)
                {
                    micro = false;
                    break;
                }
                foreach (IEdge e in loop.Edges)
                {
                    // The anchor is the start of the first edge found, across all of the face's
                    // loops.
                    anchor ??= e.Start.Point;
                    // Every edge must have both ends within 0.01 of the anchor and an extent of at
                    // most 0.02.
                    if (SeamFrame.Dist(anchor.Value, e.Start.Point) > 0.01 || SeamFrame.Dist(anchor.Value, e.End.Point) > 0.01 || MaxEdgeExtent(e) > 0.02)
                    {
                        micro = false;
                        break;
                    }
                }
                if (!micro)
                    break;
            }
            // A face whose loops hold no slots never gets an anchor and is kept. A face with no
            // shell entry is kept as well.
            if (micro && anchor.HasValue && _ctx.ShellOf.TryGetValue(face, out NodeImpl shell))
            {
                RemoveFace(face, shell);
                _ctx.Warn($"removed micro face at ({anchor.Value.X:F2},{anchor.Value.Y:F2},{anchor.Value.Z:F2})");
            }
        }
    }

    /// <summary>True when another loop sharing an edge with <paramref name="l"/> spans less than 1 mm.</summary>
    private bool HasMicroNeighbour(LoopImpl l)
    {
        // Uses the same span measure as DropMicroEdges, returning 0 for an empty loop.
        static double Span(LoopImpl x)
        {
            if (x.Edges.Count == 0)
                return 0;
            (double X, double Y, double Z) origin = x.Edges[0].Start.Point;
            double span = 0;
            foreach (IEdge edge in x.Edges)
                span = Math.Max(span, Math.Max(SeamFrame.Dist(origin, edge.Start.Point), SeamFrame.Dist(origin, edge.End.Point)));
            return span;
        }

        // The edges of l, compared by reference.
        var own = new HashSet<IEdge>(l.Edges, ReferenceEqualityComparer.Instance);
        foreach (LoopImpl other in _ctx.Loops)
        {
            if (other == l)
                continue;
            bool shares = false;
            foreach (IEdge e in other.Edges)
            {
                if (own.Contains(e))
                {
                    shares = true;
                    break;
                }
            }
            // Only loops that share at least one edge with l are measured.
            if (shares && Span(other) < 1.0)
                return true;
        }
        return false;
    }

    /// <summary>True for an open conic arc whose chord is nearly its full width.</summary>
    private static bool IsNearSemicircle(IEdge e)
    {
        // A closed edge has no chord, so it is never taken as a semicircle.
        if (e.Start == e.End)
            return false;
        // Width is the diameter for a circle and the minor diameter for an ellipse. Other curves
        // get 0 and return false.
        double width = e.Curve switch
        {
            CircleCurve c => 2.0 * c.Radius,
            EllipseCurve el => 2.0 * Math.Min(el.SemiAxis1, el.SemiAxis2),
            _ => 0.0,
        };
        if (width <= 0)
            return false;
        // Example: a circle of radius 5 gives width 10. A chord of 9.9 is above 9.8 and counts, a
        // chord of 9.7 does not.
        return SeamFrame.Dist(e.Start.Point, e.End.Point) > 0.98 * width;
    }

    /// <summary>True if the point lies on the edge within <paramref name="tol"/>, strictly between its ends.</summary>
    private static bool LiesInside(IEdge e, (double X, double Y, double Z) p, double tol)
    {
        // Curves other than lines, circles and ellipses never count as containing a point.
        switch (e.Curve)
        {
            case LineCurve:
            {
                (double X, double Y, double Z) a = e.Start.Point;
                (double X, double Y, double Z) b = e.End.Point;
                var d = (X: b.X - a.X, Y: b.Y - a.Y, Z: b.Z - a.Z);
                double len2 = (d.X * d.X) + (d.Y * d.Y) + (d.Z * d.Z);
                // A line of near-zero length has no interior.
                if (len2 < 1e-18)
                    return false;
                // t is the position of p's foot along the segment from a (0) to b (1). The ends
                // and anything beyond them are excluded. Example: a = (0,0,0), b = (10,0,0), p =
                // (4, 1e-7, 0): t = 0.4, the foot is (4,0,0), and 1e-7 < 1e-6, so the point is
                // inside.
                double t = (((p.X - a.X) * d.X) + ((p.Y - a.Y) * d.Y) + ((p.Z - a.Z) * d.Z)) / len2;
                if (t <= 0 || t >= 1)
                    return false;
                return SeamFrame.Dist(p, (a.X + (t * d.X), a.Y + (t * d.Y), a.Z + (t * d.Z))) < tol;
            }
            case CircleCurve or EllipseCurve:
            {
                // EdgeParams fails for closed conic edges, so a point on a full circle is never
                // reported as inside it.
                if (!EdgeParams(e, out Func<double, (double X, double Y, double Z)> eval, out double t0, out double t1))
                    return false;
                // Wrap gives the point's parameter relative to the edge start; it is then taken the
                // way the edge runs, so the in-range test below works for either sweep direction.
                double t = t0 + SeamFrame.Wrap(ConicParam(e.Curve, p) - t0);
                // The point must lie on the conic within tol at the parameter found.
                if (SeamFrame.Dist(eval(t), p) >= tol)
                    return false;
                double sweep = t1 - t0;
                double along = t - t0;
                // When along and the sweep have opposite signs, a full turn in the sweep's
                // direction is added. Example: sweep -1 and along 5.9 gives 5.9 - 2π ≈ -0.383,
                // which lies between -1 and 0, so the point is inside.
                if (along * sweep < 0)
                    along += Math.Sign(sweep) * 2 * Math.PI;
                // Strict comparisons exclude the edge's own end parameters.
                if (sweep > 0)
                    return along > 0 && along < sweep;
                return along < 0 && along > sweep;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Each of these flags reads the environment on every access. DWG2STEP_HEAL_AGGRESSIVE set to
    /// "1" turns on both the micro-edge and the micro-face flags.
    /// </summary>
    private static bool MicroEdgeDropEnabled => BoundarySurgeryEnabled || Environment.GetEnvironmentVariable("DWG2STEP_HEAL_MICROEDGES") == "1";

    private static bool MicroFaceDropEnabled => BoundarySurgeryEnabled || Environment.GetEnvironmentVariable("DWG2STEP_HEAL_MICROFACES") == "1";

    /// <summary>
    /// On unless DWG2STEP_HEAL_SLIVERS is exactly "0".
    /// </summary>
    private static bool SliverWeldEnabled => Environment.GetEnvironmentVariable("DWG2STEP_HEAL_SLIVERS") != "0";

    internal static bool BoundarySurgeryEnabled => Environment.GetEnvironmentVariable("DWG2STEP_HEAL_AGGRESSIVE") == "1";

    /// <summary>
    /// Cut one edge at a point already known to lie on it, giving the new vertex.
    /// No projection and no clamping: if the point is not on the curve the split is wrong.
    /// </summary>
    private IVertex SplitEdgeAt(IEdge e, (double X, double Y, double Z) at)
    {
        // The new vertex gets the index -1 passed to VertexImpl, and both halves share the same
        // vertex object.
        VertexImpl mid = new VertexImpl(at, -1);
        // Both halves keep the parent's curve and ParamReversed, so together they trace the same
        // path.
        IEdge[] split =
        [
            new EdgeImpl(e.Curve, e.Start, mid) { ParamReversed = e.ParamReversed },
            new EdgeImpl(e.Curve, mid, e.End) { ParamReversed = e.ParamReversed },
        ];
        // The split goes into every loop holding e, not just the one being worked on.
        foreach (LoopImpl loop in _ctx.Loops)
            loop.Replace(e, split);
        return mid;
    }

    /// <summary>
    /// True when moving <paramref name="v"/> to <paramref name="p"/> keeps it exactly on every circle and
    /// line it ends; a vertex ending a spline is never moved.
    /// </summary>
    private static bool StaysOnIncidentCurves(IVertex v, (double X, double Y, double Z) p, Dictionary<IVertex, List<IEdge>> incident)
    {
        // A vertex that no loop edge ends at has nothing to stay on.
        if (!incident.TryGetValue(v, out List<IEdge> edges))
            return true;
        foreach (IEdge e in edges)
        {
            switch (e.Curve)
            {
                // Circle test: h is the height of p above the circle's plane along the normalized
                // axis, and r is its distance from the axis. Both must match, to within 1e-9, a
                // height of 0 and the circle's radius.
                case CircleCurve c:
                {
                    AxisPlacement ax = c.Axis;
                    var rel = (X: p.X - ax.Origin.X, Y: p.Y - ax.Origin.Y, Z: p.Z - ax.Origin.Z);
                    var n = ax.Axis;
                    double len = Math.Sqrt((n.X * n.X) + (n.Y * n.Y) + (n.Z * n.Z));
                    if (len < 1e-15)
                        return false;
                    double h = ((rel.X * n.X) + (rel.Y * n.Y) + (rel.Z * n.Z)) / len;
                    // Clamped at 0 so rounding cannot take the square root of a negative number.
                    double r = Math.Sqrt(Math.Max((rel.X * rel.X) + (rel.Y * rel.Y) + (rel.Z * rel.Z) - (h * h), 0));
                    if (Math.Abs(h) > 1e-9 || Math.Abs(r - c.Radius) > 1e-9)
                        return false;
                    break;
                }
                case LineCurve:
                {
                    (double X, double Y, double Z) far = e.Start == v ? e.End.Point : e.Start.Point;
                    // The line is rebuilt from the edge's far end towards the vertex's current
                    // position. A vertex sitting on the far end gives no direction and refuses the
                    // move.
                    var dir = (X: v.Point.X - far.X, Y: v.Point.Y - far.Y, Z: v.Point.Z - far.Z);
                    double len = Math.Sqrt((dir.X * dir.X) + (dir.Y * dir.Y) + (dir.Z * dir.Z));
                    if (len < 1e-15)
                        return false;
                    var rel = (X: p.X - far.X, Y: p.Y - far.Y, Z: p.Z - far.Z);
                    // The squared distance of p from that line is |rel|² - along². It must be at
                    // most 1e-18, that is, a distance of at most 1e-9.
                    double along = ((rel.X * dir.X) + (rel.Y * dir.Y) + (rel.Z * dir.Z)) / len;
                    if ((rel.X * rel.X) + (rel.Y * rel.Y) + (rel.Z * rel.Z) - (along * along) > 1e-18)
                        return false;
                    break;
                }
                // Curve types other than circles, lines and splines add no condition.
                case BSplineCurve:
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Replace every use of the drop loop's edges by the matching runs of kept edges, running the
    /// drop loop backwards along the kept loop, and re-point the drop side's vertices onto the kept ones.
    /// </summary>
    private bool WeldSides(LoopImpl keepLoop, LoopImpl dropLoop, LoopImpl sliverLoop = null)
    {
        // Any sense other than Forward counts as reversed in these helpers.
        static IVertex From(IEdge edge, Core.Orientation sense) => sense != Core.Orientation.Forward ? edge.End : edge.Start;
        static IVertex To(IEdge edge, Core.Orientation sense) => sense != Core.Orientation.Forward ? edge.Start : edge.End;
        static Core.Orientation Flip(Core.Orientation sense) => sense != Core.Orientation.Forward ? Core.Orientation.Forward : Core.Orientation.Reversed;
        // Two vertices match when they are the same object or lie within 0.01.
        static bool Near(IVertex va, IVertex vb) => va == vb || SeamFrame.Dist(va.Point, vb.Point) <= 0.01;
        static string P(IVertex vertex) => $"({vertex.Point.X:F4},{vertex.Point.Y:F4},{vertex.Point.Z:F4})";

        // Replaces the edges of dropLoop, wherever other loops use them, by runs of keepLoop's
        // edges. The drop loop is walked backwards while the keep loop is walked forwards. On
        // failure it returns false, but kept edges split during the first check stay split.
        bool verbose = Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null;
        if (keepLoop.Edges.Count == 0 || dropLoop.Edges.Count == 0)
            return false;
        // First, every drop-side vertex must already be matched by an end of a kept edge, or be
        // made one by splitting a kept edge within 0.01 of it.
        for (int p = 0; p < dropLoop.Edges.Count; p++)
        {
            foreach (IVertex s in new[] { From(dropLoop.Edges[p], dropLoop.Senses[p]), To(dropLoop.Edges[p], dropLoop.Senses[p]) })
            {
                bool found = false;
                for (int u = 0; u < keepLoop.Edges.Count && !found; u++)
                    found = Near(keepLoop.Edges[u].Start, s) || Near(keepLoop.Edges[u].End, s);
                // SplitKeptSideAt changes keepLoop's edge list, so later vertices see the new
                // split points.
                if (!found && !SplitKeptSideAt(keepLoop, s))
                {
                    if (verbose)
                        _ctx.Warn("WELD dropped vertex " + P(s) + " lies on no kept edge");
                    return false;
                }
            }
        }
        // nK is read only after the splits, and the modulo in the helpers lets the cursor run past
        // the end of the list.
        int nK = keepLoop.Edges.Count;
        IVertex KFrom(int idx) => From(keepLoop.Edges[idx % nK], keepLoop.Senses[idx % nK]);
        IVertex KTo(int idx) => To(keepLoop.Edges[idx % nK], keepLoop.Senses[idx % nK]);

        int nD = dropLoop.Edges.Count;
        // The walk starts where drop slot 0 ends.
        IVertex start = To(dropLoop.Edges[0], dropLoop.Senses[0]);
        // Prefers a kept slot that starts at start while its predecessor does not. This picks the
        // first slot of a group of stubs all sitting at that point, so the whole group falls into
        // one run.
        int first = -1;
        for (int k = 0; k < nK; k++)
        {
            if (Near(KFrom(k), start) && !Near(KFrom((k + nK - 1) % nK), start))
            {
                first = k;
                break;
            }
        }
        // Falls back to any kept slot that starts near start.
        if (first < 0)
        {
            for (int k = 0; k < nK; k++)
            {
                if (Near(KFrom(k), start))
                {
                    first = k;
                    break;
                }
            }
        }
        if (first < 0)
        {
            if (verbose)
                _ctx.Warn("WELD no kept edge starts at " + P(start));
            return false;
        }
        // Each run pairs one drop slot with the consecutive kept slots that cover it.
        var runs = new List<(int Drop, List<int> Kept)>();
        int cursor = first;
        int used = 0;
        // Visits drop slots in the order 0, nD - 1, nD - 2, and so on. For nD = 3 that is 0, 2, 1,
        // walking the drop loop backwards from where the kept walk began.
        for (int y = 0; y < nD; y++)
        {
            int di = (nD - y) % nD;
            // The run for a drop slot ends at the kept slot that arrives where that drop slot
            // starts.
            IVertex target = From(dropLoop.Edges[di], dropLoop.Senses[di]);
            var kept = new List<int>();
            do
            {
                // Every kept slot may be used only once. Running out means the two sides do not
                // line up.
                if (used >= nK)
                {
                    if (verbose)
                        _ctx.Warn("WELD ran out of kept edges before reaching " + P(target));
                    return false;
                }
                kept.Add(cursor % nK);
                cursor++;
                used++;
            }
            while (!Near(KTo(cursor - 1), target));
            // Kept stubs sitting at the target vertex belong to the same run.
            while (used < nK && Near(KFrom(cursor), target) && Near(KTo(cursor), target))
            {
                kept.Add(cursor % nK);
                cursor++;
                used++;
            }
            runs.Add((di, kept));
        }
        // Every kept slot must belong to exactly one run, or the weld is refused.
        if (used != nK)
        {
            if (verbose)
                _ctx.Warn($"WELD kept side has {nK - used} edge(s) left over");
            return false;
        }
        // Maps drop-side vertices to the kept vertices they coincide with.
        var repoint = new Dictionary<IVertex, IVertex>(ReferenceEqualityComparer.Instance);
        foreach ((int dropIdx, List<int> run) in runs)
        {
            IEdge dropped = dropLoop.Edges[dropIdx];
            Core.Orientation dropSense = dropLoop.Senses[dropIdx];
            IVertex dFrom = From(dropped, dropSense);
            IVertex dTo = To(dropped, dropSense);
            int firstKept = run[0];
            int lastKept = run[^1];
            // The drop slot's end meets the start of its first kept slot, and its start meets the
            // end of its last kept slot. Only vertices that differ by reference need re-pointing.
            if (dTo != KFrom(firstKept))
                repoint[dTo] = KFrom(firstKept);
            if (dFrom != KTo(lastKept))
                repoint[dFrom] = KTo(lastKept);
            // The two loops being welded, and the optional sliver between them, are excluded.
            // Every other loop that holds the dropped edge gets the run instead.
            foreach (LoopImpl other in _ctx.Loops)
            {
                if (other == keepLoop || other == dropLoop || other == sliverLoop)
                    continue;
                for (int i = other.Edges.Count - 1; i >= 0; i--)
                {
                    if (other.Edges[i] != dropped)
                        continue;
                    // A loop running the dropped edge in the same sense as dropLoop runs against
                    // the kept side. It gets the run reversed, with every sense flipped. A loop
                    // running it the other way gets the run as is.
                    bool same = other.Senses[i] == dropSense;
                    other.Edges.RemoveAt(i);
                    other.Senses.RemoveAt(i);
                    var edges = new List<IEdge>();
                    var senses = new List<Core.Orientation>();
                    if (same)
                    {
                        for (int j = run.Count - 1; j >= 0; j--)
                        {
                            edges.Add(keepLoop.Edges[run[j]]);
                            senses.Add(Flip(keepLoop.Senses[run[j]]));
                        }
                    }
                    else
                    {
                        foreach (int j in run)
                        {
                            edges.Add(keepLoop.Edges[j]);
                            senses.Add(keepLoop.Senses[j]);
                        }
                    }
                    // The run goes in where the dropped slot was. Slots are walked from the back,
                    // so the inserted run is not visited again.
                    other.Edges.InsertRange(i, edges);
                    other.Senses.InsertRange(i, senses);
                }
            }
        }
        // Re-points EdgeImpl ends in every loop, including both welded loops, onto the kept
        // vertices. Other edge types keep their vertices.
        if (repoint.Count > 0)
        {
            foreach (LoopImpl l in _ctx.Loops)
            {
                foreach (IEdge e in l.Edges)
                {
                    if (e is not EdgeImpl ei)
                        continue;
                    if (repoint.TryGetValue(ei.Start, out IVertex newStart))
                        ei.Start = newStart;
                    if (repoint.TryGetValue(ei.End, out IVertex newEnd))
                        ei.End = newEnd;
                }
            }
        }
        if (verbose)
            _ctx.Warn($"WELD {nD} dropped edge(s) onto {nK} kept, {repoint.Count} vertex re-pointing(s)");
        return true;
    }

    /// <summary>Indices of the edge arriving at <paramref name="v"/> and the one leaving it, if they are consecutive.</summary>
    private static bool Around(LoopImpl l, IVertex v, out int inIdx, out int outIdx)
    {
        // -1 is returned in both indices whenever the method fails.
        inIdx = outIdx = -1;
        int n = l.Edges.Count;
        // Only the first slot that arrives at v is considered.
        for (int i = 0; i < n; i++)
        {
            if ((l.Senses[i] == Core.Orientation.Forward ? l.Edges[i].End : l.Edges[i].Start) != v)
                continue;
            int next = (i + 1) % n;
            // If the next slot does not leave from v, the method gives up rather than search
            // further.
            if ((l.Senses[next] == Core.Orientation.Forward ? l.Edges[next].Start : l.Edges[next].End) != v)
                return false;
            inIdx = i;
            outIdx = next;
            return true;
        }
        return false;
    }

    /// <summary>The edges of the loop away from <paramref name="v"/>, leaving out the two that meet there.</summary>
    private static (List<IEdge> Edges, List<Core.Orientation> Senses)? Between(LoopImpl l, IVertex v)
    {
        // Returns null unless the two slots meeting at v are consecutive.
        if (!Around(l, v, out _, out int outIdx))
            return null;
        int n = l.Edges.Count;
        // Fewer than 4 slots would leave fewer than two edges away from v.
        if (n < 4)
            return null;
        var edges = new List<IEdge>();
        var senses = new List<Core.Orientation>();
        // Takes n - 2 slots, starting just after the slot that leaves v. Example: n = 5, in = 1
        // and out = 2 give slots 3, 4, 0.
        for (int k = 1; k < n - 1; k++)
        {
            int i = (outIdx + k) % n;
            edges.Add(l.Edges[i]);
            senses.Add(l.Senses[i]);
        }
        return (edges, senses);
    }

    /// <summary>
    /// Parameter range and evaluator for an edge, with the parameter increasing along the edge's
    /// travel direction. False for curves that cannot be evaluated.
    /// </summary>
    private static bool EdgeParams(IEdge e, out Func<double, (double X, double Y, double Z)> eval, out double t0, out double t1)
    {
        // Both out values are set even on failure.
        eval = null;
        t0 = t1 = 0;
        switch (e.Curve)
        {
            // A line is parameterized from 0 at its start to 1 at its end.
            case LineCurve:
            {
                (double X, double Y, double Z) p0 = e.Start.Point;
                (double X, double Y, double Z) p1 = e.End.Point;
                eval = t => (p0.X + t * (p1.X - p0.X), p0.Y + t * (p1.Y - p0.Y), p0.Z + t * (p1.Z - p0.Z));
                t0 = 0;
                t1 = 1;
                return true;
            }
            case CircleCurve or EllipseCurve:
            {
                // A closed conic edge has no usable start-to-end sweep here.
                if (SeamFrame.Dist(e.Start.Point, e.End.Point) < 1e-9)
                    return false;
                // eval uses the same cos/sin form that ConicParam inverts, so a parameter found
                // for a point plugs straight back in.
                var (center, majorDir, minorDir, major, minor) = ConicFrame(e.Curve);
                eval = t => (center.X + major * Math.Cos(t) * majorDir.X + minor * Math.Sin(t) * minorDir.X,
                             center.Y + major * Math.Cos(t) * majorDir.Y + minor * Math.Sin(t) * minorDir.Y,
                             center.Z + major * Math.Cos(t) * majorDir.Z + minor * Math.Sin(t) * minorDir.Z);
                // Example of the turn check that follows: a wrapped sweep of -π/2 on an edge that
                // is not ParamReversed becomes 3π/2, the long way round.
                t0 = ConicParam(e.Curve, e.Start.Point);
                double sweep = SeamFrame.Wrap(ConicParam(e.Curve, e.End.Point) - t0);
                // The edge runs the way its parameter sense says, so an arc of over half a turn
                // keeps its long way round.
                if (e.ParamReversed ? sweep > 0 : sweep < 0)
                    sweep += e.ParamReversed ? -2 * Math.PI : 2 * Math.PI;
                // A half turn is ambiguous after wrapping: take its direction from the edge's parameter sense.
                if (Math.Abs(Math.Abs(sweep) - Math.PI) < 1e-6)
                    sweep = e.ParamReversed ? -Math.PI : +Math.PI;
                // t1 may lie outside any one turn. Only the cos/sin in eval make it periodic.
                t1 = t0 + sweep;
                return true;
            }
            case BSplineCurve bs:
            {
                // SeamFrame.EdgeRange supplies the edge's spline parameter range.
                if (!SeamFrame.EdgeRange(bs, e, out t0, out t1))
                    return false;
                // Only a closed spline is wrapped into its domain. An open one is evaluated at t
                // as given.
                var (lo, hi) = Nurbs.Domain(bs);
                double tmin = lo, tmax = hi, period = tmax - tmin;
                // eval captures the domain bounds and the period.
                eval = t =>
                {
                    if (bs.Closed)
                    {
                        while (t > tmax) t -= period;
                        while (t < tmin) t += period;
                    }
                    return Nurbs.Evaluate(bs, t);
                };
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Size of an edge for the micro tests: its chord, widened for open arcs of conics larger than
    /// 1 mm, measured along the traced shape for short splines, and otherwise at least the curve's own extent.
    /// </summary>
    private static double MaxEdgeExtent(IEdge e)
    {
        // Chord is the distance between the end vertices, which is 0 for closed edges.
        double chord = SeamFrame.Dist(e.Start.Point, e.End.Point);
        double minor = e.Curve switch
        {
            CircleCurve c => c.Radius,
            EllipseCurve el => Math.Min(el.SemiAxis1, el.SemiAxis2),
            _ => 0.0,
        };
        // An open arc of a conic whose smaller semi-axis exceeds 1.0 is sized at chord × π/2.
        // Example: a chord of 0.004 on a circle of radius 5 gives about 0.00628.
        if (minor > 1.0 && chord > 1e-9 && e.Start != e.End)
            return chord * (Math.PI / 2.0);
        // A short open spline is measured by how far its traced points reach from its start,
        // not by its control polygon.
        if (e.Curve is BSplineCurve && chord > 1e-9 && chord <= 0.01 && e.Start != e.End
            && SeamFrame.Trace(e, Core.Orientation.Forward) is { } traced)
        {
            // The reach starts at the chord and grows to the farthest traced point from the start.
            double reach = chord;
            foreach ((double X, double Y, double Z) q in traced)
                reach = Math.Max(reach, SeamFrame.Dist(q, e.Start.Point));
            return reach;
        }
        // Other edges take the larger of chord and curve extent. Example: a closed circle of
        // radius 0.003 has chord 0 and extent 0.006, so it gives 0.006. A line gives its chord.
        return Math.Max(chord, MaxCurveExtent(e.Curve));
    }

    /// <summary>
    /// Split the first edge of keepLoop that passes within 10 um of dv, away from its ends,
    /// at its point nearest to dv.
    /// </summary>
    private bool SplitKeptSideAt(LoopImpl keepLoop, IVertex dv)
    {
        // Walks a copy, since SplitEdgeAt rewrites keepLoop's list. Only the first edge that
        // qualifies is split.
        foreach (IEdge ke in keepLoop.Edges.ToArray())
        {
            // Edges whose parameters cannot be built, such as closed conics, are passed over.
            EdgeWalk walk = EdgeWalk.From(ke, true);
            if (walk == null)
                continue;
            double best = double.MaxValue, bestS = 0;
            const int STEPS = 4096;
            // Samples 4097 evenly spaced arc lengths along the edge and keeps the one nearest dv.
            for (int i = 0; i <= STEPS; i++)
            {
                double s = walk.Length * i / STEPS;
                double d = SeamFrame.Dist(walk.At(s).P, dv.Point);
                if (d < best) { best = d; bestS = s; }
            }
            // The nearest point must be within 0.01 of dv and at least 0.01 from both ends of the
            // edge, or the split would only make a stub.
            if (best > 0.01 || bestS < 0.01 || walk.Length - bestS < 0.01)
                continue;
            // The split point is the sampled point on the curve, not dv itself.
            SplitEdgeAt(ke, walk.At(bestS).P);
            return true;
        }
        return false;
    }

    /// <summary>Largest 3D span of a curve's defining control material: lines, conics and splines alike.</summary>
    private static double MaxCurveExtent(ICurve curve) => curve switch
    {
        LineCurve => 0.0,
        CircleCurve c => 2.0 * c.Radius,
        EllipseCurve e => 2.0 * Math.Max(e.SemiAxis1, e.SemiAxis2),
        BSplineCurve bs => ControlPolygonSpan(bs),
        // Unknown curve: block the drop rather than guess.
        _ => double.MaxValue,
    };

    /// <summary>
    /// Merge the vertex pairs that meet within 10 um at loop junctions after stubs were dropped,
    /// re-pointing edge ends onto the kept vertex.
    /// </summary>
    private void MergeMicroGaps()
    {
        // Runs only when DWG2STEP_HEAL_GAPMERGE is exactly "1".
        if (Environment.GetEnvironmentVariable("DWG2STEP_HEAL_GAPMERGE") != "1")
            return;
        // Records which vertex each merged vertex points to.
        var vmap = new Dictionary<IVertex, IVertex>(ReferenceEqualityComparer.Instance);
        // Follows the chain to its last vertex. Entries are only ever added from one root to
        // another root, so chains end and never loop.
        IVertex Root(IVertex v)
        {
            while (vmap.TryGetValue(v, out IVertex to))
                v = to;
            return v;
        }

        // Looks at each junction between consecutive slots, where one edge arrives and the next
        // one leaves.
        foreach (LoopImpl loop in _ctx.Loops)
        {
            int n = loop.Edges.Count;
            if (n < 2)
                continue;
            for (int i = 0; i < n; i++)
            {
                IEdge cur = loop.Edges[i];
                IEdge next = loop.Edges[(i + 1) % n];
                IVertex arrive = loop.Senses[i] == Core.Orientation.Forward ? cur.End : cur.Start;
                IVertex leave = loop.Senses[(i + 1) % n] == Core.Orientation.Forward ? next.Start : next.End;
                // The roots are compared, so vertices already merged at earlier junctions count as
                // one.
                IVertex a = Root(arrive);
                IVertex b = Root(leave);
                // Example: arrive at (0,0,0) and leave at (0.004,0,0) are 0.004 apart, so the
                // leaving vertex is mapped onto the arriving one.
                if (a != b && SeamFrame.Dist(a.Point, b.Point) < 0.01)
                    vmap[b] = a;
            }
        }
        if (vmap.Count == 0)
            return;
        // Counts edge ends changed, one for each end. Only EdgeImpl ends can be re-pointed.
        int repointed = 0;
        foreach (LoopImpl loop in _ctx.Loops)
        {
            foreach (IEdge e in loop.Edges)
            {
                if (e is not EdgeImpl ei)
                    continue;
                IVertex s = Root(ei.Start);
                IVertex t = Root(ei.End);
                if (s != ei.Start)
                {
                    ei.Start = s;
                    repointed++;
                }
                if (t != ei.End)
                {
                    ei.End = t;
                    repointed++;
                }
            }
        }
        _ctx.Warn($"merged {vmap.Count} micro gap(s) left by dropped stubs ({repointed} edge end(s) re-pointed)");
        // Merging can turn a stub into a one-edge closed loop, which DropPinprickLoops then
        // clears.
        DropPinprickLoops();
    }

    /// <summary>
    /// True when two loops are one ring of the same circle, possibly broken into arcs at stub
    /// vertices. Returns the axis error, or null.
    /// </summary>
    private static double? SameCircleRing(LoopImpl a, LoopImpl b)
    {
        // The first circle edge met becomes the reference for all the others.
        CircleCurve? circle = null;
        double maxErr = 0;
        // Each of the two loops must close a full ring on its own.
        foreach (LoopImpl l in new[] { a, b })
        {
            double sweep = 0;
            foreach (IEdge e in l.Edges)
            {
                // Open edges with a chord and an extent both under 0.01 are stub vertices and are
                // skipped.
                if (e.Start != e.End && SeamFrame.Dist(e.Start.Point, e.End.Point) < 1e-2 && MaxEdgeExtent(e) < 1e-2)
                    continue; // a stub vertex, not geometry
                // Any other non-circle edge means the loop is not a plain ring.
                if (e.Curve is not CircleCurve c)
                    return null;
                if (circle == null)
                    circle = c;
                else
                {
                    if (Math.Abs(c.Radius - circle.Radius) > 1e-2)
                        return null;
                    // Centres must lie within 0.01, and the axes must be parallel or opposite to
                    // within a dot product of 0.999999.
                    double d = SeamFrame.Dist(c.Axis.Origin, circle.Axis.Origin);
                    if (d > 1e-2 || Math.Abs((c.Axis.Axis.X * circle.Axis.Axis.X) + (c.Axis.Axis.Y * circle.Axis.Axis.Y) + (c.Axis.Axis.Z * circle.Axis.Axis.Z)) < 0.999999)
                        return null;
                    maxErr = Math.Max(maxErr, Math.Max(d, Math.Abs(c.Radius - circle.Radius)));
                }
                // Each arc's sweep is worked out from its chord as 2·asin(chord / 2r), which never
                // exceeds π, and a closed edge adds 2π. Example: two semicircles of radius 5, each
                // with chord 10, give π + π = 2π.
                double chord = e.Start == e.End ? 0 : SeamFrame.Dist(e.Start.Point, e.End.Point);
                // The ratio is clamped so that rounding cannot push asin outside [-1, 1].
                sweep += e.Start == e.End ? 2 * Math.PI : 2 * Math.Asin(Math.Clamp(chord / (2 * c.Radius), 0, 1));
            }
            if (Math.Abs(sweep - 2 * Math.PI) > 1e-3)
                return null; // a partial ring bounds real material
        }
        // null when neither loop has a circle edge. Otherwise the worst deviation found in centre
        // or radius, which is 0 if all circles matched exactly.
        return circle == null ? null : maxErr;
    }

    /// <summary>True when two conics are the same circle/ellipse, within 0.01.</summary>
    private static bool SameConic(ICurve x, ICurve y)
    {
        // Origins must be within 0.01, and the axes parallel or opposite to within 0.01 of a dot
        // product of magnitude 1.
        static bool SameAxis(AxisPlacement p, AxisPlacement q)
            => SeamFrame.Dist(p.Origin, q.Origin) < 1e-2
               && Math.Abs(Math.Abs((p.Axis.X * q.Axis.X) + (p.Axis.Y * q.Axis.Y) + (p.Axis.Z * q.Axis.Z)) - 1) < 1e-2;
        // Ellipses compare their first semi-axes with each other and their second semi-axes with
        // each other, so the same ellipse stored with its axes swapped does not match.
        return x switch
        {
            CircleCurve a when y is CircleCurve b => Math.Abs(a.Radius - b.Radius) < 1e-2 && SameAxis(a.Axis, b.Axis),
            EllipseCurve a when y is EllipseCurve b => Math.Abs(a.SemiAxis1 - b.SemiAxis1) < 1e-2
                                                       && Math.Abs(a.SemiAxis2 - b.SemiAxis2) < 1e-2 && SameAxis(a.Axis, b.Axis),
            _ => false,
        };
    }

    /// <summary>
    /// Cut a wedge across the edges arriving at and leaving a contact point: walk both away from the
    /// contact to where they are 10 um apart and split each there. Null leaves everything untouched.
    /// </summary>
    private (IVertex In, IVertex Out)? ClipWedge(IEdge ein, Core.Orientation sin, IEdge eout, Core.Orientation sout, bool selfTouch)
    {
        // Geo is used only to describe curves in the debug line.
        string Geo(ICurve c) => c is CircleCurve circ
            ? $"circle r={circ.Radius:G4} c=({circ.Axis.Origin.X:F3},{circ.Axis.Origin.Y:F3},{circ.Axis.Origin.Z:F3}) n=({circ.Axis.Axis.X:F2},{circ.Axis.Axis.Y:F2},{circ.Axis.Axis.Z:F2})"
            : c.GetType().Name;
        // Two circles touching from outside leave no wedge to cut.
        if (selfTouch && ein.Curve is CircleCurve ca && eout.Curve is CircleCurve cb
            && Math.Abs(SeamFrame.Dist(ca.Axis.Origin, cb.Axis.Origin) - (ca.Radius + cb.Radius)) < 1e-6)
            return null;
        // A closed edge on either side cannot be walked.
        if (ein.Start == ein.End || eout.Start == eout.End)
            return null;
        // Both walks start at the contact. ein arrives there, so it is walked from its End when
        // Forward; eout leaves there, so it is walked from its Start when Forward.
        EdgeWalk pin = EdgeWalk.From(ein, sin == Core.Orientation.Reversed), pout = EdgeWalk.From(eout, sout == Core.Orientation.Forward);
        // Distance between the walks at the same arc length, less the 10 um wedge width.
        double Gap(double s) => SeamFrame.Dist(pin.At(s).P, pout.At(s).P) - 1e-2;
        // Gap is defined above, but it is first called only after both walks are known to exist.
        if (pin == null || pout == null)
            return null;
        // Search no further than halfway along the shorter walk.
        double hi = 0.5 * Math.Min(pin.Length, pout.Length);
        // Walks shorter than about 2e-5 give nothing to search.
        if (hi <= 1e-5)
            return null;
        if (Environment.GetEnvironmentVariable("DWG2STEP_HEAL_VERBOSE") != null)
            _ctx.Warn($"HEALDBG clip in={Geo(ein.Curve)}/{sin} out={Geo(eout.Curve)}/{sout} len={pin.Length:G4}/{pout.Length:G4} gap0={Gap(0):G3} gapMax={Gap(hi):G3} contact=({(sin == Core.Orientation.Forward ? ein.End : ein.Start).Point.X:F3},{(sin == Core.Orientation.Forward ? ein.End : ein.Start).Point.Y:F3},{(sin == Core.Orientation.Forward ? ein.End : ein.Start).Point.Z:F3})");
        // If the edges have not moved 0.01 apart by the halfway mark, no cut is made.
        if (Gap(hi) < 0)
            return null;
        // Between separate loops, walks that stay this close are a real seam, not a contact to clip.
        if (!selfTouch && Gap(hi) < 0.1)
            return null;
        // Bisection keeps Gap(lo) below 0 and Gap(hi) at or above 0. Sixty halvings narrow the
        // interval far below the sampling resolution of the walk.
        double lo = 0.0;
        // Example: if the gap grows linearly by 0.02 per unit of length from 0 at the contact, the
        // search settles at s = 0.5, where the gap is 0.01.
        for (int i = 0; i < 60; i++)
        {
            double m = (lo + hi) / 2;
            if (Gap(m) < 0)
                lo = m;
            else
                hi = m;
        }
        // Both edges are cut at the same arc length from the contact. The two new vertices are
        // returned, first on the arriving edge, then on the leaving one.
        double at = (lo + hi) / 2;
        IVertex vmid = SplitEdgeAt(ein, pin.At(at).P);
        IVertex wmid = SplitEdgeAt(eout, pout.At(at).P);
        return (vmid, wmid);
    }

    // ---- shared conic/edge plumbing ---------------------------------------

    private static double ConicParam(ICurve curve, (double X, double Y, double Z) p)
    {
        // Inverts eval from EdgeParams. The point's components along the major and minor
        // directions, divided by the semi-axes, are the cosine and sine of the parameter.
        var (c, majorDir, minorDir, major, minor) = ConicFrame(curve);
        var d = (X: p.X - c.X, Y: p.Y - c.Y, Z: p.Z - c.Z);
        // Example: a circle of radius 2 and a point at centre + 2·minorDir give atan2(1, 0) = π/2.
        // The result lies in (-π, π].
        return Math.Atan2(((d.X * minorDir.X) + (d.Y * minorDir.Y) + (d.Z * minorDir.Z)) / minor,
                          ((d.X * majorDir.X) + (d.Y * majorDir.Y) + (d.Z * majorDir.Z)) / major);
    }

    private static double DistToSegment((double X, double Y, double Z) p, (double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        // Projects p onto segment ab and clamps the foot to the segment.
        var ab = (X: b.X - a.X, Y: b.Y - a.Y, Z: b.Z - a.Z);
        var ap = (X: p.X - a.X, Y: p.Y - a.Y, Z: p.Z - a.Z);
        double len2 = (ab.X * ab.X) + (ab.Y * ab.Y) + (ab.Z * ab.Z);
        // A segment of near-zero length is treated as the point a.
        double t = len2 < 1e-30 ? 0 : Math.Clamp(((ap.X * ab.X) + (ap.Y * ab.Y) + (ap.Z * ab.Z)) / len2, 0, 1);
        return SeamFrame.Dist(p, (a.X + (t * ab.X), a.Y + (t * ab.Y), a.Z + (t * ab.Z)));
    }

    /// <summary>Centre, in-plane major and minor directions and semi-axes of a circle or ellipse.</summary>
    private static ((double X, double Y, double Z) Center, (double X, double Y, double Z) MajorDir, (double X, double Y, double Z) MinorDir, double Major, double Minor) ConicFrame(ICurve curve)
    {
        // Anything other than a circle is cast to EllipseCurve. A curve of another type makes that
        // cast throw.
        AxisPlacement axis;
        double major, minor;
        if (curve is CircleCurve c)
        {
            axis = c.Axis;
            major = minor = c.Radius;
        }
        else
        {
            EllipseCurve el = (EllipseCurve)curve;
            axis = el.Axis;
            major = el.SemiAxis1;
            minor = el.SemiAxis2;
        }
        (double X, double Y, double Z) n = Normalize(axis.Axis);
        (double X, double Y, double Z) r = axis.RefDir;
        // RefDir has its component along the axis removed and is normalized to give majorDir, so
        // the frame is right-angled even when RefDir is not. A RefDir parallel to the axis
        // normalizes to +Z through Normalize.
        double k = (r.X * n.X) + (r.Y * n.Y) + (r.Z * n.Z);
        (double X, double Y, double Z) majorDir = Normalize((r.X - (k * n.X), r.Y - (k * n.Y), r.Z - (k * n.Z)));
        (double X, double Y, double Z) minorDir = (
            (n.Y * majorDir.Z) - (n.Z * majorDir.Y),
            (n.Z * majorDir.X) - (n.X * majorDir.Z),
            (n.X * majorDir.Y) - (n.Y * majorDir.X));
        // minorDir is the axis crossed with majorDir, both of unit length, so the parameter runs
        // counter-clockwise seen from the axis tip.
        return (axis.Origin, majorDir, minorDir, major, minor);
    }

    /// <summary>Twice the farthest any control point lies from the first one.</summary>
    private static double ControlPolygonSpan(BSplineCurve bs)
    {
        // The first control point is read without a length check.
        var first = bs.ControlPoints[0];
        double span = 0;
        foreach (var cp in bs.ControlPoints)
            span = Math.Max(span, SeamFrame.Dist(cp, first));
        // Example: control points (0,0,0) and (3,4,0) are 5 apart, giving a span of 10.
        return 2.0 * span;
    }

    /// <summary>Empty the single-edge closed micro loops that no other loop uses, on faces with other loops.</summary>
    private void DropPinprickLoops()
    {
        // Counts are rebuilt here because earlier steps have changed which loops hold each edge.
        var users = new Dictionary<IEdge, int>(ReferenceEqualityComparer.Instance);
        foreach (LoopImpl loop in _ctx.Loops)
            foreach (IEdge e in loop.Edges)
                users[e] = users.GetValueOrDefault(e) + 1;
        int dropped = 0;
        foreach (FaceImpl face in _ctx.Faces)
        {
            // A face needs at least two loops, so a pinprick is never a face's only boundary.
            if (face.Loops.Length < 2)
                continue;
            var kept = new List<ILoop>();
            foreach (ILoop il in face.Loops)
            {
                // A pinprick is one closed edge that no other slot uses and whose extent is under
                // 0.01.
                if (il is LoopImpl l && l.Edges.Count == 1 && users.GetValueOrDefault(l.Edges[0]) == 1
                    && l.Edges[0].Start == l.Edges[0].End && MaxEdgeExtent(l.Edges[0]) < 0.01)
                {
                    // The pinprick loop is emptied in place. It stays in _ctx.Loops with no slots,
                    // which Census reports as an empty loop.
                    l.Edges.Clear();
                    l.Senses.Clear();
                    dropped++;
                }
                else
                {
                    kept.Add(il);
                }
            }
            // The face's list is rewritten only when something was removed and at least one loop
            // is left.
            if (kept.Count > 0 && kept.Count != face.Loops.Length)
                face.Loops = kept.ToArray();
        }
        if (dropped > 0)
            _ctx.Warn($"dropped {dropped} pinprick loop(s)");
    }

    /// <summary>Axis of a surface of revolution, or null for other surfaces.</summary>
    internal static AxisPlacement? RevolutionAxis(ISurface surface) => surface switch
    {
        CylindricalSurface cyl => cyl.Axis,
        ConicalSurface cone => cone.Axis,
        SphericalSurface sph => sph.Axis,
        ToroidalSurface tor => tor.Axis,
        RevolutionSurface rev => rev.Axis,
        _ => null,
    };

    /// <summary>A straight edge from one vertex to another.</summary>
    internal static IEdge StraightEdge(IVertex from, IVertex to)
    {
        // The line starts at from's point and runs along the unit vector towards to.
        var d = (X: to.Point.X - from.Point.X, Y: to.Point.Y - from.Point.Y, Z: to.Point.Z - from.Point.Z);
        double len = Math.Sqrt((d.X * d.X) + (d.Y * d.Y) + (d.Z * d.Z));
        return new EdgeImpl(new LineCurve(from.Point, (d.X / len, d.Y / len, d.Z / len)), from, to);
    }

    /// <summary>Unit vector along <paramref name="v"/>, or +Z for a null vector.</summary>
    internal static (double X, double Y, double Z) Normalize((double X, double Y, double Z) v)
    {
        // Vectors shorter than 1e-15 come back as +Z instead of being divided by a near-zero
        // length.
        double len = Math.Sqrt((v.X * v.X) + (v.Y * v.Y) + (v.Z * v.Z));
        if (len < 1e-15)
            return (0, 0, 1);
        return (v.X / len, v.Y / len, v.Z / len);
    }

    /// <summary>
    /// One edge sampled into a fine arc-length table, so points can be taken at a given distance
    /// along it from either end.
    /// </summary>
    private sealed class EdgeWalk
    {
        /// <summary>
        /// The edge evaluator that turns a parameter into a point.
        /// </summary>
        private readonly Func<double, (double X, double Y, double Z)> _eval;
        /// <summary>
        /// Parameter at each sample, running from the chosen start end of the edge to the other
        /// end.
        /// </summary>
        private readonly double[] _t;
        /// <summary>
        /// Accumulated chord length up to each sample, starting at 0 and never decreasing.
        /// </summary>
        private readonly double[] _s;
        /// <summary>
        /// The total sampled length along the edge.
        /// </summary>
        public double Length => _s[^1];

        private EdgeWalk(Func<double, (double X, double Y, double Z)> eval, double[] t, double[] s)
        {
            _eval = eval;
            _t = t;
            _s = s;
        }

        /// <summary>
        /// Maps an arc length to a parameter by linear interpolation between neighbouring samples,
        /// then evaluates the point there.
        /// </summary>
        public (double T, (double X, double Y, double Z) P) At(double s)
        {
            // A miss returns the bitwise complement of the insertion index, and ~i recovers it.
            int i = Array.BinarySearch(_s, s);
            if (i < 0)
                i = ~i;
            // Clamping to at least 1 makes every lookup use a bracketing pair of samples. Arc
            // lengths beyond either end are extrapolated from the end pairs.
            i = Math.Clamp(i, 1, _s.Length - 1);
            // A zero-length step, where two samples coincide, gives f = 0 instead of a division by
            // zero.
            double f = _s[i] - _s[i - 1] > 0 ? (s - _s[i - 1]) / (_s[i] - _s[i - 1]) : 0;
            double t = _t[i - 1] + (f * (_t[i] - _t[i - 1]));
            return (t, _eval(t));
        }

        /// <summary>
        /// fromStart false swaps the range, so arc length counts from the edge's End.
        /// </summary>
        public static EdgeWalk From(IEdge e, bool fromStart)
        {
            if (!EdgeParams(e, out Func<double, (double X, double Y, double Z)> eval, out double t0, out double t1))
                return null;
            // Swapping the range also reverses the parameter samples, so _t runs from the chosen
            // end.
            if (!fromStart)
                (t0, t1) = (t1, t0);
            // 4096 equal parameter steps. Summing their chords approximates arc length closely on
            // the sizes this class works with.
            const int STEPS = 4096;
            var t = new double[STEPS + 1];
            var s = new double[STEPS + 1];
            var prev = eval(t0);
            t[0] = t0;
            for (int i = 1; i <= STEPS; i++)
            {
                // Steps are equal in parameter, not in length, so At interpolates to reach an
                // exact arc length.
                t[i] = t0 + ((t1 - t0) * i / STEPS);
                var cur = eval(t[i]);
                s[i] = s[i - 1] + SeamFrame.Dist(prev, cur);
                prev = cur;
            }
            return new EdgeWalk(eval, t, s);
        }
    }
}

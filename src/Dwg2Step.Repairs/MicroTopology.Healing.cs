using Dwg2Step.Core;
using Dwg2Step.Structure;

namespace Dwg2Step.Repairs;

/// <summary>
/// Sliver welding and the contact-wedge join shared by loop unpinching and touching-loop merging.
/// </summary>
public sealed partial class MicroTopology
{
    /// <summary>
    /// Drop micro edges and micro faces where switched on, then weld sliver faces shut: a face no
    /// wider than <see cref="RepairContext.SliverWidth"/> (one loop whose two sides run within that
    /// width of each other, or two loops that are one ring of the same conic) leaves its shell, and
    /// the faces on either side of it share the kept side's edges.
    /// </summary>
    public void HealSliverFaces()
    {
        if (MicroEdgeDropEnabled)
            DropMicroEdges();
        if (MicroFaceDropEnabled)
            DropMicroFaces();
        if (!SliverWeldEnabled)
            return;
        Census("before sliver weld");
        int welded = 0;
        foreach (FaceImpl face in _ctx.Faces.ToArray())
        {
            // A welded face leaves its shell, so faces without one are passed over.
            if (!_ctx.ShellOf.TryGetValue(face, out NodeImpl shell) || face.Loops.Any(l => l is not LoopImpl))
                continue;
            LoopImpl[] loops = face.Loops.Cast<LoopImpl>().ToArray();
            bool done = false;
            if (loops.Length == 2)
            {
                LoopImpl a = loops[0], b = loops[1];
                bool ring = SameCircleRing(a, b) != null
                    || (a.Edges.Count == 1 && b.Edges.Count == 1 && SameConic(a.Edges[0].Curve, b.Edges[0].Curve));
                done = ring && (WeldSides(a, b) || WeldSides(b, a));
            }
            else if (loops.Length == 1)
            {
                done = WeldSliverLoop(loops[0]);
            }
            if (!done)
                continue;
            RemoveFace(face, shell);
            welded++;
        }
        Census("after sliver weld");
        if (welded == 0)
            return;
        _ctx.Widen(RepairContext.SliverWidth);
        _ctx.Warn($"welded {welded} sliver face(s) no wider than {RepairContext.SliverWidth * 1000:G3} um");
    }

    /// <summary>Take a face out of its shell and out of the pass's face, shell and loop lists.</summary>
    private void RemoveFace(FaceImpl face, NodeImpl shell)
    {
        shell.Remove(face);
        _ctx.Faces.Remove(face);
        _ctx.ShellOf.Remove(face);
        foreach (LoopImpl l in face.Loops.OfType<LoopImpl>())
            _ctx.Loops.Remove(l);
    }

    /// <summary>
    /// Weld a one-loop sliver: the loop is cut at its two vertices farthest apart into two sides, and
    /// when each side runs within <see cref="RepairContext.SliverWidth"/> of the other, one side is
    /// welded onto the other. End stubs go to the kept side, which can absorb them.
    /// </summary>
    private bool WeldSliverLoop(LoopImpl loop)
    {
        static IVertex From(LoopImpl l, int k) => l.Senses[k] == Core.Orientation.Forward ? l.Edges[k].Start : l.Edges[k].End;

        int n = loop.Edges.Count;
        if (n < 2)
            return false;
        var traces = new List<(double X, double Y, double Z)>[n];
        for (int k = 0; k < n; k++)
        {
            // Trace takes an open arc the shorter way round, so an arc of about half a turn is not measured.
            if (IsNearSemicircle(loop.Edges[k]) || (traces[k] = SeamFrame.Trace(loop.Edges[k], loop.Senses[k])) == null)
                return false;
        }
        int i = 0, j = 1;
        for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
                if (SeamFrame.Dist(From(loop, a).Point, From(loop, b).Point) > SeamFrame.Dist(From(loop, i).Point, From(loop, j).Point))
                    (i, j) = (a, b);
        List<(double X, double Y, double Z)> Points(int from, int to)
        {
            var pts = new List<(double X, double Y, double Z)>();
            for (int k = from; k != to; k = (k + 1) % n)
                pts.AddRange(traces[k]);
            return pts;
        }
        List<(double X, double Y, double Z)> sideA = Points(i, j), sideB = Points(j, i);
        if (Math.Max(Deviation(sideA, sideB), Deviation(sideB, sideA)) > RepairContext.SliverWidth)
            return false;
        // Next to a loop under 1 mm across the weld could close that neighbour up, so the sliver stays.
        if (HasMicroNeighbour(loop))
            return false;
        IVertex p = From(loop, i), q = From(loop, j);
        foreach ((IVertex first, IVertex last) in new[] { (p, q), (q, p) })
        {
            // A failed weld may have split kept edges, so the cut positions are found again each time.
            n = loop.Edges.Count;
            int s = Enumerable.Range(0, n).FirstOrDefault(k => From(loop, k) == first, -1);
            int t = Enumerable.Range(0, n).FirstOrDefault(k => From(loop, k) == last, -1);
            if (s < 0 || t < 0)
                return false;
            // The kept side runs m edges from s; the dropped side is the rest of the loop.
            int m = (t - s + n) % n;
            bool Stub(int k) => MaxEdgeExtent(loop.Edges[(k + n) % n]) <= RepairContext.SliverWidth;
            while (m < n && Stub(s + m))
                m++;
            while (m < n && Stub(s - 1))
            {
                s = (s + n - 1) % n;
                m++;
            }
            if (m >= n)
                continue;
            var order = Enumerable.Range(s, n).Select(k => k % n).ToArray();
            var keep = new LoopImpl(order.Take(m).Select(k => loop.Edges[k]).ToArray(), order.Take(m).Select(k => loop.Senses[k]).ToArray());
            var drop = new LoopImpl(order.Skip(m).Select(k => loop.Edges[k]).ToArray(), order.Skip(m).Select(k => loop.Senses[k]).ToArray());
            // Both sides sit in the loop list while welding, so a kept edge split there reaches them too.
            _ctx.Loops.Add(keep);
            _ctx.Loops.Add(drop);
            bool ok = WeldSides(keep, drop, loop);
            _ctx.Loops.Remove(keep);
            _ctx.Loops.Remove(drop);
            if (ok)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Join two loops of a face where they touch, <paramref name="la"/> at <paramref name="va"/> and
    /// <paramref name="lb"/> at <paramref name="vb"/>: the corner where la runs into lb and the one where
    /// lb runs back into la are each clipped to a 10 um wedge and bridged by a straight edge, giving one
    /// loop in la's place. False leaves every loop as it was.
    /// </summary>
    private bool ClipAndJoin(FaceImpl face, LoopImpl la, IVertex va, LoopImpl lb, IVertex vb, bool selfTouch)
    {
        if (!Around(la, va, out int aIn, out int aOut) || !Around(lb, vb, out int bIn, out int bOut))
            return false;
        // Clipping splits the corner edges in every loop that uses them; those loops are saved so a
        // failed join can be taken back.
        var corner = new HashSet<IEdge>(ReferenceEqualityComparer.Instance) { la.Edges[aIn], la.Edges[aOut], lb.Edges[bIn], lb.Edges[bOut] };
        var saved = _ctx.Loops.Where(l => l.Edges.Any(corner.Contains)).Select(l => (Loop: l, Edges: l.Edges.ToArray(), Senses: l.Senses.ToArray())).ToList();
        (IVertex In, IVertex Out)? into = ClipWedge(la.Edges[aIn], la.Senses[aIn], lb.Edges[bOut], lb.Senses[bOut], selfTouch);
        (IVertex In, IVertex Out)? back = null;
        // The first clip split edges of both loops, so the second corner is looked up again.
        if (into != null && Around(lb, vb, out bIn, out _) && Around(la, va, out _, out aOut))
            back = ClipWedge(lb.Edges[bIn], lb.Senses[bIn], la.Edges[aOut], la.Senses[aOut], selfTouch);
        var pathA = back == null ? null : Between(la, va);
        var pathB = back == null ? null : Between(lb, vb);
        if (pathA == null || pathB == null)
        {
            foreach ((LoopImpl l, IEdge[] edges, Core.Orientation[] senses) in saved)
            {
                l.Edges.Clear();
                l.Edges.AddRange(edges);
                l.Senses.Clear();
                l.Senses.AddRange(senses);
            }
            return false;
        }
        // la's side runs from the second clip to the first, the bridge crosses to lb, lb's side runs
        // round to the second clip, and the other bridge closes the loop.
        var joinedEdges = new List<IEdge>(pathA.Value.Edges) { StraightEdge(into.Value.In, into.Value.Out) };
        joinedEdges.AddRange(pathB.Value.Edges);
        joinedEdges.Add(StraightEdge(back.Value.In, back.Value.Out));
        var joinedSenses = new List<Core.Orientation>(pathA.Value.Senses) { Core.Orientation.Forward };
        joinedSenses.AddRange(pathB.Value.Senses);
        joinedSenses.Add(Core.Orientation.Forward);
        la.Edges.Clear();
        la.Edges.AddRange(joinedEdges);
        la.Senses.Clear();
        la.Senses.AddRange(joinedSenses);
        face.Loops = face.Loops.Where(l => l != lb).ToArray();
        _ctx.Loops.Remove(lb);
        return true;
    }
}

using Dwg2Step.Core;
using Dwg2Step.CurveMaths;
using Dwg2Step.Translation;
using Sab = SabDecoder.Model;

namespace Dwg2Step.Structure;

/// <summary>
/// Turns a <see cref="Sab.Body"/> into the shared shape model: one <see cref="ISolid"/> per
/// lump, each with its shells as boundary patches.
/// </summary>
public static class StructureBuilder
{
    public sealed record Result(
        ISolid? Body,
        int FacesBuilt,
        int FacesSkipped,
        int EdgesSkipped,
        int ArcsHalved = 0);

    public static Result Build(Sab.Body body, (byte R, byte G, byte B)? color = null)
    {
        var state = new State(body.Placement);
        var lumpBodies = new List<IBrepNode>();

        foreach (var lump in body.Lumps)
        {
            var shells = new List<IBrepNode>();
            foreach (var shell in lump.Shells)
            {
                var built = BuildShell(shell, state);
                if (built != null) shells.Add(built);
            }
            if (shells.Count > 0)
                lumpBodies.Add(new SolidImpl(shells.ToArray(), Frame(body), color));
        }

        // A single lump is returned as its own solid without a wrapper.
        ISolid? solid = lumpBodies.Count switch
        {
            0 => null,
            1 => (ISolid)lumpBodies[0],
            _ => new MultiLumpBodyImpl(lumpBodies.ToArray(), Frame(body), color),
        };
        return new Result(solid, state.FacesBuilt, state.FacesSkipped, state.EdgesSkipped,
            state.ArcsHalved);
    }

    private static NodeImpl? BuildShell(Sab.Shell shell, State state)
    {
        var faces = new List<IBrepNode>();
        var senses = new List<Orientation>();
        foreach (var face in shell.Faces)
        {
            var built = BuildFace(face, state);
            if (built == null)
            {
                state.FacesSkipped++;
                continue;
            }
            faces.Add(built);
            senses.Add(built.Sense);
            state.FacesBuilt++;
        }
        if (faces.Count == 0) return null;
        return new NodeImpl(GeomKind.Shell, faces.ToArray(), senses.ToArray())
        {
            // A closed shell encloses volume; the open case is an open shell, a sheet.
            Closed = IsClosed(shell),
        };
    }

    /// <summary>
    /// Whether every coedge of the shell is joined to a partner other than itself. A coedge on an
    /// edge without a curve (a cone's apex point) is not built, so it is not counted.
    /// </summary>
    private static bool IsClosed(Sab.Shell shell) =>
        shell.Faces
            .SelectMany(f => f.Loops)
            .SelectMany(l => l.Coedges)
            .All(c => c.Edge?.Curve == null || (c.Partner != null && !ReferenceEquals(c.Partner, c)));

    private static FaceImpl? BuildFace(Sab.Face face, State state)
    {
        var surface = face.Surface;
        if (surface == null) return null;

        var transformed = SabDecoder.Model.GeometryTransform.Transformed(surface, state.Placement);
        var converted = ShapeTranslation.Surface(transformed) ?? SplineTranslation.Surface(transformed);
        if (converted == null) return null;

        // Loops are independent: one that degenerates, or whose edge is missing, must not cost
        // the face its remaining loops.
        var loops = new List<ILoop>();
        // One box is shared by all loops of the face, so it covers every loop's trim curves
        // together.
        var uv = new UvBox();
        List<Sab.Loop>? unbuilt = null;
        foreach (var loop in face.Loops)
        {
            var built = BuildLoop(loop, state, face.SurfaceIndex, uv);
            if (built != null) loops.Add(built);
            else (unbuilt ??= new()).Add(loop);
        }
        // A face whose loops all failed is dropped. A face that had no loops at all is kept with
        // an empty loop list.
        if (loops.Count == 0 && face.Loops.Any()) return null;

        var result = new FaceImpl(converted, AxisOf(converted), loops.ToArray())
        {
            Sense = Sense(face.Reversed),
            DoubleSided = face.DoubleSided,
            NormalInverted = ShapeTranslation.HasNegativeRadius(surface),
            SurfaceRecord = face.SurfaceIndex,
            UvRange = uv.Complete ? uv.Range : null,
        };
        // Loops that could not be built may be the apex points of a spindle torus.
        result.SpindleApexU = unbuilt == null ? null : SpindleApex(
            converted, unbuilt, state);
        return result;
    }

    /// <summary>
    /// On a spindle torus, the minor angle of the apex each unbuilt loop collapses to; null
    /// when the surface is not a spindle torus or any loop is not a single point at an apex.
    /// </summary>
    private static List<double>? SpindleApex(
        ISurface surface, List<Sab.Loop> unbuilt, State state)
    {
        if (surface is not ToroidalSurface torus) return null;
        var major = torus.MajorRadius;
        var minor = torus.MinorRadius;
        // A spindle torus has |major| < minor, so the tube passes through the axis. For major 3
        // and minor 5, z is -0.6 and the apexes sit at along = ±4.
        if (minor <= 0 || Math.Abs(major) >= minor) return null;

        var axis = Unit(torus.Axis.Axis);
        // The cosine of the minor angle at the apex, where the tube crosses the axis.
        var z = -major / minor;
        // The tolerance scales with the tube size. A minor radius of 5 gives 5e-6.
        var tolerance = 1e-6 * minor;

        var apexes = new List<double>();
        foreach (var loop in unbuilt)
        {
            // A loop must have every vertex in the one point.
            if (SinglePoint(loop, state, tolerance) is not { } point) return null;

            // The point must lie on the axis.
            var origin = torus.Axis.Origin;
            var offset = (X: point.X - origin.Item1, Y: point.Y - origin.Item2, Z: point.Z - origin.Item3);
            var along = offset.X * axis.X + offset.Y * axis.Y + offset.Z * axis.Z;
            var orth = (X: offset.X - along * axis.X, Y: offset.Y - along * axis.Y,
                Z: offset.Z - along * axis.Z);
            if (Math.Sqrt(orth.X * orth.X + orth.Y * orth.Y + orth.Z * orth.Z) > tolerance) return null;

            // The apex satisfies along^2 + major^2 = minor^2.
            var sin = along / minor;
            // A point on the axis but off the tube means this is not an apex. The whole result is
            // then dropped, not just this loop.
            if (Math.Abs(sin * sin + z * z - 1) > 1e-6) return null;
            apexes.Add(Math.Atan2(sin, z));
        }
        // An empty list is reported as null, the same as the non-spindle case.
        return apexes.Count == 0 ? null : apexes;
    }

    /// <summary>
    /// The one point every vertex of the loop is at, within the tolerance, or null.
    /// </summary>
    private static (double X, double Y, double Z)? SinglePoint(
        Sab.Loop loop, State state, double tolerance)
    {
        (double, double, double)? point = null;
        foreach (var coedge in loop.Coedges)
        {
            if (coedge.Edge is not { } edge) continue;
            foreach (var vertex in new[] { edge.StartVertex, edge.EndVertex })
            {
                if (vertex == null) continue;
                var p = state.Placement.ApplyToPoint(vertex.Position);
                var q = (p.X, p.Y, p.Z);
                // The first vertex found fixes the point, and every later vertex must lie within
                // tolerance of it.
                point ??= q;
                if (Dist(point.Value, q) > tolerance) return null;
            }
        }
        return point;
    }

    private static (double X, double Y, double Z) Unit((double X, double Y, double Z) v)
    {
        var length = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A zero-length axis falls back to +Z rather than dividing by zero.
        return length < 1e-15 ? (0, 0, 1) : (v.X / length, v.Y / length, v.Z / length);
    }

    /// <summary>
    /// Builds one loop, or returns null when none of its edges could be built.
    /// </summary>
    private static LoopImpl? BuildLoop(Sab.Loop loop, State state, int surfaceRecord, UvBox uv)
    {
        var edges = new List<IEdge>();
        var senses = new List<Orientation>();
        foreach (var coedge in loop.Coedges)
        {
            var edge = coedge.Edge;
            if (edge is null) continue;
            // One edge, or the two halves of a split arc.
            var built = GetOrBuildEdge(edge, state);
            if (built.Length == 0) continue;
            var senseOfLoop = Sense(coedge.Reversed);
            for (var k = 0; k < built.Length; k++)
            {
                // A reversed traversal walks the halves in reverse order.
                var half = senseOfLoop == Orientation.Forward ? k : built.Length - 1 - k;
                var builtEdge = built[half];
                edges.Add(builtEdge);
                senses.Add(senseOfLoop);
                // This counts every kept edge, so a half or a coedge without a 2D curve leaves the
                // face box incomplete.
                uv.Seen();

                TakePCurve(coedge, builtEdge, surfaceRecord, state, uv,
                    whole: built.Length == 1);
            }
        }
        if (edges.Count == 0) return null;
        // Edges are added in coedge order and then chained by shared vertices. This runs after all
        // edges and senses are paired.
        ReorderForContiguousCycle(edges, senses);
        return new LoopImpl(edges.ToArray(), senses.ToArray());
    }

    /// <summary>
    /// Records the coedge's parameter-space curve on the edge for the surface it was taken on,
    /// and adds it to the face's parameter box. Nothing is taken under a reflecting placement.
    /// </summary>
    private static void TakePCurve(
        Sab.Coedge coedge, EdgeImpl edge, int surfaceRecord, State state,
        UvBox uv, bool whole)
    {
        // A reflecting placement flips the surface's parameterisation, so the file's 2D curves
        // would no longer match. The face box then stays incomplete.
        if (state.Placement.HasReflection) return;

        if (coedge.PCurve?.EffectiveCurve is not { Dimension: 2 } pc)
            return;
        if (SplineTranslation.Convert(pc) is not { } pcurve) return;

        // Only an edge that was not split keeps the curve; keyed per surface.
        if (whole) (edge.PCurves ??= new())[surfaceRecord] = pcurve;
        // A split edge's curve still widens the box even though the edge does not keep it.
        uv.Add(pcurve);
    }

    /// <summary>
    /// Orders <paramref name="edges"/> so that consecutive edges chain head-to-start, building
    /// the cycle outward from the first edge and searching each unplaced edge by its head and
    /// tail. The <paramref name="senses"/> list carries each edge's orientation across the
    /// reordering; an edge that starts and ends at the same vertex keeps its own sense.
    /// <para>
    /// When no remaining edge chains, the rest are appended in their original order.
    /// </para>
    /// </summary>
    private static void ReorderForContiguousCycle(
        List<IEdge> edges, List<Orientation> senses)
    {
        if (edges.Count < 2) return;

        var reordered = new List<IEdge>(edges.Count) { edges[0] };
        var reorderedSenses = new List<Orientation>(senses.Count) { senses[0] };
        var placed = new bool[edges.Count];
        placed[0] = true;
        // The chain grows from where the first edge ends in its traversal direction.
        var head = senses[0] == Orientation.Forward
            ? edges[0].End
            : edges[0].Start;

        for (var remaining = 1; remaining < edges.Count; remaining++)
        {
            var chosen = -1;
            var orientation = Orientation.Forward;
            IVertex? tail = null;

            for (var i = 0; i < edges.Count && chosen < 0; i++)
            {
                if (placed[i]) continue;
                // For a closed edge, start and end are the same vertex, so the vertex match cannot
                // tell which way it runs.
                var closedEdge = ReferenceEquals(edges[i].Start, edges[i].End);

                if (ReferenceEquals(edges[i].Start, head))
                {
                    chosen = i;
                    // A closed edge keeps the sense its coedge gave it. Other edges take the sense
                    // that makes their start meet the head.
                    orientation = closedEdge ? senses[i] : Orientation.Forward;
                    tail = edges[i].End;
                }
                else if (ReferenceEquals(edges[i].End, head))
                {
                    chosen = i;
                    orientation = closedEdge ? senses[i] : Orientation.Reversed;
                    tail = edges[i].Start;
                }
            }

            // If nothing touches the head, the loop is not a single chain. The leftovers keep
            // their order and their original senses.
            if (chosen < 0)
            {
                for (var i = 0; i < edges.Count; i++)
                {
                    if (placed[i]) continue;
                    reordered.Add(edges[i]);
                    reorderedSenses.Add(senses[i]);
                }
                break;
            }

            placed[chosen] = true;
            reordered.Add(edges[chosen]);
            reorderedSenses.Add(orientation);
            // The tail is set whenever an edge was chosen, so it is non-null here.
            head = tail!;
        }

        // The lists are refilled in place because the caller builds the loop from these same
        // lists.
        edges.Clear();
        edges.AddRange(reordered);
        senses.Clear();
        senses.AddRange(reorderedSenses);
    }

    /// <summary>
    /// Builds an edge, or returns none: it needs a curve that translates and both vertices.
    ///
    /// <para>
    /// <b>Shared edges build once.</b> The faces that share an edge carry the <i>same</i> edge
    /// objects, taken from the cache.
    /// </para>
    /// </summary>
    private static EdgeImpl[] GetOrBuildEdge(Sab.Edge de, State state)
    {
        // The cache is keyed by the file's edge index, so a shared edge returns the same objects
        // to every face.
        if (state.Edges.TryGetValue(de.Index, out var existing)) return existing;

        EdgeImpl? edge = null;
        if (de.Curve is { } intcurve && de.StartVertex is { } sv && de.EndVertex is { } ev)
        {
            var placed = SabDecoder.Model.GeometryTransform.Transformed(intcurve, state.Placement);
            var converted = ShapeTranslation.Curve(placed) ?? SplineTranslation.Curve(placed);
            if (converted != null)
            {
                var start = GetVertex(sv, state);
                var end = GetVertex(ev, state);
                var paramReversed = ParamReversed(de);
                // This first range feeds the repair. It is computed again below because the repair
                // may change the curve and the direction flag.
                var range = SabRange(converted, de.StartParam, de.EndParam, paramReversed,
                    start.Point, end.Point);
                converted = EdgeRepair.Repair(converted, de, start.Point, end.Point, range,
                    ref paramReversed);

                edge = new EdgeImpl(converted, start, end)
                {
                    ParamReversed = paramReversed,
                    SabRange = SabRange(converted, de.StartParam, de.EndParam, paramReversed,
                        start.Point, end.Point),
                };
            }
        }
        // A failed edge is cached as an empty array. A second face using it skips it without
        // counting it again.
        if (edge == null) state.EdgesSkipped++;
        var result = edge == null ? Array.Empty<EdgeImpl>() : Halve(edge, de, state);
        state.Edges[de.Index] = result;
        return result;
    }

    /// <summary>
    /// Splits the edge at its arc midpoint when one is found, or returns the edge alone.
    /// </summary>
    private static EdgeImpl[] Halve(EdgeImpl edge, Sab.Edge de, State state)
    {
        // The edge's own tolerance, if it has one, bounds how far the arc midpoint search may
        // stray. Otherwise the distance is zero.
        var distance = de is Sab.TEdge tedge ? Math.Abs(tedge.Tolerance) : 0;
        if (ConicSplit.ArcMidpoint(
                edge.Curve, de.StartParam, de.EndParam, edge.Start.Point, edge.End.Point,
                distance) is not { } midpoint)
            return new[] { edge };

        state.ArcsHalved++;
        // The midpoint vertex has index -1 and is kept out of the vertex cache. It is still
        // shared, because the halves are cached per edge.
        var mid = new VertexImpl(midpoint, -1);
        return new[]
        {
            new EdgeImpl(edge.Curve, edge.Start, mid) { ParamReversed = edge.ParamReversed },
            new EdgeImpl(edge.Curve, mid, edge.End) { ParamReversed = edge.ParamReversed },
        };
    }

    /// <summary>
    /// The file's parameter range on a B-spline curve, as written or negated, when it lies in
    /// the curve's domain, runs in the traversal's direction and lands on both vertices.
    /// </summary>
    /// <returns>The range, or null for any other curve or when no candidate fits.</returns>
    public static (double Lo, double Hi)? SabRange(
        ICurve curve, double startParam, double endParam, bool paramReversed,
        (double X, double Y, double Z) start, (double X, double Y, double Z) end)
    {
        if (curve is not BSplineCurve spline) return null;

        var c = startParam;
        var d = endParam;
        if (double.IsNaN(c) || double.IsNaN(d)) return null;
        var (lo, hi) = Nurbs.Domain(spline);
        // The file's parameters are tried as written and then negated, for curves whose direction
        // was flipped during translation.
        foreach (var (a, b) in new[] { (c, d), (-c, -d) })
        {
            if (a < lo - 1e-9 || a > hi + 1e-9 || b < lo - 1e-9 || b > hi + 1e-9) continue;
            // A descending range must match a reversed traversal, and an ascending one a forward
            // traversal. An empty range (b == a) counts as descending.
            if (b <= a != paramReversed) continue;
            // Both ends must land within 0.05 of their vertices, or the candidate is rejected.
            if (Dist(Nurbs.Evaluate(spline, a), start) >= 0.05) continue;
            if (Dist(Nurbs.Evaluate(spline, b), end) >= 0.05) continue;
            return (a, b);
        }
        return null;
    }

    private static double Dist(
        (double X, double Y, double Z) a, (double X, double Y, double Z) b)
    {
        var x = a.X - b.X;
        var y = a.Y - b.Y;
        var z = a.Z - b.Z;
        return Math.Sqrt(x * x + y * y + z * z);
    }

    /// <summary>
    /// Whether the edge's curve is traversed reversed: from the parameter order or the edge's
    /// own flag, inverted again when the intcurve itself is reversed.
    /// </summary>
    private static bool ParamReversed(Sab.Edge de)
    {
        var reversed = de.StartParam > de.EndParam;
        // The edge's own flag forces reversal even when the parameters ascend. A reversed intcurve
        // then inverts whichever result came out.
        if (de.Reversed) reversed = true;
        if (de.Curve is Sab.IntCurve { Reversed: true }) reversed = !reversed;
        return reversed;
    }

    private static VertexImpl GetVertex(Sab.Vertex v, State state)
    {
        // Vertices are shared by file index, so edges meeting at a file vertex get the same
        // object. The reorder step relies on this when it compares by reference.
        if (state.Vertices.TryGetValue(v.Index, out var existing)) return existing;
        var p = state.Placement.ApplyToPoint(v.Position);
        var built = new VertexImpl((p.X, p.Y, p.Z), v.Index);
        state.Vertices[v.Index] = built;
        return built;
    }

    private static Orientation Sense(bool reversed) =>
        reversed ? Orientation.Reversed : Orientation.Forward;

    /// <summary>
    /// The parameter box of a face: the hull of the control points of its parameter-space
    /// trim curves.
    /// </summary>
    private sealed class UvBox
    {
        private int _edges;
        private int _withCurve;

        /// <summary>Counted for every edge the loop keeps, whether or not it has a 2D row.</summary>
        public void Seen() => _edges++;

        public void Add(BSplineCurve pc)
        {
            _withCurve++;
            foreach (var (u, v, _) in pc.ControlPoints)
            {
                _u0 = Math.Min(_u0, u);
                _u1 = Math.Max(_u1, u);
                _v0 = Math.Min(_v0, v);
                _v1 = Math.Max(_v1, v);
            }
        }

        /// <remarks>
        /// Some edges reach the face with no 2D record at all; a partial hull is not the box
        /// of the face.
        /// </remarks>
        public bool Complete => _edges > 0 && _withCurve == _edges;

        public (double U0, double U1, double V0, double V1) Range => (_u0, _u1, _v0, _v1);

        /// <summary>
        /// The start values are extremes, so the first control point sets all four bounds.
        /// </summary>
        private double _u0 = double.MaxValue, _u1 = double.MinValue;
        private double _v0 = double.MaxValue, _v1 = double.MinValue;
    }

    private sealed class State
    {
        public readonly SabDecoder.Model.AffineTransform Placement;
        public readonly Dictionary<int, VertexImpl> Vertices = new();
        public readonly Dictionary<int, EdgeImpl[]> Edges = new();
        public int FacesBuilt, FacesSkipped, EdgesSkipped, ArcsHalved;

        public State(SabDecoder.Model.AffineTransform placement) => Placement = placement;
    }

    /// <summary>
    /// Where the body sits: the body's transform carried through the inverse of its placement.
    /// A singular placement falls back to the transform's own translation and rows.
    /// </summary>
    private static AxisPlacement Frame(Sab.Body body)
    {
        if (body.Transform?.Transform is not { } transform) return AxisPlacement.Identity;

        var placement = body.Placement;
        var bx = placement.ApplyToVector(Sab.Vec3.UnitX);
        var by = placement.ApplyToVector(Sab.Vec3.UnitY);
        var bz = placement.ApplyToVector(Sab.Vec3.UnitZ);
        var a0 = Sab.Vec3.Cross(by, bz);
        var a1 = Sab.Vec3.Cross(bz, bx);
        var a2 = Sab.Vec3.Cross(bx, by);
        // The determinant is the triple product of the placed axes. The cross products a0, a1 and
        // a2 form the adjugate.
        var det = Sab.Vec3.Dot(bx, a0);

        (double X, double Y, double Z) direction(int i) => i switch
        {
            0 => (a0.X, a1.X, a2.X),
            1 => (a0.Y, a1.Y, a2.Y),
            _ => (a0.Z, a1.Z, a2.Z),
        };

        Sab.Vec3 Column(int i)
        {
            var a = direction(i);
            // Each column of the inverse is a column of the adjugate divided by the determinant.
            var inverted = new Sab.Vec3(a.X, a.Y, a.Z) * (1 / det);
            return placement.ApplyToVector(transform.ApplyToVector(inverted));
        }

        // Below 1e-30, dividing by the determinant would give infinities. The transform is used as
        // it stands.
        if (Math.Abs(det) < 1e-30)
        {
            // A singular placement cannot be inverted - use the transform as written.
            return new AxisPlacement(
                (transform.Translation.X, transform.Translation.Y, transform.Translation.Z),
                (transform.Row2.X, transform.Row2.Y, transform.Row2.Z),
                (transform.Row0.X, transform.Row0.Y, transform.Row0.Z));
        }

        var r0 = Column(0);
        var r2 = Column(2);
        var placedTranslation = placement.ApplyToPoint(transform.Translation);
        // The placement's translation is carried through the same inverse columns and then
        // subtracted, so the location is expressed in the same frame as the axes.
        var off = r0 * placement.Translation.X + Column(1) * placement.Translation.Y
            + r2 * placement.Translation.Z;
        var location = placedTranslation - off;
        return new AxisPlacement(
            (location.X, location.Y, location.Z),
            (r2.X, r2.Y, r2.Z),
            (r0.X, r0.Y, r0.Z));
    }

    private static AxisPlacement AxisOf(ISurface s) => s switch
    {
        PlaneSurface p => p.Axis,
        CylindricalSurface c => c.Axis,
        ConicalSurface c => c.Axis,
        SphericalSurface sp => sp.Axis,
        ToroidalSurface t => t.Axis,
        _ => AxisPlacement.Identity,
    };
}

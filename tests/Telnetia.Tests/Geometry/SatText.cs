/*
 * Hand-builds small ACIS SAT texts for the geometry tests and reads the bodies built from them.
 * Planar keeps every record in one list by position, so each $n reference is a list index; it
 * reserves numbered slots first and fills their text once the records they point to are known.
 * Build turns a text into a body through SabDocument and StructureBuilder, and the other helpers
 * walk that body's shells, faces and loops, compare points and measure edges.
 */
using System.Globalization;
using Dwg2Step.Core;
using Dwg2Step.Structure;
using SabDecoder;

namespace Telnetia.Tests.Geometry;

/// <summary>Small ACIS SAT texts (version 700) for the geometry tests, and their built bodies.</summary>
internal static class SatText
{
    /// <summary>
    /// The version 700 header shared by every generated text; the hand-written texts in the tests
    /// repeat it line for line.
    /// </summary>
    private const string Header = "700 0 1 0 \n@4 test @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026 \n1 9.9999999999999995e-007 1e-010 \n";

    /// <summary>A body of planar faces with straight edges. Each face is a list of loops, each loop the indices of its
    /// points in order (the outer loop counter-clockwise seen from the face's front); loops sharing two points
    /// consecutively share the edge.</summary>
    public static string Planar((double X, double Y, double Z)[] p, params int[][][] faces)
    {
        var rec = new List<string>();
        // Reserves the next record number with an empty placeholder, so a record can refer to one
        // whose text is written later.
        int New() { rec.Add(""); return rec.Count - 1; }
        // Body, lump and shell take records 0, 1 and 2 but are written last, once the first face's
        // number is known.
        int body = New(), lump = New(), shell = New();
        int[] faceIds = faces.Select(_ => New()).ToArray();
        // Edges are keyed by the unordered pair of point indices, so loops walking the same two
        // points in either direction share one edge; ends keeps the direction of its first use.
        var edgeOf = new Dictionary<(int, int), int>();
        var ends = new Dictionary<int, (int A, int B)>();
        var coedgesOf = new Dictionary<int, List<int>>();
        // Coedges are written only after every loop is walked, since each needs the full list of
        // coedges on its edge to pick a partner.
        var uses = new List<(int Id, int Next, int Prev, int Edge, bool Reversed, int Loop)>();
        for (int f = 0; f < faces.Length; f++)
        {
            int surface = New();
            int[] loopIds = faces[f].Select(_ => New()).ToArray();
            int[] outer = faces[f][0];
            // Newell's method over the outer loop: the sum points to the side from which the loop
            // runs counter-clockwise. For the square (0,0,0), (10,0,0), (10,10,0), (0,10,0) only
            // the edge from (10,10) to (0,10) adds to Z, 10 × 20 = 200, so n = (0,0,200) and the
            // unit normal is (0,0,1).
            var n = (X: 0.0, Y: 0.0, Z: 0.0);
            for (int k = 0; k < outer.Length; k++)
            {
                var (a, b) = (p[outer[k]], p[outer[(k + 1) % outer.Length]]);
                n = (n.X + (a.Y - b.Y) * (a.Z + b.Z), n.Y + (a.Z - b.Z) * (a.X + b.X), n.Z + (a.X - b.X) * (a.Y + b.Y));
            }
            rec[faceIds[f]] = $"face $-1 -1 $-1 ${(f + 1 < faces.Length ? faceIds[f + 1] : -1)} ${loopIds[0]} ${shell} $-1 ${surface} forward single #";
            // The plane is rooted at the outer loop's first point, with u along the first outer
            // edge; a zero-area loop makes Unit divide by zero and write NaN.
            rec[surface] = $"plane-surface $-1 -1 $-1 {P(p[outer[0]])} {P(Unit(n))} {P(Unit(Sub(p[outer[1]], p[outer[0]])))} forward_v I I I I #";
            for (int l = 0; l < loopIds.Length; l++)
            {
                int[] vs = faces[f][l];
                int[] co = vs.Select(_ => New()).ToArray();
                rec[loopIds[l]] = $"loop $-1 -1 $-1 ${(l + 1 < loopIds.Length ? loopIds[l + 1] : -1)} ${co[0]} ${faceIds[f]} #";
                for (int j = 0; j < vs.Length; j++)
                {
                    int a = vs[j], b = vs[(j + 1) % vs.Length];
                    if (!edgeOf.TryGetValue((Math.Min(a, b), Math.Max(a, b)), out int e))
                    {
                        edgeOf[(Math.Min(a, b), Math.Max(a, b))] = e = New();
                        ends[e] = (a, b);
                        coedgesOf[e] = new List<int>();
                    }
                    coedgesOf[e].Add(co[j]);
                    // next and prev wrap round the loop; a coedge is reversed when it walks its
                    // edge from b to a, against the direction fixed by the edge's first use.
                    uses.Add((co[j], co[(j + 1) % vs.Length], co[(j + vs.Length - 1) % vs.Length], e, ends[e].A != a, loopIds[l]));
                }
            }
        }
        foreach (var u in uses)
        {
            List<int> all = coedgesOf[u.Edge];
            // Partners form a ring over the edge's coedges: with two uses each names the other,
            // and with one the partner is $-1.
            int partner = all.Count > 1 ? all[(all.IndexOf(u.Id) + 1) % all.Count] : -1;
            rec[u.Id] = $"coedge $-1 -1 $-1 ${u.Next} ${u.Prev} ${partner} ${u.Edge} {(u.Reversed ? "reversed" : "forward")} ${u.Loop} $-1 #";
        }
        // Each point index gets one vertex and one point record, and the vertex names the first
        // edge that reached it.
        var vertexOf = new Dictionary<int, int>();
        foreach (var (e, (a, b)) in ends)
        {
            foreach (int v in new[] { a, b })
            {
                if (vertexOf.ContainsKey(v))
                    continue;
                int vertex = vertexOf[v] = New(), point = New();
                rec[vertex] = $"vertex $-1 -1 $-1 ${e} ${point} #";
                rec[point] = $"point $-1 -1 $-1 {P(p[v])} #";
            }
            int curve = New();
            var d = Sub(p[b], p[a]);
            double len = Math.Sqrt(d.X * d.X + d.Y * d.Y + d.Z * d.Z);
            // The straight curve's direction is a unit vector, so the edge's parameter runs from 0
            // at a to the edge's length at b.
            rec[e] = $"edge $-1 -1 $-1 ${vertexOf[a]} 0 ${vertexOf[b]} {N(len)} ${coedgesOf[e][0]} ${curve} forward @7 unknown #";
            rec[curve] = $"straight-curve $-1 -1 $-1 {P(p[a])} {P(Unit(d))} I I #";
        }
        rec[body] = $"body $-1 -1 $-1 ${lump} $-1 $-1 #";
        rec[lump] = $"lump $-1 -1 $-1 $-1 ${shell} ${body} #";
        rec[shell] = $"shell $-1 -1 $-1 $-1 $-1 ${faceIds[0]} $-1 ${lump} #";
        return Header + string.Join("\n", rec) + "\nEnd-of-ACIS-data \n";
    }

    /// <summary>The upper half of a sphere of radius 10 about the origin, closed by a disc: one closed circle edge
    /// bounds both faces.</summary>
    public const string Hemisphere = Header + """
        body $-1 -1 $-1 $1 $-1 $-1 #
        lump $-1 -1 $-1 $-1 $2 $0 #
        shell $-1 -1 $-1 $-1 $-1 $3 $-1 $1 #
        face $-1 -1 $-1 $4 $5 $2 $-1 $6 forward single #
        face $-1 -1 $-1 $-1 $7 $2 $-1 $8 reversed single #
        loop $-1 -1 $-1 $-1 $9 $3 #
        sphere-surface $-1 -1 $-1 0 0 0 10 1 0 0 0 0 1 forward_v I I I I #
        loop $-1 -1 $-1 $-1 $10 $4 #
        plane-surface $-1 -1 $-1 0 0 0 0 0 1 1 0 0 forward_v I I I I #
        coedge $-1 -1 $-1 $9 $9 $10 $11 forward $5 $-1 #
        coedge $-1 -1 $-1 $10 $10 $9 $11 reversed $7 $-1 #
        edge $-1 -1 $-1 $12 0 $12 6.2831853071795862 $9 $13 forward @7 unknown #
        vertex $-1 -1 $-1 $11 $14 #
        ellipse-curve $-1 -1 $-1 0 0 0 0 0 1 10 0 0 1 I I #
        point $-1 -1 $-1 10 0 0 #
        End-of-ACIS-data 
        """;

    /// <summary>Builds the one body of a SAT text.</summary>
    public static StructureBuilder.Result Build(string sat) => StructureBuilder.Build(SabDocument.FromText(sat).Bodies.Single());

    /// <summary>The shells of a built body, with their faces.</summary>
    public static List<NodeImpl> Shells(ISolid body) => body.Children.Select(c => c.Node).OfType<NodeImpl>().ToList();

    /// <summary>
    /// Casts every shell child to FaceImpl, so a child of any other type throws.
    /// </summary>
    public static List<FaceImpl> Faces(ISolid body) => Shells(body).SelectMany(s => s.Children.Select(c => (FaceImpl)c.Node)).ToList();

    public static bool Near((double X, double Y, double Z) a, (double X, double Y, double Z) b) => Length(Sub(a, b)) < 1e-9;

    /// <summary>
    /// The straight distance between the end vertices, which for a curved edge is its chord.
    /// </summary>
    public static double Length(IEdge e) => Length(Sub(e.End.Point, e.Start.Point));

    /// <summary>True when each edge of the loop, in its sense, ends where the next one starts.</summary>
    public static bool Closes(LoopImpl loop) => Enumerable.Range(0, loop.Edges.Count).All(i =>
        (loop.Senses[i] == Orientation.Forward ? loop.Edges[i].End : loop.Edges[i].Start)
        == (loop.Senses[(i + 1) % loop.Edges.Count] == Orientation.Forward ? loop.Edges[(i + 1) % loop.Edges.Count].Start : loop.Edges[(i + 1) % loop.Edges.Count].End));

    private static double Length((double X, double Y, double Z) v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

    private static (double X, double Y, double Z) Sub((double X, double Y, double Z) a, (double X, double Y, double Z) b) => (a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static (double X, double Y, double Z) Unit((double X, double Y, double Z) v)
    {
        double len = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        return (v.X / len, v.Y / len, v.Z / len);
    }

    private static string P((double X, double Y, double Z) v) => $"{N(v.X)} {N(v.Y)} {N(v.Z)}";

    /// <summary>
    /// Round-trip format in the invariant culture, so the number parses back to the same double and
    /// is written with a dot.
    /// </summary>
    private static string N(double x) => x.ToString("R", CultureInfo.InvariantCulture);
}

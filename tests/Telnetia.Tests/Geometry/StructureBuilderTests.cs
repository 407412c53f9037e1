/*
 * Checks StructureBuilder.Build on SAT bodies, some generated by SatText.Planar and some written
 * out record by record. Each test builds one body and reads the builder's counters for built and
 * skipped faces, skipped edges and halved arcs. It then inspects the shells, loops and edges of
 * the result.
 */
using System.Text.RegularExpressions;
using Dwg2Step.Core;
using Dwg2Step.Structure;

namespace Telnetia.Tests.Geometry;

/// <summary>StructureBuilder.Build on decoded SAT bodies: faces, shells, shared edges, halved arcs, skipped edges.</summary>
public sealed class StructureBuilderTests
{
    /// <summary>
    /// The origin and a point 10 along each axis, indexed by the tetrahedron and the lone triangles
    /// below.
    /// </summary>
    private static readonly (double X, double Y, double Z)[] Corners = [(0, 0, 0), (10, 0, 0), (0, 10, 0), (0, 0, 10)];

    /// <summary>A tetrahedron: four triangles, each counter-clockwise seen from outside.</summary>
    private static readonly string Tetrahedron = SatText.Planar(Corners, [[0, 2, 1]], [[0, 1, 3]], [[0, 3, 2]], [[1, 2, 3]]);

    [Fact]
    public void A_closed_solid_builds_one_closed_shell_whose_faces_share_each_edge_in_opposite_senses()
    {
        StructureBuilder.Result result = SatText.Build(Tetrahedron);

        // The counters are faces built, faces skipped and edges skipped.
        Assert.Equal((4, 0, 0), (result.FacesBuilt, result.FacesSkipped, result.EdgesSkipped));
        NodeImpl shell = Assert.Single(SatText.Shells(result.Body!));
        Assert.True(shell.Closed);
        // Uses are grouped by edge: 4 triangles × 3 edges give 12 uses over 6 edges, so each group
        // holds two, and its sorted senses must be one Forward and one Reversed.
        var uses = SatText.Faces(result.Body!).SelectMany(f => f.Loops.Cast<LoopImpl>())
            .SelectMany(l => l.Edges.Zip(l.Senses)).GroupBy(u => u.First).ToList();
        Assert.Equal(6, uses.Count);
        Assert.All(uses, g => Assert.Equal([Orientation.Forward, Orientation.Reversed], g.Select(u => u.Second).Order()));
    }

    [Fact]
    public void A_face_without_a_partner_for_every_edge_is_an_open_shell()
    {
        // Each of the triangle's three edges has a single coedge, whose partner Planar writes as
        // $-1.
        StructureBuilder.Result result = SatText.Build(SatText.Planar(Corners, [[0, 1, 2]]));

        Assert.False(Assert.Single(SatText.Shells(result.Body!)).Closed);
    }

    [Fact]
    public void A_cone_is_a_closed_shell_though_the_point_edge_at_its_apex_has_no_partner()
    {
        // A cone from an apex at the origin to a circle of radius 5 at z = 10, closed by a disc.
        const string sat = """
            700 0 1 0 
            @4 test @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026 
            1 9.9999999999999995e-007 1e-010 
            body $-1 -1 $-1 $1 $-1 $-1 #
            lump $-1 -1 $-1 $-1 $2 $0 #
            shell $-1 -1 $-1 $-1 $-1 $3 $-1 $1 #
            face $-1 -1 $-1 $4 $5 $2 $-1 $6 forward single #
            face $-1 -1 $-1 $-1 $8 $2 $-1 $9 forward single #
            loop $-1 -1 $-1 $7 $10 $3 #
            cone-surface $-1 -1 $-1 0 0 10 0 0 1 5 0 0 1 I I 0.44721359549995793 0.89442719099991586 5 forward I I I I #
            loop $-1 -1 $-1 $-1 $11 $3 #
            loop $-1 -1 $-1 $-1 $12 $4 #
            plane-surface $-1 -1 $-1 0 0 10 0 0 1 1 0 0 forward_v I I I I #
            coedge $-1 -1 $-1 $10 $10 $12 $13 reversed $5 $-1 #
            coedge $-1 -1 $-1 $11 $11 $-1 $14 forward $7 $-1 #
            coedge $-1 -1 $-1 $12 $12 $10 $13 forward $8 $-1 #
            edge $-1 -1 $-1 $15 0 $15 6.2831853071795862 $10 $17 forward @7 unknown #
            edge $-1 -1 $-1 $16 0 $16 0 $11 $-1 forward @7 unknown #
            vertex $-1 -1 $-1 $13 $18 #
            vertex $-1 -1 $-1 $14 $19 #
            ellipse-curve $-1 -1 $-1 0 0 10 0 0 1 5 0 0 1 I I #
            point $-1 -1 $-1 5 0 10 #
            point $-1 -1 $-1 0 0 0 #
            End-of-ACIS-data 
            """;

        // The cone face has a rim loop and an apex loop whose one coedge has no partner and lies
        // on an edge from the apex vertex to itself, with no curve and a 0 to 0 range.
        StructureBuilder.Result result = SatText.Build(sat);

        // The curveless apex edge is the one skipped edge.
        Assert.Equal((2, 1), (result.FacesBuilt, result.EdgesSkipped));
        Assert.True(Assert.Single(SatText.Shells(result.Body!)).Closed);
    }

    [Fact]
    public void An_arc_wider_than_half_a_turn_is_built_as_two_halves_meeting_at_its_middle()
    {
        // A quarter-cut disc: a 270 degree arc from (10,0,0) to (0,-10,0) and two lines through the centre.
        const string sat = """
            700 0 1 0 
            @4 test @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026 
            1 9.9999999999999995e-007 1e-010 
            body $-1 -1 $-1 $1 $-1 $-1 #
            lump $-1 -1 $-1 $-1 $2 $0 #
            shell $-1 -1 $-1 $-1 $-1 $3 $-1 $1 #
            face $-1 -1 $-1 $-1 $4 $2 $-1 $5 forward single #
            loop $-1 -1 $-1 $-1 $6 $3 #
            plane-surface $-1 -1 $-1 0 0 0 0 0 1 1 0 0 forward_v I I I I #
            coedge $-1 -1 $-1 $7 $8 $-1 $9 forward $4 $-1 #
            coedge $-1 -1 $-1 $8 $6 $-1 $10 forward $4 $-1 #
            coedge $-1 -1 $-1 $6 $7 $-1 $11 forward $4 $-1 #
            edge $-1 -1 $-1 $12 0 $13 4.7123889803846897 $6 $18 forward @7 unknown #
            edge $-1 -1 $-1 $13 0 $14 10 $7 $19 forward @7 unknown #
            edge $-1 -1 $-1 $14 0 $12 10 $8 $20 forward @7 unknown #
            vertex $-1 -1 $-1 $9 $15 #
            vertex $-1 -1 $-1 $10 $16 #
            vertex $-1 -1 $-1 $11 $17 #
            point $-1 -1 $-1 10 0 0 #
            point $-1 -1 $-1 0 -10 0 #
            point $-1 -1 $-1 0 0 0 #
            ellipse-curve $-1 -1 $-1 0 0 0 0 0 1 10 0 0 1 I I #
            straight-curve $-1 -1 $-1 0 -10 0 0 1 0 I I #
            straight-curve $-1 -1 $-1 0 0 0 1 0 0 I I #
            End-of-ACIS-data 
            """;

        // The arc runs three quarters of a turn counter-clockwise about +z, from (10,0,0) to
        // (0,-10,0).
        StructureBuilder.Result result = SatText.Build(sat);

        Assert.Equal(1, result.ArcsHalved);
        LoopImpl loop = (LoopImpl)Assert.Single(Assert.Single(SatText.Faces(result.Body!)).Loops);
        IEdge[] arcs = loop.Edges.Where(e => e.Curve is CircleCurve).ToArray();
        Assert.Equal(2, arcs.Length);
        // The middle is the vertex the halves share, in either loop order: half of 270° is 135°,
        // giving (10 cos 135°, 10 sin 135°) = (-7.071, 7.071).
        var mid = arcs[0].End == arcs[1].Start ? arcs[0].End.Point : arcs[0].Start.Point;
        Assert.Equal(-10 / Math.Sqrt(2), mid.X, 6);
        Assert.Equal(10 / Math.Sqrt(2), mid.Y, 6);
    }

    [Fact]
    public void Edges_without_a_curve_are_skipped_and_a_face_left_with_no_loop_is_dropped()
    {
        // Only edge records contain "forward @7", so the curve reference before it becomes $-1 in
        // all three; "$$" writes a literal dollar sign in a .NET replacement.
        string sat = Regex.Replace(SatText.Planar(Corners, [[0, 1, 2]]), @"\$\d+ forward @7", "$$-1 forward @7");

        StructureBuilder.Result result = SatText.Build(sat);

        // With all three edges skipped the triangle's loop is empty, the face is skipped and no
        // body is made.
        Assert.Equal((0, 1, 3), (result.FacesBuilt, result.FacesSkipped, result.EdgesSkipped));
        Assert.Null(result.Body);
    }
}

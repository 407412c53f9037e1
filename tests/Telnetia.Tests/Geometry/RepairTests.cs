using Dwg2Step.Core;
using Dwg2Step.Repairs;
using Dwg2Step.Structure;
using Telnetia.Convert;

namespace Telnetia.Tests.Geometry;

/// <summary>The repair steps that read DWG2STEP_* switches; they run alone, since the switches are process-wide.</summary>
[CollectionDefinition(nameof(RepairSwitches), DisableParallelization = true)]
public sealed class RepairSwitches;

/// <summary>RepairPipeline.Run and its switches on a built hemisphere.</summary>
[Collection(nameof(RepairSwitches))]
public sealed class RepairPipelineTests
{
    private static (FaceImpl Sphere, FaceImpl Disc, List<string> Warnings) RunOnHemisphere(string? switchName = null)
    {
        ISolid body = SatText.Build(SatText.Hemisphere).Body!;
        var warnings = new List<string>();
        if (switchName != null)
            Environment.SetEnvironmentVariable(switchName, "0");
        try
        {
            RepairPipeline.Run(body, warnings.Add);
        }
        finally
        {
            if (switchName != null)
                Environment.SetEnvironmentVariable(switchName, null);
        }
        List<FaceImpl> faces = SatText.Faces(body);
        return (faces.Single(f => f.Surface is SphericalSurface), faces.Single(f => f.Surface is PlaneSurface), warnings);
    }

    [Fact]
    public void The_pipeline_splits_the_rim_of_a_one_loop_sphere_face_and_records_its_bound_orientation()
    {
        var (sphere, disc, _) = RunOnHemisphere();

        // The closed circle is cut at the point opposite its vertex, in both faces that use it.
        LoopImpl rim = (LoopImpl)Assert.Single(sphere.Loops);
        Assert.Equal(2, rim.Edges.Count);
        Assert.Equal(rim.Edges.ToHashSet(), ((LoopImpl)Assert.Single(disc.Loops)).Edges.ToHashSet());
        Assert.Contains(rim.Edges, e => SatText.Near(e.End.Point, (-10, 0, 0)));
        Assert.NotNull(sphere.BoundOrientations);
    }

    [Theory]
    [InlineData("DWG2STEP_SPLIT_RIMS")]
    [InlineData("DWG2STEP_SPHERE_ORIENT")]
    public void A_switch_set_to_0_leaves_its_step_out(string switchName)
    {
        var (sphere, _, _) = RunOnHemisphere(switchName);

        Assert.Equal(switchName == "DWG2STEP_SPLIT_RIMS" ? 1 : 2, ((LoopImpl)sphere.Loops[0]).Edges.Count);
        Assert.Equal(switchName == "DWG2STEP_SPHERE_ORIENT", sphere.BoundOrientations == null);
    }

    [Fact]
    public void A_sphere_cap_bounded_the_wrong_way_round_turns_over_in_its_shell_as_well()
    {
        // A cap of 57 degrees about +x closed by a disc; the cap's circle runs clockwise seen from outside.
        string sat = SatText.Hemisphere
            .Replace("0 0 0 0 0 1 1 0 0 forward_v", "5.44639 0 0 1 0 0 0 1 0 forward_v")
            .Replace("$11 forward $5", "$11 reversed $5").Replace("$11 reversed $7", "$11 forward $7")
            .Replace("0 0 0 0 0 1 10 0 0 1 I I", "5.44639 0 0 1 0 0 0 8.38671 0 1 I I").Replace("point $-1 -1 $-1 10 0 0", "point $-1 -1 $-1 5.44639 8.38671 0");
        ISolid body = SatText.Build(sat).Body!;

        RepairPipeline.Run(body, _ => { });

        NodeImpl shell = SatText.Shells(body).Single();
        FaceImpl cap = SatText.Faces(body).Single(f => f.Surface is SphericalSurface);
        Assert.Equal((Orientation.Reversed, Orientation.Reversed), (cap.Sense, shell.SideOf(cap)));
        Assert.Equal([false], cap.BoundOrientations!);
    }

    /// <summary>A closed rational spline circle of radius 10 about the z axis at height z, running counter-clockwise from (10, 0, z).</summary>
    private static BSplineCurve Rim(double z)
    {
        double w = Math.Sqrt(0.5);
        return new BSplineCurve(2, [(10, 0, z), (10, 10, z), (0, 10, z), (-10, 10, z), (-10, 0, z), (-10, -10, z), (0, -10, z), (10, -10, z), (10, 0, z)],
            [0, 0.25, 0.5, 0.75, 1], [3, 2, 2, 2, 3], true, true, [1, w, 1, w, 1, w, 1, w, 1]);
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, -1)]
    public void A_closed_spline_edge_is_traced_the_way_its_parameter_sense_says(bool paramReversed, int ySign)
    {
        VertexImpl v = new((10, 0, 0));
        var edge = new EdgeImpl(Rim(0), v, v) { ParamReversed = paramReversed };

        List<(double X, double Y, double Z)> trace = SeamFrame.Trace(edge, Orientation.Forward)!;

        Assert.Equal(ySign, Math.Sign(trace[3].Y));
    }

    /// <summary>A cylinder band of radius 10 and height 10 whose one loop runs both rims (closed rational splines)
    /// and the seam line up and down; <paramref name="topFirst"/> starts the loop on the top rim.</summary>
    private static (NodeImpl Shell, ISolid Body) SeamedBand(bool topFirst)
    {
        VertexImpl low = new((10, 0, 0)), high = new((10, 0, 10));
        EdgeImpl bottom = new(Rim(0), low, low), top = new(Rim(10), high, high), seam = new(new LineCurve((10, 0, 0), (0, 0, 1)), low, high);
        var (f, r) = (Orientation.Forward, Orientation.Reversed);
        LoopImpl loop = topFirst ? new([top, seam, bottom, seam], [r, r, f, f]) : new([bottom, seam, top, seam], [f, f, r, r]);
        var axis = new AxisPlacement((0, 0, 0), (0, 0, 1), (1, 0, 0));
        var shell = new NodeImpl(GeomKind.Shell, [new FaceImpl(new CylindricalSurface(axis, 10), axis, [loop])], [f]);
        return (shell, new SolidImpl([shell], axis));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void A_seamed_band_with_a_long_spline_rim_is_split_into_two_faces_whichever_rim_its_loop_starts_on(bool topFirst)
    {
        var (shell, body) = SeamedBand(topFirst);

        RepairPipeline.Run(body, _ => { });

        Assert.Equal(2, shell.Children.Count);
        Assert.All(shell.Children, c => Assert.True(SatText.Closes((LoopImpl)((FaceImpl)c.Node).Loops.Single())));
    }

    [Fact]
    public void Band_splitting_is_left_out_when_its_switch_is_0()
    {
        var (shell, body) = SeamedBand(false);
        Environment.SetEnvironmentVariable("DWG2STEP_SPLIT_BANDS", "0");
        try
        {
            RepairPipeline.Run(body, _ => { });
        }
        finally
        {
            Environment.SetEnvironmentVariable("DWG2STEP_SPLIT_BANDS", null);
        }

        Assert.Single(shell.Children);
    }
}

/// <summary>The micro-topology repairs on planar sheets: sliver welding, unpinching and touching-loop joins.</summary>
[Collection(nameof(RepairSwitches))]
public sealed class MicroTopologyTests
{
    private RepairContext? _ctx;

    private (List<FaceImpl> Faces, List<string> Warnings) Repair(string sat, Action<MicroTopology> step)
    {
        ISolid body = SatText.Build(sat).Body!;
        var warnings = new List<string>();
        step(new MicroTopology(_ctx = new RepairContext(body, warnings.Add)));
        return (SatText.Faces(body), warnings);
    }

    /// <summary>Square A and pentagon B side by side, with a sliver S between A's right side and B's bent left side
    /// (P to M to Q), M lying <paramref name="width"/> right of the line PQ.</summary>
    private static string Sliver(double width) => SatText.Planar(
        [(0, 0, 0), (10, 0, 0), (10, 10, 0), (0, 10, 0), (10 + width, 5, 0), (20, 0, 0), (20, 10, 0)],
        [[0, 1, 2, 3]], [[1, 4, 2]], [[1, 5, 6, 2, 4]]);

    [Theory]
    [InlineData(0.005, null, true)]
    [InlineData(0.5, null, false)]
    [InlineData(0.005, "DWG2STEP_HEAL_SLIVERS", false)]
    public void A_sliver_no_wider_than_10_um_is_welded_so_its_neighbours_share_the_kept_side(double width, string? switchName, bool welded)
    {
        if (switchName != null)
            Environment.SetEnvironmentVariable(switchName, "0");
        try
        {
            var (faces, warnings) = Repair(Sliver(width), m => m.HealSliverFaces());

            Assert.Equal(welded ? 2 : 3, faces.Count);
            Assert.Equal(welded, warnings.Any(w => w.StartsWith("welded 1 sliver face(s)")));
            if (welded)
            {
                var shared = faces[0].Loops.Cast<LoopImpl>().Single().Edges.Intersect(faces[1].Loops.Cast<LoopImpl>().Single().Edges);
                Assert.Equal(2, shared.Count());
                Assert.True(SatText.Closes((LoopImpl)faces[0].Loops[0]));
            }
        }
        finally
        {
            if (switchName != null)
                Environment.SetEnvironmentVariable(switchName, null);
        }
    }

    [Theory]
    [InlineData(null, 5)]
    [InlineData("DWG2STEP_HEAL_MICROEDGES", 4)]
    public void Sliver_healing_drops_micro_stub_edges_only_when_switched_on(string? switchName, int edges)
    {
        // A square whose left side stops 5 um short of the corner, closed by a stub.
        string sat = SatText.Planar([(0, 0, 0), (10, 0, 0), (10, 10, 0), (0, 10, 0), (0, 0.005, 0)], [[0, 1, 2, 3, 4]]);
        if (switchName != null)
            Environment.SetEnvironmentVariable(switchName, "1");
        try
        {
            var (faces, warnings) = Repair(sat, m => m.HealSliverFaces());

            Assert.Equal(edges, ((LoopImpl)Assert.Single(faces).Loops.Single()).Edges.Count);
            Assert.Equal(switchName != null, warnings.Contains("dropped 1 micro stub edge(s) shorter than 10 um"));
        }
        finally
        {
            if (switchName != null)
                Environment.SetEnvironmentVariable(switchName, null);
        }
    }

    [Fact]
    public void A_ring_between_two_circles_5_um_apart_is_welded_so_the_disc_inside_takes_the_outer_circle()
    {
        var axis = new AxisPlacement((0, 0, 0), (0, 0, 1), (1, 0, 0));
        VertexImpl onOuter = new((10, 0, 0)), onInner = new((9.995, 0, 0));
        EdgeImpl outer = new(new CircleCurve(axis, 10), onOuter, onOuter), inner = new(new CircleCurve(axis, 9.995), onInner, onInner);
        var (f, r) = (Orientation.Forward, Orientation.Reversed);
        FaceImpl Face(params LoopImpl[] loops) => new(new PlaneSurface(axis), axis, loops);
        FaceImpl disc = Face(new LoopImpl([inner], [f])), ring = Face(new LoopImpl([outer], [f]), new LoopImpl([inner], [r])), rest = Face(new LoopImpl([outer], [r]));
        var shell = new NodeImpl(GeomKind.Shell, [disc, ring, rest], [f, f, f]);
        var warnings = new List<string>();

        new MicroTopology(new RepairContext(new SolidImpl([shell], axis), warnings.Add)).HealSliverFaces();

        Assert.Equal([disc, rest], shell.Children.Select(c => c.Node));
        LoopImpl discLoop = (LoopImpl)disc.Loops.Single();
        Assert.Equal((outer, f), (discLoop.Edges.Single(), discLoop.Senses.Single()));
        Assert.Single(warnings);
    }

    [Fact]
    public void A_loop_through_one_vertex_twice_is_unpinched_with_both_corners_clipped_to_10_um()
    {
        // Two triangles meeting at the origin, walked as one loop.
        string sat = SatText.Planar([(0, 0, 0), (-10, 5, 0), (-10, -5, 0), (10, -5, 0), (10, 5, 0)], [[0, 1, 2, 0, 3, 4]]);

        var (faces, warnings) = Repair(sat, m => m.UnpinchLoops());

        LoopImpl loop = (LoopImpl)Assert.Single(Assert.Single(faces).Loops);
        Assert.Equal(8, loop.Edges.Count);
        Assert.True(SatText.Closes(loop));
        Assert.DoesNotContain(loop.Edges, e => SatText.Near(e.Start.Point, (0, 0, 0)) || SatText.Near(e.End.Point, (0, 0, 0)));
        IEdge[] bridges = loop.Edges.Where(e => Math.Abs(SatText.Length(e) - 0.01) < 1e-6).ToArray();
        Assert.Equal(2, bridges.Length);
        Assert.Contains("unpinched 1 self-touching loop(s)", Assert.Single(warnings));
        Assert.Equal([loop], _ctx!.Loops);
    }

    [Fact]
    public void A_pinch_that_cannot_be_clipped_leaves_the_loop_and_the_loop_list_as_they_were()
    {
        // The second triangle closes at (0.003, 0), 3 um from the first one's corner at the origin.
        string sat = SatText.Planar([(0, 0, 0), (-10, 5, 0), (-10, -5, 0), (10, -5, 0), (10, 5, 0), (0.003, 0, 0)], [[0, 1, 2, 5, 3, 4]]);

        var (faces, warnings) = Repair(sat, m => m.UnpinchLoops());

        LoopImpl loop = (LoopImpl)Assert.Single(Assert.Single(faces).Loops);
        Assert.Equal(6, loop.Edges.Count);
        Assert.Equal([loop], _ctx!.Loops);
        Assert.Empty(warnings);
    }

    /// <summary>A square face with two triangular holes meeting at the origin; the second hole's last corner is
    /// (-6, <paramref name="y"/>), so its edge into the origin runs close along the first hole's edge to (-10,-5).</summary>
    private static string TouchingHoles(double y) => SatText.Planar(
        [(-20, -20, 0), (20, -20, 0), (20, 20, 0), (-20, 20, 0), (0, 0, 0), (-10, -5, 0), (-10, 5, 0), (10, 5, 0), (-6, y, 0)],
        [[0, 1, 2, 3], [4, 5, 6], [4, 7, 8]]);

    [Fact]
    public void Two_holes_touching_at_a_vertex_are_joined_into_one()
    {
        var (faces, warnings) = Repair(TouchingHoles(-15), m => m.MergeTouchingLoops());

        ILoop[] loops = Assert.Single(faces).Loops;
        Assert.Equal(2, loops.Length);
        Assert.True(SatText.Closes((LoopImpl)loops[1]));
        Assert.Equal(8, ((LoopImpl)loops[1]).Edges.Count);
        Assert.Contains("joined 1 touching loop pair(s)", Assert.Single(warnings));
    }

    [Fact]
    public void A_hole_touching_a_three_quarter_arc_past_its_half_turn_is_joined_to_it()
    {
        // Hole A: an arc of radius 5 counter-clockwise from (5, 0) round to (0, -5), closed by a chord; hole B: a
        // triangle whose corner touches the arc at 225 degrees.
        var axis = new AxisPlacement((0, 0, 0), (0, 0, 1), (1, 0, 0));
        double r = 5 * Math.Sqrt(0.5);
        VertexImpl[] v = [new((-20, -20, 0)), new((20, -20, 0)), new((20, 20, 0)), new((-20, 20, 0)), new((5, 0, 0)), new((0, -5, 0)), new((-r, -r, 0)), new((-6, -10, 0)), new((-10, -6, 0))];
        EdgeImpl Line(int a, int b) => new(new LineCurve(v[a].Point, (v[b].Point.X - v[a].Point.X, v[b].Point.Y - v[a].Point.Y, 0)), v[a], v[b]);
        var (f, rv) = (Orientation.Forward, Orientation.Reversed);
        LoopImpl outer = new([Line(0, 1), Line(1, 2), Line(2, 3), Line(3, 0)], [f, f, f, f]);
        LoopImpl holeA = new([new EdgeImpl(new CircleCurve(axis, 5), v[4], v[5]), Line(4, 5)], [rv, f]);
        LoopImpl holeB = new([Line(6, 7), Line(7, 8), Line(8, 6)], [f, f, f]);
        var face = new FaceImpl(new PlaneSurface(axis), axis, [outer, holeA, holeB]);
        var warnings = new List<string>();

        new MicroTopology(new RepairContext(new SolidImpl([new NodeImpl(GeomKind.Shell, [face], [f])], axis), warnings.Add)).MergeTouchingLoops();

        Assert.Equal(2, face.Loops.Length);
        LoopImpl joined = (LoopImpl)face.Loops[1];
        Assert.True(SatText.Closes(joined));
        Assert.Equal(8, joined.Edges.Count);
        Assert.Contains("joined 1 touching loop pair(s)", Assert.Single(warnings));
    }

    [Fact]
    public void Holes_whose_edges_run_closer_than_0_1_mm_are_a_seam_and_stay_as_they_were()
    {
        // The corner on the other side clips first, then this one is refused: the first clip is taken back.
        var (faces, warnings) = Repair(TouchingHoles(-3.06), m => m.MergeTouchingLoops());

        Assert.Equal([4, 3, 3], Assert.Single(faces).Loops.Select(l => ((LoopImpl)l).Edges.Count));
        Assert.Empty(warnings);
    }
}

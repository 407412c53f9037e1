/*
 * Checks that StepWriter turns small B-rep products into STEP text with the expected entities,
 * header schema, units, colours, shell kinds, orientation flags, assembly placement, repeatable
 * output and a clean failure. Most tests build a cube with Box, change one shell, face or edge,
 * and then write it with Write. Write also checks that the file is well formed. Count then tallies
 * the entity instances in the text.
 */
using Dwg2Step.Core;
using Dwg2Step.Step;
using static Telnetia.Tests.Step.TestBodies;

namespace Telnetia.Tests.Step;

public class StepWriterTests
{
    [Fact]
    public void Box_IsOneClosedSolidWithSharedEdgesAndVertices()
    {
        // Box returns a Solid that wraps one closed shell of six plane faces.
        var text = Write(new Product("box", Box(10).Body));

        Assert.Equal(1, Count(text, "MANIFOLD_SOLID_BREP"));
        Assert.Equal(1, Count(text, "CLOSED_SHELL"));
        Assert.Equal(1, Count(text, "ADVANCED_BREP_SHAPE_REPRESENTATION"));
        // Each of the six faces has one loop of four oriented edges, giving 24 ORIENTED_EDGE.
        // Every edge is shared by two faces and every corner by three, so 12 EDGE_CURVE and 8
        // VERTEX_POINT hold only if each shared node is written once.
        Assert.Equal(6, Count(text, "ADVANCED_FACE"));
        Assert.Equal(6, Count(text, "FACE_BOUND"));
        Assert.Equal(24, Count(text, "ORIENTED_EDGE"));
        Assert.Equal(12, Count(text, "EDGE_CURVE"));
        Assert.Equal(8, Count(text, "VERTEX_POINT"));
        Assert.Equal(6, Count(text, "PLANE"));
        // Count needs "(" straight after the name, so PRODUCT here does not also match
        // PRODUCT_DEFINITION.
        foreach (var entity in new[] { "APPLICATION_PROTOCOL_DEFINITION", "PRODUCT", "PRODUCT_DEFINITION_FORMATION",
                     "PRODUCT_DEFINITION", "PRODUCT_DEFINITION_SHAPE", "SHAPE_DEFINITION_REPRESENTATION" })
            Assert.Equal(1, Count(text, entity));
        // No colour was given, so no styled item may appear.
        Assert.Equal(0, Count(text, "STYLED_ITEM"));
    }

    [Theory]
    [InlineData(ApSchema.Ap203, "CONFIG_CONTROL_DESIGN", "'config_control_design'")]
    [InlineData(ApSchema.Ap214, "AUTOMOTIVE_DESIGN { 1 0 10303 214 3 1 1 }", "'automotive_design'")]
    [InlineData(ApSchema.Ap242, "AP242_MANAGED_MODEL_BASED_3D_ENGINEERING_MIM_LF { 1 0 10303 442 1 1 4 }", "'ap242_managed_model_based_3d_engineering'")]
    public void Header_NamesTheSchemaTheFileIsWrittenIn(ApSchema ap, string schema, string protocol)
    {
        // The red colour lets the last assertion see whether presentation entities are written for
        // each schema.
        var text = Write(new Product("box", Box(10, color: (255, 0, 0)).Body), new StepWriteOptions { Ap = ap });

        // For AP214 and AP242 the schema name carries its object identifier in braces.
        Assert.Contains($"FILE_SCHEMA(('{schema}'));", text);
        Assert.Contains(protocol, text);
        // config_control_design has no presentation entities, so the colour stays out of AP203
        Assert.Equal(ap == ApSchema.Ap203 ? 0 : 1, Count(text, "COLOUR_RGB"));
    }

    [Theory]
    [InlineData(LengthUnit.Millimetre, AngleUnit.Radian, "(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT(.MILLI.,.METRE.))", "SI_UNIT($,.RADIAN.)")]
    [InlineData(LengthUnit.Metre, AngleUnit.Radian, "(LENGTH_UNIT()NAMED_UNIT(*)SI_UNIT($,.METRE.))", "SI_UNIT($,.RADIAN.)")]
    [InlineData(LengthUnit.Inch, AngleUnit.Degree, "CONVERSION_BASED_UNIT('INCH',", "CONVERSION_BASED_UNIT('DEGREE',")]
    [InlineData(LengthUnit.Foot, AngleUnit.Radian, "LENGTH_MEASURE(304.8)", "SI_UNIT($,.RADIAN.)")]
    public void Units_StandInTheContext_CoordinatesUnscaled(LengthUnit length, AngleUnit angle, string lengthText, string angleText)
    {
        // The uncertainty of 1e-5 must come back as the LENGTH_MEASURE in the uncertainty entity.
        var text = Write(new Product("box", Box(10).Body), new StepWriteOptions { Units = new UnitContext(length, angle, 1e-5) });

        // Millimetre writes a MILLI prefix and Metre writes $. Inch and Degree become
        // conversion-based units, and Foot is checked by its conversion factor.
        Assert.Contains(lengthText, text);
        Assert.Contains(angleText, text);
        Assert.Contains("UNCERTAINTY_MEASURE_WITH_UNIT(LENGTH_MEASURE(1.E-5)", text);
        Assert.Contains("GLOBAL_UNIT_ASSIGNED_CONTEXT(", text);
        // The far corner of the size-10 cube must stay (10,10,10) whatever the unit, so units
        // change only the context and never the coordinates.
        Assert.Contains("CARTESIAN_POINT('',(10.,10.,10.))", text);
    }

    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "COLOUR_RGB('',0.,0.,0.)")]
    public void Colour_IsAStyledItemAndNullIsNoneNotBlack(bool black, string? expected)
    {
        // The black case (0,0,0) must give a styled item, while null must give no colour at all.
        var text = Write(new Product("box", Box(10, color: black ? (0, 0, 0) : null).Body));

        Assert.Equal(expected is null ? 0 : 1, Count(text, "STYLED_ITEM"));
        if (expected is null) Assert.DoesNotContain("COLOUR_RGB", text);
        else Assert.Contains(expected, text);
    }

    [Fact]
    public void OpenShell_IsASurfaceModel()
    {
        // The shell is returned as well so that it can be changed after it is built.
        var (body, shell) = Box(10);
        shell.Closed = false;
        // Index 5 is the last face Box adds, the high-z face, so five faces remain.
        shell.Items.RemoveAt(5);

        var text = Write(new Product("sheet", body));

        Assert.Equal(0, Count(text, "MANIFOLD_SOLID_BREP"));
        Assert.Equal(1, Count(text, "OPEN_SHELL"));
        Assert.Equal(1, Count(text, "SHELL_BASED_SURFACE_MODEL"));
        Assert.Equal(1, Count(text, "MANIFOLD_SURFACE_SHAPE_REPRESENTATION"));
        Assert.Equal(5, Count(text, "ADVANCED_FACE"));
    }

    [Fact]
    public void FaceSenseAndLoopFlags_GiveSameSenseAndBoundOrientation()
    {
        var (body, shell) = Box(10);
        // The first face is reversed inside the shell, and its only bound is flagged false.
        var face = (Face)shell.Items[0].Node;
        shell.Items[0] = (face, Orientation.Reversed);
        face.BoundOrientations = [false];

        var text = Write(new Product("box", body));

        // Exactly one face line and one bound line may end with the false flag, which shows that
        // each flag reaches its own entity.
        Assert.Single(text.Split('\n'), l => l.Contains("ADVANCED_FACE(") && l.EndsWith(",.F.);"));
        Assert.Single(text.Split('\n'), l => l.Contains("FACE_BOUND(") && l.EndsWith(",.F.);"));
    }

    [Fact]
    public void MultiLumpBody_TakesItsFrameOnce()
    {
        // The frame moves the body 100 along x.
        var frame = new AxisPlacement((100, 0, 0), (0, 0, 1), (1, 0, 0));
        var body = new Solid(GeomKind.Body, frame);
        // The outer body and both lumps carry the same frame.
        body.Items.Add((Box(10, frame: frame).Body, Orientation.Forward));
        body.Items.Add((Box(1, frame: frame).Body, Orientation.Forward));

        var text = Write(new Product("lumps", body));

        Assert.Equal(2, Count(text, "MANIFOLD_SOLID_BREP"));
        // The cube corner (10,10,10) moved once becomes (110,10,10). An x of 210 would mean the
        // frame was applied twice.
        Assert.Contains("CARTESIAN_POINT('',(110.,10.,10.))", text);
        Assert.DoesNotContain("CARTESIAN_POINT('',(210.", text);
    }

    [Fact]
    public void HiddenSurfaceTypes_LeaveTheirFacesOut()
    {
        var (body, shell) = Box(10);
        ((Face)shell.Items[0].Node).Surface = new CylindricalSurface(AxisPlacement.Identity, 5);

        var text = Write(new Product("box", body), new StepWriteOptions { HiddenSurfaceTypes = [typeof(CylindricalSurface)] });

        Assert.Equal(5, Count(text, "ADVANCED_FACE"));
        Assert.Equal(0, Count(text, "CYLINDRICAL_SURFACE"));
    }

    [Fact]
    public void Assembly_WritesComponentOnceAndPlacesItByNauo()
    {
        // The part has geometry, and the assembly has none of its own.
        var part = new Product("part", Box(10).Body);
        var root = new Product("assembly");
        root.Components.Add(part);
        // The usage occurrence places the part 50 along x.
        root.Nauos.Add(new Nauo(root, part, "part-1", new AxisPlacement((50, 0, 0), (0, 0, 1), (1, 0, 0))));

        var text = Write(root);

        // Two PRODUCT entities are expected, one for the assembly and one for the part, with the
        // part's solid written once.
        Assert.Equal(2, Count(text, "PRODUCT"));
        Assert.Equal(1, Count(text, "MANIFOLD_SOLID_BREP"));
        Assert.Equal(1, Count(text, "NEXT_ASSEMBLY_USAGE_OCCURRENCE"));
        Assert.Equal(1, Count(text, "CONTEXT_DEPENDENT_SHAPE_REPRESENTATION"));
        Assert.Contains("CARTESIAN_POINT('',(50.,0.,0.))", text);
    }

    [Fact]
    public void SameBodyWrittenTwice_GivesTheSameFile()
    {
        var product = new Product("box", Box(10).Body);
        // Write fixes the timestamp, so two writes of one product must match byte for byte.
        Assert.Equal(Write(product), Write(product));
    }

    /// <summary>
    /// Each row puts a surface on the first face and a curve on its first edge. The expected text
    /// comes from one of the two, such as the weight array of a rational B-spline.
    /// </summary>
    public static TheoryData<ISurface, ICurve, string> Geometry => new()
    {
        { new BSplineSurface(1, 1, new (double, double, double)[,] { { (0, 0, 0), (0, 10, 0) }, { (10, 0, 0), (10, 10, 0) } },
              [0, 1], [0, 1], [2, 2], [2, 2], false, false, true, new double[,] { { 1, 2 }, { 1, 1 } }),
          new LineCurve((0, 0, 0), (1, 0, 0)), "RATIONAL_B_SPLINE_SURFACE(((1.,2.),(1.,1.)))" },
        { new RevolutionSurface(new TrimmedCurve(new CircleCurve(AxisPlacement.Identity, 2), 0, 1), AxisPlacement.Identity),
          new EllipseCurve(AxisPlacement.Identity, 3, 2), "SURFACE_OF_REVOLUTION('',#" },
        { new LinearExtrusionSurface(new LineCurve((0, 0, 0), (1, 0, 0)), (0, 0, 5)), new BSplineCurve(1, [(0, 0, 0), (1, 0, 0)], [0, 1], [2, 2], false, true, [1, 1]),
          "RATIONAL_B_SPLINE_CURVE((1.,1.))" },
        { new ToroidalSurface(AxisPlacement.Identity, 5, 1), new TrimmedCurve(new CircleCurve(AxisPlacement.Identity, 6), 0, 1),
          "TRIMMED_CURVE('',#" },
    };

    [Theory]
    [MemberData(nameof(Geometry))]
    public void SurfacesAndCurves_HaveTheirEntities(ISurface surface, ICurve curve, string expected)
    {
        var (body, shell) = Box(10);
        var face = (Face)shell.Items[0].Node;
        face.Surface = surface;
        ((Edge)((Loop)face.Items[0].Node).Items[0].Node).Curve = curve;

        Assert.Contains(expected, Write(new Product("box", body)));
    }

    [Fact]
    public void RecordWithoutEntity_FailsClearlyAndWritesNothing()
    {
        var (body, shell) = Box(10);
        var loop = (Loop)((Face)shell.Items[0].Node).Items[0].Node;
        ((Edge)loop.Items[0].Node).Curve = new HelixCurve(AxisPlacement.Identity, 5, 2);
        // The stream is kept so the test can check that no bytes reach it.
        var stream = new MemoryStream();

        // Default options are used here, and the message must name both the record type and the
        // schema, here AUTOMOTIVE_DESIGN.
        var error = Assert.Throws<NotSupportedException>(() => new StepWriter().Write(new Product("box", body), stream));

        Assert.Contains("HelixCurve", error.Message);
        Assert.Contains("AUTOMOTIVE_DESIGN", error.Message);
        // An empty stream shows the failure comes before any output.
        Assert.Equal(0, stream.Length);
    }
}

/*
 * Tests SabDocument, which decodes ACIS SAT text and SAB binary into linked bodies and collects
 * diagnostics. The inputs come from SabSamples: a one-face disc written for a given version, and
 * its SAB conversion. The tests decode both forms, write SAT back with SatWriter and compare
 * bodies with BRepComparer. They also check that a broken record is reported while decoding goes
 * on, that subtype references resolve, and that truncated input throws.
 */
using SabDecoder;
using SabDecoder.Binary;
using SabDecoder.Compare;
using SabDecoder.Model;
using SabDecoder.Text;

namespace Telnetia.Tests.Sab;

public sealed class SabDocumentTests
{
    /// <summary>
    /// Every decode that should succeed passes through here: it must have no diagnostics and
    /// exactly one body.
    /// </summary>
    private static Body OnlyBody(SabDocument doc)
    {
        Assert.Empty(doc.Diagnostics);
        return Assert.Single(doc.Bodies);
    }

    // 400: no entity ids, pattern pointers or edge parameters; 700: the SAT form AutoCAD writes into
    // DXF; 21800: ASM, with an integer after a coedge's loop and a vertex's edge.
    [Theory]
    [InlineData(400)]
    [InlineData(700)]
    [InlineData(21800)]
    public void FromText_decodes_the_body(int version)
    {
        SabDocument doc = SabDocument.FromText(SabSamples.Disc(version));

        Body body = OnlyBody(doc);
        Assert.Equal("Telnetia", doc.Header.ProductId);
        Face face = Assert.Single(body.Faces);
        Assert.IsType<PlaneSurface>(face.Surface);
        Edge edge = Assert.Single(body.Edges);
        Assert.Equal(5, Assert.IsType<EllipseCurve>(edge.Curve).MajorRadius);
        Vertex vertex = Assert.Single(body.Vertices);
        Assert.Equal(new Vec3(5, 0, 0), vertex.Position);
        // WorldPosition applies the body's transform: (5, 0, 0) shifted by the translation (10,
        // 20, 30) gives (15, 20, 30).
        Assert.Equal(new Vec3(15, 20, 30), vertex.WorldPosition);
        // Pointers are resolved to objects, so following the edge to its coedge and loop reaches
        // the very face checked above.
        Assert.Same(face, edge.FirstCoedge!.Loop!.Face);
    }

    [Fact]
    public void FromBinary_gives_the_same_body_as_the_text()
    {
        string sat = SabSamples.Disc();

        // The bytes are converted from the same SAT text, so both decodes should give the same
        // body.
        SabDocument binary = SabDocument.FromBinary(SabSamples.ToSab(sat));

        Body body = OnlyBody(binary);
        Assert.True(binary.Header.IsBinary);
        Assert.Equal(new Vec3(10, 20, 30), body.Transform!.Transform.Translation);
        // The comparer's list of differences becomes the failure message.
        ComparisonResult result = BRepComparer.CompareBodies(OnlyBody(SabDocument.FromText(sat)), body);
        Assert.True(result.Success, string.Join("\n", result.Differences));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SatWriter_writes_text_that_decodes_to_the_same_body(bool fromBinary)
    {
        string sat = SabSamples.Disc();
        SabDocument doc = fromBinary ? SabDocument.FromBinary(SabSamples.ToSab(sat)) : SabDocument.FromText(sat);

        // Writing the document out and decoding that text again must keep both the header and the
        // body.
        SabDocument again = SabDocument.FromText(SatWriter.Write(doc));

        Assert.Equal("Telnetia", again.Header.ProductId);
        ComparisonResult result = BRepComparer.CompareBodies(OnlyBody(doc), OnlyBody(again));
        Assert.True(result.Success, string.Join("\n", result.Differences));
    }

    [Fact]
    public void BRepComparer_tells_equal_and_different_bodies_apart()
    {
        Body body = OnlyBody(SabDocument.FromText(SabSamples.Disc()));
        // Only the circle radius and the vertex point change, to 6.
        Body wider = OnlyBody(SabDocument.FromText(SabSamples.Disc(radius: 6)));

        Assert.True(BRepComparer.CompareBodies(body, body).Success);
        ComparisonResult result = BRepComparer.CompareBodies(body, wider);
        Assert.False(result.Success);
        // The moved vertex shows up as a difference that mentions position.
        Assert.Contains(result.Differences, d => d.Contains("position"));
    }

    // A record whose fields cannot be read, and links that point at the wrong record.
    [Theory]
    [InlineData("face $-1 -1 $-1 $-1 $5", "face $-1 -1 $-1 x $5", "Expected pointer, got Word 'x' in record 4 (face)")]
    [InlineData("loop $-1 -1 $-1 $-1 $7", "loop $-1 -1 $-1 $-1 $99", "Record 5 (loop) points to record 99, beyond the end of the file")]
    [InlineData("plane-surface", "blob-surface", "Unknown surface kind 'blob' in record 6 (blob-surface)")]
    [InlineData("$8 forward $5", "$11 forward $5", "Record 7 (coedge) points to record 11 (point) where a Edge was expected")]
    public void A_broken_record_is_named_and_decoding_goes_on(string good, string broken, string diagnostic)
    {
        // Each row swaps one fragment of the version-700 disc: a word where the face (record 4)
        // needs a pointer, a loop pointer past the last record, an unknown surface kind, and the
        // coedge's edge pointer aimed at the point record.
        SabDocument doc = SabDocument.FromText(SabSamples.Disc().Replace(good, broken));

        Assert.Contains(doc.Diagnostics, d => d.Contains(diagnostic));
        Assert.Single(doc.Bodies);
        // Decoding goes on past the broken record, so the point at record 11 is still there.
        Assert.NotNull(doc.Get<PointEntity>(11));
    }

    [Fact]
    public void Subtype_references_name_blocks_by_their_number_in_the_stream()
    {
        // A full spline definition, used below as the numbered subtype blocks.
        const string block = "{ exactsur full nubs 1 1 open open none none 2 2 0 1 1 1 0 1 1 1 0 0 0 1 0 0 0 1 0 1 1 0 0 0 0 0 0 0 0 }";
        // Records 0 and 2 hold full blocks, and records 1 and 3 refer back with ref 0 and ref 1.
        // So refs count blocks in the order they appear in the stream, not records.
        string sat = $"""
            700 0 0 0
            @8 Telnetia @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026
            1 9.9999999999999995e-007 1e-010
            spline-surface $-1 -1 $-1 forward {block} I I I I #
            spline-surface $-1 -1 $-1 reversed {"{"} ref 0 {"}"} I I I I #
            spline-surface $-1 -1 $-1 forward {block} I I I I #
            spline-surface $-1 -1 $-1 forward {"{"} ref 1 {"}"} I I I I #
            End-of-ACIS-data
            """;

        SabDocument doc = SabDocument.FromText(sat);

        Assert.Empty(doc.Diagnostics);
        Assert.True(doc.AllSubtypeReferencesResolved);
        var definitions = doc.OfType<SurfaceEntity>().Select(s => ((SplineSurface)s.Geometry).Definition).ToList();
        Assert.Same(definitions[0], definitions[1]);
        Assert.NotSame(definitions[0], definitions[2]);
        Assert.Same(definitions[2], definitions[3]);
        // Evaluating the resolved reference shows it carries a working surface, not just a link.
        Assert.Equal(new Vec3(1, 1, 0), definitions[3].Surface!.Evaluate(1, 1));
    }

    [Fact]
    public void A_sum_spline_surface_written_with_its_short_keyword_reads_its_sweep_as_a_curve()
    {
        // ASM (21800) writes a subtype version, and a cylinder sweep as a vector; a sum surface's sweep stays a curve.
        const string sat = """
            21800 0 1 0
            @8 Telnetia @12 ACIS 32.0 NT @24 Mon Dec 14 12:00:00 2026
            1 9.9999999999999995e-007 1e-010
            spline-surface $-1 -1 $-1 forward { sumsur 0 straight 0 0 0 1 0 0 I I straight 0 0 0 0 1 0 I I 0 0 0 full nubs 1 1 open open none none 2 2 0 1 1 1 0 1 1 1 0 0 0 1 0 0 0 1 0 1 1 0 0 0 0 0 0 0 0 } I I I I #
            End-of-ACIS-data
            """;

        SabDocument doc = SabDocument.FromText(sat);

        Assert.Empty(doc.Diagnostics);
        SplineSurfaceDefinition definition = ((SplineSurface)doc.OfType<SurfaceEntity>().Single().Geometry).Definition;
        // The short keyword sumsur is read as the sum_spl_sur kind.
        Assert.Equal("sum_spl_sur", definition.Kind);
        // The sweep comes out as the direction written in the second straight curve, (0, 1, 0).
        Assert.Equal(new Vec3(0, 1, 0), definition.SweepVector);
    }

    [Fact]
    public void A_cone_measures_a_point_on_its_mirror_image_as_off_its_surface()
    {
        // Radius 5 at the centre, widening by 1 a unit of height (45 degrees).
        double w = Math.Sqrt(0.5);
        // SinAngle and CosAngle of √0.5 both make the half-angle 45 degrees: radius 5 at the
        // centre and 5 + h at height h.
        var cone = new ConeSurface { Center = new Vec3(0, 0, 0), Axis = new Vec3(0, 0, 1), MajorAxis = new Vec3(5, 0, 0), SinAngle = w, CosAngle = w };

        // At height 2 the radius is 7, so (7, 0, 2) lies on the cone.
        Assert.Equal(0, cone.DistanceTo(new Vec3(7, 0, 2))!.Value, 9);
        // (3, 0, 2) lies on the mirror cone that narrows from 5 to 3. It is 4 radially inside the
        // true cone, which across a 45-degree wall is a distance of 4·√0.5.
        Assert.Equal(4 * w, cone.DistanceTo(new Vec3(3, 0, 2))!.Value, 9);
    }

    [Fact]
    public void Truncated_input_is_refused()
    {
        byte[] sab = SabSamples.ToSab(SabSamples.Disc());
        string sat = SabSamples.Disc();

        // Keeping half the bytes cuts the records off mid-stream.
        Assert.Throws<SabFormatException>(() => SabDocument.FromBinary(sab[..(sab.Length / 2)]));
        // The text is cut before the end marker and the last record's # is removed, which leaves
        // an unterminated record.
        Assert.Throws<SabFormatException>(() => SabDocument.FromText(sat[..sat.IndexOf("End-of", StringComparison.Ordinal)].TrimEnd().TrimEnd('#')));
    }
}

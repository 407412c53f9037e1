/*
 * Tests DwgSolidExtractor on drawings written with TestDrawing and read back from disk through
 * DwgReader, so every case passes through a real file. The cases cover how INSERTs are expanded:
 * array cells, a block that inserts itself, and solids in blocks no INSERT uses. They also cover
 * how a solid's colour is taken from the solid, its layer or the INSERT above it. The units cases
 * call DwgUnits.Resolve directly on a CadHeader with no drawing, and check both the units returned
 * and whether a note comes back.
 */
using ACadSharp;
using ACadSharp.Header;
using ACadSharp.IO;
using ACadSharp.Types.Units;
using SabDecoder.Dwg;

namespace Telnetia.Tests.Convert;

/// <summary>The extractor's walk down INSERTs, its colour rules and the units fallback.</summary>
public sealed class DwgSolidExtractorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telnetia-extract-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every test overwrites the same t.dwg, which is fine because each test has its own directory.
    /// </summary>
    private CadDocument Read(TestDrawing d) => DwgReader.Read(d.Write(Path.Combine(_dir, "t.dwg")));

    [Fact]
    public void An_array_insert_places_one_solid_per_cell()
    {
        var d = new TestDrawing();
        // The array has 3 columns and 2 rows, giving 6 cells spaced 20 apart in x and 50 apart in
        // y. The block's base point (5,0,0) maps to each cell's origin: x 100, 120, 140 and y 0,
        // 50.
        d.Block("B", (5, 0, 0), d.Solid()).Model(d.Insert("B", x: 100, columns: 3, rows: 2, columnSpacing: 20, rowSpacing: 50));

        List<DwgSolid> solids = DwgSolidExtractor.Extract(Read(d));

        Assert.Equal(6, solids.Count);
        Assert.All(solids, s => Assert.True(s.IsInstantiated));
        // Rounding to 9 places hides floating-point error in the placement transform before the
        // points are compared.
        var corners = solids.Select(s => s.Placement.ApplyToPoint(new SabDecoder.Model.Vec3(5, 0, 0))).Select(p => (X: Math.Round(p.X, 9), Y: Math.Round(p.Y, 9))).ToHashSet();
        Assert.Equal([(100, 0), (120, 0), (140, 0), (100, 50), (120, 50), (140, 50)], corners.OrderBy(p => p.Y).ThenBy(p => p.X));
        // The last solid belongs to the cell at index [1,2], and its description names that cell.
        Assert.Contains("[1,2]", solids[^1].Description);
    }

    [Fact]
    public void A_block_that_inserts_itself_is_walked_once_and_noted()
    {
        var d = new TestDrawing();
        // B holds a solid and an INSERT of B itself. The walk must stop at the repeat, keep the
        // one solid and add a note saying the block references itself.
        d.Block("B", (0, 0, 0), d.Solid(), d.Insert("B", x: 10)).Model(d.Insert("B"));
        var notes = new List<string>();

        List<DwgSolid> solids = DwgSolidExtractor.Extract(Read(d), diagnostics: notes);

        Assert.Single(solids);
        Assert.Contains(notes, n => n.Contains("references itself"));
    }

    [Fact]
    public void A_solid_in_a_block_no_insert_uses_is_kept_as_a_definition_only()
    {
        var d = new TestDrawing();
        d.Block("Unused", (0, 0, 0), d.Solid()).Model(d.Solid());

        List<DwgSolid> solids = DwgSolidExtractor.Extract(Read(d));

        // The model-space solid comes first and is instantiated. The solid in the unused block
        // follows and is not, and passing includeUninstantiatedBlocks: false drops it.
        Assert.Equal([true, false], solids.Select(s => s.IsInstantiated));
        Assert.DoesNotContain(DwgSolidExtractor.Extract(Read(d), includeUninstantiatedBlocks: false), s => !s.IsInstantiated);
    }

    /// <summary>Solid colour, then (for ByLayer) the layer's; ByBlock takes the colour of the INSERT above.</summary>
    [Theory]
    [InlineData(1, 256, 255, 0, 0)]      // explicit red on the solid wins
    [InlineData(256, 256, 0, 0, 255)]    // ByLayer: layer L is blue
    [InlineData(0, 3, 0, 255, 0)]        // ByBlock: the INSERT's green
    [InlineData(0, 256, 255, 255, 255)]  // ByBlock under a ByLayer INSERT: the INSERT's layer 0 is white
    public void Colour_resolves_through_layer_and_insert(int solidColor, int insertColor, int r, int g, int b)
    {
        // Layer L has colour 5, which the rows treat as blue. The solid sits on L inside B, and
        // the INSERT is on the default layer.
        var d = new TestDrawing().Layer("L", 5);
        d.Block("B", (0, 0, 0), d.Solid(solidColor, layer: "L")).Model(d.Insert("B", insertColor));

        DwgSolid solid = Assert.Single(DwgSolidExtractor.Extract(Read(d)));

        Assert.Equal(((byte)r, (byte)g, (byte)b), solid.Color);
    }

    [Fact]
    public void A_ByBlock_solid_in_model_space_has_no_colour()
    {
        // Colour 0 is ByBlock, and in model space no INSERT lies above the solid, so no colour can
        // be resolved.
        var d = new TestDrawing();
        d.Model(d.Solid(color: 0));

        Assert.Null(Assert.Single(DwgSolidExtractor.Extract(Read(d))).Color);
    }

    [Theory]
    [InlineData(UnitsType.Unitless, MeasurementUnits.Metric, UnitsType.Millimeters, true)]
    [InlineData(UnitsType.Inches, MeasurementUnits.Metric, UnitsType.Millimeters, true)]
    [InlineData(UnitsType.Inches, MeasurementUnits.English, UnitsType.Inches, false)]
    [InlineData(UnitsType.Meters, MeasurementUnits.English, UnitsType.Meters, false)]
    public void Units_fall_back_to_millimetres_with_a_note(UnitsType declared, MeasurementUnits measurement, UnitsType expected, bool noted)
    {
        var header = new CadHeader { InsUnits = declared, MeasurementUnits = measurement };

        Assert.Equal(expected, DwgUnits.Resolve(header, out string? note));
        Assert.Equal(noted, note is not null);
    }
}

/*
 * Runs ConversionEngine's three stages on one real drawing file: Inspect reads the counts, units
 * and warnings, Check builds every solid and reports its status as text and JSON, and Convert
 * writes the STEP file. Each result feeds the next stage: Check and Convert take the DrawingInfo
 * from Inspect, and the default output path comes from the inspected path. Progress is gathered
 * through a synchronous reporter, so it can be asserted as soon as Check returns.
 */
using System.Text.Json;
using Telnetia.Convert;

namespace Telnetia.Tests.Convert;

/// <summary>Inspect, check and convert through ConversionEngine on a drawing with a box in model space and a box
/// in a block that one INSERT places.</summary>
public sealed class ConversionEngineTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telnetia-convert-").FullName;
    private readonly ConversionEngine _engine = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Drawing()
    {
        var d = new TestDrawing();
        // Block B holds one ByBlock solid (colour 0) with base point at the origin. Model space
        // holds a red solid and one green INSERT of B at x = 100, which gives two solids and two
        // bodies.
        return d.Block("B", (0, 0, 0), d.Solid(color: 0))
            .Model(d.Solid(color: 1), d.Insert("B", color: 3, x: 100))
            .Write(Path.Combine(_dir, "part.dwg"));
    }

    [Fact]
    public void Inspect_counts_the_solids_blocks_and_bodies()
    {
        DrawingInfo info = _engine.Inspect(Drawing());

        // The tuple expects 2 solids, 2 bodies, 2 blocks and nesting depth 1.
        Assert.Equal((2, 2, 2, 1), (info.SolidCount, info.BodyCount, info.BlockCount, info.NestingDepth));
        Assert.Equal(("AC1024", "Millimetre"), (info.DwgVersion, info.Units));
        Assert.False(info.IsEmpty);
        Assert.Empty(info.Warnings);
    }

    [Fact]
    public void Inspect_of_a_drawing_without_solids_says_there_is_nothing_to_convert()
    {
        var d = new TestDrawing();
        // Model space holds only an INSERT of B, and B is written with no entities, so there is no
        // solid anywhere, even through the insert.
        DrawingInfo info = _engine.Inspect(d.Model(d.Insert("B")).Block("B", (0, 0, 0)).Write(Path.Combine(_dir, "empty.dwg")));

        Assert.True(info.IsEmpty);
        Assert.Equal("No 3D solids found in this drawing. There is nothing to convert.", info.Warnings[0]);
    }

    [Fact]
    public void Check_names_every_solid_with_its_status_in_text_and_json()
    {
        DrawingInfo info = _engine.Inspect(Drawing());
        var progress = new List<ConversionProgress>();

        // SyncProgress records each report at once; the thread-pool posting of Progress<T> could
        // let reports arrive after Check returns.
        DiagnosticReport report = _engine.Check(info, progress: new SyncProgress(progress));

        Assert.Equal(2, report.Bodies);
        Assert.All(report.Solids, s => Assert.Equal(SolidStatus.Ok, s.Status));
        Assert.Contains(progress, p => p is { Stage: "building", Total: 2 });
        string text = report.ToText(all: true);
        foreach (SolidReport s in report.Solids)
            Assert.Contains(s.Title, text);
        Assert.Contains("model space", text);
        // The second solid is the one placed through the insert, so its title names block B.
        Assert.Contains("B", report.Solids[1].Title);
        using var json = JsonDocument.Parse(report.ToJson());
        Assert.Equal(["ok", "ok"], json.RootElement.GetProperty("solids").EnumerateArray().Select(s => s.GetProperty("status").GetString()));
    }

    [Fact]
    public void Convert_writes_the_step_file_and_leaves_no_part_file_when_the_write_fails()
    {
        DrawingInfo info = _engine.Inspect(Drawing());
        string output = ConversionEngine.DefaultOutputPath(info.Path);

        ConversionResult result = _engine.Convert(info, output);

        Assert.Equal(2, result.Bodies);
        Assert.StartsWith("ISO-10303-21;", File.ReadAllText(output));
        Assert.Contains("MANIFOLD_SOLID_BREP", File.ReadAllText(output));

        // The target path is an existing directory, so the write must fail with an IOException and
        // leave no "taken.part" file behind.
        string blocked = Path.Combine(_dir, "taken");
        Directory.CreateDirectory(blocked);
        Assert.ThrowsAny<IOException>(() => _engine.Convert(info, blocked));
        Assert.False(File.Exists(blocked + ".part"));
    }

    /// <summary>
    /// Appends each report to the caller's list on the calling thread.
    /// </summary>
    private sealed class SyncProgress(List<ConversionProgress> seen) : IProgress<ConversionProgress>
    {
        public void Report(ConversionProgress value) => seen.Add(value);
    }
}

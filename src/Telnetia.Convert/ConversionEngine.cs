using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using ACadSharp.IO;
using ACadSharp.Types.Units;
using Dwg2Step.Core;
using Dwg2Step.Step;
using Dwg2Step.Structure;
using SabDecoder.Dwg;

namespace Telnetia.Convert;

/// <summary>
/// Everything needed to turn a DWG into a STEP file, as a library: no console, no
/// window, no process exit. The command line and the viewer are both thin clients of
/// this class, so a behaviour decided here is the same behaviour everywhere.
/// </summary>
public sealed class ConversionEngine
{
    /// <summary>Extensions this engine accepts as input.</summary>
    public static readonly string[] InputExtensions = [".dwg"];

    /// <summary>Whether a path looks like something we can read at all.</summary>
    public static bool IsSupported(string path) =>
        InputExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The default destination: the drawing's own name with a .stp extension.</summary>
    public static string DefaultOutputPath(string sourcePath) =>
        Path.ChangeExtension(sourcePath, ".stp");

    /// <summary>
    /// Open a drawing and say what is in it, without converting anything. This reads the
    /// drawing and decodes every body once, which is what makes the count and the bounds
    /// true instead of estimated; a large file makes it visibly slow, which is why the
    /// caller runs it on a thread and says so.
    /// </summary>
    public DrawingInfo Inspect(string path, CancellationToken ct = default)
    {
        var warnings = new List<string>();

        // Keep what the reader says about itself instead of discarding it. The common
        // notes are filtered where the output is produced, not here: this is the one
        // place that still sees every message.
        var readerNotes = new Dictionary<string, int>();
        // The reader reports points outside dictionaries it can read as warnings, which
        // is routine and tells the reader nothing, so they stay out of the list. Numbers
        // are folded together so that a note that repeats a hundred times is one line
        // with a count.
        var document = DwgReader.Read(path, (_, e) =>
        {
            if (e.Message is null
                || e.Message.Contains("NonGraphicalObject", StringComparison.Ordinal)
                || e.Message.Contains("dictionary", StringComparison.OrdinalIgnoreCase)
                || e.Message.StartsWith("AcDs:", StringComparison.Ordinal))
                return;
            // Digits are folded to "#" so notes that differ only by a number share one key; "face
            // 12 skipped" and "face 40 skipped" both become "face # skipped" with a count of 2.
            var key = System.Text.RegularExpressions.Regex.Replace(e.Message, @"\d+", "#");
            readerNotes[key] = readerNotes.GetValueOrDefault(key) + 1;
        });
        // The read itself takes no token, so cancellation can only take effect once it returns.
        ct.ThrowIfCancellationRequested();

        // Abandoned solids are kept here, so the inspection counts everything the extractor can
        // see.
        var solids = DwgSolidExtractor.Extract(document, includeUninstantiatedBlocks: true, diagnostics: warnings);

        int solidCount = 0, surfaceCount = 0, bodyCount = 0, nesting = 0;
        var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var solid in solids)
        {
            ct.ThrowIfCancellationRequested();
            if (IsSurfaceType(solid.EntityType)) surfaceCount++;
            else solidCount++;
            blocks.Add(solid.Container);
            // Nesting is the longest container path among the solids, so 0 means every solid sits
            // directly in model space.
            nesting = Math.Max(nesting, solid.Path.Count);
            // Decoding every body here is what makes BodyCount exact. A solid that fails to decode
            // adds a warning and no bodies, and it still counts as a solid or a surface.
            try { bodyCount += solid.Decode().Bodies.Count(); }
            catch (Exception ex)
            {
                warnings.Add($"{solid.EntityType} #{solid.Handle:X}: cannot be decoded ({ex.Message})");
            }
        }

        // Entities the reader could not open at all. They are said about, never hidden:
        // a drawing whose surfaces the reader cannot read reports a small count that
        // looks complete while the shapes that define the part sit one level out.
        int unreadable = document.BlockRecords
            .SelectMany(b => b.Entities)
            .OfType<ACadSharp.Entities.UnknownEntity>()
            .Count(e => IsSurfaceType(e.ObjectName)
                || (e.DxfClass?.CppClassName?.Contains("Surface", StringComparison.OrdinalIgnoreCase) ?? false));
        if (unreadable > 0)
        {
            warnings.Add($"{unreadable} surface {(unreadable == 1 ? "entity" : "entities")} of a kind the reader cannot open; they will not be in the output");
            // Unreadable surfaces are added to the surface count, so a drawing whose only surfaces
            // are unreadable still counts as a surface model below rather than as empty.
            surfaceCount += unreadable;
        }

        // Only the three most frequent reader notes are kept, most frequent first; the rest are
        // dropped, so this list never grows with the size of the drawing.
        foreach (var (note, count) in readerNotes.OrderByDescending(kv => kv.Value).Take(3))
            warnings.Add(count > 1 ? $"reader: {note} ({count} times)" : $"reader: {note}");

        var units = DwgUnits.Resolve(document.Header, out var unitsNote);
        // When the drawing's unit has no writer equivalent, millimetres are declared and
        // coordinates are left unscaled.
        var (unit, convertable) = ToLengthUnit(units);
        if (!convertable)
            warnings.Add($"the drawing is in {units}, which the writer cannot declare; written as millimetres without scaling");

        // Only one headline is chosen. It is inserted at the front so it reads before the
        // per-solid notes. The surface-model case is tested first because such a drawing may also
        // have zero solids or zero bodies.
        if (solidCount == 0 && surfaceCount > 0)
            warnings.Insert(0, "This drawing contains surfaces, not solids. The output will be open shells, not closed bodies.");
        else if (solids.Count == 0)
            warnings.Insert(0, "No 3D solids found in this drawing. There is nothing to convert.");
        else if (bodyCount == 0)
            warnings.Insert(0, "The solids in this drawing carry no geometry that can be decoded.");

        return new DrawingInfo
        {
            Path = path,
            FileSize = new FileInfo(path).Length,
            DwgVersion = document.Header.Version.ToString(),
            Units = unit.ToString(),
            UnitsNote = unitsNote,
            SolidCount = solidCount,
            SurfaceCount = surfaceCount,
            BodyCount = bodyCount,
            BlockCount = blocks.Count,
            NestingDepth = nesting,
            Solids = solids,
            Warnings = warnings,
        };
    }

    /// <summary>
    /// Run the conversion and report what happened to each solid, without writing a file.
    /// This is the *check* operation: it answers "will this convert?" with specifics.
    /// </summary>
    public DiagnosticReport Check(
        DrawingInfo drawing,
        ConversionOptions? options = null,
        IProgress<ConversionProgress>? progress = null,
        CancellationToken ct = default)
    {
        var watch = Stopwatch.StartNew();
        // The built bodies and the separate warning list are discarded; the report already holds
        // everything a check shows.
        var (_, report, _) = Build(drawing, options ?? new ConversionOptions(), progress, ct);
        report.ElapsedSeconds = watch.Elapsed.TotalSeconds;
        return report;
    }

    /// <summary>
    /// Decode, build and repair every body, collecting a per-solid account. Shared by
    /// <see cref="Check"/> and <see cref="Convert"/> so that they cannot disagree.
    /// </summary>
    static (List<IBrepNode> Bodies, DiagnosticReport Report, List<string> Warnings) Build(
        DrawingInfo drawing,
        ConversionOptions options,
        IProgress<ConversionProgress>? progress,
        CancellationToken ct)
    {
        var warnings = new List<string>();
        var bodies = new List<IBrepNode>();
        var solids = new List<SolidReport>();
        // The total is at least 1, so a drawing with no decodable bodies still gives a progress
        // total a client can divide by.
        int total = Math.Max(1, drawing.BodyCount);

        foreach (var solid in drawing.Solids)
        {
            ct.ThrowIfCancellationRequested();

            var report = new SolidReport
            {
                Handle = solid.Handle.ToString("X"),
                EntityType = solid.EntityType,
                Blocks = [.. solid.Path.Select(p => p.BlockName)],
            };
            solids.Add(report);

            SabDecoder.SabDocument decoded;
            try { decoded = solid.Decode(); }
            catch (Exception ex) { report.Error = ex.Message; warnings.Add($"{solid.EntityType} #{solid.Handle:X}: {ex.Message}"); continue; }

            foreach (var body in decoded.Bodies)
            {
                ct.ThrowIfCancellationRequested();
                // Progress is reported before each body is built, so the first value is the number
                // of bodies finished so far, starting at 0.
                progress?.Report(new ConversionProgress(bodies.Count, total, "building"));

                var built = StructureBuilder.Build(body, solid.Color);
                report.FacesBuilt += built.FacesBuilt;
                report.FacesSkipped += built.FacesSkipped;
                report.EdgesSkipped += built.EdgesSkipped;
                // A body that produced nothing still keeps its face and edge counts in the report.
                // It is not written, and a solid with no written bodies reports as Empty.
                if (built.Body is null)
                    continue;

                if (options.Repair)
                {
                    progress?.Report(new ConversionProgress(bodies.Count, total, "repairing"));
                    // Repair notes go straight into this solid's report, which is how RepairNotes
                    // counts them per solid.
                    RepairPipeline.Run(built.Body, report.Repairs.Add);
                }

                bodies.Add(built.Body);
                report.Bodies++;
            }
        }

        int skipped = solids.Sum(s => s.FacesSkipped);
        if (skipped > 0)
            warnings.Add($"{skipped} {(skipped == 1 ? "face" : "faces")} could not be built and {(skipped == 1 ? "was" : "were")} left out");

        var diagnosticReport = new DiagnosticReport
        {
            Drawing = drawing.Path,
            DwgVersion = drawing.DwgVersion,
            Units = drawing.Units,
            Repaired = options.Repair,
            Solids = solids,
            Warnings = [.. drawing.Warnings, .. warnings],
        };
        return (bodies, diagnosticReport, warnings);
    }

    /// <summary>
    /// Run the whole conversion and write the file. The file is written under a temporary
    /// name and then moved into place, so a half-written file never takes the real name.
    /// </summary>
    public ConversionResult Convert(
        DrawingInfo drawing,
        string outputPath,
        ConversionOptions? options = null,
        IProgress<ConversionProgress>? progress = null,
        CancellationToken ct = default)
    {
        options ??= new ConversionOptions();
        var watch = Stopwatch.StartNew();
        int total = Math.Max(1, drawing.BodyCount);

        var (bodies, report, warnings) = Build(drawing, options, progress, ct);

        progress?.Report(new ConversionProgress(bodies.Count, total, "writing"));
        // Units is the LengthUnit name written by Inspect through unit.ToString(). A DrawingInfo
        // whose Units is not such a name makes this parse throw before any file is created.
        var unit = Enum.Parse<LengthUnit>(drawing.Units);

        // The full path is taken first so that a bare file name resolves to the current directory.
        // That gives a directory that already exists, and creating it does nothing.
        if (Path.GetDirectoryName(Path.GetFullPath(outputPath)) is { Length: > 0 } directory)
            Directory.CreateDirectory(directory);

        var name = Path.GetFileNameWithoutExtension(drawing.Path);
        // The temporary file sits beside the target, so the move below is a rename within one
        // directory rather than a copy.
        var temporary = outputPath + ".part";
        try
        {
            using (var stream = File.Create(temporary))
            {
                new StepWriter().Write(new DrawingPart(name, bodies), stream, new StepWriteOptions
                {
                    FileName = Path.GetFileName(outputPath),
                    Author = options.Author,
                    Originator = options.Author,
                    PreprocessorVersion = options.Preprocessor,
                    Units = UnitContext.MillimetresRadians(1e-7) with { Length = unit },
                });
            }
            File.Move(temporary, outputPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only removes a
            // partial file left by a failed write. The exception still propagates to the caller.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        report.ElapsedSeconds = watch.Elapsed.TotalSeconds;

        return new ConversionResult
        {
            OutputPath = outputPath,
            OutputSize = new FileInfo(outputPath).Length,
            Bodies = bodies.Count,
            FacesBuilt = report.FacesBuilt,
            FacesSkipped = report.FacesSkipped,
            SolidsFailed = report.SolidsFailed,
            RepairNotes = report.RepairNotes,
            Elapsed = watch.Elapsed,
            Warnings = warnings,
            Report = report,
        };
    }

    /// <summary>
    /// Surface entities are already cut out from under a solid and the whole point of the
    /// tool. They are recognised separately so they are reported, never treated as an
    /// error, and never counted as failures.
    /// </summary>
    static bool IsSurfaceType(string entityType) =>
        entityType.Contains("SURFACE", StringComparison.OrdinalIgnoreCase);

    /// <summary>The drawing's own units as the writer's length unit, and whether there is one.</summary>
    static (LengthUnit Unit, bool Convertable) ToLengthUnit(UnitsType u) => u switch
    {
        UnitsType.Meters => (LengthUnit.Metre, true),
        UnitsType.Centimeters => (LengthUnit.Centimetre, true),
        UnitsType.Millimeters => (LengthUnit.Millimetre, true),
        UnitsType.Feet => (LengthUnit.Foot, true),
        UnitsType.Inches => (LengthUnit.Inch, true),
        _ => (LengthUnit.Millimetre, false),
    };
}

/// <summary>
/// Puts the bodies under one named product: the drawing is the root and every body is a part.
/// </summary>
internal sealed class DrawingPart(string name, List<IBrepNode> bodies) : IProduct
{
    public string Name => name;
    public RepVariant Variant => RepVariant.AdvancedBrep;
    public int BodyCount => bodies.Count;
    public IBrepNode Body(int i) => bodies[i];
    public int ComponentCount => 0;
    /// <summary>
    /// ComponentCount and NauoCount are 0, so a caller that honours the counts never calls these.
    /// </summary>
    public IProduct Component(int i) => throw new InvalidOperationException();
    public int NauoCount => 0;
    public INauo Nauo(int i) => throw new InvalidOperationException();
    public System.Collections.Generic.IEnumerable<KeyValuePair<string, string>> Metadata { get; } = [];
    public object? WrittenAs { get; set; }
}

/// <summary>Everything the file says about itself, measured rather than claimed.</summary>
public sealed class ConversionResult
{
    public required string OutputPath { get; init; }
    public required long OutputSize { get; init; }
    public required int Bodies { get; init; }
    public required int FacesBuilt { get; init; }
    public required int FacesSkipped { get; init; }
    public required int SolidsFailed { get; init; }
    public required int RepairNotes { get; init; }
    public required TimeSpan Elapsed { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    public required DiagnosticReport Report { get; init; }
}

/// <summary>The knobs a caller is allowed to turn.</summary>
public sealed class ConversionOptions
{
    /// <summary>
    /// Repairs are on by default and may only be turned off when the caller has a reason,
    /// because with them off the output can violate EDGE_CURVE_USED_IN_TWO_LOOPS.
    /// </summary>
    public bool Repair { get; init; } = true;

    public string Preprocessor { get; init; } = "Telnetia";
    public string Author { get; init; } = "Telnetia";
}

/// <summary>What happened to one solid in the drawing.</summary>
public sealed class SolidReport
{
    public required string Handle { get; init; }
    public required string EntityType { get; init; }
    /// <summary>Outermost container first.</summary>
    public required IReadOnlyList<string> Blocks { get; init; }
    public int Bodies { get; set; }
    public int FacesBuilt { get; set; }
    public int FacesSkipped { get; set; }
    public int EdgesSkipped { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Precedence matters. An error wins over everything else, and a solid with no bodies is Empty
    /// even if faces were skipped. Partial needs at least one body and at least one skipped face.
    /// </summary>
    public SolidStatus Status => Error is not null
        ? SolidStatus.Failed
        : Bodies == 0 ? SolidStatus.Empty
        : FacesSkipped > 0 ? SolidStatus.Partial
        : SolidStatus.Ok;

    [JsonIgnore] public string StatusText => Status.ToString().ToLowerInvariant();
    [JsonIgnore] public string Title => $"#{Handle}  {EntityType}  {(Blocks.Count == 0 ? "model space" : string.Join(" > ", Blocks))}";
    [JsonIgnore]
    public string Summary => Error is not null
        ? "not converted"
        : string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Bodies} {(Bodies == 1 ? "body" : "bodies")}, {FacesBuilt:N0} faces built, {FacesSkipped:N0} skipped, {EdgesSkipped:N0} edges skipped");

    public List<string> Repairs { get; } = [];
}

/// <summary>
/// The result of a check, as plain data that every client renders in its own way.
/// </summary>
public sealed class DiagnosticReport
{
    public required string Drawing { get; init; }
    public required string DwgVersion { get; init; }
    public required string Units { get; init; }
    public required bool Repaired { get; init; }
    public required IReadOnlyList<SolidReport> Solids { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    public double ElapsedSeconds { get; set; }

    public int Bodies => Solids.Sum(s => s.Bodies);
    public int FacesBuilt => Solids.Sum(s => s.FacesBuilt);
    public int FacesSkipped => Solids.Sum(s => s.FacesSkipped);
    public int SolidsFailed => Solids.Count(s => s.Status == SolidStatus.Failed);
    public int RepairNotes => Solids.Sum(s => s.Repairs.Count);
    public bool HasProblems => Solids.Any(s => s.Status != SolidStatus.Ok);

    /// <summary>
    /// JSON by the project's own convention: camelCase, and enums as their names rather
    /// than numbers, so a person reading the output sees "partial" and not "2".
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// The Web defaults give camelCase property names. Properties marked JsonIgnore are left out,
    /// so the JSON holds data rather than display strings.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Plain text, one block per solid. This is what the CLI prints.</summary>
    public string ToText(bool all = false)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(Path.GetFileName(Drawing));
        // The invariant culture keeps the number format the same on every machine, for example
        // 1234 prints as "1,234" whatever the local settings.
        sb.AppendLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"  {Solids.Count:N0} solids · {Bodies:N0} bodies · {FacesBuilt:N0} faces built · {FacesSkipped:N0} skipped · {SolidsFailed:N0} failed · {RepairNotes:N0} repair notes · {Units} · {ElapsedSeconds:0.#} s"));
        if (!Repaired)
            sb.AppendLine("  repairs were off");

        // Trouble first. A clean solid on a drawing of thousands is noise.
        var shown = all ? Solids : [.. Solids.Where(s => s.Status != SolidStatus.Ok || s.Repairs.Count > 0)];
        if (Solids.Count == 0) sb.AppendLine("  no solids to convert");
        else if (shown.Count == 0) sb.AppendLine("  every solid converted cleanly");

        // This sorts by the underlying value of SolidStatus, so the order shown follows the order
        // in which that enum declares its members.
        foreach (var s in shown.OrderByDescending(s => s.Status))
        {
            sb.AppendLine();
            sb.AppendLine("  " + s.Title);
            sb.AppendLine($"    {s.StatusText}: {s.Summary}");
            if (s.Error is not null) sb.AppendLine($"    error: {s.Error}");
            foreach (var r in s.Repairs) sb.AppendLine($"    repair: {r}");
        }

        if (Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("  notes");
            foreach (var w in Warnings) sb.AppendLine("    " + w);
        }
        return sb.ToString();
    }
}

/// <summary>What a drawing contains, and the warnings that explain an empty result.</summary>
public sealed class DrawingInfo
{
    public required string Path { get; init; }
    public required long FileSize { get; init; }
    public required string DwgVersion { get; init; }
    public required string Units { get; init; }
    /// <summary>Where the unit of the drawing came from, when it had to be inferred.</summary>
    public string? UnitsNote { get; init; }
    public required int SolidCount { get; init; }
    public required int SurfaceCount { get; init; }
    public required int BodyCount { get; init; }
    public required int BlockCount { get; init; }
    public required int NestingDepth { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }

    /// <summary>
    /// The raw solids and surfaces the inspection found, ready to decode. They are kept
    /// so that converting does not have to read the drawing a second time.
    /// </summary>
    internal IReadOnlyList<DwgSolid> Solids { get; init; } = [];

    /// <summary>
    /// Empty is judged by decodable bodies, not by how many entities were found.
    /// </summary>
    public bool IsEmpty => BodyCount == 0;
    public bool IsSurfaceModel => SolidCount == 0 && SurfaceCount > 0;
}

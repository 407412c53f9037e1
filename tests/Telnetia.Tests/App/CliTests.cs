/*
 * Runs the command-line entry point CommandLine.RunAsync the way a shell would, on drawings
 * written into a temporary directory, and captures its exit code, standard output and standard
 * error in StringWriters. Each test builds an AppSession for one tier, with settings and the
 * compliance journal kept inside that directory. It then checks the exit code (0 for success, 1
 * for a failed conversion, 2 for bad usage), which .stp files were written, and the counters in
 * the reporter's journal. Dispose deletes the directory with everything in it.
 */
using Telnetia.App.Cli;
using Telnetia.App.Services;
using Telnetia.Convert;
using Telnetia.Platform;
using Telnetia.Platform.Compliance;
using Telnetia.Platform.Licensing;
using Telnetia.Platform.Persistence;
using Telnetia.Tests.Convert;

namespace Telnetia.Tests.App;

public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory, and "*.stp"
    /// counts in it see only that test's output.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("telnetia-cli").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every field except the tier is fixed and points into _dir, so one session never sees
    /// another's settings or journal; LicenseClient gets null.
    /// </summary>
    AppSession Session(Tier tier) => new()
    {
        Settings = new Settings(),
        SettingsPath = Path.Combine(_dir, "settings.json"),
        Reporter = new ComplianceReporter(new Product("test", "1.0", null), Path.Combine(_dir, "journal.json")),
        Licenses = new LicenseClient(null),
        Engine = new ConversionEngine(),
        Tier = tier,
    };

    /// <summary>
    /// The writers stand in for the console, so a test can match text in output and error
    /// separately; the exit code is returned unchanged.
    /// </summary>
    static async Task<(int Code, string Output, string Error)> Run(AppSession session, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        int code = await CommandLine.RunAsync(session, args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>
    /// Writes a drawing with one solid in model space under the given name and returns its path;
    /// the extension is kept as given, so "box.dxf" gives a valid drawing with a .dxf name.
    /// </summary>
    string Drawing(string name)
    {
        var drawing = new TestDrawing();
        return drawing.Model(drawing.Solid()).Write(Path.Combine(_dir, name));
    }

    /// <summary>
    /// "--all" must print the text report with the one body marked ok; "--json" must print JSON
    /// that contains a "solids" array.
    /// </summary>
    [Theory]
    [InlineData("--all", "ok: 1 body")]
    [InlineData("--json", "\"solids\": [")]
    public async Task Check_prints_the_report(string option, string expected)
    {
        var (code, output, _) = await Run(Session(Tier.Free), "check", Drawing("box.dwg"), option);

        Assert.Equal(0, code);
        Assert.Contains(expected, output);
    }

    /// <summary>
    /// With no -o, box.dwg converts to box.stp in the same folder, and the conversion is recorded
    /// once in the journal.
    /// </summary>
    [Fact]
    public async Task Convert_writes_beside_the_drawing_and_records_it()
    {
        var session = Session(Tier.Free);
        var (code, output, _) = await Run(session, "convert", Drawing("box.dwg"));

        Assert.Equal(0, code);
        Assert.StartsWith("ISO-10303-21;", File.ReadAllText(Path.Combine(_dir, "box.stp")));
        Assert.Contains("1 bodies", output);
        Assert.Single(session.Reporter.Journal.Conversions);
    }

    /// <summary>
    /// The target folder "out" does not exist before the run, and no default box.stp may appear
    /// beside the drawing.
    /// </summary>
    [Fact]
    public async Task Convert_writes_to_the_given_file()
    {
        var target = Path.Combine(_dir, "out", "part.stp");
        var (code, _, _) = await Run(Session(Tier.Pro), "convert", Drawing("box.dwg"), "-o", target);

        Assert.Equal(0, code);
        Assert.True(File.Exists(target));
        Assert.False(File.Exists(Path.Combine(_dir, "box.stp")));
    }

    /// <summary>
    /// Three ways to fail: a drawing with nothing in model space, a path that is never created, and
    /// a real drawing named .dxf. Each must exit with 1, explain the cause on the error stream, and
    /// leave no .stp file.
    /// </summary>
    [Theory]
    [InlineData("empty.dwg", "nothing to convert")]
    [InlineData("missing.dwg", "no such file")]
    [InlineData("box.dxf", "not a drawing")]
    public async Task Convert_fails_without_writing(string name, string expected)
    {
        var path = Path.Combine(_dir, name);
        // An empty TestDrawing is written, so the file exists and can be read but holds no solids.
        if (name == "empty.dwg") new TestDrawing().Write(path);
        if (name == "box.dxf") Drawing(name);

        var (code, _, error) = await Run(Session(Tier.Pro), "convert", path);

        Assert.Equal(1, code);
        Assert.Contains(expected, error);
        Assert.Empty(Directory.GetFiles(_dir, "*.stp"));
    }

    /// <summary>
    /// On the Unlicensed tier the command is refused outright: no output file is written and the
    /// journal records no conversion.
    /// </summary>
    [Fact]
    public async Task Unlicensed_tier_has_no_command_line()
    {
        var session = Session(Tier.Unlicensed);
        var (code, _, error) = await Run(session, "convert", Drawing("box.dwg"));

        Assert.NotEqual(0, code);
        Assert.Contains("not available", error);
        Assert.False(File.Exists(Path.Combine(_dir, "box.stp")));
        Assert.Empty(session.Reporter.Journal.Conversions);
    }

    /// <summary>
    /// Passing two drawings counts one multi-file attempt per run on both tiers. Free refuses the
    /// run and writes nothing; Trial converts both and records two conversions.
    /// </summary>
    [Theory]
    [InlineData(Tier.Free, false)]
    [InlineData(Tier.Trial, true)]
    public async Task More_than_one_drawing_is_recorded_and_needs_batch(Tier tier, bool allowed)
    {
        var session = Session(tier);
        var (code, _, _) = await Run(session, "convert", Drawing("a.dwg"), Drawing("b.dwg"));

        Assert.Equal(allowed, code == 0);
        Assert.Equal(1, session.Reporter.Journal.MultiFileAttempts);
        Assert.Equal(allowed, File.Exists(Path.Combine(_dir, "a.stp")) && File.Exists(Path.Combine(_dir, "b.stp")));
        Assert.Equal(allowed ? 2 : 0, session.Reporter.Journal.Conversions.Count);
    }

    /// <summary>
    /// The file is made one byte longer than the Free tier's enforced input size but holds no
    /// drawing. The expected "not converted" error and the single cap hit show that the size alone
    /// blocks it.
    /// </summary>
    [Fact]
    public async Task Drawing_over_the_free_limit_is_recorded_and_not_converted()
    {
        var path = Path.Combine(_dir, "big.dwg");
        using (var file = File.Create(path))
            file.SetLength(Entitlements.For(Tier.Free).EnforcedInputBytes!.Value + 1);
        var session = Session(Tier.Free);

        var (code, _, error) = await Run(session, "convert", path);

        Assert.NotEqual(0, code);
        Assert.Contains("not converted", error);
        Assert.Equal(1, session.Reporter.Journal.CapHits);
        Assert.False(File.Exists(Path.Combine(_dir, "big.stp")));
    }

    /// <summary>
    /// Each row is a command line the parser must reject: no arguments, an unknown command, check
    /// with no file or with two files, check with -o, -o with no value, -o with two inputs, and an
    /// unknown option. Advanced tier is used, so a tier limit cannot be the reason for the refusal.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("export", "a.dwg")]
    [InlineData("check")]
    [InlineData("check", "a.dwg", "b.dwg")]
    [InlineData("check", "a.dwg", "-o", "a.stp")]
    [InlineData("convert", "a.dwg", "-o")]
    [InlineData("convert", "a.dwg", "b.dwg", "-o", "a.stp")]
    [InlineData("convert", "a.dwg", "--fast")]
    public async Task Bad_arguments_print_the_usage(params string[] args)
    {
        var (code, _, error) = await Run(Session(Tier.Advanced), args);

        Assert.Equal(2, code);
        Assert.Contains("usage:", error);
    }
}

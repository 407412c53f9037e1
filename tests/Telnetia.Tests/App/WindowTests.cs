/*
 * Runs the Avalonia windows and their view models headlessly, with no display. HeadlessApp gives
 * the test runner the real App class. TestShell replaces file pickers and system actions with set
 * answers and records every other request. AnsweringLicenses returns one fixed LicenseCheck for
 * every licensing call. Tests usually show a window, add drawings through AddDrawingsCommand from
 * the shell's Inputs, and run ConvertCommand. They then check item status, files on disk, the
 * compliance journal and what the shell was asked to do. Persisted choices are checked by
 * reloading the settings file with Settings.Load.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Telnetia.App.Controls;
using Telnetia.App.Services;
using Telnetia.App.ViewModels;
using Telnetia.App.Views;
using Telnetia.Convert;
using Telnetia.Platform;
using Telnetia.Platform.Compliance;
using Telnetia.Platform.Licensing;
using Telnetia.Platform.Persistence;
using Telnetia.Tests.Convert;

[assembly: AvaloniaTestApplication(typeof(Telnetia.Tests.App.HeadlessApp))]

namespace Telnetia.Tests.App;

/// <summary>
/// The assembly attribute above names this type; BuildAvaloniaApp configures the real App on the
/// headless platform, so windows can be shown and laid out in tests.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<global::Telnetia.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Answers the pickers as a user would; whatever else is asked of it is noted.</summary>
sealed class TestShell : IShell
{
    /// <summary>
    /// Every input pick returns this list whatever the multiple flag says; while it is empty,
    /// picking adds nothing.
    /// </summary>
    public IReadOnlyList<string> Inputs = [];
    /// <summary>
    /// A null Output makes the output picker accept the suggested path; Folder is returned as it
    /// is.
    /// </summary>
    public string? Output, Folder;
    /// <summary>
    /// Runs inside PickOutputFileAsync before it answers, so a test can act in the middle of a
    /// conversion, for example to cancel it.
    /// </summary>
    public Action? WhilePicking;
    /// <summary>
    /// Open, reveal, URI, licence, about and evaluation-ended requests are appended here in order,
    /// so a test can assert exactly which were made.
    /// </summary>
    public List<string> Asked = [];

    public Task<IReadOnlyList<string>> PickInputFilesAsync(bool multiple) => Task.FromResult(Inputs);
    public Task<string?> PickOutputFileAsync(string suggestedPath) { WhilePicking?.Invoke(); return Task.FromResult<string?>(Output ?? suggestedPath); }
    public Task<string?> PickFolderAsync(string start) => Task.FromResult(Folder);
    public Task OpenAsync(string path) => Note($"open {path}");
    public Task RevealAsync(string path) => Note($"reveal {path}");
    public Task OpenUriAsync(Uri uri) => Note($"uri {uri}");
    public Task ShowLicenseAsync() => Note("licence");
    public Task ShowAboutAsync() => Note("about");
    public Task ShowEvaluationEndedAsync() => Note("evaluation ended");
    Task Note(string what) { Asked.Add(what); return Task.CompletedTask; }
}

/// <summary>
/// Ignores the key and instance arguments and gives the same answer to activate, validate and
/// deactivate.
/// </summary>
sealed class AnsweringLicenses(LicenseCheck answer) : ILicenseClient
{
    public Task<LicenseCheck> ActivateAsync(string key, string instanceName, CancellationToken ct = default) => Task.FromResult(answer);
    public Task<LicenseCheck> ValidateAsync(string key, string instanceId, CancellationToken ct = default) => Task.FromResult(answer);
    public Task<LicenseCheck> DeactivateAsync(string key, string instanceId, CancellationToken ct = default) => Task.FromResult(answer);
}

public sealed class WindowTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("telnetia-ui").FullName;
    /// <summary>
    /// One shell serves every view model a test creates, so Inputs, Folder and Asked carry across
    /// steps within the test.
    /// </summary>
    readonly TestShell _shell = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// With no answer given, every licensing call is refused with "not valid".
    /// </summary>
    AppSession Session(Tier tier, LicenseCheck? answer = null) => new()
    {
        Settings = new Settings(),
        SettingsPath = Path.Combine(_dir, "settings.json"),
        Reporter = new ComplianceReporter(new Product("test", "1.0", null), Path.Combine(_dir, "journal.json")),
        Licenses = new AnsweringLicenses(answer ?? LicenseCheck.Refused("not valid")),
        Engine = new ConversionEngine(),
        Tier = tier,
    };

    /// <summary>
    /// With solid set to false the model space is empty, which gives a drawing that is readable but
    /// has nothing to convert.
    /// </summary>
    string Drawing(string name = "part.dwg", bool solid = true)
    {
        var d = new TestDrawing();
        return (solid ? d.Model(d.Solid()) : d.Model()).Write(Path.Combine(_dir, name));
    }

    /// <summary>
    /// The window is shown with the view model as its DataContext, so bindings are live. Adding
    /// exactly one path must yield exactly one file item, because Single throws otherwise.
    /// </summary>
    async Task<(MainWindowViewModel Vm, FileItemViewModel Item)> Added(AppSession session, string path)
    {
        var vm = new MainWindowViewModel(session, _shell);
        new MainWindow { DataContext = vm }.Show();
        _shell.Inputs = [path];
        await vm.AddDrawingsCommand.ExecuteAsync(null);
        return (vm, vm.Files.Single());
    }

    /// <summary>
    /// Free access must mention its 10 MB limit. The RegFrame holding the evidence stays hidden
    /// until ToggleEvidence, and the evidence shown is JSON whose kind is "compliance" and whose
    /// tier is "free".
    /// </summary>
    [AvaloniaFact]
    public void Welcome_shows_the_access_and_reveals_exactly_what_is_reported()
    {
        var session = Session(Tier.Free);
        var vm = new WelcomeViewModel(session, _shell, () => { }, () => { });
        var window = new WelcomeWindow { DataContext = vm };
        window.Show();
        var frame = window.GetVisualDescendants().OfType<RegFrame>().Single();

        Assert.Equal("Free access", vm.AccessTitle);
        Assert.Contains("10 MB", vm.AccessSummary);
        Assert.False(frame.IsVisible);
        vm.ToggleEvidenceCommand.Execute(null);
        Assert.True(frame.IsVisible);
        using var json = JsonDocument.Parse(vm.Evidence);
        Assert.Equal(("compliance", "free"), (json.RootElement.GetProperty("kind").GetString(), json.RootElement.GetProperty("tier").GetString()));
    }

    /// <summary>
    /// Accepting calls the first callback and declining calls the second. Reloading the settings
    /// then gives Accepted true with the current TermsVersion, or Accepted false with no version.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void Welcome_agreeing_stores_the_terms_and_declining_stores_nothing(bool agree)
    {
        var session = Session(Tier.Free);
        string? went = null;
        var vm = new WelcomeViewModel(session, _shell, () => went = "main", () => went = "end");

        (agree ? vm.AcceptCommand : vm.DeclineCommand).Execute(null);

        Assert.Equal(agree ? "main" : "end", went);
        var stored = Settings.Load(session.SettingsPath).Terms;
        Assert.Equal(agree, stored.Accepted);
        Assert.Equal(agree ? WelcomeViewModel.TermsVersion : null, stored.Version);
    }

    /// <summary>
    /// A drawing with a solid becomes Ready with counts and units; an empty model space becomes
    /// Empty. A text file with a .dwg name becomes Failed: the empty expected detail always
    /// matches, so NotEmpty is the real check that some reason is shown.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("solid", FileStatus.Ready, "1 solids · 1 bodies · Millimetre")]
    [InlineData("empty", FileStatus.Empty, "No 3D solids found")]
    [InlineData("text", FileStatus.Failed, "")]
    public async Task Adding_a_drawing_inspects_it(string kind, FileStatus expected, string detail)
    {
        string path = kind == "text" ? Path.Combine(_dir, "notes.dwg") : Drawing(solid: kind == "solid");
        if (kind == "text") File.WriteAllText(path, "just some words");

        var (_, item) = await Added(Session(Tier.Free), path);

        Assert.Equal(expected, item.Status);
        Assert.Contains(detail, item.Detail);
        Assert.NotEmpty(item.Detail);
    }

    /// <summary>
    /// 10_485_761 is 10 × 1024 × 1024 + 1, one byte over the Free input size, so it is blocked and
    /// counted as one cap hit. Unlicensed keeps the drawing at its real size (size 0 skips the
    /// resize), is still blocked, and records no cap hit.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(Tier.Free, 10_485_761L, 1)]
    [InlineData(Tier.Unlicensed, 0L, 0)]
    public async Task A_drawing_over_the_tiers_input_is_blocked_and_not_converted(Tier tier, long size, int capHits)
    {
        string path = Drawing();
        // SetLength grows the written drawing to the given size, padding it past the limit.
        if (size > 0) using (var f = File.OpenWrite(path)) f.SetLength(size);
        var session = Session(tier);

        var (vm, item) = await Added(session, path);
        await vm.ConvertCommand.ExecuteAsync(null);

        Assert.Equal(FileStatus.Blocked, item.Status);
        Assert.Equal(capHits, session.Reporter.Journal.CapHits);
        Assert.False(File.Exists(ConversionEngine.DefaultOutputPath(path)));
    }

    /// <summary>
    /// Free records one multi-file attempt whether the two drawings are picked together or one at a
    /// time, and writes nothing to the output folder. Trial with both picked at once records two
    /// attempts and writes both files.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(Tier.Free, true, 1, 0)]
    [InlineData(Tier.Free, false, 1, 0)]
    [InlineData(Tier.Trial, true, 2, 2)]
    public async Task Several_drawings_at_once_are_counted_and_need_multiple_files(Tier tier, bool together, int attempts, int written)
    {
        var session = Session(tier);
        var vm = new MainWindowViewModel(session, _shell);
        string[] drawings = [Drawing("a.dwg"), Drawing("b.dwg")];
        _shell.Folder = Path.Combine(_dir, "out");

        // Together passes both paths in one pick; otherwise each drawing is a pick of its own.
        foreach (var pick in together ? [drawings] : drawings.Select(d => new[] { d }))
        {
            _shell.Inputs = pick;
            await vm.AddDrawingsCommand.ExecuteAsync(null);
        }
        await vm.ConvertCommand.ExecuteAsync(null);

        Assert.Equal(attempts, session.Reporter.Journal.MultiFileAttempts);
        // If the output folder was never created, no files were written, which counts as zero.
        Assert.Equal(written, Directory.Exists(_shell.Folder) ? Directory.GetFiles(_shell.Folder, "*.stp").Length : 0);
    }

    /// <summary>
    /// The output picker answers a path inside "out". After converting, OpenCommand must ask the
    /// shell to open that file, and that must be the only request, so the conversion itself asks
    /// the shell for nothing else.
    /// </summary>
    [AvaloniaFact]
    public async Task Convert_writes_the_step_file_records_it_and_opens_it()
    {
        var session = Session(Tier.Free);
        var (vm, item) = await Added(session, Drawing());
        _shell.Output = Path.Combine(_dir, "out", "part.stp");

        await vm.ConvertCommand.ExecuteAsync(null);
        await item.OpenCommand.ExecuteAsync(null);

        Assert.Equal(FileStatus.Done, item.Status);
        Assert.StartsWith("ISO-10303-21;", File.ReadAllText(_shell.Output));
        Assert.Contains("faces built", item.Detail);
        Assert.Single(session.Reporter.Journal.Conversions);
        Assert.Equal([$"open {_shell.Output}"], _shell.Asked);
    }

    [AvaloniaFact]
    public async Task Cancel_leaves_the_drawing_cancelled_and_writes_nothing()
    {
        var (vm, item) = await Added(Session(Tier.Free), Drawing());
        // Cancel runs while the output path is still being picked, before anything could be
        // written.
        _shell.WhilePicking = () => vm.CancelCommand.Execute(null);

        await vm.ConvertCommand.ExecuteAsync(null);

        Assert.Equal(FileStatus.Cancelled, item.Status);
        // "*.stp*" also matches leftover partial files, not only finished ones.
        Assert.Empty(Directory.GetFiles(_dir, "*.stp*"));
    }

    /// <summary>
    /// A refusal keeps the Free tier and stores no key. A valid answer naming the Pro variant moves
    /// the session to Pro and stores the key in the settings file.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(false, Tier.Free, "Refused: not valid")]
    [InlineData(true, Tier.Pro, "Activated: Pro.")]
    public async Task Licence_activation_stores_the_key_only_when_the_service_says_valid(bool valid, Tier tier, string message)
    {
        var answer = valid ? new LicenseCheck { Ok = true, InstanceId = "i-1", VariantName = "Pro" } : LicenseCheck.Refused("not valid");
        var session = Session(Tier.Free, answer);
        var vm = new LicenseViewModel(session) { Key = "KEY-1" };
        new LicenseWindow { DataContext = vm }.Show();

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.Equal(message, vm.Message);
        Assert.Equal(tier, session.Tier);
        Assert.Equal(valid ? "KEY-1" : null, Settings.Load(session.SettingsPath).LicenseKey);
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnetia.App.Services;
using Telnetia.Convert;
using Telnetia.Platform;
using Telnetia.Platform.Persistence;

namespace Telnetia.App.ViewModels;

/// <summary>Per-file lifecycle state.</summary>
public enum FileStatus
{
    /// <summary>
    /// Values are positional, so reordering or inserting members changes their underlying integers.
    /// </summary>
    Queued, Inspecting, Ready, Blocked, Empty, Converting, Done, Failed, Cancelled
}

/// <summary>One drawing in the main window's list: its path, where it is in its lifecycle, and one line of detail.</summary>
public sealed partial class FileItemViewModel(string path, IShell shell) : ObservableObject
{
    public string Path { get; } = path;
    public string Name => System.IO.Path.GetFileName(Path);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsConverting), nameof(IsDone))]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand), nameof(RevealCommand))]
    private FileStatus _status = FileStatus.Queued;

    /// <summary>After Inspect: solids, bodies, units and the first warning; after Convert: the output and faces; or the error.</summary>
    [ObservableProperty] private string _detail = "";

    /// <summary>Percent of the bodies built, while converting.</summary>
    [ObservableProperty] private double _progress;

    public DrawingInfo? Info { get; set; }
    public ConversionResult? Result { get; set; }

    public string StatusText => Status.ToString().ToUpperInvariant();
    public bool IsConverting => Status == FileStatus.Converting;
    public bool IsDone => Status == FileStatus.Done;

    [RelayCommand(CanExecute = nameof(IsDone))]
    Task Open() => shell.OpenAsync(Result!.OutputPath);

    [RelayCommand(CanExecute = nameof(IsDone))]
    Task Reveal() => shell.RevealAsync(Result!.OutputPath);
}

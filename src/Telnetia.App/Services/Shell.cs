/*
 * Every member finds its window through Owner at the moment it is called, and throws
 * InvalidOperationException when no window is open. The pickers return local file-system paths and
 * drop any pick that has none; a cancelled save or folder picker gives null.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Telnetia.App.ViewModels;
using Telnetia.App.Views;
using Telnetia.Convert;

namespace Telnetia.App.Services;

/// <summary>
/// IShell over Avalonia: the pickers of the window's storage provider, its launcher for files,
/// folders and URIs, and the modal dialogs owned by the current window.
/// </summary>
public sealed class Shell(AppSession session, Func<Window?> owner) : IShell
{
    /// <summary>
    /// The owner delegate is called each time, so the dialogs follow whichever window is the main
    /// window now, for example the welcome window and then the main window.
    /// </summary>
    Window Owner => owner() ?? throw new InvalidOperationException("No window is open.");

    public async Task<IReadOnlyList<string>> PickInputFilesAsync(bool multiple)
    {
        // The filter pattern for each input extension is that extension prefixed by "*".
        var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add drawings",
            AllowMultiple = multiple,
            FileTypeFilter = [new FilePickerFileType("Drawings") { Patterns = [.. ConversionEngine.InputExtensions.Select(e => "*" + e)] }],
        });
        // TryGetLocalPath gives null for an item with no local path, and OfType<string> drops
        // those.
        return [.. files.Select(f => f.TryGetLocalPath()).OfType<string>()];
    }

    public async Task<string?> PickOutputFileAsync(string suggestedPath)
    {
        var storage = Owner.StorageProvider;
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the STEP file",
            SuggestedFileName = Path.GetFileName(suggestedPath),
            SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(Path.GetDirectoryName(suggestedPath)!),
            DefaultExtension = "stp",
            FileTypeChoices = [new FilePickerFileType("STEP") { Patterns = ["*.stp", "*.step"] }],
            ShowOverwritePrompt = true,
        });
        return file?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync(string start)
    {
        var storage = Owner.StorageProvider;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Write the STEP files to",
            SuggestedStartLocation = await storage.TryGetFolderFromPathAsync(start),
        });
        // Only the first chosen folder is used.
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    public Task OpenAsync(string path) => Owner.Launcher.LaunchFileInfoAsync(new FileInfo(path));

    /// <summary>
    /// Opens the folder that contains the file; a relative path is first resolved against the
    /// current directory.
    /// </summary>
    public Task RevealAsync(string path) =>
        Owner.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!));

    public Task OpenUriAsync(Uri uri) => Owner.Launcher.LaunchUriAsync(uri);

    /// <summary>
    /// The licence dialog gets the session so it can work with the licence state.
    /// </summary>
    public Task ShowLicenseAsync() => new LicenseWindow { DataContext = new LicenseViewModel(session) }.ShowDialog(Owner);

    public Task ShowAboutAsync() => new AboutWindow().ShowDialog(Owner);

    public Task ShowEvaluationEndedAsync() => new EvaluationEndedWindow().ShowDialog(Owner);
}

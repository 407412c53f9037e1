/*
 * Declares the app's asynchronous calls into the native shell: file and folder pickers, opening or
 * revealing a path, opening a URI, and showing the modal dialogs.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;

namespace Telnetia.App.Services;

/// <summary>Seam over native shell: picker, reveal/open, URL, the modal dialogs.</summary>
public interface IShell
{
    /// <summary>
    /// Unlike the two pickers below it, this returns a non-nullable list, so callers check for an
    /// empty list rather than null.
    /// </summary>
    Task<IReadOnlyList<string>> PickInputFilesAsync(bool multiple);
    Task<string?> PickOutputFileAsync(string suggestedPath);
    Task<string?> PickFolderAsync(string start);
    Task OpenAsync(string path);
    Task RevealAsync(string path);
    Task OpenUriAsync(Uri uri);
    Task ShowLicenseAsync();
    Task ShowAboutAsync();
    Task ShowEvaluationEndedAsync();
}

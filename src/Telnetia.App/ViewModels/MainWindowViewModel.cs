/*
 * Keeps the list of drawings and moves each one through its statuses. Adding checks the count
 * against the tier, then inspects the new items one by one on a worker thread. Converting picks
 * output paths for every Ready item, then converts them in turn under one cancellation source.
 * IsBusy disables adding and converting while either runs and enables Cancel. Size limits are
 * applied at inspection and again before each conversion. Batch attempts, Free cap hits and
 * finished conversions are reported through session.Reporter.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnetia.App.Services;
using Telnetia.Convert;
using Telnetia.Platform;

namespace Telnetia.App.ViewModels;

/// <summary>
/// The main window: drawings are added, inspected off the UI thread and converted one after
/// another, each through its <see cref="FileStatus"/> lifecycle. The tier's entitlements decide
/// what may be converted, as on the command line.
/// </summary>
public sealed partial class MainWindowViewModel(AppSession session, IShell shell) : ObservableObject
{
    /// <summary>
    /// Set only while Convert runs. Cancel reaches it here, and Convert's finally disposes and
    /// clears it.
    /// </summary>
    CancellationTokenSource? _cancel;

    public ObservableCollection<FileItemViewModel> Files { get; } = [];

    /// <summary>
    /// The unlicensed arm comes first, so an unlicensed tier shows "NOTHING IS CONVERTED" whatever
    /// its size. A null advertised size reads "ANY SIZE".
    /// </summary>
    public string TierText => session.Tier.ToString().ToUpperInvariant() + session.Entitlements switch
    {
        { IsLicensed: false } => " · NOTHING IS CONVERTED",
        { AdvertisedInputBytes: null } => " · ANY SIZE",
        var access => $" · UP TO {access.AdvertisedInputText.ToUpperInvariant()}",
    };

    /// <summary>Why the last action did nothing, or how it ended.</summary>
    [ObservableProperty] private string _notice = "";

    /// <summary>
    /// Flipping this makes the three commands re-query IsIdle or IsBusy, so the buttons enable and
    /// disable with it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddDrawingsCommand), nameof(ConvertCommand), nameof(CancelCommand))]
    private bool _isBusy;

    bool IsIdle => !IsBusy;

    /// <summary>Several drawings at once are counted as an attempt, and refused without MultipleFiles.</summary>
    async Task<bool> AllowManyAsync(int count)
    {
        if (count < 2) return true;
        // The attempt is recorded before the entitlement check, so a permitted batch is recorded
        // as well as a refused one.
        await session.Reporter.RecordBatchAttemptAsync(session.Tier, session.Settings.Terms);
        if (session.Entitlements.MultipleFiles) return true;
        Notice = $"Several drawings at once need a licence; {session.Tier} takes one at a time.";
        return false;
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    async Task AddDrawings()
    {
        // The picker is told whether several files may be chosen; AllowManyAsync still checks the
        // count it returns.
        var paths = await shell.PickInputFilesAsync(session.Entitlements.MultipleFiles);
        if (paths.Count == 0 || !await AllowManyAsync(paths.Count)) return;
        Notice = "";
        var items = paths.Select(p => new FileItemViewModel(p, shell)).ToList();
        // Items join Files before inspection, so they show at once, still in their first status.
        foreach (var item in items) Files.Add(item);
        IsBusy = true;
        try
        {
            // InspectAsync catches its own failures, so one unreadable drawing does not stop the
            // rest.
            foreach (var item in items) await InspectAsync(item);
        }
        finally { IsBusy = false; }
    }

    async Task InspectAsync(FileItemViewModel item)
    {
        try
        {
            // The size is read before the engine opens the file, so a drawing over the limit is
            // never inspected. A missing file throws here and ends as Failed.
            long size = new FileInfo(item.Path).Length;
            if (!session.Entitlements.AllowsInput(size))
            {
                await BlockAsync(item, size);
                return;
            }
            item.Status = FileStatus.Inspecting;
            var info = await Task.Run(() => session.Engine.Inspect(item.Path));
            item.Info = info;
            // Invariant culture fixes the separators: 1234 solids shows as "1,234 solids". Only
            // the first warning is appended.
            item.Detail = string.Create(CultureInfo.InvariantCulture,
                $"{info.SolidCount:N0} solids · {info.BodyCount:N0} bodies · {info.Units}")
                + (info.Warnings.Count > 0 ? " · " + info.Warnings[0] : "");
            // Empty items are later skipped by Convert, which takes only Ready ones.
            item.Status = info.IsEmpty ? FileStatus.Empty : FileStatus.Ready;
        }
        catch (Exception ex)
        {
            item.Detail = ex.Message;
            item.Status = FileStatus.Failed;
        }
    }

    /// <summary>Over the enforced input: not converted; on Free the cap hit is recorded.</summary>
    async Task BlockAsync(FileItemViewModel item, long size)
    {
        item.Detail = session.Entitlements.IsLicensed
            ? $"{Sizes.Format(size)} is over the {session.Tier} limit of {session.Entitlements.AdvertisedInputText}"
            : "No valid licence: nothing is converted";
        item.Status = FileStatus.Blocked;
        // Only Free reports the cap hit; Unlicensed and paid tiers block without a report.
        if (session.Tier == Tier.Free)
            await session.Reporter.RecordCapHitAsync(session.Tier, session.Settings.Terms);
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    async Task Convert()
    {
        // Only Ready items are taken, so items already Done, Failed, Blocked or Cancelled are not
        // converted again.
        var ready = Files.Where(f => f.Status == FileStatus.Ready).ToList();
        if (ready.Count == 0 || !await AllowManyAsync(ready.Count)) return;
        // Created before IsBusy turns on, so Cancel, which becomes enabled then, finds it set.
        _cancel = new CancellationTokenSource();
        IsBusy = true;
        try
        {
            var outputs = new List<string>();
            if (ready.Count == 1)
            {
                // Dismissing the picker returns inside the try, so the finally still resets IsBusy
                // and disposes the source.
                if (await shell.PickOutputFileAsync(ConversionEngine.DefaultOutputPath(ready[0].Path)) is not { } file) return;
                outputs.Add(file);
            }
            else
            {
                if (await shell.PickFolderAsync(System.IO.Path.GetDirectoryName(ready[0].Path)!) is not { } folder) return;
                // outputs[i] pairs with ready[i], each using the engine's default file name inside
                // the chosen folder.
                outputs.AddRange(ready.Select(f => System.IO.Path.Combine(folder, System.IO.Path.GetFileName(ConversionEngine.DefaultOutputPath(f.Path)))));
            }
            // Once cancelled, the current conversion stops. Each later Task.Run receives the
            // cancelled token, throws, and marks its item Cancelled.
            for (int i = 0; i < ready.Count; i++)
                await ConvertOneAsync(ready[i], outputs[i], _cancel.Token);
        }
        finally
        {
            IsBusy = false;
            _cancel.Dispose();
            _cancel = null;
        }
    }

    async Task ConvertOneAsync(FileItemViewModel item, string output, CancellationToken ct)
    {
        // The tier may have changed since the drawing was inspected: the limit is applied again.
        if (!session.Entitlements.AllowsInput(item.Info!.FileSize))
        {
            await BlockAsync(item, item.Info.FileSize);
            return;
        }
        item.Progress = 0;
        item.Status = FileStatus.Converting;
        // Progress created on the UI thread reports back on it. The status check drops reports
        // that arrive after the item has finished. Example: Done 3 of Total 12 gives 25.
        var progress = new Progress<ConversionProgress>(p =>
        {
            if (item.Status != FileStatus.Converting) return;
            item.Progress = 100.0 * p.Done / p.Total;
            item.Detail = $"{p.Stage} {p.Done} of {p.Total}";
        });
        try
        {
            var result = await Task.Run(() => session.Engine.Convert(item.Info, output, new ConversionOptions(), progress, ct), ct);
            item.Result = result;
            item.Detail = string.Create(CultureInfo.InvariantCulture,
                $"{result.OutputPath} · {result.FacesBuilt:N0} faces built, {result.FacesSkipped:N0} skipped");
            item.Status = FileStatus.Done;
            // Only a conversion that finished without throwing is reported.
            await session.Reporter.RecordConversionAsync(session.Tier, session.Settings.Terms);
        }
        catch (OperationCanceledException)
        {
            item.Detail = "Cancelled; nothing was written";
            item.Status = FileStatus.Cancelled;
        }
        catch (Exception ex)
        {
            item.Detail = ex.Message;
            item.Status = FileStatus.Failed;
        }
    }

    /// <summary>
    /// While drawings are being added IsBusy is true but _cancel is null, so Cancel does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    void Cancel() => _cancel?.Cancel();

    [RelayCommand]
    async Task License()
    {
        await shell.ShowLicenseAsync();
        // The licence dialog may have changed session.Tier.
        OnPropertyChanged(nameof(TierText));
    }

    [RelayCommand]
    Task About() => shell.ShowAboutAsync();
}

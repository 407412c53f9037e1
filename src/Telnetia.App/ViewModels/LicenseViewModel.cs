/*
 * Backs the licence dialog. Activation trims the entered key and sends it with this machine's
 * name. A success writes the key, instance id and tier to the settings, sets the session tier and
 * saves the file. Removal needs both a stored key and an instance id. Each command ends by raising
 * TierText, because that label is computed from session.Tier.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnetia.App.Services;
using Telnetia.Platform;
using Telnetia.Platform.Licensing;

namespace Telnetia.App.ViewModels;

/// <summary>
/// The licence window: ACTIVATE stores the key, the instance and the tier only when the service
/// says the key is valid; REMOVE deactivates the stored key. The service's answer is shown either way.
/// </summary>
public sealed partial class LicenseViewModel(AppSession session) : ObservableObject
{
    [ObservableProperty] private string _key = session.Settings.LicenseKey ?? "";
    [ObservableProperty] private string _message = "";

    public string TierText => $"Current access: {session.Tier}";

    [RelayCommand]
    async Task Activate()
    {
        string key = Key.Trim();
        // A blank or whitespace-only entry sends nothing and leaves Message as it was.
        if (key.Length == 0) return;
        var check = await session.Licenses.ActivateAsync(key, Environment.MachineName);
        if (check.Ok)
        {
            // A variant naming no paid tier gives Free, so a successful activation can still
            // report "Activated: Free."
            Tier tier = TierDecision.TierOf(check);
            session.Settings.LicenseKey = key;
            session.Settings.InstanceId = check.InstanceId;
            // The live tier and ConfirmedTier get the same value, so a later start that cannot
            // reach the service falls back on this tier.
            session.Settings.ConfirmedTier = session.Tier = tier;
            session.Settings.Save(session.SettingsPath);
            Message = $"Activated: {tier}.";
        }
        else Message = Answer(check);
        OnPropertyChanged(nameof(TierText));
    }

    [RelayCommand]
    async Task Remove()
    {
        // Both the key and the instance id must be non-null. With a key but no instance id, the
        // command returns silently.
        if (session.Settings is not { LicenseKey: { } key, InstanceId: { } instance }) return;
        var check = await session.Licenses.DeactivateAsync(key, instance);
        if (check.Ok)
        {
            session.Settings.LicenseKey = session.Settings.InstanceId = null;
            session.Settings.ConfirmedTier = null;
            // An installation without a key runs as Free, not Unlicensed, matching TierDecision's
            // no-key rule.
            session.Tier = Tier.Free;
            session.Settings.Save(session.SettingsPath);
            Key = "";
            Message = "The licence was removed from this installation.";
        }
        else Message = Answer(check);
        OnPropertyChanged(nameof(TierText));
    }

    static string Answer(LicenseCheck check) => check switch
    {
        { Offline: true } => $"The licensing service was not reached: {check.Error}",
        _ => $"Refused: {check.Error}",
    };
}

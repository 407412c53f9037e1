/*
 * Backs the welcome window shown while the terms are undecided. It describes the session's access
 * in three texts, offers a preview of the report the reporter would send, and records the decision
 * on the terms. The access texts read session.Entitlements, which is rebuilt from the session's
 * tier on each read. Agreeing stores and saves the acceptance before the accepted callback runs;
 * declining only runs the declined callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telnetia.App.Services;
using Telnetia.Platform;

namespace Telnetia.App.ViewModels;

/// <summary>
/// The welcome window: the access this installation has, exactly what would be reported, and the
/// decision on the terms. Agreeing stores the decision; declining ends the program.
/// </summary>
public sealed partial class WelcomeViewModel(AppSession session, IShell shell, Action accepted, Action declined)
    : ObservableObject
{
    /// <summary>The version of the terms the window shows; stored with the acceptance.</summary>
    public const string TermsVersion = "1";
    public static readonly Uri AgreementUri = new("https://telnetia.com/agreement");
    public static readonly Uri PrivacyUri = new("https://telnetia.com/privacy");

    Entitlements Access => session.Entitlements;

    /// <summary>
    /// Any tier not named here shows its enum name followed by " licence".
    /// </summary>
    public string AccessTitle => Access.Tier switch
    {
        Tier.Free => "Free access",
        Tier.Trial => "Trial access",
        Tier.Unlicensed => "No valid licence",
        var tier => $"{tier} licence",
    };

    /// <summary>
    /// A licensed tier joins four phrases with spaces; without a trial count the last phrase is
    /// empty, so the text ends in a space.
    /// </summary>
    public string AccessSummary => !Access.IsLicensed
        ? "The stored licence was refused by the licensing service. Nothing is converted until a valid licence is activated."
        : string.Join(" ",
            Access.AdvertisedInputBytes is null ? "Drawings of any size," : $"Drawings up to {Access.AdvertisedInputText},",
            Access.MultipleFiles ? "several at a time," : "one at a time,",
            Access.Cli ? "in the window and on the command line." : "in the window.",
            Access.TrialConversions is { } n ? $"The trial includes {n} conversions." : "");

    public string AccessNotice => Access.Tier switch
    {
        Tier.Free => "Larger drawings, several drawings at once and batch runs need a licence (LICENCE in the main window).",
        Tier.Unlicensed => "Enter a valid key under LICENCE in the main window.",
        _ => "Thank you for your licence.",
    };

    /// <summary>
    /// Changing this also raises a change for DetailsLabel, so the toggle button's caption follows
    /// it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailsLabel))]
    private bool _revealEvidence;

    public string DetailsLabel => RevealEvidence ? "HIDE WHAT IS REPORTED" : "SHOW EXACTLY WHAT IS REPORTED";

    /// <summary>The report as it would be sent now, as readable JSON.</summary>
    public string Evidence => session.Reporter.Preview(session.Tier, session.Settings.Terms).ToReadableJson();

    [RelayCommand]
    void ToggleEvidence() => RevealEvidence = !RevealEvidence;

    [RelayCommand]
    void Accept()
    {
        // The acceptance replaces any earlier one and is stamped in UTC with the terms version
        // shown.
        session.Settings.Terms = new TermsAcceptance(true, TermsVersion, DateTimeOffset.UtcNow);
        session.Settings.Save(session.SettingsPath);
        // The callback runs only after the settings are saved.
        accepted();
    }

    [RelayCommand]
    void Decline() => declined();

    [RelayCommand]
    Task OpenAgreement() => shell.OpenUriAsync(AgreementUri);

    [RelayCommand]
    Task OpenPrivacy() => shell.OpenUriAsync(PrivacyUri);
}

using Telnetia.Convert;
using Telnetia.Platform;
using Telnetia.Platform.Compliance;
using Telnetia.Platform.Licensing;
using Telnetia.Platform.Persistence;

namespace Telnetia.App.Services;

/// <summary>
/// What the window and the command line share from the start: the settings, the reporter, the
/// licence client, the engine, and the tier decided from them.
/// </summary>
public sealed class AppSession
{
    public required Settings Settings { get; init; }
    public required string SettingsPath { get; init; }
    public required ComplianceReporter Reporter { get; init; }
    public required ILicenseClient Licenses { get; init; }
    public required ConversionEngine Engine { get; init; }
    public Tier Tier { get; set; }
    public Entitlements Entitlements => Entitlements.For(Tier);

    /// <summary>
    /// Loads the settings, builds the product, reporter and licence client from their endpoints,
    /// decides the tier and saves the settings, which may now hold a newly confirmed tier.
    /// </summary>
    public static async Task<AppSession> StartAsync(CancellationToken ct = default)
    {
        string path = Settings.DefaultPath;
        var settings = Settings.Load(path);
        var version = typeof(AppSession).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var product = new Product("telnetia-3d-converter", version, ToUri(settings.UsageEndpoint));
        var licenses = new LicenseClient(ToUri(settings.LicensingEndpoint));
        var tier = await TierDecision.DecideAsync(settings, licenses, ct);
        settings.Save(path);
        return new AppSession
        {
            Settings = settings,
            SettingsPath = path,
            Reporter = new ComplianceReporter(product, Settings.JournalPath),
            Licenses = licenses,
            Engine = new ConversionEngine(),
            Tier = tier,
        };
    }

    /// <summary>An empty endpoint is none: nothing is sent there.</summary>
    static Uri? ToUri(string? endpoint) => string.IsNullOrWhiteSpace(endpoint) ? null : new Uri(endpoint);
}

using Telnetia.Platform.Persistence;

namespace Telnetia.Platform.Licensing;

/// <summary>Which tier this start runs at. The caller saves the settings afterwards.</summary>
public static class TierDecision
{
    /// <summary>
    /// No stored key: Free. A key the service validates: the tier its variant names, kept as the
    /// confirmed tier. Not reached: the last confirmed tier, else Free. Refused: Unlicensed, which
    /// also stands as the confirmed tier so that going offline does not undo the refusal.
    /// </summary>
    public static async Task<Tier> DecideAsync(Settings settings, ILicenseClient client, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(settings.LicenseKey))
            return Tier.Free;

        LicenseCheck check = await client.ValidateAsync(settings.LicenseKey, settings.InstanceId ?? "", ct);
        if (check.Ok)
        {
            Tier tier = TierOf(check);
            settings.ConfirmedTier = tier;
            return tier;
        }
        if (check.Offline)
            return settings.ConfirmedTier ?? Tier.Free;

        settings.ConfirmedTier = Tier.Unlicensed;
        return Tier.Unlicensed;
    }

    /// <summary>The tier a valid licence's variant names; Free for a variant that names none.</summary>
    public static Tier TierOf(LicenseCheck check) =>
        Enum.TryParse(check.VariantName, ignoreCase: true, out Tier named)
        && named is Tier.Trial or Tier.Pro or Tier.Advanced ? named : Tier.Free;
}

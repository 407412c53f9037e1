namespace Telnetia.Platform;
public sealed record Entitlements(Tier Tier, long? AdvertisedInputBytes, long? EnforcedInputBytes,
    bool MultipleFiles, bool Batch, bool Cli, int? TrialConversions = null, bool Diagnostics = false)
{
    public bool IsLicensed => Tier != Tier.Unlicensed;
    /// <summary>
    /// A null enforced limit allows any size; a size equal to the limit passes.
    /// </summary>
    public bool AllowsInput(long bytes) => EnforcedInputBytes is not { } m || bytes <= m;
    public string AdvertisedInputText => AdvertisedInputBytes is { } m ? Sizes.Format(m) : "unlimited";
}

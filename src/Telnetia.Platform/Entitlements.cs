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

    /// <summary>
    /// What each tier allows (null input: unlimited):
    /// | tier       | advertised / enforced input   | multiple files | batch | command line | trial conversions | diagnostics |
    /// | Unlicensed | 0 / 0                         | no             | no    | no           | -                 | no          |
    /// | Free       | 10,000,000 / 10,485,760 bytes | no             | no    | yes          | -                 | no          |
    /// | Trial      | unlimited                     | yes            | yes   | yes          | 25                | yes         |
    /// | Pro        | unlimited                     | yes            | yes   | yes          | -                 | no          |
    /// | Advanced   | unlimited                     | yes            | yes   | yes          | -                 | yes         |
    /// </summary>
    public static Entitlements For(Tier tier) => tier switch
    {
        Tier.Free => new(tier, 10_000_000, 10_485_760, MultipleFiles: false, Batch: false, Cli: true),
        Tier.Trial => new(tier, null, null, true, true, true, TrialConversions: 25, Diagnostics: true),
        Tier.Pro => new(tier, null, null, true, true, true),
        Tier.Advanced => new(tier, null, null, true, true, true, Diagnostics: true),
        _ => new(Tier.Unlicensed, 0, 0, MultipleFiles: false, Batch: false, Cli: false),
    };
}

namespace Telnetia.Platform.Licensing;

/// <summary>
/// Ok false with Offline true means the service was not reached; Ok false with Offline false means
/// the key was refused.
/// </summary>
public sealed record LicenseCheck
{
    /// <summary>Is the stored key valid right now</summary>
    public required bool Ok { get; init; }

    /// <summary>The call failed for a reason that retrying later fixes, so a cached answer may stand in.</summary>
    public bool Offline { get; init; }

    /// <summary>
    /// Both factories set only Ok, Offline and Error, so the service fields below stay null.
    /// </summary>
    public string? Error { get; init; }
    public string? Status { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public string? InstanceId { get; init; }

    public int? StoreId { get; init; }
    public int? ProductId { get; init; }
    public string? ProductName { get; init; }
    public int? VariantId { get; init; }
    public string? VariantName { get; init; }
    public string? CustomerEmail { get; init; }

    /// <summary>The call did not get through, so nothing is known about the key.</summary>
    public static LicenseCheck Unreachable(string message) => new()
    {
        Ok = false,
        Offline = true,
        Error = message,
    };

    /// <summary>Retrying unchanged would give the same answer.</summary>
    public static LicenseCheck Refused(string message) => new()
    {
        Ok = false,
        Error = message,
    };
}

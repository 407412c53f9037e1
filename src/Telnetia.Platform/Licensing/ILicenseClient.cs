namespace Telnetia.Platform.Licensing;

/// <summary>
/// The license operations. One implementation today
/// (<see cref="LicenseClient"/>, talking to the shared Licensing API); the
/// indirection lets that implementation be swapped without rewriting every
/// product's license code.
/// </summary>
public interface ILicenseClient
{
    /// <summary>
    /// Activation takes an instance name. Validate and deactivate take the instance ID instead,
    /// which the caller must keep from the activation result.
    /// </summary>
    Task<LicenseCheck> ActivateAsync(string key, string instanceName, CancellationToken ct = default);

    Task<LicenseCheck> ValidateAsync(string key, string instanceId, CancellationToken ct = default);

    /// <summary>
    /// Returns a LicenseCheck like the other operations, so callers inspect the result the same way
    /// for all three.
    /// </summary>
    Task<LicenseCheck> DeactivateAsync(string key, string instanceId, CancellationToken ct = default);
}

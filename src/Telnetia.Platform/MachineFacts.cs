using System.Runtime.InteropServices;

namespace Telnetia.Platform;

/// <summary>The machine's declared posture, read from this machine.</summary>
public sealed record MachineFacts(string OsVersion, bool IsDomainJoined, string? Domain, string? UserPrincipalName)
{
    /// <summary>
    /// A machine is domain-joined when the user's domain is not the machine itself, which is
    /// what the runtime reports on a stand-alone machine.
    /// </summary>
    public static MachineFacts Read()
    {
        string domain = Environment.UserDomainName;
        bool joined = !string.IsNullOrEmpty(domain)
            && !string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        return new MachineFacts(
            RuntimeInformation.OSDescription,
            joined,
            joined ? domain : null,
            joined ? Environment.UserName + "@" + domain : null);
    }
}

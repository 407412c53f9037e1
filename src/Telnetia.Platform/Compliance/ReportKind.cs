/*
 * Selects which of two reports ComplianceReporter builds and posts.
 */
namespace Telnetia.Platform.Compliance;

public enum ReportKind
{
    /// <summary>
    /// Only compliance reports carry signals, score, domain and account.
    /// </summary>
    Compliance = 0,
    Usage = 1
}

namespace Telnetia.Platform.Compliance;

/// <summary>One suspicious observation, with a human-readable detail.</summary>
public sealed record Signal(string Name, int Weight, string Detail);

/// <summary>The computed abuse/compliance verdict.</summary>
public sealed record ComplianceVerdict(int Score, IReadOnlyList<Signal> Signals, bool Tripped)
{
    public static readonly ComplianceVerdict Clear = new(0, Array.Empty<Signal>(), false);
    /// <summary>
    /// Joins only the Details, ignoring Name and Weight; with no signals it reads "none", never
    /// empty.
    /// </summary>
    public string Summary => Signals.Count == 0 ? "none" : string.Join("; ", Signals.Select(s => s.Detail));
}

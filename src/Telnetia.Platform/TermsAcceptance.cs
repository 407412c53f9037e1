namespace Telnetia.Platform;

/// <summary>The user's decision on the terms: undecided until accepted.</summary>
public sealed record TermsAcceptance(bool Accepted, string? Version = null, DateTimeOffset? AcceptedAt = null)
{
    public static readonly TermsAcceptance Undecided = new(false);
}

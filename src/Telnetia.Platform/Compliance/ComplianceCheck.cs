using System;
using System.Collections.Generic;
using System.Linq;

namespace Telnetia.Platform.Compliance;

/// <summary>
/// Reads the <see cref="UsageJournal"/> (local numbers only) and the
/// <see cref="MachineFacts"/> (declared posture) and returns a
/// <see cref="ComplianceVerdict"/>.
/// </summary>
public static class ComplianceCheck
{
    /// <summary>Weighted score at or above which a use-based licence is plausibly owed.</summary>
    public const int TripAt = 3;

    public const int HighVolumePerWeek = 25;
    public const int SteadyVolumePerWeek = 10;
    public const int RepeatedCapHits = 5;
    public const double OfficeHoursShare = 0.70;
    public const int RepeatedMultiFile = 3;

    public static ComplianceVerdict Evaluate(UsageJournal journal, MachineFacts machine, DateTimeOffset now)
    {
        var signals = new List<Signal>();

        if (machine.IsDomainJoined)
            signals.Add(new Signal("domain-joined", 2,
                "machine is joined to " + (machine.Domain ?? "a domain")));

        // Volume, as a week — not lifetime — so an old drawing pass does not count.
        var recent = journal.RecentConversions(now);
        // The two volume tiers are exclusive: 30 conversions adds weight 2, not 3, and 9 adds
        // nothing.
        if (recent >= HighVolumePerWeek)
            signals.Add(new Signal("high-volume", 2, recent + " conversions in seven days"));
        else if (recent >= SteadyVolumePerWeek)
            signals.Add(new Signal("steady-volume", 1, recent + " conversions in seven days"));

        // Cap hits and multi-file attempts are the journal's own totals, not limited to the last
        // seven days.
        if (journal.CapHits >= RepeatedCapHits)
            signals.Add(new Signal("cap-hits", 1,
                journal.CapHits + " drawings over the free size limit"));

        // The journal is passed SteadyVolumePerWeek, and a null share adds no signal at all. A
        // share of exactly 0.70 already counts, so 7 of 10 conversions in office hours trips it.
        if (journal.OfficeHoursShare(SteadyVolumePerWeek) is { } share && share >= OfficeHoursShare)
            signals.Add(new Signal("office-hours", 1,
                share.ToString("P0") + " of conversions in weekday office hours"));

        if (journal.MultiFileAttempts >= RepeatedMultiFile)
            signals.Add(new Signal("batch-attempts", 1,
                journal.MultiFileAttempts + " attempts at several files at once"));

        // Example: domain-joined (2) plus steady volume (1) gives 3, which reaches TripAt. No
        // single signal can trip it, since the largest weight is 2.
        int score = signals.Sum(s => s.Weight);
        return new ComplianceVerdict(score, signals, score >= TripAt);
    }
}

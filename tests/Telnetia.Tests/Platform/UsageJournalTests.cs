/*
 * Tests UsageJournal: saving and loading as JSON with a fresh start on a corrupt file, the
 * thirty-day pruning done when a cap hit or conversion is recorded, the seven-day recent count,
 * and the share of conversions made in office hours.
 */
using Telnetia.Platform.Compliance;

namespace Telnetia.Tests.Platform;

public sealed class UsageJournalTests
{
    private static DateTimeOffset Local(int day, int hour) => new(new DateTime(2026, 12, day, hour, 0, 0, DateTimeKind.Local));

    [Fact]
    public void Save_and_Load_round_trip_and_a_corrupt_file_starts_afresh()
    {
        using var folder = new TempFolder();
        string path = folder.File("sub/journal.json");
        var journal = new UsageJournal { CapHits = 2, MultiFileAttempts = 1, ReportCount = 4, LastReportedAt = Local(1, 9) };
        journal.RecordConversion(Local(2, 9));

        journal.Save(path);
        UsageJournal loaded = UsageJournal.Load(path);

        Assert.Equal(journal.InstallId, loaded.InstallId);
        Assert.Equal(journal.FirstSeen, loaded.FirstSeen);
        Assert.Equal(journal.Conversions, loaded.Conversions);
        Assert.Equal((2, 1, 4), (loaded.CapHits, loaded.MultiFileAttempts, loaded.ReportCount));
        Assert.Equal(journal.LastReportedAt, loaded.LastReportedAt);

        // Unparseable content gives a new journal, with a new InstallId and no conversions,
        // instead of an error.
        File.WriteAllText(path, "{ not json");
        UsageJournal fresh = UsageJournal.Load(path);
        Assert.NotEqual(journal.InstallId, fresh.InstallId);
        Assert.Empty(fresh.Conversions);
    }

    [Fact]
    public void Recording_prunes_to_thirty_days_and_recent_means_seven()
    {
        DateTimeOffset now = Local(31, 12);
        var journal = new UsageJournal();
        // Entries at 31, 30, 8 and 7 days before noon on the 31st.
        journal.Conversions.AddRange([now.AddDays(-31), now.AddDays(-30), now.AddDays(-8), now.AddDays(-7)]);

        // Recording a cap hit prunes as well. Only the 31-day entry goes, so an entry exactly
        // thirty days old still counts as inside the window.
        journal.RecordCapHit(now);

        Assert.Equal([now.AddDays(-30), now.AddDays(-8), now.AddDays(-7)], journal.Conversions);
        // Seven days back counts as recent and eight does not, giving 1.
        Assert.Equal(1, journal.RecentConversions(now));

        // A conversion one day later moves the window, so the entry that is now 31 days old is
        // dropped.
        journal.RecordConversion(now.AddDays(1));
        Assert.Equal([now.AddDays(-8), now.AddDays(-7), now.AddDays(1)], journal.Conversions);
    }

    [Fact]
    public void Office_hours_share_counts_weekdays_from_eight_to_before_six()
    {
        var journal = new UsageJournal();
        journal.Conversions.AddRange(Enumerable.Repeat(Local(9, 8), 6));   // Wednesday 08:00: in
        journal.Conversions.AddRange(Enumerable.Repeat(Local(9, 18), 2));  // Wednesday 18:00: out
        journal.Conversions.AddRange(Enumerable.Repeat(Local(12, 10), 2)); // Saturday 10:00: out

        // Six of the ten conversions fall in office hours: 08:00 Wednesday counts, while 18:00 and
        // Saturday do not, giving 0.6.
        Assert.Equal(0.6, journal.OfficeHoursShare());
        // Ten conversions are fewer than a minimum sample of 11, so no share is returned.
        Assert.Null(journal.OfficeHoursShare(minimumSample: 11));
    }
}

/*
 * Tests ComplianceCheck.Evaluate, which turns a UsageJournal and MachineFacts into named signals
 * whose weights add up to a score, and trips once the score reaches ComplianceCheck.TripAt. Each
 * case fills a fresh journal and evaluates it at one fixed instant, so the verdict depends only on
 * the data each case supplies.
 */
using Telnetia.Platform;
using Telnetia.Platform.Compliance;

namespace Telnetia.Tests.Platform;

public sealed class ComplianceCheckTests
{
    /// <summary>
    /// Built in the machine's local zone so weekday and hour checks see the intended wall-clock
    /// time wherever the tests run.
    /// </summary>
    private static DateTimeOffset Local(int day, int hour) => new(new DateTime(2026, 12, day, hour, 0, 0, DateTimeKind.Local));

    // Sunday 13 December 2026, noon local; Saturday the 12th is never office hours, Wednesday the 9th at 10:00 is.
    [Theory]
    [InlineData(false, 9, false, 4, 2, "", 0)]
    [InlineData(false, 10, false, 0, 0, "steady-volume", 1)]
    [InlineData(false, 10, true, 0, 0, "steady-volume office-hours", 2)]
    [InlineData(false, 30, false, 5, 3, "high-volume cap-hits batch-attempts", 4)]
    [InlineData(true, 0, false, 0, 0, "domain-joined", 2)]
    [InlineData(true, 10, false, 0, 0, "domain-joined steady-volume", 3)]
    public void Signals_add_up_and_trip_at_three(
        bool joined, int conversions, bool inOfficeHours, int capHits, int multiFile, string expected, int score)
    {
        var journal = new UsageJournal { CapHits = capHits, MultiFileAttempts = multiFile };
        for (int i = 0; i < conversions; i++)
            journal.Conversions.Add(inOfficeHours ? Local(9, 10) : Local(12, 10));
        var machine = new MachineFacts("test", joined, joined ? "CORP" : null, null);

        ComplianceVerdict verdict = ComplianceCheck.Evaluate(journal, machine, Local(13, 12));

        Assert.Equal(expected, string.Join(" ", verdict.Signals.Select(s => s.Name)));
        Assert.Equal(score, verdict.Score);
        Assert.Equal(score >= ComplianceCheck.TripAt, verdict.Tripped);
    }

    [Fact]
    public void Volume_counts_only_the_last_seven_days()
    {
        var journal = new UsageJournal();
        for (int i = 0; i < 30; i++)
            journal.Conversions.Add(Local(5, 10)); // eight days before the Sunday

        ComplianceVerdict verdict = ComplianceCheck.Evaluate(journal, new MachineFacts("test", false, null, null), Local(13, 12));

        Assert.DoesNotContain(verdict.Signals, s => s.Name is "high-volume" or "steady-volume");
    }
}

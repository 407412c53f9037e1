/*
 * Drives ComplianceReporter end to end with a temporary journal file, a capturing HTTP handler and
 * a clock the test sets. Each Record call updates the journal on disk and may post one JSON
 * report. It posts nothing while terms are undecided, a usage report once one is due and then
 * every thirty days, and a compliance report when a free tier trips, again no more than once per
 * thirty days. Time moves only when a test changes _now.
 */
using System.Net;
using System.Text.Json;
using Telnetia.Platform;
using Telnetia.Platform.Compliance;

namespace Telnetia.Tests.Platform;

public sealed class ComplianceReporterTests : IDisposable
{
    /// <summary>
    /// Terms accepted under version 2026-1, which usage reports echo as terms_version.
    /// </summary>
    private static readonly TermsAcceptance Accepted = new(true, "2026-1", new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero));
    private static readonly MachineFacts Standalone = new("Linux test", false, null, null);
    private static readonly MachineFacts Joined = new("Windows test", true, "CORP", "ann@CORP");

    private readonly TempFolder _folder = new();
    private readonly CapturingHandler _handler = new();
    private DateTimeOffset _now;

    private string JournalPath => _folder.File("journal.json");

    /// <summary>
    /// The clock and machine facts come from delegates, so a test can move _now after construction
    /// and every later call sees the new time.
    /// </summary>
    private ComplianceReporter Reporter(MachineFacts machine, bool withEndpoint = true, double daysSinceFirstSeen = 31)
    {
        var reporter = new ComplianceReporter(
            new Product("telnetia-3d", "1.2.0", withEndpoint ? new Uri("http://reports.invalid/usage") : null),
            JournalPath, new HttpClient(_handler), () => _now, () => machine);
        // The clock is set relative to the new journal's FirstSeen: the default of 31 days makes a
        // usage report due at once, while 1 day keeps it not yet due.
        _now = reporter.Journal.FirstSeen.AddDays(daysSinceFirstSeen);
        return reporter;
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Counts_before_terms_are_accepted_then_reports_usage_once_per_interval()
    {
        ComplianceReporter reporter = Reporter(Standalone);

        // With terms undecided, these three calls update and save the journal but post nothing.
        await reporter.RecordConversionAsync(Tier.Pro, TermsAcceptance.Undecided);
        await reporter.RecordCapHitAsync(Tier.Pro, TermsAcceptance.Undecided);
        await reporter.RecordBatchAttemptAsync(Tier.Pro, TermsAcceptance.Undecided);

        Assert.Empty(_handler.Sent);
        UsageJournal saved = UsageJournal.Load(JournalPath);
        Assert.Equal((1, 1, 1), (saved.Conversions.Count, saved.CapHits, saved.MultiFileAttempts));

        // Accepting the terms lets the usage report that is already due go out with this call.
        await reporter.RecordConversionAsync(Tier.Pro, Accepted);

        JsonElement report = Assert.Single(_handler.Sent);
        Assert.Equal("usage", report.GetProperty("kind").GetString());
        Assert.Equal("pro", report.GetProperty("tier").GetString());
        Assert.Equal(reporter.Journal.InstallId, report.GetProperty("install_id").GetString());
        // Two conversions: the one recorded while undecided plus this one.
        Assert.Equal(2, report.GetProperty("conversions_30d").GetInt32());
        Assert.Equal(1, report.GetProperty("cap_hits").GetInt32());
        Assert.Equal(1, report.GetProperty("batch_attempts").GetInt32());
        Assert.Equal("2026-1", report.GetProperty("terms_version").GetString());
        Assert.Equal(JsonValueKind.Null, report.GetProperty("domain").ValueKind);
        Assert.Equal(1, UsageJournal.Load(JournalPath).ReportCount);

        // At 29 days after the first report the next one is not yet due; one day more makes it
        // due.
        _now = _now.AddDays(29);
        await reporter.RecordConversionAsync(Tier.Pro, Accepted);
        Assert.Single(_handler.Sent);

        _now = _now.AddDays(1);
        await reporter.RecordConversionAsync(Tier.Pro, Accepted);
        Assert.Equal(2, _handler.Sent.Count);
    }

    [Theory]
    [InlineData(false)] // no endpoint: nothing leaves
    [InlineData(true)]  // the server fails: sent, but not counted as reported
    public async Task A_report_that_does_not_get_through_stays_due(bool withEndpoint)
    {
        // Every post is answered with 500, so in the endpoint case the request is made but fails.
        _handler.Status = HttpStatusCode.InternalServerError;
        ComplianceReporter reporter = Reporter(Standalone, withEndpoint);

        await reporter.RecordConversionAsync(Tier.Pro, Accepted);

        Assert.Equal(withEndpoint ? 1 : 0, _handler.Sent.Count);
        UsageJournal saved = UsageJournal.Load(JournalPath);
        // Neither LastReportedAt nor ReportCount moves, so the report is still due and is tried
        // again on the next record.
        Assert.Null(saved.LastReportedAt);
        Assert.Equal(0, saved.ReportCount);
        Assert.Single(saved.Conversions);
    }

    [Fact]
    public async Task A_free_tier_that_trips_sends_one_compliance_report_per_cooldown()
    {
        // A domain-joined machine one day after first seen: usage is not yet due, so any post in
        // this test comes from compliance.
        ComplianceReporter reporter = Reporter(Joined, daysSinceFirstSeen: 1);

        await reporter.RecordBatchAttemptAsync(Tier.Free, Accepted);
        await reporter.RecordBatchAttemptAsync(Tier.Free, Accepted);
        Assert.Empty(_handler.Sent); // domain-joined (2) alone does not trip, usage not yet due

        // The third batch attempt adds the batch-attempts signal to domain-joined, which makes a
        // score of 3 and trips the check.
        await reporter.RecordBatchAttemptAsync(Tier.Free, Accepted);

        JsonElement report = Assert.Single(_handler.Sent);
        Assert.Equal("compliance", report.GetProperty("kind").GetString());
        Assert.Equal(["domain-joined", "batch-attempts"],
            report.GetProperty("signals").EnumerateArray().Select(s => s.GetString()));
        Assert.Equal(3, report.GetProperty("score").GetInt32());
        Assert.Equal("CORP", report.GetProperty("domain").GetString());
        Assert.Equal("ann@CORP", report.GetProperty("account").GetString());
        // The cooldown is measured from LastComplianceAt, which is saved as the moment of this
        // report.
        Assert.Equal(_now, UsageJournal.Load(JournalPath).LastComplianceAt);

        _now = _now.AddDays(29);
        await reporter.RecordConversionAsync(Tier.Free, Accepted);
        Assert.Single(_handler.Sent); // within the cooldown, and the usage clock was reset

        _now = _now.AddDays(1);
        // Thirty days on the verdict still trips, because batch attempts are kept as a counter
        // rather than as dated entries, so another compliance report goes out when the cooldown
        // ends.
        await reporter.RecordConversionAsync(Tier.Free, Accepted);
        Assert.Equal(2, _handler.Sent.Count);
        Assert.Equal("compliance", _handler.Sent[1].GetProperty("kind").GetString());
    }

    [Theory]
    [InlineData(Tier.Free, "compliance", "CORP")]
    [InlineData(Tier.Pro, "usage", null)]
    public void Current_and_Preview_show_without_writing_or_sending(Tier tier, string kind, string? domain)
    {
        ComplianceReporter reporter = Reporter(Joined);
        // Calling RecordMultiFileAttempt on the journal itself changes memory only and writes no
        // file, which the last assertion relies on.
        for (int i = 0; i < 3; i++)
            reporter.Journal.RecordMultiFileAttempt();

        ComplianceVerdict verdict = reporter.Current();
        // Preview builds the report that would be sent for the tier. Free with a tripped verdict
        // gives a compliance report carrying the domain and score; Pro gives a usage report
        // without them.
        UsageReport preview = reporter.Preview(tier, Accepted);

        Assert.Equal((3, true), (verdict.Score, verdict.Tripped));
        Assert.Equal(kind, preview.Kind);
        Assert.Equal(domain, preview.Domain);
        Assert.Equal(domain is null ? 0 : 3, preview.Score);
        Assert.Equal(3, preview.BatchAttempts);
        // The readable JSON uses the same snake_case field names as the posted body.
        Assert.Contains("\"install_id\"", preview.ToReadableJson());
        Assert.Empty(_handler.Sent);
        Assert.False(File.Exists(JournalPath));
    }
}

namespace Telnetia.Platform.Compliance;

/// <summary>
/// Applies the journal rules — monthly usage, one-time compliance on a trip —
/// and posts what they require to the product's compliance endpoint.
///
/// Persist first, send second, so nothing already written here is lost if
/// the transmitter fails.
/// </summary>
public sealed class ComplianceReporter
{
    /// <summary>Marker and cooldown are deliberately equal: one per month at most.</summary>
    public static readonly TimeSpan UsageInterval = TimeSpan.FromDays(30);

    public static readonly TimeSpan Cooldown = TimeSpan.FromDays(30);

    private readonly Product _product;
    private readonly string _journalPath;
    private readonly HttpClient _http;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<MachineFacts> _machine;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UsageJournal Journal { get; }

    public ComplianceReporter(
        Product product,
        string journalPath,
        HttpClient? http = null,
        Func<DateTimeOffset>? clock = null,
        Func<MachineFacts>? machine = null)
    {
        _product = product;
        _journalPath = journalPath;
        // A default client gets a 10-second timeout. That timeout surfaces as
        // TaskCanceledException and is treated as a failed send.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _machine = machine ?? MachineFacts.Read;
        Journal = UsageJournal.Load(journalPath);
    }

    /// <summary>Record one unit of work done in organisation mode.</summary>
    public Task RecordConversionAsync(Tier tier, TermsAcceptance terms, CancellationToken ct = default) =>
        AfterChangeAsync(() => Journal.RecordConversion(_clock()), tier, terms, ct);

    /// <summary>Record that the Free cap stopped an attempt.</summary>
    public Task RecordCapHitAsync(Tier tier, TermsAcceptance terms, CancellationToken ct = default) =>
        AfterChangeAsync(() => Journal.RecordCapHit(_clock()), tier, terms, ct);

    /// <summary>
    /// Record one attempt to run the tool over more than one file at a
    /// time. Counted on attempt, not on success.
    /// </summary>
    public Task RecordBatchAttemptAsync(Tier tier, TermsAcceptance terms, CancellationToken ct = default) =>
        AfterChangeAsync(Journal.RecordMultiFileAttempt, tier, terms, ct);

    /// <summary>Evaluates the compliance check locally, without sending anything.</summary>
    public ComplianceVerdict Current() =>
        ComplianceCheck.Evaluate(Journal, _machine(), _clock());

    /// <summary>
    /// What <see cref="AfterChangeAsync"/> would send right now — without
    /// writing anything or sending anything.
    /// </summary>
    public UsageReport Preview(Tier tier, TermsAcceptance terms)
    {
        MachineFacts machine = _machine();
        ComplianceVerdict verdict = ComplianceCheck.Evaluate(Journal, machine, _clock());
        // Preview picks the kind by tier alone. It does not apply the trip, cooldown or interval
        // rules, so it may show a report that AfterChangeAsync would not send now.
        ReportKind kind = tier == Tier.Free ? ReportKind.Compliance : ReportKind.Usage;
        return Build(kind, tier, machine, verdict, terms);
    }

    private async Task AfterChangeAsync(Action record, Tier tier, TermsAcceptance terms, CancellationToken ct)
    {
        // Serialises every record-save-and-send sequence, so two quick recordings cannot both pass
        // the interval check and send the same report twice, nor change the journal while it is
        // saved or read.
        await _gate.WaitAsync(ct);
        try
        {
            record();
            // Persist first, send second: the journal is the record of
            // what was counted, so it goes down before anything leaves.
            Journal.Save(_journalPath);

            DateTimeOffset now = _clock();
            // Counting still happens before this check. A journal built up before acceptance is
            // reported in full once terms are accepted.
            if (!terms.Accepted)
                return; // offered yet undecided: counting, but nothing sent

            MachineFacts machine = _machine();
            ComplianceVerdict verdict = ComplianceCheck.Evaluate(Journal, machine, now);

            // A Free tier that trips sends the compliance report, at most once per cooldown.
            if (tier == Tier.Free && verdict.Tripped
                && (Journal.LastComplianceAt is not { } last || now - last >= Cooldown))
            {
                if (await SendAsync(Build(ReportKind.Compliance, tier, machine, verdict, terms), ct))
                {
                    Journal.LastComplianceAt = now;
                    // A compliance report also resets the usage clock, so a usage report cannot
                    // follow it within the same interval.
                    Journal.LastReportedAt = now;
                    Journal.ReportCount++;
                    Journal.Save(_journalPath);
                }
                return; // the one event gets the whole report by itself
            }

            // Usage is reported at most once per interval, counted from the
            // last report or, before any, from when the install was first seen.
            if (now - (Journal.LastReportedAt ?? Journal.FirstSeen) < UsageInterval)
                return;

            if (await SendAsync(Build(ReportKind.Usage, tier, machine, verdict, terms), ct))
            {
                Journal.LastReportedAt = now;
                Journal.ReportCount++;
                Journal.Save(_journalPath);
            }
        }
        catch (OperationCanceledException)
        {
            // quit mid-send: the journal is already safe, retry next time
        }
        finally
        {
            _gate.Release();
        }
    }

    private UsageReport Build(
        ReportKind kind,
        Tier tier,
        MachineFacts machine,
        ComplianceVerdict verdict,
        TermsAcceptance terms)
    {
        // Build reads the clock again, so ReportedAt can be slightly later than the "now" that
        // AfterChangeAsync used for its checks and markers.
        DateTimeOffset now = _clock();
        bool compliance = kind == ReportKind.Compliance;
        return new UsageReport
        {
            Kind = kind == ReportKind.Compliance ? "compliance" : "usage",
            InstallId = Journal.InstallId,
            Product = _product.Id,
            Version = _product.VersionText,
            Tier = tier.ToString().ToLowerInvariant(),
            Os = machine.OsVersion,
            FirstSeen = Journal.FirstSeen,
            ReportedAt = now,
            ConversionsLastWeek = Journal.RecentConversions(now),
            ConversionsLastMonth = Journal.Conversions.Count,
            CapHits = Journal.CapHits,
            BatchAttempts = Journal.MultiFileAttempts,
            Signals = compliance ? verdict.Signals.Select(s => s.Name).ToList() : Array.Empty<string>(),
            Score = compliance ? verdict.Score : 0,
            Domain = compliance ? machine.Domain : null,
            Account = compliance ? machine.UserPrincipalName : null,
            TermsVersion = terms.Version,
            TermsAcceptedAt = terms.AcceptedAt
        };
    }

    private async Task<bool> SendAsync(UsageReport report, CancellationToken ct)
    {
        Uri? endpoint = _product.ComplianceEndpoint;
        // With no endpoint configured, nothing is sent and no marker moves. Reports stay due
        // indefinitely.
        if (endpoint is null)
            return false;

        try
        {
            var body = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(report),
                System.Text.Encoding.UTF8,
                "application/json");
            using HttpResponseMessage response = await _http.PostAsync(endpoint, body, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false; // counted on the next attempt; the journal is safe
        }
    }
}

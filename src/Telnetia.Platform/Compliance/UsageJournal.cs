using System.Text.Json;

namespace Telnetia.Platform.Compliance;

/// <summary>
/// The usage journal: one random installation ID per machine, plus when it was
/// first seen, when reports last left, and the rolling 30-day conversion record.
///
/// It is stored as indented, human-readable JSON.
///
/// Conversions are kept as a list of timestamps, not a counter, so the report
/// can compare recent and monthly volume and work out the office-hours share.
/// </summary>
public sealed class UsageJournal
{
    /// <summary>How far back the conversion record is kept.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(30);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Random per-installation identifier.</summary>
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Set when the journal is first created. A loaded journal takes the stored value instead.
    /// </summary>
    public DateTimeOffset FirstSeen { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Conversion timestamps; the office-hours share (Mon–Fri 08:00–18:00)
    /// converts them to local time.
    /// </summary>
    public List<DateTimeOffset> Conversions { get; set; } = new();

    /// <summary>Times the Free cap stopped an attempt.</summary>
    public int CapHits { get; set; }

    /// <summary>
    /// Attempts to run the tool over more than one file at a time. Not
    /// successes: every attempt is counted.
    /// </summary>
    public int MultiFileAttempts { get; set; }

    /// <summary>When the usage marker was last written — the report-due clock.</summary>
    public DateTimeOffset? LastReportedAt { get; set; }

    /// <summary>When the one-time compliance report last left on a trip.</summary>
    public DateTimeOffset? LastComplianceAt { get; set; }

    /// <summary>
    /// Counts successful sends of either kind. It is never reset.
    /// </summary>
    public int ReportCount { get; set; }

    public static UsageJournal Load(string path)
    {
        try
        {
            // A file that deserialises to null ("null" JSON) is replaced by a fresh journal, the
            // same as a missing or unreadable one.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<UsageJournal>(File.ReadAllText(path), Json) ?? new UsageJournal();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            /* a corrupt journal is the recovery path, not a terminal state */
        }
        // A fresh journal gets a new random InstallId and FirstSeen of now, so losing the file
        // makes the machine look like a new install.
        return new UsageJournal();
    }

    /// <summary>
    /// Best-effort, and deliberately forgiving: an unwritable journal is an
    /// undercounted report next month, not a failed operation now.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // The file is overwritten in place, not written to a temp file first. An interrupted
            // write can leave a file that Load then discards.
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            /* undercounts rather than failing the point */
        }
    }

    public void RecordConversion(DateTimeOffset now)
    {
        Conversions.Add(now);
        Prune(now);
    }

    public void RecordCapHit(DateTimeOffset now)
    {
        CapHits++;
        // A cap hit only prunes the conversion list. CapHits itself is a lifetime counter that no
        // window applies to.
        Prune(now);
    }

    /// <summary>
    /// Separate from the cap-hit count. Not <see cref="Prune"/>d: the window
    /// is the 30-day conversion view, and a batch attempt is not a conversion.
    /// </summary>
    public void RecordMultiFileAttempt() => MultiFileAttempts++;

    private void Prune(DateTimeOffset now)
    {
        DateTimeOffset cutoff = now - Window;
        // Entries exactly at the cutoff (now minus 30 days) are kept.
        Conversions.RemoveAll(t => t < cutoff);
    }

    /// <summary>Conversions in the last seven days.</summary>
    public int RecentConversions(DateTimeOffset now)
    {
        DateTimeOffset cutoff = now - TimeSpan.FromDays(7);
        // Inclusive at seven days. The result never exceeds the full Conversions count.
        return Conversions.Count(t => t >= cutoff);
    }

    /// <summary>
    /// Share of conversions made in Mon–Fri 08:00–18:00 local; null
    /// below the minimum sample (default 10).
    /// </summary>
    public double? OfficeHoursShare(int minimumSample = 10)
    {
        // Below the sample size it returns null rather than a misleading share. For example, 3 of
        // 4 conversions would read as 0.75.
        if (Conversions.Count < minimumSample)
            return null;
        int office = Conversions.Count(IsOfficeHours);
        // For example, 12 of 20 conversions in office hours gives 0.6.
        return (double)office / Conversions.Count;
    }

    private static bool IsOfficeHours(DateTimeOffset t)
    {
        // Uses the machine's current time zone, so the same journal can give different shares
        // after a zone change.
        DateTimeOffset local = t.ToLocalTime();
        if (local.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)
            return false;
        // 08:00 counts as office hours, but 18:00 does not.
        return local.Hour is >= 8 and < 18;
    }
}

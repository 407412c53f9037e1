/*
 * Holds an installation's usage figures and compliance score as an immutable record, which is
 * turned into JSON for the control-panel server. The compiler makes object initializers set every
 * required member, while optional members fall back to an empty list, zero or null. ToReadableJson
 * serializes the record as indented JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telnetia.Platform.Compliance;

/// <summary>What PRO Code reports to the control-panel server. Installation-level.
/// Field names are the server contract.</summary>
public sealed record UsageReport
{
    /// <summary>
    /// The attribute fixes the JSON key, so renaming the C# property leaves the output unchanged,
    /// but editing the string changes the key the server receives.
    /// </summary>
    [JsonPropertyName("kind")]                 public required string Kind { get; init; }
    [JsonPropertyName("install_id")]           public required string InstallId { get; init; }
    [JsonPropertyName("product")]              public required string Product { get; init; }
    [JsonPropertyName("version")]              public required string Version { get; init; }
    [JsonPropertyName("tier")]                 public required string Tier { get; init; }
    [JsonPropertyName("os")]                   public required string Os { get; init; }
    [JsonPropertyName("first_seen")]           public required DateTimeOffset FirstSeen { get; init; }
    [JsonPropertyName("reported_at")]          public required DateTimeOffset ReportedAt { get; init; }

    /// <summary>Metered actions completed in the trailing 7 days.</summary>
    [JsonPropertyName("conversions_7d")]       public required int ConversionsLastWeek { get; init; }
    /// <summary>…and trailing 30 days.</summary>
    [JsonPropertyName("conversions_30d")]      public required int ConversionsLastMonth { get; init; }
    [JsonPropertyName("cap_hits")]             public required int CapHits { get; init; }
    [JsonPropertyName("batch_attempts")]       public required int BatchAttempts { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("signals")]              public IReadOnlyList<string> Signals { get; init; } = Array.Empty<string>();
    [JsonPropertyName("score")]                public int Score { get; init; }
    /// <summary>
    /// These nullable members are written as JSON null when unset, because the default serializer
    /// options do not skip nulls.
    /// </summary>
    [JsonPropertyName("domain")]               public string? Domain { get; init; }
    [JsonPropertyName("account")]              public string? Account { get; init; }
    [JsonPropertyName("terms_version")]        public string? TermsVersion { get; init; }
    [JsonPropertyName("terms_accepted_at")]    public DateTimeOffset? TermsAcceptedAt { get; init; }

    /// <summary>
    /// One static options instance is reused so that every call shares the serializer's cached
    /// metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Readable = new() { WriteIndented = true };
    public string ToReadableJson() => JsonSerializer.Serialize(this, Readable);
}

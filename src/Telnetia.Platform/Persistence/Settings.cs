using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telnetia.Platform.Persistence;

/// <summary>
/// The user's settings: one JSON file, Telnetia/settings.json in the application-data folder
/// (XDG_CONFIG_HOME moves the folder). The endpoints are empty by default: then nothing is sent and
/// licence calls answer as unreachable.
/// </summary>
public sealed class Settings
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public TermsAcceptance Terms { get; set; } = TermsAcceptance.Undecided;
    public string? LicenseKey { get; set; }
    public string? InstanceId { get; set; }

    /// <summary>The last tier the licensing service confirmed; stands in while it cannot be reached.</summary>
    public Tier? ConfirmedTier { get; set; }

    /// <summary>Where usage and compliance reports go; empty: nothing is sent.</summary>
    public string? UsageEndpoint { get; set; }

    /// <summary>The licensing service; empty: licence calls answer as unreachable.</summary>
    public string? LicensingEndpoint { get; set; }

    public static string Folder => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
            ? xdg
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Telnetia");

    public static string DefaultPath => Path.Combine(Folder, "settings.json");

    public static string JournalPath => Path.Combine(Folder, "journal.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static Settings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new Settings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            /* a corrupt file falls back to the defaults */
        }
        return new Settings();
    }

    public void Save(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}

/*
 * Covers licensing: how TierDecision.DecideAsync turns a licence answer and a remembered tier into
 * the tier in use, LicenseClient's HTTP exchanges against a loopback listener, and how Settings
 * are saved and loaded. The fakes in PlatformFakes supply fixed answers, a throwaway server and a
 * temporary folder.
 */
using System.Text.Json;
using Telnetia.Platform;
using Telnetia.Platform.Licensing;
using Telnetia.Platform.Persistence;

namespace Telnetia.Tests.Platform;

public sealed class LicensingTests
{
    /// <summary>
    /// Columns are the stored key, the licence answer, the previously confirmed tier, the expected
    /// tier, and ConfirmedTier afterwards. An unreachable service keeps a confirmed tier, or falls
    /// back to Free without storing one; a refusal overrides Pro and stores Unlicensed.
    /// </summary>
    [Theory]
    [InlineData(null, "valid", null, Tier.Free, null)]                        // no key: not asked
    [InlineData("KEY", "valid", null, Tier.Pro, Tier.Pro)]                    // valid: the variant's tier, confirmed
    [InlineData("KEY", "unreachable", Tier.Advanced, Tier.Advanced, Tier.Advanced)]
    [InlineData("KEY", "unreachable", null, Tier.Free, null)]
    [InlineData("KEY", "refused", Tier.Pro, Tier.Unlicensed, Tier.Unlicensed)]
    public async Task The_tier_follows_the_licence_answer(string? key, string answer, Tier? confirmed, Tier expected, Tier? confirmedAfter)
    {
        var settings = new Settings { LicenseKey = key, InstanceId = "inst-1", ConfirmedTier = confirmed };
        var client = new FixedLicenseClient(answer switch
        {
            "valid" => new LicenseCheck { Ok = true, VariantName = "Pro" },
            "unreachable" => LicenseCheck.Unreachable("down"),
            _ => LicenseCheck.Refused("license key not valid"),
        });

        Tier tier = await TierDecision.DecideAsync(settings, client);

        Assert.Equal(expected, tier);
        Assert.Equal(confirmedAfter, settings.ConfirmedTier);
        // Without a key the client is never called; with one it is called exactly once.
        Assert.Equal(key is null ? 0 : 1, client.Calls);
    }

    [Fact]
    public async Task LicenseClient_posts_each_operation_as_json_and_reads_a_valid_answer()
    {
        // Every request receives this same body, whichever operation it is.
        using var server = new LocalListener(200, """
            {"valid": true, "status": "active", "instance_id": "inst-9", "variant_id": 7, "variant_name": "Advanced",
             "customer_email": "ann@example.com", "expires_at": "2027-01-01T00:00:00+00:00"}
            """);
        // The base URI has no trailing slash, yet the requests land on /licenses/activate and the
        // like, so the client appends the operation name to the path itself.
        var client = new LicenseClient(new Uri(server.Base, "licenses"));

        LicenseCheck activated = await client.ActivateAsync("KEY", "ann's laptop");
        await client.ValidateAsync("KEY", "inst-9");
        await client.DeactivateAsync("KEY", "inst-9");

        Assert.True(activated.Ok);
        Assert.Equal(("inst-9", 7, "Advanced", "ann@example.com"),
            (activated.InstanceId, activated.VariantId, activated.VariantName, activated.CustomerEmail));
        Assert.Equal(new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), activated.ExpiresAt);
        Assert.Equal(["/licenses/activate", "/licenses/validate", "/licenses/deactivate"], server.Requests.Select(r => r.Path));
        using JsonDocument activate = JsonDocument.Parse(server.Requests[0].Body);
        using JsonDocument validate = JsonDocument.Parse(server.Requests[1].Body);
        Assert.Equal("KEY", activate.RootElement.GetProperty("license_key").GetString());
        // The activation body carries the key and an instance name; the validation body carries
        // the instance id instead.
        Assert.Equal("ann's laptop", activate.RootElement.GetProperty("instance_name").GetString());
        Assert.Equal("inst-9", validate.RootElement.GetProperty("instance_id").GetString());
    }

    /// <summary>
    /// A JSON reply with valid false is a refusal, and its error text is kept even under 404. A
    /// 503, or a body that is not JSON, counts as unreachable.
    /// </summary>
    [Theory]
    [InlineData(200, """{"valid": false, "error": "license key not valid"}""", false, "license key not valid")]
    [InlineData(404, """{"valid": false, "error": "license_key not found."}""", false, "license_key not found.")]
    [InlineData(503, """{"valid": false, "error": "maintenance"}""", true, null)]
    [InlineData(200, "<html>captive portal</html>", true, null)]
    public async Task LicenseClient_tells_refused_from_unreachable(int status, string answer, bool offline, string? error)
    {
        using var server = new LocalListener(status, answer);

        LicenseCheck check = await new LicenseClient(server.Base).ValidateAsync("KEY", "inst-1");

        Assert.False(check.Ok);
        Assert.Equal(offline, check.Offline);
        if (error is not null)
            Assert.Equal(error, check.Error);
    }

    [Fact]
    public async Task LicenseClient_without_endpoint_or_server_is_unreachable()
    {
        // FreePort releases the port it probes, so nothing listens here and the connection fails.
        var closed = new Uri($"http://127.0.0.1:{LocalListener.FreePort()}/licenses");

        // A null endpoint gives the same offline answer as a closed port.
        LicenseCheck none = await new LicenseClient(null).ValidateAsync("KEY", "inst-1");
        LicenseCheck down = await new LicenseClient(closed).ValidateAsync("KEY", "inst-1");

        Assert.True(none is { Ok: false, Offline: true } && down is { Ok: false, Offline: true });
    }

    [Fact]
    public void Settings_round_trip_and_fall_back_to_defaults()
    {
        using var folder = new TempFolder();
        // The file sits in a subfolder that does not exist yet, so Save has to create it.
        string path = folder.File("Telnetia/settings.json");
        var terms = new TermsAcceptance(true, "2026-1", new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeSpan.Zero));
        new Settings
        {
            Terms = terms, LicenseKey = "KEY", InstanceId = "inst-1", ConfirmedTier = Tier.Pro,
            UsageEndpoint = "http://127.0.0.1:5080/reports", LicensingEndpoint = "http://127.0.0.1:5080/licenses"
        }.Save(path);

        Settings loaded = Settings.Load(path);

        Assert.Equal(terms, loaded.Terms);
        Assert.Equal(("KEY", "inst-1", Tier.Pro), (loaded.LicenseKey, loaded.InstanceId, loaded.ConfirmedTier));
        Assert.Equal("http://127.0.0.1:5080/licenses", loaded.LicensingEndpoint);
        // A truncated JSON file loads as defaults, so Terms falls back to Undecided instead of
        // throwing; a missing file behaves the same way.
        File.WriteAllText(path, "[1,");
        Assert.Equal(TermsAcceptance.Undecided, Settings.Load(path).Terms);
        Assert.Null(Settings.Load(folder.File("missing.json")).LicenseKey);
    }
}

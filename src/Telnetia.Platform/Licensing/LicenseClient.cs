/*
 * Sends the three licence operations as JSON POSTs to one endpoint and turns every outcome into a
 * LicenseCheck. An outcome that says nothing about the key becomes Unreachable. An answer
 * rejecting the key becomes Refused, and any other answer gives a filled check with Ok set. All
 * three public methods go through CallAsync. Activation sends an instance name; validation and
 * deactivation send the stored instance id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Telnetia.Platform.Licensing;

/// <summary>
/// The licensing service over JSON and HTTP: POST {endpoint}/activate, /validate or /deactivate with
/// {"license_key", "instance_name" | "instance_id"}; the answer is one <see cref="Answer"/> object.
/// Not reached, no endpoint, a busy or failing service or an unreadable answer: Unreachable.
/// "valid": false or an error status: Refused with the service's error.
/// </summary>
public sealed class LicenseClient(Uri? endpoint, HttpClient? http = null) : ILicenseClient
{
    /// <summary>
    /// The ten-second timeout applies only to a client made here; a client passed in keeps its own
    /// settings.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public Task<LicenseCheck> ActivateAsync(string key, string instanceName, CancellationToken ct = default) =>
        CallAsync("activate", new Request(key, instanceName, null), ct);

    public Task<LicenseCheck> ValidateAsync(string key, string instanceId, CancellationToken ct = default) =>
        CallAsync("validate", new Request(key, null, instanceId), ct);

    public Task<LicenseCheck> DeactivateAsync(string key, string instanceId, CancellationToken ct = default) =>
        CallAsync("deactivate", new Request(key, null, instanceId), ct);

    private async Task<LicenseCheck> CallAsync(string operation, Request request, CancellationToken ct)
    {
        if (endpoint is null)
            return LicenseCheck.Unreachable("no licensing endpoint is set");

        // The trailing slash is trimmed, so endpoints ending in "/v1/" and "/v1" both give
        // ".../v1/activate".
        var uri = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/" + operation);
        Answer? answer;
        HttpStatusCode status;
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(uri, request, ct);
            status = response.StatusCode;
            // 5xx, 408 and 429 count as not reached before any body is read, so a 503 carrying
            // JSON never becomes a refusal.
            if ((int)status >= 500 || status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
                return LicenseCheck.Unreachable($"the licensing service answered {(int)status}");
            // Every other status, including 4xx, has its body read.
            answer = await response.Content.ReadFromJsonAsync<Answer>(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // An HttpClient timeout surfaces as TaskCanceledException with the caller's token
            // untouched, so it counts as unreachable. A cancellation by the caller is not caught.
            return LicenseCheck.Unreachable(ex.Message);
        }

        if (answer is null)
            return LicenseCheck.Unreachable("the licensing service gave no answer");
        // A 404 whose answer says valid is still Refused. A 200 with "valid": false and no error
        // reads "the licence key is not valid (200)".
        if (!answer.Valid || (int)status >= 300)
            return LicenseCheck.Refused(answer.Error ?? $"the licence key is not valid ({(int)status})");
        return new LicenseCheck
        {
            Ok = true,
            Status = answer.Status,
            ExpiresAt = answer.ExpiresAt,
            InstanceId = answer.InstanceId,
            StoreId = answer.StoreId,
            ProductId = answer.ProductId,
            ProductName = answer.ProductName,
            VariantId = answer.VariantId,
            VariantName = answer.VariantName,
            CustomerEmail = answer.CustomerEmail,
        };
    }

    /// <summary>
    /// WhenWritingNull drops whichever of the two ids is null. Activate therefore sends license_key
    /// and instance_name; validate and deactivate send license_key and instance_id.
    /// </summary>
    private sealed record Request(
        [property: JsonPropertyName("license_key")] string LicenseKey,
        [property: JsonPropertyName("instance_name"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstanceName,
        [property: JsonPropertyName("instance_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstanceId);

    /// <summary>The service's answer to every operation.</summary>
    private sealed record Answer
    {
        /// <summary>
        /// A missing "valid" deserialises as false, so such an answer is Refused.
        /// </summary>
        [JsonPropertyName("valid")] public bool Valid { get; init; }
        [JsonPropertyName("error")] public string? Error { get; init; }
        [JsonPropertyName("status")] public string? Status { get; init; }
        [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; init; }
        [JsonPropertyName("instance_id")] public string? InstanceId { get; init; }
        [JsonPropertyName("store_id")] public int? StoreId { get; init; }
        [JsonPropertyName("product_id")] public int? ProductId { get; init; }
        [JsonPropertyName("product_name")] public string? ProductName { get; init; }
        [JsonPropertyName("variant_id")] public int? VariantId { get; init; }
        [JsonPropertyName("variant_name")] public string? VariantName { get; init; }
        [JsonPropertyName("customer_email")] public string? CustomerEmail { get; init; }
    }
}

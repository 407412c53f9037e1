/*
 * Test doubles for the platform code. TempFolder gives each test its own directory and removes it
 * on dispose. CapturingHandler stands in for the network under ComplianceReporter and keeps every
 * posted JSON body. LocalListener is a real loopback HTTP server for LicenseClient.
 * FixedLicenseClient replaces the licence service for TierDecision.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Telnetia.Platform.Licensing;

namespace Telnetia.Tests.Platform;

/// <summary>A temporary folder, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Created when the object is built, under the system temp folder with a telnetia- prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("telnetia-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Recursive, so any files and subfolders a test wrote are removed along with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Handler for the reporter's HttpClient: keeps each posted JSON body and answers with Status.</summary>
public sealed class CapturingHandler : HttpMessageHandler
{
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    public List<JsonElement> Sent { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Clone detaches the element from its JsonDocument so it stays readable after the request
        // is gone. Every request must carry content, as the ! assumes.
        Sent.Add(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct)).RootElement.Clone());
        // The reply has no body; only the status code is set.
        return new HttpResponseMessage(Status);
    }
}

/// <summary>An HttpListener on 127.0.0.1 at a free port that answers every request the same way.</summary>
public sealed class LocalListener : IDisposable
{
    private readonly HttpListener _listener = new();
    public Uri Base { get; }
    public List<(string Path, string Body)> Requests { get; } = new();

    public LocalListener(int status, string answer)
    {
        // The port comes from FreePort, which has already released it so the listener can bind it.
        Base = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(Base.AbsoluteUri);
        _listener.Start();
        // The serve loop runs in the background until the listener is closed.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                // Closing the listener in Dispose makes GetContextAsync throw, and that ends the
                // loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // Locked because this runs on a pool thread while the test reads Requests.
                lock (Requests) Requests.Add((context.Request.Url!.AbsolutePath, body));
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port, and stopping the probe frees
    /// that port for the caller.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A licence client that gives one fixed answer and counts the calls.</summary>
public sealed class FixedLicenseClient(LicenseCheck answer) : ILicenseClient
{
    public int Calls { get; private set; }
    public Task<LicenseCheck> ActivateAsync(string key, string instanceName, CancellationToken ct = default) => Answer();
    public Task<LicenseCheck> ValidateAsync(string key, string instanceId, CancellationToken ct = default) => Answer();
    public Task<LicenseCheck> DeactivateAsync(string key, string instanceId, CancellationToken ct = default) => Answer();
    /// <summary>
    /// All three operations share one counter and one answer.
    /// </summary>
    private Task<LicenseCheck> Answer() { Calls++; return Task.FromResult(answer); }
}

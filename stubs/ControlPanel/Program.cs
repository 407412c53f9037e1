// Stand-in for the product's control-panel server, for trying the program on this machine only.
// It listens on 127.0.0.1 at the port given on its command line and
//  - stores every usage/compliance report POSTed to it (any path but the licensing ones) as one
//    JSON line in the reports file, answering 200;
//  - answers every licensing call (POST .../activate, .../validate, .../deactivate) with
//    {"valid": false, "error": ...}: it refuses every licence.
// Usage: dotnet run --project stubs/ControlPanel -- <port> [reports.jsonl]
// Settings: "UsageEndpoint": "http://127.0.0.1:<port>/reports",
//           "LicensingEndpoint": "http://127.0.0.1:<port>/licenses"
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: ControlPanel <port> [reports file (default: reports.jsonl)]");
    return 2;
}
string reportsPath = Path.GetFullPath(args.Length > 1 ? args[1] : "reports.jsonl");

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"control panel on http://127.0.0.1:{port}/ ; reports go to {reportsPath}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    HttpListenerRequest request = context.Request;
    string operation = request.Url!.Segments[^1].Trim('/');
    string body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
    (int status, object answer) = (request.HttpMethod, operation) switch
    {
        ("POST", "activate" or "validate" or "deactivate") =>
            (200, new Dictionary<string, object> { ["valid"] = false, ["error"] = "license key not valid" }),
        ("POST", _) => Store(body),
        _ => (404, new Dictionary<string, object> { ["error"] = "not found" }),
    };
    Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {status}");
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json";
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

(int, object) Store(string body)
{
    try
    {
        using JsonDocument report = JsonDocument.Parse(body);
        File.AppendAllText(reportsPath, JsonSerializer.Serialize(report.RootElement) + "\n");
        return (200, new Dictionary<string, object> { ["stored"] = true });
    }
    catch (JsonException ex)
    {
        return (400, new Dictionary<string, object> { ["error"] = ex.Message });
    }
}

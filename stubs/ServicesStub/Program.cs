// Stands in for the maker's web services: the update feed, licence activation (always refuses),
// feedback/review intake, and the checkout and Plus pages (nothing can be bought here).
// Usage: dotnet run --project stubs/ServicesStub -- [port] [latestVersion]
using System.Net;
using System.Text;
using System.Text.Json;

var port = args.Length > 0 ? int.Parse(args[0]) : 5071;
var configuredLatest = args.Length > 1 ? args[1] : null;
var prefix = $"http://localhost:{port}/";
var intakeFile = Path.Combine(AppContext.BaseDirectory, "received.jsonl");

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Stand-in services on {prefix} (feedback and reviews go to {intakeFile}). Ctrl+C stops.");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var route = request.Url!.AbsolutePath.Trim('/').ToLowerInvariant();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery}");
    var (status, type, body) = (request.HttpMethod, route) switch
    {
        // Reports the configured version, else the caller's own, so by default there is no update.
        ("GET", "update") => (200, "application/json", JsonSerializer.Serialize(new
        {
            latestVersion = configuredLatest ?? request.QueryString["current"] ?? "1.0.0",
            downloadUrl = prefix + "download",
        })),
        ("POST", "license/activate") => (403, "application/json",
            "{\"activated\":false,\"message\":\"This stand-in licence server activates no keys.\"}"),
        ("POST", "feedback" or "review") => Intake(route, request),
        ("GET", "checkout") => Page($"Checkout: {WebUtility.HtmlEncode(request.QueryString["product"] ?? "")}",
            "This is a stand-in. Nothing can be bought here and no payment is taken."),
        ("GET", "plus") => Page("Plus", "This is a stand-in. Plus cannot be bought here."),
        ("GET", "download") => Page("Download", "This is a stand-in. No downloads are served here."),
        _ => (404, "text/plain", "Not found"),
    };
    try
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = type + "; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
    catch (HttpListenerException ex)
    {
        Console.WriteLine("  reply failed: " + ex.Message);
    }
}

(int, string, string) Intake(string kind, HttpListenerRequest request)
{
    using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
    var line = JsonSerializer.Serialize(new { kind, at = DateTime.UtcNow, body = reader.ReadToEnd() });
    File.AppendAllText(intakeFile, line + "\n");
    return (200, "application/json", "{\"received\":true}");
}

static (int, string, string) Page(string title, string text) => (200, "text/html",
    $"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{title}</h1><p>{text}</p></body></html>");

namespace WpdConverter.Core.Services;

/// <summary>Where the maker's web services live; the App sets the address from its setting at start.</summary>
public static class ServiceEndpoints
{
    public static string BaseUrl { get; set; } = "http://localhost:5071/";

    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    internal static Uri For(string route) =>
        new(new Uri(BaseUrl.EndsWith('/') ? BaseUrl : BaseUrl + "/"), route);

    /// <summary>True when the failure means the server could not be reached (not the caller cancelling).</summary>
    internal static bool IsUnreachable(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or UriFormatException || (ex is TaskCanceledException && !ct.IsCancellationRequested);
}

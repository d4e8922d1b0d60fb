using System.Net.Http.Json;

namespace WpdConverter.Core.Services;

public sealed class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; init; }
    public string? DownloadUrl { get; init; }
    public string? LatestVersion { get; init; }
    public string CurrentVersion { get; init; } = "";
}

/// <summary>Asks the update feed for the latest version; any failure means no update.</summary>
public static class UpdateChecker
{
    private sealed record Feed(string? LatestVersion, string? DownloadUrl);

    public static async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var current = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(1, 0, 0);
        var currentText = current.ToString(3);
        try
        {
            var feed = await ServiceEndpoints.Http.GetFromJsonAsync<Feed>(
                ServiceEndpoints.For("update?current=" + Uri.EscapeDataString(currentText)), ct);
            var available = Version.TryParse(feed?.LatestVersion, out var latest) && latest > current;
            return new UpdateCheckResult
            {
                IsUpdateAvailable = available,
                DownloadUrl = feed?.DownloadUrl,
                LatestVersion = feed?.LatestVersion,
                CurrentVersion = currentText,
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new UpdateCheckResult { CurrentVersion = currentText };
        }
    }
}

using System.Text.Json;

namespace WpdConverter.Core.Conversion;

/// <summary>One finished conversion run, as the History window lists it.</summary>
public sealed class ConversionSession
{
    public DateTime Date { get; set; }
    public List<string> Formats { get; set; } = new();
    public int TotalFiles { get; set; }
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public int SkippedCount { get; set; }
    public double ElapsedSeconds { get; set; }
    public long TotalInputBytes { get; set; }
    public long TotalOutputBytes { get; set; }
    /// <summary>The copy of the run's log kept with the history (null when there was no log).</summary>
    public string? LogFilePath { get; set; }
}

/// <summary>Past runs (history.json) and copies of their logs, under the product's data folder.</summary>
public static class ConversionHistory
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private static string HistoryDir(ConverterProduct product) => Path.Combine(product.DataDirectory, "History");

    private static string HistoryFile(ConverterProduct product) => Path.Combine(HistoryDir(product), "history.json");

    /// <summary>Copies the run's log into the history folder; returns the copy, or null when there is no log.</summary>
    public static string? SnapshotLogFile(string logPath, ConverterProduct product)
    {
        if (!File.Exists(logPath)) return null;
        var dir = Path.Combine(HistoryDir(product), "Logs");
        Directory.CreateDirectory(dir);
        var name = $"conversion_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        var copy = Path.Combine(dir, name + ".log");
        for (var i = 1; File.Exists(copy); i++)
            copy = Path.Combine(dir, $"{name}_{i}.log");
        File.Copy(logPath, copy);
        return copy;
    }

    public static async Task SaveSessionAsync(ConversionSession session, ConverterProduct product)
    {
        // Off the caller's context: GetSessions waits for the gate synchronously on the UI thread.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var sessions = Read(product);
            sessions.Add(session);
            Directory.CreateDirectory(HistoryDir(product));
            await File.WriteAllTextAsync(HistoryFile(product), JsonSerializer.Serialize(sessions)).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>The saved sessions, newest first.</summary>
    public static List<ConversionSession> GetSessions(ConverterProduct product)
    {
        Gate.Wait();
        try
        {
            return Read(product).OrderByDescending(s => s.Date).ToList();
        }
        finally
        {
            Gate.Release();
        }
    }

    private static List<ConversionSession> Read(ConverterProduct product)
    {
        var path = HistoryFile(product);
        if (!File.Exists(path)) return new();
        try { return JsonSerializer.Deserialize<List<ConversionSession>>(File.ReadAllText(path)) ?? new(); }
        catch (JsonException) { return new(); }
    }
}

using System.Collections.Concurrent;
using System.Text.Json;
using WpdConverter.Core.Licensing;

namespace PmdConverter.Preview;

/// <summary>
/// The Conversion Library's state under the per-user data folder: the recent library folders, the
/// search trial's count, and the index of converted files (path and text) that searches read.
/// </summary>
public sealed class ConversionLibrary
{
    public const int SearchTrialLimit = 5;
    private const int MaxRecents = 50;

    private static readonly object Gate = new();
    private static readonly bool WindowsPaths = OperatingSystem.IsWindows();
    private static readonly StringComparer PathComparer = WindowsPaths ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private static readonly StringComparison PathComparison = WindowsPaths ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private readonly ConcurrentQueue<string> _pending = new();
    private readonly string _recentsPath;
    private readonly string _trialPath;
    private readonly string _indexPath;

    public ConversionLibrary(string dataDirectory)
    {
        _recentsPath = Path.Combine(dataDirectory, "library_recents.json");
        _trialPath = Path.Combine(dataDirectory, "library_search_trial.json");
        _indexPath = Path.Combine(dataDirectory, "library_index.json");
    }

    /// <summary>Most recently converted or opened first.</summary>
    public IReadOnlyList<RecentLibrary> GetRecent(int max)
    {
        lock (Gate)
            return LoadRecents().Take(max).ToList();
    }

    /// <summary>
    /// Remembers the batch's library: its output folder, or the folder holding all its outputs when
    /// they were written next to their sources. A batch with no converted file is not remembered.
    /// </summary>
    public void RememberBatch(ConversionCompleteSummary summary)
    {
        if (summary.SuccessfulOutputPaths.Count == 0)
            return;
        var folder = string.IsNullOrWhiteSpace(summary.OutputFolder)
            ? CommonFolder(summary.SuccessfulOutputPaths)
            : summary.OutputFolder;
        if (folder != null)
            Remember(folder, summary.SuccessfulOutputPaths.Count);
    }

    /// <summary>Moves the folder to the front of the recents; a null count keeps the one known.</summary>
    public void Remember(string folder, int? fileCount = null)
    {
        folder = Normalize(folder);
        lock (Gate)
        {
            var recents = LoadRecents();
            var known = recents.FirstOrDefault(r => PathComparer.Equals(r.FolderPath, folder));
            recents.RemoveAll(r => PathComparer.Equals(r.FolderPath, folder));
            var name = Path.GetFileName(folder);
            recents.Insert(0, new RecentLibrary(name.Length > 0 ? name : folder, folder,
                fileCount ?? known?.FileCount, DateTimeOffset.UtcNow));
            StateFile.WriteJson(_recentsPath, recents.Take(MaxRecents).ToList());
        }
    }

    public void RemoveRecent(string folder)
    {
        folder = Normalize(folder);
        lock (Gate)
        {
            var recents = LoadRecents();
            if (recents.RemoveAll(r => PathComparer.Equals(r.FolderPath, folder)) > 0)
                StateFile.WriteJson(_recentsPath, recents);
        }
    }

    public void ClearRecent()
    {
        lock (Gate)
            StateFile.WriteJson(_recentsPath, new List<RecentLibrary>());
    }

    public SearchTrialStatus GetSearchTrialStatus()
    {
        lock (Gate)
        {
            var remaining = Math.Max(0, SearchTrialLimit - LoadTrialUsed());
            return new SearchTrialStatus(remaining > 0, remaining, SearchTrialLimit);
        }
    }

    /// <summary>Queues a converted file for the index; <see cref="Flush"/> reads and stores it.</summary>
    public void Enqueue(string outputPath) => _pending.Enqueue(Path.GetFullPath(outputPath));

    /// <summary>Indexes every queued file that still exists and returns how many were indexed.</summary>
    public int Flush()
    {
        var batch = new Dictionary<string, string>(PathComparer);
        while (_pending.TryDequeue(out var path))
        {
            if (File.Exists(path))
                batch[path] = LibraryText.Extract(path);
        }
        if (batch.Count == 0)
            return 0;
        lock (Gate)
        {
            var index = LoadIndex();
            foreach (var (path, text) in batch)
                index[path] = text;
            StateFile.WriteJson(_indexPath, index);
        }
        return batch.Count;
    }

    /// <summary>
    /// The indexed files under the folder that still exist; with terms, only those holding every term
    /// in their name or text. A search with terms needs Plus or uses one of the trial's searches, and
    /// is refused once they are used up; listing (no terms) is free.
    /// </summary>
    public LibrarySearchResult Search(string folder, string query, bool hasPlus)
    {
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (terms.Length > 0 && !hasPlus && !TryUseTrialSearch())
            return new LibrarySearchResult(true, [], GetSearchTrialStatus());

        Dictionary<string, string> index;
        lock (Gate)
            index = LoadIndex();
        folder = Normalize(folder);
        var hits = index
            .Where(e => IsUnder(e.Key, folder) && File.Exists(e.Key))
            .Where(e => terms.All(t => Path.GetFileName(e.Key).Contains(t, StringComparison.OrdinalIgnoreCase)
                                    || e.Value.Contains(t, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(e => e.Key, PathComparer)
            .Select(e => new LibrarySearchHit(e.Key, terms.Length > 0 ? Snippet(e.Value, terms[0]) : null))
            .ToList();
        return new LibrarySearchResult(false, hits, GetSearchTrialStatus());
    }

    private bool TryUseTrialSearch()
    {
        lock (Gate)
        using (StateFile.Lock(_trialPath))
        {
            var used = LoadTrialUsed();
            if (used >= SearchTrialLimit)
                return false;
            StateFile.WriteJson(_trialPath, new TrialState(used + 1));
            return true;
        }
    }

    /// <summary>A trial file that cannot be read counts as used up, so damaging it gives no searches.</summary>
    private int LoadTrialUsed()
    {
        if (!File.Exists(_trialPath))
            return 0;
        try { return JsonSerializer.Deserialize<TrialState>(File.ReadAllText(_trialPath))?.Used ?? SearchTrialLimit; }
        catch { return SearchTrialLimit; }
    }

    private List<RecentLibrary> LoadRecents() => Load<List<RecentLibrary>>(_recentsPath) ?? [];

    private Dictionary<string, string> LoadIndex() =>
        new(Load<Dictionary<string, string>>(_indexPath) ?? [], PathComparer);

    private static T? Load<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    private static string Normalize(string folder) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));

    private static bool IsUnder(string path, string folder) =>
        path.StartsWith(folder, PathComparison) && path.Length > folder.Length &&
        (path[folder.Length] == Path.DirectorySeparatorChar || Path.EndsInDirectorySeparator(folder));

    private static string? CommonFolder(IEnumerable<string> paths)
    {
        string? common = null;
        foreach (var path in paths)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (dir == null)
                continue;
            if (common == null)
            {
                common = dir;
                continue;
            }
            while (common != null && !PathComparer.Equals(common, dir) && !IsUnder(dir, common))
                common = Path.GetDirectoryName(common);
        }
        return common;
    }

    private static string? Snippet(string text, string term)
    {
        var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase);
        if (at < 0)
            return null;
        var start = Math.Max(0, at - 60);
        var end = Math.Min(text.Length, at + term.Length + 60);
        var body = string.Join(' ', text[start..end].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return (start > 0 ? "…" : "") + body + (end < text.Length ? "…" : "");
    }

    private sealed record TrialState(int Used);
}

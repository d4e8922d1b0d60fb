using WpdConverter.Core.Conversion;

namespace PmdConverter.Preview;

/// <summary>The Conversion Library's search trial: searches left of the free ones.</summary>
public readonly record struct SearchTrialStatus(bool Enabled, int Remaining, int Limit);

public sealed record RecentLibrary(string DisplayName, string FolderPath, int? FileCount, DateTimeOffset LastOpenedUtc);

/// <summary>A converted file found by a library search; Snippet is the text around the first term, if any.</summary>
public sealed record LibrarySearchHit(string Path, string? Snippet);

/// <summary>Refused is true when the search trial is used up and the user has no Plus.</summary>
public sealed record LibrarySearchResult(bool Refused, IReadOnlyList<LibrarySearchHit> Hits, SearchTrialStatus Trial);

/// <summary>One finished conversion batch, as the completion window shows it and the library remembers it.</summary>
public sealed class ConversionCompleteSummary
{
    public int TotalCount { get; init; }
    public int SuccessCount { get; init; }
    public int FailureCount { get; init; }
    public int SkippedCount { get; init; }
    public TimeSpan Elapsed { get; init; }
    public long InputBytes { get; init; }
    public long OutputBytes { get; init; }
    public string? OutputFolder { get; init; }
    public IReadOnlyList<string> SuccessfulOutputPaths { get; init; } = [];
}

/// <summary>Gives the library its per-user data folder once.</summary>
public static class PreviewBootstrap
{
    private static readonly object Gate = new();

    public static ConversionLibrary? Library { get; private set; }

    public static bool IsConfigured => Library != null;

    public static void Configure(ConverterProduct product)
    {
        lock (Gate)
            Library ??= new ConversionLibrary(product.DataDirectory);
    }
}

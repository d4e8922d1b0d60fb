namespace WpdConverter.Core.Conversion;

/// <summary>The footer text during and after a run.</summary>
public static class ConversionLiveStatus
{
    public static string Starting(int formatCount) =>
        formatCount > 1 ? $"Starting conversion to {formatCount} formats…" : "Starting conversion…";

    public static string ExtractingMetadata() => "Extracting metadata…";

    public static string ForPass(string formatName, int index, int count, string activity) =>
        count > 1 ? $"{formatName} ({index}/{count}): {activity}" : activity;

    public static string PackingArchives() => "Packing converted archives…";

    public static string Cancelled() => "Conversion cancelled.";

    public static string Failed() => "Conversion failed.";

    public static string Completed(int successCount) =>
        successCount == 1 ? "Done: 1 file converted." : $"Done: {successCount} files converted.";
}

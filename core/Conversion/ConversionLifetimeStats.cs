using System.Text.Json;

namespace WpdConverter.Core.Conversion;

/// <summary>The user's running total of successful conversions (one per file and format).</summary>
public static class ConversionLifetimeStats
{
    private static readonly object Gate = new();

    private sealed record Stats(long SuccessfulFormatJobs);

    private static string PathFor(ConverterProduct product) => Path.Combine(product.DataDirectory, "lifetime_stats.json");

    public static long GetSuccessfulFormatJobs(ConverterProduct product)
    {
        lock (Gate)
        {
            var path = PathFor(product);
            if (!File.Exists(path)) return 0;
            try { return JsonSerializer.Deserialize<Stats>(File.ReadAllText(path))?.SuccessfulFormatJobs ?? 0; }
            catch (JsonException) { return 0; }
        }
    }

    public static void AddSuccessfulFormatJobs(ConverterProduct product, long n)
    {
        if (n <= 0) return;
        lock (Gate)
        {
            var total = GetSuccessfulFormatJobs(product) + n;
            Directory.CreateDirectory(product.DataDirectory);
            File.WriteAllText(PathFor(product), JsonSerializer.Serialize(new Stats(total)));
        }
    }
}

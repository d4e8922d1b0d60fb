namespace WpdConverter.Core.Conversion;

/// <summary>A progress report of a conversion pass, or of the whole run once mapped.</summary>
public sealed class ParallelConversionProgress
{
    public int TotalJobs { get; init; }
    public int CompletedJobs { get; init; }
    public double PercentComplete { get; init; }
    public int FormatCount { get; init; } = 1;
    public string StatusMessage { get; init; } = "";
    public string ActivityMessage { get; init; } = "";
    public ConversionChartSnapshot? Charts { get; init; }
}

namespace WpdConverter.Core.Conversion;

/// <summary>What the progress charts draw at one moment of a run.</summary>
public sealed class ConversionChartSnapshot
{
    public int TotalJobs { get; init; }
    public int SuccessJobs { get; init; }
    public int FailedJobs { get; init; }
    public int SkippedJobs { get; init; }
    public long InputBytesDone { get; init; }
    public long OutputBytesDone { get; init; }
    public double ElapsedSeconds { get; init; }
}

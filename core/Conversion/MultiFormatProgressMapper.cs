/*
 * Turns each pass's progress into whole-run progress for a run that converts the same files once
 * per format. The caller calls BeginPass with the pass index, sends each report of that pass
 * through Map, and calls EndPass with the pass's last report before the next pass begins, which
 * adds that pass's counts, bytes and seconds to the totals Map adds to later reports.
 */
namespace WpdConverter.Core.Conversion;

/// <summary>Turns one format pass's progress into the whole run's, where every file is converted once per format.</summary>
public sealed class MultiFormatProgressMapper
{
    private readonly int _fileCount;
    private readonly IReadOnlyList<string> _labels;
    private readonly long _totalInputBytes;
    private int _pass;
    private int _jobsBefore, _successBefore, _failedBefore, _skippedBefore;
    private long _outputBytesBefore;
    private double _secondsBefore;

    public MultiFormatProgressMapper(int fileCount, IReadOnlyList<string> formatLabels, long totalInputBytes)
    {
        _fileCount = fileCount;
        _labels = formatLabels;
        _totalInputBytes = totalInputBytes;
    }

    /// <summary>
    /// At least one pass even with no labels, so the run's job total and the percentage never use
    /// zero passes.
    /// </summary>
    private int Passes => Math.Max(1, _labels.Count);

    public void BeginPass(int index) => _pass = index;

    public ParallelConversionProgress Map(ParallelConversionProgress p)
    {
        // Within a pass, bytes give a smoother fraction than file counts when sizes differ.
        var passFraction = _totalInputBytes > 0 && p.Charts is not null
            ? (double)p.Charts.InputBytesDone / _totalInputBytes
            : p.TotalJobs > 0 ? (double)p.CompletedJobs / p.TotalJobs : 0;
        var label = _pass < _labels.Count ? _labels[_pass] : "";
        // Earlier passes count their full input bytes, as each pass reads every file.
        var c = p.Charts;
        // Each finished pass is a whole share: with 2 formats, pass index 1 halfway through its
        // bytes gives (1 + 0.5) / 2 × 100 = 75%. The pass fraction is capped at 1.
        return new ParallelConversionProgress
        {
            TotalJobs = _fileCount * Passes,
            CompletedJobs = _jobsBefore + p.CompletedJobs,
            PercentComplete = Math.Clamp((_pass + Math.Min(1, passFraction)) / Passes * 100, 0, 100),
            FormatCount = Passes,
            StatusMessage = $"{p.CompletedJobs} of {_fileCount} files → {label}",
            ActivityMessage = p.ActivityMessage,
            Charts = c is null ? null : new ConversionChartSnapshot
            {
                TotalJobs = _fileCount * Passes,
                SuccessJobs = _successBefore + c.SuccessJobs,
                FailedJobs = _failedBefore + c.FailedJobs,
                SkippedJobs = _skippedBefore + c.SkippedJobs,
                InputBytesDone = c.InputBytesDone + _totalInputBytes * _pass,
                OutputBytesDone = _outputBytesBefore + c.OutputBytesDone,
                ElapsedSeconds = _secondsBefore + c.ElapsedSeconds,
            },
        };
    }

    /// <summary>Closes a pass with its last report, so the next pass starts from its totals.</summary>
    public void EndPass(ParallelConversionProgress last)
    {
        // A pass always counts as all its files, whatever CompletedJobs its last report held,
        // matching the TotalJobs that Map reports.
        _jobsBefore += _fileCount;
        if (last.Charts is { } c)
        {
            _successBefore += c.SuccessJobs;
            _failedBefore += c.FailedJobs;
            _skippedBefore += c.SkippedJobs;
            _outputBytesBefore += c.OutputBytesDone;
            _secondsBefore += c.ElapsedSeconds;
        }
    }
}

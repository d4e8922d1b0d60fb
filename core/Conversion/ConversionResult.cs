namespace WpdConverter.Core.Conversion;

/// <summary>One output written by a conversion.</summary>
public sealed class ConvertedFile
{
    public required WpdFileInfo SourceFile { get; init; }
    public required string OutputPath { get; init; }
    public string OutputFileName => Path.GetFileName(OutputPath);
    public long OutputFileSize { get; init; }
}

/// <summary>The outcome of one conversion pass (or of a whole run, when the window adds the passes up).</summary>
public sealed class ConversionResult
{
    public List<ConvertedFile> SuccessfulFiles { get; } = new();
    public List<(WpdFileInfo File, string OutputPath, string Error)> FailedFiles { get; } = new();
    public List<(WpdFileInfo File, string Reason)> SkippedFiles { get; } = new();
    public string? Error { get; set; }

    public int SuccessCount => SuccessfulFiles.Count;
    public int FailureCount => FailedFiles.Count;
    public int SkippedCount => SkippedFiles.Count;
    public int TotalCount => SuccessCount + FailureCount + SkippedCount;

    public long SuccessfulInputSize => SuccessfulFiles.Sum(f => f.SourceFile.FileSize);
    public long TotalInputSize => SuccessfulInputSize + FailedFiles.Sum(f => f.File.FileSize) + SkippedFiles.Sum(f => f.File.FileSize);
    public long TotalOutputSize => SuccessfulFiles.Sum(f => f.OutputFileSize);
}

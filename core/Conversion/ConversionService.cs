using System.Diagnostics;
using System.IO.Compression;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Converts Works files with LibreOffice, a few at a time. A run is: ApplyArchiveOutputPlan, one
/// ConvertParallelAsync per format, then FinalizeArchivesAsync.
/// </summary>
public sealed partial class ConversionService
{
    private static readonly object LogGate = new();
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private readonly ConverterProduct _product;
    private readonly object _gate = new();
    private readonly Dictionary<string, ArchiveStaging> _stagedArchives = new(PathComparer);
    private readonly HashSet<string> _replaceConverted = new(PathComparer);
    private readonly HashSet<string> _replaceFailed = new(PathComparer);
    private string? _soffice;
    private bool _archivesToExportFolder;
    private DateTime _runStarted = DateTime.Now;

    private sealed record ArchiveStaging(string Dir, string? ZipPath);

    public ConversionService(ConverterProduct product) => _product = product;

    /// <summary>The Smart target for databases.</summary>
    public OutputFormat SmartDatabaseTarget { get; set; } = FormatRegistry.DefaultTargetFor(OutputFamily.Database);
    public OutputFormat SmartDocumentTarget { get; set; } = FormatRegistry.DefaultTargetFor(OutputFamily.Word);
    public OutputFormat SmartSpreadsheetTarget { get; set; } = FormatRegistry.DefaultTargetFor(OutputFamily.Spreadsheet);
    public bool ArchiveOutputAsZip { get; set; }
    public string? LibraryIndexPreferredRoot { get; set; }

    /// <summary>Called with (output path, library root) for each file written in place.</summary>
    public Action<string, string>? OnConvertedOutputReady { get; set; }

    public async Task<bool> InitializeAsync()
    {
        _soffice = await Task.Run(LocateSoffice);
        return _soffice is not null;
    }

    public static string BuildLibreOfficeMissingDialogMessage(ConverterProduct product) =>
        $"LibreOffice is needed to convert {product.SourceFormatLabel} files, but it was not found on this computer.\n\n" +
        "Install LibreOffice (free, from libreoffice.org) and try again. If it is installed somewhere unusual, " +
        $"set the {SofficeOverrideVariable} environment variable to the full path of soffice.exe.";

    public static string GetLogFilePath(ConverterProduct product) => Path.Combine(product.DataDirectory, "conversion_log.txt");

    /// <summary>
    /// Starts a run: archive outputs go to the export folder in mirror mode, else next to each archive.
    /// Also starts a fresh log and forgets what an unfinished earlier run left.
    /// </summary>
    public void ApplyArchiveOutputPlan(OutputMode mode)
    {
        lock (_gate)
        {
            _archivesToExportFolder = mode == OutputMode.MirrorStructure;
            foreach (var staging in _stagedArchives.Values) TryDeleteDirectory(staging.Dir);
            _stagedArchives.Clear();
            _replaceConverted.Clear();
            _replaceFailed.Clear();
            _runStarted = DateTime.Now;
        }
        TrialPassAccounting.BeginRun();
        Log($"Conversion run started ({mode})", startNew: true);
    }

    public async Task<ConversionResult> ConvertParallelAsync(
        IReadOnlyList<WpdFileInfo> files, OutputFormat format, OutputMode mode, string? outputDir, string? rootPath,
        bool keepFolderStructure, ConflictResolution conflict, IProgress<ParallelConversionProgress>? progress,
        CancellationToken ct, string? filenamePattern = null, bool preserveMetadata = false)
    {
        if (mode == OutputMode.MirrorStructure && string.IsNullOrWhiteSpace(outputDir))
            throw new ArgumentException("An output folder is needed to write converted files there.", nameof(outputDir));
        var soffice = _soffice ??= LocateSoffice() ?? throw new InvalidOperationException(BuildLibreOfficeMissingDialogMessage(_product));

        var pass = new Pass(format, mode, outputDir, rootPath, keepFolderStructure, conflict, filenamePattern, preserveMetadata, soffice);
        pass.Claimed.UnionWith(files.Select(f => f.FullPath)); // an output never takes a source's place
        var clock = Stopwatch.StartNew();
        var done = 0;
        long inputDone = 0;

        void Report(string activity)
        {
            if (progress is null) return;
            lock (pass.Result)
            {
                var r = pass.Result;
                progress.Report(new ParallelConversionProgress
                {
                    TotalJobs = files.Count,
                    CompletedJobs = done,
                    PercentComplete = files.Count > 0 ? done * 100.0 / files.Count : 100,
                    StatusMessage = $"{done} of {files.Count} files",
                    ActivityMessage = activity,
                    Charts = new ConversionChartSnapshot
                    {
                        TotalJobs = files.Count,
                        SuccessJobs = r.SuccessCount,
                        FailedJobs = r.FailureCount,
                        SkippedJobs = r.SkippedCount,
                        InputBytesDone = inputDone,
                        OutputBytesDone = r.TotalOutputSize,
                        ElapsedSeconds = clock.Elapsed.TotalSeconds,
                    },
                });
            }
        }

        Report("");
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount), CancellationToken = ct };
        await Parallel.ForEachAsync(files, options, async (file, token) =>
        {
            Report($"Converting {file.FileName}…");
            await ConvertFileAsync(pass, file, token);
            lock (pass.Result)
            {
                done++;
                inputDone += file.FileSize;
            }
            Report($"Finished {file.FileName}");
        });
        return pass.Result;
    }

    private sealed record Pass(OutputFormat Format, OutputMode Mode, string? OutputDir, string? RootPath, bool Keep,
        ConflictResolution Conflict, string? Pattern, bool PreserveMetadata, string Soffice)
    {
        public ConversionResult Result { get; } = new();
        public HashSet<string> Claimed { get; } = new(PathComparer);
    }

    private async Task ConvertFileAsync(Pass pass, WpdFileInfo file, CancellationToken ct)
    {
        var family = WorksFormatRegistry.GetFamily(file.FullPath);
        var target = pass.Format == OutputFormat.Auto ? SmartTargetFor(file.FullPath, family) : pass.Format;
        if (!FormatRegistry.SupportsOutputTarget(family, target))
        {
            Skip(pass, file, $"{target.GetChartLabel()} output is not available for {FamilyLabel(family)} files.");
            return;
        }
        if (!File.Exists(file.FullPath))
        {
            Fail(pass, file, "", "The source file no longer exists.");
            return;
        }

        var fromArchive = ArchiveExtractor.TryGetSourceArchive(file.FullPath, out var archive, out var inArchive);
        string dir;
        string? folderName = null;
        ArchiveStaging? staging = null;
        if (fromArchive)
        {
            var innerDir = Path.GetDirectoryName(inArchive) ?? "";
            folderName = innerDir.Length > 0 ? Path.GetFileName(innerDir) : Path.GetFileNameWithoutExtension(archive);
            var baseDir = _archivesToExportFolder && !string.IsNullOrWhiteSpace(pass.OutputDir)
                ? MirrorDirectory(pass, Path.GetDirectoryName(archive)!)
                : Path.GetDirectoryName(archive)!;
            if (ArchiveOutputAsZip)
            {
                staging = StagingFor(archive, baseDir, pass.Conflict);
                if (staging.ZipPath is null)
                {
                    Skip(pass, file, $"The converted archive already exists next to {Path.GetFileName(archive)}.");
                    return;
                }
                dir = Path.Combine(staging.Dir, innerDir);
            }
            else
            {
                dir = Path.Combine(baseDir, Path.GetFileNameWithoutExtension(archive) + " (converted)", innerDir);
            }
        }
        else
        {
            dir = pass.Mode == OutputMode.MirrorStructure ? MirrorDirectory(pass, Path.GetDirectoryName(file.FullPath)!) : Path.GetDirectoryName(file.FullPath)!;
        }

        var wanted = Path.Combine(dir, FilenamePattern.Apply(pass.Pattern, file.FullPath, target, _runStarted, folderName));
        var outputPath = Reserve(pass, wanted);
        if (outputPath is null)
        {
            Skip(pass, file, $"An output file already exists: {wanted}");
            return;
        }
        var shownPath = staging?.ZipPath is { } zip ? Path.Combine(zip, Path.GetRelativePath(staging.Dir, outputPath)) : outputPath;

        try
        {
            await ConvertToAsync(pass.Soffice, file.FullPath, family, target, outputPath, ct);
            if (pass.PreserveMetadata)
            {
                File.SetCreationTimeUtc(outputPath, File.GetCreationTimeUtc(file.FullPath));
                File.SetLastWriteTimeUtc(outputPath, File.GetLastWriteTimeUtc(file.FullPath));
            }
            var size = new FileInfo(outputPath).Length;
            lock (pass.Result)
                pass.Result.SuccessfulFiles.Add(new ConvertedFile { SourceFile = file, OutputPath = shownPath, OutputFileSize = size });
            TrialPassAccounting.NoteConverted(file.FullPath);
            Log($"OK      {file.FullPath} -> {shownPath}");
            if (pass.Mode == OutputMode.InPlaceReplace && !fromArchive)
                lock (_gate) _replaceConverted.Add(file.FullPath);
            if (staging is null)
            {
                try { OnConvertedOutputReady?.Invoke(outputPath, LibraryIndexPreferredRoot ?? pass.RootPath ?? dir); }
                catch (Exception ex) { Log($"NOTE    library index: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            lock (_gate) _replaceFailed.Add(file.FullPath);
            Fail(pass, file, shownPath, ex.Message);
        }
    }

    /// <summary>Converts in a temp folder, then moves the result into place under its final name.</summary>
    private static async Task ConvertToAsync(string soffice, string source, OutputFamily family, OutputFormat target, string outputPath, CancellationToken ct)
    {
        var work = Directory.CreateTempSubdirectory("WorksConverter-job-").FullName;
        try
        {
            var produced = await ConvertWithSofficeAsync(soffice, source, FormatRegistry.ConvertToArgument(family, target), work, ct);
            if (target == OutputFormat.Markdown)
            {
                var converter = new ReverseMarkdown.Converter(new ReverseMarkdown.Config
                {
                    GithubFlavored = true,
                    Formatting = { RemoveComments = true },
                    Tags = { Unknown = ReverseMarkdown.Config.UnknownTagsOption.Bypass },
                });
                var markdown = converter.Convert(await File.ReadAllTextAsync(produced, ct));
                produced = Path.ChangeExtension(produced, ".md");
                await File.WriteAllTextAsync(produced, markdown.Trim() + Environment.NewLine, ct);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            File.Move(produced, outputPath, overwrite: true);
        }
        finally
        {
            TryDeleteDirectory(work);
        }
    }

    /// <summary>Database first, then documents and spreadsheets, else the family's default.</summary>
    private OutputFormat SmartTargetFor(string path, OutputFamily family)
    {
        if (WorksFormatRegistry.IsDatabase(path)) return SmartDatabaseTarget;
        return family switch
        {
            OutputFamily.Word => SmartDocumentTarget,
            OutputFamily.Spreadsheet => SmartSpreadsheetTarget,
            _ => FormatRegistry.DefaultTargetFor(family),
        };
    }

    private static string FamilyLabel(OutputFamily family) => family switch
    {
        OutputFamily.Word => "word-processor",
        OutputFamily.Spreadsheet => "spreadsheet",
        OutputFamily.Database => "database",
        _ => "unrecognised",
    };

    /// <summary>The output folder, keeping the source's folder relative to the scanned root when asked.</summary>
    private static string MirrorDirectory(Pass pass, string sourceDir)
    {
        var outputDir = pass.OutputDir!;
        if (!pass.Keep || string.IsNullOrEmpty(pass.RootPath)) return outputDir;
        var relative = Path.GetRelativePath(pass.RootPath, sourceDir);
        return relative is "." or ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative)
            ? outputDir
            : Path.Combine(outputDir, relative);
    }

    /// <summary>Claims the output path by the conflict rule; null when the file is to be skipped.</summary>
    private static string? Reserve(Pass pass, string path)
    {
        lock (pass.Claimed)
        {
            bool Taken(string p) => pass.Claimed.Contains(p) || File.Exists(p) || Directory.Exists(p);
            // Two sources of one run that name the same output are renamed rather than overwrite each other.
            if (Taken(path) && !(pass.Conflict == ConflictResolution.Overwrite && !pass.Claimed.Contains(path)))
            {
                if (pass.Conflict == ConflictResolution.Skip) return null;
                path = NextFreePath(path, Taken);
            }
            pass.Claimed.Add(path);
            return path;
        }
    }

    private static string NextFreePath(string path, Func<string, bool> taken)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!taken(candidate)) return candidate;
        }
    }

    private ArchiveStaging StagingFor(string archive, string baseDir, ConflictResolution conflict)
    {
        lock (_gate)
        {
            if (_stagedArchives.TryGetValue(archive, out var staging)) return staging;
            string? zipPath = Path.Combine(baseDir, Path.GetFileNameWithoutExtension(archive) + "-converted.zip");
            // Two archives of one run that name the same zip are renamed rather than overwrite each other.
            bool Staged(string p) => _stagedArchives.Values.Any(s => PathComparer.Equals(s.ZipPath, p));
            bool Taken(string p) => File.Exists(p) || Staged(p);
            if (Taken(zipPath) && !(conflict == ConflictResolution.Overwrite && !Staged(zipPath)))
                zipPath = conflict == ConflictResolution.Skip ? null : NextFreePath(zipPath, Taken);
            staging = new ArchiveStaging(Directory.CreateTempSubdirectory("WorksConverter-zip-").FullName, zipPath);
            _stagedArchives[archive] = staging;
            return staging;
        }
    }

    /// <summary>
    /// Ends a run: writes each "&lt;name&gt;-converted.zip" and returns them; in replace mode, removes the
    /// sources that converted with no failure (only now, so every format pass could read them).
    /// </summary>
    public Task<IReadOnlyList<string>> FinalizeArchivesAsync() => Task.Run<IReadOnlyList<string>>(() =>
    {
        List<ArchiveStaging> staged;
        List<string> toDelete;
        lock (_gate)
        {
            staged = _stagedArchives.Values.ToList();
            _stagedArchives.Clear();
            toDelete = _replaceConverted.Where(p => !_replaceFailed.Contains(p)).ToList();
            _replaceConverted.Clear();
            _replaceFailed.Clear();
        }

        var written = new List<string>();
        try
        {
            foreach (var staging in staged.Where(s => s.ZipPath is not null && Directory.EnumerateFiles(s.Dir, "*", SearchOption.AllDirectories).Any()))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(staging.ZipPath)!);
                File.Delete(staging.ZipPath!);
                ZipFile.CreateFromDirectory(staging.Dir, staging.ZipPath!);
                written.Add(staging.ZipPath!);
                Log($"ZIP     {staging.ZipPath}");
            }
        }
        finally
        {
            foreach (var staging in staged) TryDeleteDirectory(staging.Dir);
        }

        foreach (var source in toDelete)
        {
            try
            {
                File.Delete(source);
                Log($"REMOVED {source}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log($"KEPT    {source}: {ex.Message}");
            }
        }
        return written;
    });

    private void Skip(Pass pass, WpdFileInfo file, string reason)
    {
        lock (pass.Result) pass.Result.SkippedFiles.Add((file, reason));
        Log($"SKIPPED {file.FullPath}: {reason}");
    }

    private void Fail(Pass pass, WpdFileInfo file, string outputPath, string error)
    {
        lock (pass.Result) pass.Result.FailedFiles.Add((file, outputPath, error));
        Log($"FAILED  {file.FullPath}: {error}");
    }

    /// <summary>Adds a line to the log; startNew replaces the log with it.</summary>
    private void Log(string line, bool startNew = false)
    {
        lock (LogGate)
        {
            try
            {
                Directory.CreateDirectory(_product.DataDirectory);
                var text = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}";
                if (startNew) File.WriteAllText(GetLogFilePath(_product), text);
                else File.AppendAllText(GetLogFilePath(_product), text);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

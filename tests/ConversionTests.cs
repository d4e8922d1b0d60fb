using System.IO.Compression;
using System.Text.RegularExpressions;
using WorksConverter.App.Services;
using WpdConverter.Core.Conversion;

namespace WorksConverter.Tests;

/// <summary>Runs LibreOffice for real, as the main window's Convert does: plan, one pass per format, finalize.</summary>
public class ConversionTests
{
    /// <summary>
    /// FileSize is read from disk here, so the file must already exist.
    /// </summary>
    private static WpdFileInfo Info(string path) => new()
    {
        FileName = Path.GetFileName(path),
        FullPath = path,
        Directory = Path.GetDirectoryName(path)!,
        FileSize = new FileInfo(path).Length,
    };

    /// <summary>
    /// Fails the test when InitializeAsync reports false. The archive plan must be applied before
    /// any pass.
    /// </summary>
    private static async Task<ConversionService> StartAsync(OutputMode mode, bool zip = false)
    {
        var service = new ConversionService(ConverterProduct.Works) { ArchiveOutputAsZip = zip };
        Assert.True(await service.InitializeAsync());
        service.ApplyArchiveOutputPlan(mode);
        return service;
    }

    /// <summary>
    /// ConvertParallelAsync takes these arguments by position. The two nulls are the progress
    /// reporter and the name pattern.
    /// </summary>
    private static Task<ConversionResult> PassAsync(ConversionService service, IEnumerable<string> files, OutputFormat format,
        OutputMode mode = OutputMode.InPlaceAlongside, string? outputDir = null, string? root = null, bool keep = false,
        ConflictResolution conflict = ConflictResolution.Rename, bool preserve = false, CancellationToken ct = default) =>
        service.ConvertParallelAsync(files.Select(Info).ToList(), format, mode, outputDir, root, keep, conflict, null, ct, null, preserve);

    private static string Text(string path) => File.ReadAllText(path);

    [Fact]
    public async Task TwoFormatsInOneRunLandNextToTheSourceAndAreLogged()
    {
        var dir = TestEnvironment.NewDir("two-formats");
        var wps = WorksSamples.WriteWps(Path.Combine(dir, "letter.wps"), "Hello Works");
        var service = await StartAsync(OutputMode.Alongside);
        var indexed = new List<string>();
        // Passes convert in parallel, so the callback may run on several threads at once.
        service.OnConvertedOutputReady = (path, _) => { lock (indexed) indexed.Add(path); };

        var reports = new List<ParallelConversionProgress>();
        // Progress<T> would post reports asynchronously, so Last() could run before the final
        // report arrived.
        var progress = new SyncProgress(reports.Add);
        foreach (var format in new[] { OutputFormat.Pdf, OutputFormat.Markdown })
        {
            // "{name}" keeps the source's base name, giving letter.pdf and letter.md.
            var result = await service.ConvertParallelAsync(new List<WpdFileInfo> { Info(wps) }, format, OutputMode.Alongside,
                null, dir, false, ConflictResolution.Rename, progress, CancellationToken.None, "{name}", false);
            Assert.Equal(1, result.SuccessCount);
        }
        // Alongside output with no archive inputs writes no archive.
        Assert.Empty(await service.FinalizeArchivesAsync());

        Assert.StartsWith("%PDF", Text(Path.Combine(dir, "letter.pdf")));
        var md = Text(Path.Combine(dir, "letter.md"));
        Assert.Contains("Hello Works", md);
        Assert.DoesNotContain("<", md);
        Assert.True(File.Exists(wps));
        // One call per output: two formats give two calls.
        Assert.Equal(2, indexed.Count);
        // 100 is reached only when the second, final pass ends.
        Assert.Equal(100, reports.Last().PercentComplete);
        var log = Text(ConversionService.GetLogFilePath(ConverterProduct.Works));
        Assert.Contains(Path.Combine(dir, "letter.pdf"), log);
        Assert.Contains(Path.Combine(dir, "letter.md"), log);
    }

    [Fact]
    public async Task SmartPicksTheTargetOfEachFamilyDatabaseFirst()
    {
        var dir = TestEnvironment.NewDir("smart");
        var files = new[]
        {
            WorksSamples.WriteWps(Path.Combine(dir, "letter.wps")),
            WorksSamples.WriteWks(Path.Combine(dir, "sheet.wks"), "Total", 42),
            WorksSamples.WriteWks(Path.Combine(dir, "people.wdb"), "Name", 7),
        };
        var service = await StartAsync(OutputMode.Alongside);
        service.SmartDocumentTarget = OutputFormat.RichText;
        service.SmartSpreadsheetTarget = OutputFormat.Csv;
        // WordXlsx writes XLSX, so the database lands as people.xlsx.
        service.SmartDatabaseTarget = OutputFormat.WordXlsx;

        var result = await PassAsync(service, files, OutputFormat.Smart);

        Assert.Equal(3, result.SuccessCount);
        Assert.StartsWith("{\\rtf", Text(Path.Combine(dir, "letter.rtf")));
        Assert.Contains("42", Text(Path.Combine(dir, "sheet.csv")));
        Assert.True(File.Exists(Path.Combine(dir, "people.xlsx")));
    }

    [Fact]
    public async Task ReplaceDeletesTheSourceOnlyAfterEveryFormatPass()
    {
        var dir = TestEnvironment.NewDir("replace");
        var wps = WorksSamples.WriteWps(Path.Combine(dir, "old.wps"));
        var service = await StartAsync(OutputMode.Replace);

        // Two format passes on one source. The source must survive both passes and goes only at
        // FinalizeArchivesAsync.
        Assert.Equal(1, (await PassAsync(service, new[] { wps }, OutputFormat.Txt, OutputMode.Replace)).SuccessCount);
        Assert.Equal(1, (await PassAsync(service, new[] { wps }, OutputFormat.Rtf, OutputMode.Replace)).SuccessCount);
        Assert.True(File.Exists(wps));
        await service.FinalizeArchivesAsync();

        Assert.False(File.Exists(wps));
        Assert.Contains("Hello Works", Text(Path.Combine(dir, "old.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "old.rtf")));
    }

    [Fact]
    public async Task TrialChargesEachFileThatAnyPassConverted()
    {
        var dir = TestEnvironment.NewDir("trial-passes");
        var files = new[] { WorksSamples.WriteWps(Path.Combine(dir, "letter.wps")), WorksSamples.WriteWks(Path.Combine(dir, "sheet.wks")) };
        var service = await StartAsync(OutputMode.Alongside);
        service.ApplyArchiveOutputPlan(OutputMode.Alongside); // in the flow that charges, as the window does

        // DOCX converts only the letter, XLSX only the sheet: two files converted, two charged.
        var charged = TrialPassAccounting.FilesToRecord(true, true, (await PassAsync(service, files, OutputFormat.Docx)).SuccessCount);
        charged += TrialPassAccounting.FilesToRecord(true, false, (await PassAsync(service, files, OutputFormat.Xlsx)).SuccessCount);

        Assert.Equal(2, charged);
    }

    [Fact]
    public async Task MirrorKeepsRelativeFoldersAndCopiesSourceTimes()
    {
        var root = TestEnvironment.NewDir("mirror-src");
        var output = TestEnvironment.NewDir("mirror-out");
        var wps = WorksSamples.WriteWps(Path.Combine(root, "..2001", "memo.wps")); // a folder, not the parent
        var stamp = new DateTime(2001, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(wps, stamp);
        var service = await StartAsync(OutputMode.MirrorFolders);

        // keep: true leaves the source in place. preserve: true copies its last-write time. The
        // path below root is rebuilt under output.
        var result = await PassAsync(service, new[] { wps }, OutputFormat.Txt, OutputMode.ConvertAndMove, output, root, keep: true, preserve: true);

        var expected = Path.Combine(output, "..2001", "memo.txt");
        Assert.Equal(expected, Assert.Single(result.SuccessfulFiles).OutputPath);
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(expected));
        Assert.True(File.Exists(wps));
        // Nothing is written beside the source.
        Assert.False(File.Exists(Path.Combine(root, "..2001", "memo.txt")));
    }

    [Fact]
    public async Task ExistingOutputsAreSkippedRenamedOrOverwritten()
    {
        var dir = TestEnvironment.NewDir("conflict");
        var wps = WorksSamples.WriteWps(Path.Combine(dir, "a.wps"), "Fresh text");
        var existing = Path.Combine(dir, "a.txt");
        File.WriteAllText(existing, "old");
        var service = await StartAsync(OutputMode.Alongside);

        // The order matters: skip, then rename to "a (1).txt", then overwrite a.txt itself.
        var skipped = await PassAsync(service, new[] { wps }, OutputFormat.Txt, conflict: ConflictResolution.Skip);
        Assert.Contains("already exists", Assert.Single(skipped.SkippedFiles).Reason);
        Assert.Equal("old", Text(existing));

        var renamed = await PassAsync(service, new[] { wps }, OutputFormat.Txt, conflict: ConflictResolution.Rename);
        Assert.Equal("a (1).txt", Assert.Single(renamed.SuccessfulFiles).OutputFileName);
        Assert.Equal("old", Text(existing));

        await PassAsync(service, new[] { wps }, OutputFormat.Txt, conflict: ConflictResolution.Overwrite);
        Assert.Contains("Fresh text", Text(existing));
        // Overwrite reuses a.txt rather than picking the next free name.
        Assert.False(File.Exists(Path.Combine(dir, "a (2).txt")));
    }

    [Fact]
    public async Task AnOutputNamedLikeItsSourceDoesNotTakeItsPlace()
    {
        // A Works sheet found by its content under a .csv name, replaced by its CSV with "overwrite".
        var dir = TestEnvironment.NewDir("source-name");
        var source = WorksSamples.WriteWks(Path.Combine(dir, "sheet.csv"));
        var service = await StartAsync(OutputMode.Replace);

        // Replace deletes the source at finalize, so an output on the source's own path would be
        // lost. The name is bumped even under Overwrite.
        var result = await PassAsync(service, new[] { source }, OutputFormat.Csv, OutputMode.Replace, conflict: ConflictResolution.Overwrite);
        await service.FinalizeArchivesAsync();

        var output = Assert.Single(result.SuccessfulFiles).OutputPath;
        Assert.Equal(Path.Combine(dir, "sheet (1).csv"), output);
        Assert.True(File.Exists(output));
    }

    [Fact]
    public async Task FormatsAFamilyCannotTakeAreSkippedWithAReason()
    {
        var dir = TestEnvironment.NewDir("unsupported");
        var wks = WorksSamples.WriteWks(Path.Combine(dir, "sheet.wks"));
        var wps = WorksSamples.WriteWps(Path.Combine(dir, "letter.wps"));
        var service = await StartAsync(OutputMode.Alongside);

        // In a mixed batch, the spreadsheet is skipped with a reason and the document still
        // converts.
        var epub = await PassAsync(service, new[] { wks, wps }, OutputFormat.Epub);
        var (file, reason) = Assert.Single(epub.SkippedFiles);
        Assert.Equal(wks, file.FullPath);
        Assert.Contains("EPUB", reason);
        Assert.Contains("spreadsheet", reason);
        Assert.Equal(1, epub.SuccessCount);

        // No family takes MetadataJson, so even a document is skipped.
        var metadata = await PassAsync(service, new[] { wps }, OutputFormat.MetadataJson);
        Assert.Single(metadata.SkippedFiles);
        Assert.False(File.Exists(Path.Combine(dir, "sheet.epub")));
        Assert.False(File.Exists(Path.Combine(dir, "letter.json")));
        await Assert.ThrowsAsync<ArgumentException>(() => PassAsync(service, new[] { wps }, OutputFormat.Pdf, OutputMode.MirrorStructure));
    }

    [Fact]
    public async Task CancelStopsTheRunAndPlacesNothing()
    {
        var dir = TestEnvironment.NewDir("cancel");
        var files = Enumerable.Range(1, 4).Select(i => WorksSamples.WriteWps(Path.Combine(dir, $"doc{i}.wps"))).ToList();
        var service = await StartAsync(OutputMode.Alongside);
        // The timeout must expire before the first of the four PDFs is placed.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PassAsync(service, files, OutputFormat.Pdf, ct: cts.Token));

        // A cancelled run leaves no PDF behind, not even a partial one.
        Assert.Empty(Directory.GetFiles(dir, "*.pdf"));
    }

    [Fact]
    public async Task FilesFromAnArchiveLandByTheArchivePlan()
    {
        var dir = TestEnvironment.NewDir("archive");
        var zip = Path.Combine(dir, "pack.zip");
        var staging = TestEnvironment.NewDir("archive-content");
        WorksSamples.WriteWps(Path.Combine(staging, "docs", "letter.wps"), "From the zip");
        ZipFile.CreateFromDirectory(staging, zip);
        // Extract gives the folder the archive was unpacked into. The "docs" folder inside it is
        // kept.
        var extracted = Path.Combine(ArchiveExtractor.Extract(zip), "docs", "letter.wps");

        // Folder plan: a "(converted)" folder next to the archive, mirroring its inside.
        var folderService = await StartAsync(OutputMode.Alongside);
        // With root at the archive's folder, output goes to "pack (converted)" beside the zip.
        await PassAsync(folderService, new[] { extracted }, OutputFormat.Txt, root: dir);
        Assert.Empty(await folderService.FinalizeArchivesAsync());
        Assert.Contains("From the zip", Text(Path.Combine(dir, "pack (converted)", "docs", "letter.txt")));

        // Zip plan in mirror mode: "<name>-converted.zip" in the export folder, written when the run ends.
        var export = TestEnvironment.NewDir("archive-export");
        var zipService = await StartAsync(OutputMode.MirrorFolders, zip: true);
        // The reported path points inside the zip that will be written. The zip does not exist
        // until finalize.
        var result = await PassAsync(zipService, new[] { extracted }, OutputFormat.Txt, OutputMode.MirrorFolders, export, dir, keep: true);
        var expectedZip = Path.Combine(export, "pack-converted.zip");
        Assert.Equal(Path.Combine(expectedZip, "docs", "letter.txt"), Assert.Single(result.SuccessfulFiles).OutputPath);
        Assert.False(File.Exists(expectedZip));

        Assert.Equal(new[] { expectedZip }, await zipService.FinalizeArchivesAsync());
        using var archive = ZipFile.OpenRead(expectedZip);
        // The separator in entry names may differ, so both sides are compared with '/'.
        Assert.Equal("docs/letter.txt", Assert.Single(archive.Entries).FullName.Replace('\\', '/'));
    }

    [Fact]
    public async Task FilesFromAnArchiveInsideAnArchiveLandByTheOuterOnesPlan()
    {
        var dir = TestEnvironment.NewDir("nested-zip");
        var inner = TestEnvironment.NewDir("nested-inner");
        var outer = TestEnvironment.NewDir("nested-outer");
        WorksSamples.WriteWps(Path.Combine(inner, "letter.wps"), "Nested");
        ZipFile.CreateFromDirectory(inner, Path.Combine(outer, "inner.zip"));
        ZipFile.CreateFromDirectory(outer, Path.Combine(dir, "outer.zip"));
        var scanner = new DirectoryScanner(ConverterProduct.Works);
        // The scan opens the outer zip and the zip inside it.
        var scan = await scanner.ScanAsync(dir, true, null, CancellationToken.None, false);
        var service = await StartAsync(OutputMode.Alongside);

        var result = await service.ConvertParallelAsync(scanner.GetSelectedFiles(scan.RootFolder!), OutputFormat.Txt, OutputMode.Alongside,
            null, dir, false, ConflictResolution.Rename, null, CancellationToken.None);

        // Only the outer archive gets "(converted)". The inner zip becomes a plain "inner" folder.
        var expected = Path.Combine(dir, "outer (converted)", "inner", "letter.txt");
        Assert.Equal(expected, Assert.Single(result.SuccessfulFiles).OutputPath);
        Assert.Contains("Nested", Text(expected));
    }

    [Fact]
    public async Task TwoArchivesOfOneNameGetAZipEach()
    {
        var dir = TestEnvironment.NewDir("same-zips");
        var export = TestEnvironment.NewDir("same-zips-export");
        var files = new List<string>();
        foreach (var folder in new[] { "a", "b" })
        {
            var content = TestEnvironment.NewDir("same-zips-content");
            WorksSamples.WriteWps(Path.Combine(content, folder + ".wps"));
            // Both archives are named pack.zip, so both would map to pack-converted.zip unless the
            // names are made distinct.
            var zip = Path.Combine(dir, folder, "pack.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
            ZipFile.CreateFromDirectory(content, zip);
            files.Add(Path.Combine(ArchiveExtractor.Extract(zip), folder + ".wps"));
        }
        var service = await StartAsync(OutputMode.MirrorFolders, zip: true);

        await PassAsync(service, files, OutputFormat.Txt, OutputMode.MirrorFolders, export, dir);

        var zips = await service.FinalizeArchivesAsync();
        Assert.Equal(2, zips.Distinct().Count());
        Assert.Equal(2, zips.Count(File.Exists));
    }

    [Fact]
    public async Task ReportIsWrittenAsPdf()
    {
        var dir = TestEnvironment.NewDir("report");
        // The angle brackets in the name must not break the report.
        var source = WorksSamples.WriteWps(Path.Combine(dir, "a <b>.wps"));
        var result = new ConversionResult();
        result.SuccessfulFiles.Add(new ConvertedFile { SourceFile = Info(source), OutputPath = Path.Combine(dir, "a.pdf"), OutputFileSize = 1234 });
        result.FailedFiles.Add((Info(source), "", "LibreOffice could not convert this file."));
        result.SkippedFiles.Add((Info(source), "EPUB output is not available for spreadsheet files."));
        var path = Path.Combine(dir, "report.pdf");

        await ReportService.GenerateConversionReportAsync(path, result, TimeSpan.FromSeconds(75), dir, OutputFormat.Pdf, CancellationToken.None);

        Assert.StartsWith("%PDF", Text(path));
        // The lookahead excludes "/Pages", the page tree node. The three entries must fit on one
        // page.
        Assert.Single(Regex.Matches(Text(path), @"/Type\s*/Page(?!s)"));
    }

    /// <summary>Reports synchronously, so the test sees every report before the pass returns.</summary>
    private sealed class SyncProgress(Action<ParallelConversionProgress> report) : IProgress<ParallelConversionProgress>
    {
        public void Report(ParallelConversionProgress value)
        {
            // List.Add is not thread-safe, and workers report concurrently.
            lock (this) report(value);
        }
    }
}

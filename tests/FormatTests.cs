/*
 * Tests the format rules: which output formats each output family accepts, how filename patterns
 * expand, and how separate per-format passes add up to progress for one run. The registry and
 * pattern helpers are static. The progress mapper is one instance that has to see BeginPass, Map
 * and EndPass in that order for each pass.
 */
using WpdConverter.Core.Conversion;

namespace WorksConverter.Tests;

public class FormatTests
{
    [Fact]
    public void EachFamilyTakesOnlyWhatLibreOfficeWritesForIt()
    {
        // Word takes every document target and none of the spreadsheet ones; the format name is
        // the failure message, so a failing case names itself.
        foreach (var f in new[] { OutputFormat.Pdf, OutputFormat.Html, OutputFormat.Markdown, OutputFormat.Epub, OutputFormat.Docx, OutputFormat.Odt, OutputFormat.Rtf, OutputFormat.Txt })
            Assert.True(FormatRegistry.SupportsOutputTarget(OutputFamily.Word, f), f.ToString());
        foreach (var f in new[] { OutputFormat.Csv, OutputFormat.Xls, OutputFormat.Xlsx, OutputFormat.Ods })
            Assert.False(FormatRegistry.SupportsOutputTarget(OutputFamily.Word, f), f.ToString());

        // Spreadsheet and Database share one list of accepted formats and one list of refused
        // formats.
        foreach (var family in new[] { OutputFamily.Spreadsheet, OutputFamily.Database })
        {
            foreach (var f in new[] { OutputFormat.Pdf, OutputFormat.Html, OutputFormat.Markdown, OutputFormat.Csv, OutputFormat.Xls, OutputFormat.Xlsx, OutputFormat.Ods })
                Assert.True(FormatRegistry.SupportsOutputTarget(family, f), $"{family} {f}");
            foreach (var f in new[] { OutputFormat.Epub, OutputFormat.Docx, OutputFormat.Rtf, OutputFormat.Txt })
                Assert.False(FormatRegistry.SupportsOutputTarget(family, f), $"{family} {f}");
        }

        // Formats with no LibreOffice writer, and Smart itself, are taken by no family.
        foreach (var family in Enum.GetValues<OutputFamily>())
        {
            foreach (var f in new[] { OutputFormat.Auto, OutputFormat.Txl, OutputFormat.Archive, OutputFormat.WorksGraph, OutputFormat.Chart,
                         OutputFormat.JsonGraph, OutputFormat.MetadataJson, OutputFormat.MetadataXml, OutputFormat.MetadataCsv })
                Assert.False(FormatRegistry.SupportsOutputTarget(family, f), $"{family} {f}");
            // Whatever DefaultTargetFor returns for a family must be a target that the same family
            // accepts.
            Assert.True(FormatRegistry.SupportsOutputTarget(family, FormatRegistry.DefaultTargetFor(family)), family.ToString());
        }

        // The Smart combos' choices are aliases of real targets and keep the plan's labels.
        Assert.Equal(".md", OutputFormatExtensions.GetExtension(OutputFormat.Md));
        Assert.Equal(".docx", OutputFormatExtensions.GetExtension(OutputFormat.Word));
        Assert.Equal(".ods", OutputFormatExtensions.GetExtension(OutputFormat.ExcelWithImages));
        Assert.Equal("Smart", OutputFormat.Keep.GetChartLabel());
        Assert.Equal("XLSX", OutputFormat.WordXlsx.GetChartLabel());
    }

    [Fact]
    public void PatternTokensAreFilledFromTheFileAndTheRun()
    {
        // A fixed run time makes the date tokens predictable: 14:07:09 on 5 March 2024 becomes
        // "2024-03-05", "14-07-09" and "2024-03-05_14-07-09" below.
        var run = new DateTime(2024, 3, 5, 14, 7, 9);
        var source = Path.Combine(Path.GetTempPath(), "Letters", "Aunt May.wps");

        // A null pattern gives the source base name plus the extension of the target format.
        Assert.Equal("Aunt May.pdf", FilenamePattern.Apply(null, source, OutputFormat.Pdf, run));
        // As expected here, {basename} keeps the source extension, {ext} gives it without the dot,
        // {folder} gives the parent folder name, and {side} gives "md" for Markdown; the target
        // extension is still appended.
        Assert.Equal("Aunt May.wps-wps-Letters-md.md", FilenamePattern.Apply("{basename}-{ext}-{folder}-{side}", source, OutputFormat.Markdown, run));
        // The upper-case {NAME} is filled like {name}, so token matching ignores case.
        Assert.Equal("Aunt May 2024-03-05 14-07-09 2024-03-05_14-07-09.docx",
            FilenamePattern.Apply("{NAME} {date} {time} {datetime}", source, OutputFormat.Docx, run));
        // The folderName argument takes the place of the source's parent folder in {folder}.
        Assert.Equal("inbox_Aunt May.txt", FilenamePattern.Apply("{folder}_{name}", source, OutputFormat.Txt, run, folderName: "inbox"));
        // An unknown token such as {other} is kept as written, not removed.
        Assert.Equal("{other} Aunt May.odt", FilenamePattern.Apply("{other} {name}", source, OutputFormat.Odt, run));

        // Characters Windows refuses in file names are replaced; a pattern that leaves nothing falls back to the name.
        Assert.Equal("a_b_c_d_ Aunt May.rtf", FilenamePattern.Apply("a:b/c?d* {name}", source, OutputFormat.Rtf, run));
        Assert.Equal("Aunt May.pdf", FilenamePattern.Apply(" . ", source, OutputFormat.Pdf, run));

        // Preview needs no source file or run time; it fills {name} with "Letter".
        Assert.Equal("Letter_pdf.pdf", FilenamePattern.Preview("{name}_{side}", OutputFormat.Pdf));
    }

    [Fact]
    public void ProgressMapperAddsEachFormatPassToTheWholeRun()
    {
        // Two files converted to two formats, with 100 input bytes in all; the mapper counts 2 × 2
        // = 4 jobs for the whole run.
        var mapper = new MultiFormatProgressMapper(2, new List<string> { "PDF", "Markdown" }, totalInputBytes: 100);
        static ParallelConversionProgress Pass(int done, int ok, long bytes) => new()
        {
            TotalJobs = 2,
            CompletedJobs = done,
            Charts = new ConversionChartSnapshot { TotalJobs = 2, SuccessJobs = ok, InputBytesDone = bytes, OutputBytesDone = ok * 10, ElapsedSeconds = 1 },
        };

        mapper.BeginPass(0);
        var first = mapper.Map(Pass(1, 1, 50));
        // In the first pass, 1 of the 4 run jobs done gives 25 percent.
        Assert.Equal((4, 1, 25.0, 2), (first.TotalJobs, first.CompletedJobs, first.PercentComplete, first.FormatCount));
        // EndPass records the finished pass (2 jobs, 2 successes, 10 output bytes each) so that
        // later passes are added on top of it.
        mapper.EndPass(Pass(2, 2, 100));

        mapper.BeginPass(1);
        var second = mapper.Map(Pass(1, 1, 50));
        // The second pass's 1 done job plus the first pass's 2 gives 3 of 4, which is 75 percent.
        Assert.Equal((3, 75.0), (second.CompletedJobs, second.PercentComplete));
        // Chart figures add up as well: successes 2 + 1 = 3, output bytes 20 + 10 = 30, elapsed
        // seconds 1 + 1 = 2.
        Assert.Equal((3, 4, 30L, 2.0), (second.Charts!.SuccessJobs, second.Charts.TotalJobs, second.Charts.OutputBytesDone, second.Charts.ElapsedSeconds));
        // The status names the format of the current pass, index 1 in the list given to the
        // constructor.
        Assert.Contains("Markdown", second.StatusMessage);
    }
}

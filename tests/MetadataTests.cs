/*
 * Tests WpdMetadataExtractor's CSV export: one row per input file with its kind and OLE summary
 * properties, progress reporting, and removal of the CSV when the export is cancelled. A small CSV
 * parser reads the output back. Quoted cells containing commas and doubled quotes are therefore
 * compared as values.
 */
using System.Text;
using WpdConverter.Core.Metadata;

namespace WorksConverter.Tests;

public class MetadataTests
{
    /// <summary>
    /// Keeps the last progress value and can run an action on each report, which the cancellation
    /// test uses to cancel after the first file.
    /// </summary>
    private sealed class Recorder : IProgress<(int Current, int Total)>
    {
        public (int Current, int Total) Last;
        public Action? OnReport;
        public void Report((int Current, int Total) value)
        {
            Last = value;
            OnReport?.Invoke();
        }
    }

    [Fact]
    public async Task Csv_HasOneRowPerFile_WithKindAndOleSummaryProperties()
    {
        var dir = TestEnvironment.NewDir("metadata");
        // The title holds a comma and quotes, so the exporter has to quote and escape it for it to
        // read back intact.
        var ole = OleSamples.WriteOleWps(Path.Combine(dir, "letter.wps"), (2, "Budget, \"final\""), (4, "Ann Author"));
        var sheet = WorksSamples.WriteWks(Path.Combine(dir, "sheet.wks"));
        var csv = Path.Combine(dir, "out", "meta.csv");
        var progress = new Recorder();

        await WpdMetadataExtractor.ExtractToCsvAsync(new[] { ole, sheet }, csv, progress);

        var rows = File.ReadAllLines(csv).Select(ParseCsvLine).ToList();
        // A header row plus one row for each of the two files.
        Assert.Equal(3, rows.Count);
        var header = rows[0];
        string Cell(int row, string column) => rows[row][header.IndexOf(column)];
        Assert.All(rows, r => Assert.Equal(header.Count, r.Count));
        Assert.Equal("letter.wps", Cell(1, "FileName"));
        Assert.Equal("Word", Cell(1, "Kind"));
        Assert.Equal("Budget, \"final\"", Cell(1, "Title"));
        Assert.Equal("Ann Author", Cell(1, "Author"));
        Assert.Equal(new FileInfo(sheet).Length.ToString(), Cell(2, "SizeBytes"));
        Assert.Equal("Spreadsheet", Cell(2, "Kind"));
        // The spreadsheet has no OLE summary, so its Title cell exists but is empty.
        Assert.Equal("", Cell(2, "Title"));
        // The last report is 2 of 2, so progress reached every file.
        Assert.Equal((2, 2), progress.Last);
    }

    [Fact]
    public async Task CancelledCsv_IsNotLeftBehind()
    {
        var dir = TestEnvironment.NewDir("metadata-cancel");
        var sheets = new[] { "a.wks", "b.wks" }.Select(n => WorksSamples.WriteWks(Path.Combine(dir, n))).ToList();
        var csv = Path.Combine(dir, "meta.csv");
        using var cts = new CancellationTokenSource();
        var cancelAfterFirst = new Recorder { OnReport = () => cts.Cancel() };

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => WpdMetadataExtractor.ExtractToCsvAsync(sheets, csv, cancelAfterFirst, cts.Token));

        // The partly written CSV must not remain after cancellation.
        Assert.False(File.Exists(csv));
    }

    /// <summary>
    /// Inside quotes, a doubled quote becomes one literal quote and a single quote ends the
    /// quoting; commas split cells only outside quotes. For example, "Budget, ""final""" gives
    /// Budget, "final".
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
            else cell.Append(c);
        }
        // The last cell is added after the loop, so a line ending in a comma still gives a final
        // empty cell.
        cells.Add(cell.ToString());
        return cells;
    }
}

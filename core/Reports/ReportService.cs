/*
 * Builds an HTML summary of a conversion result and writes it to a new temp folder. LibreOffice
 * then converts it to PDF, and the PDF is moved to the requested path. The temp folder is deleted
 * whether the steps succeed, fail or are cancelled. If LibreOffice cannot be located, nothing is
 * written and an InvalidOperationException is thrown.
 */
using System.Net;
using System.Text;
using WpdConverter.Core.Conversion;

namespace WorksConverter.App.Services;

/// <summary>Writes a PDF report of a conversion run: an HTML page that LibreOffice turns into PDF.</summary>
public static class ReportService
{
    public static async Task GenerateConversionReportAsync(string path, ConversionResult result, TimeSpan elapsed,
        string? outputFolder, OutputFormat format, CancellationToken ct = default)
    {
        var soffice = ConversionService.LocateSoffice()
            ?? throw new InvalidOperationException("LibreOffice was not found; it is needed to write the PDF report.");
        // Each call gets its own uniquely named folder, so parallel reports do not overwrite each
        // other's report.html.
        var work = Directory.CreateTempSubdirectory("WorksConverter-report-").FullName;
        try
        {
            var html = Path.Combine(work, "report.html");
            await File.WriteAllTextAsync(html, BuildHtml(result, elapsed, outputFolder, format), Encoding.UTF8, ct);
            // Writer's own HTML import: Writer/Web's PDF of this page starts with a blank page and loses the heading.
            var pdf = await ConversionService.ConvertWithSofficeAsync(soffice, html, "pdf", work, ct, "HTML (StarWriter)");
            // Any existing file at the target path is replaced.
            File.Move(pdf, path, overwrite: true);
        }
        finally
        {
            ConversionService.TryDeleteDirectory(work);
        }
    }

    private static string BuildHtml(ConversionResult result, TimeSpan elapsed, string? outputFolder, OutputFormat format)
    {
        // All caller-supplied text goes through E, so paths or error texts containing < or &
        // cannot break the markup.
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Conversion report</title>")
          .Append("<style>body{font-family:sans-serif;font-size:10pt}table{border-collapse:collapse;width:100%}")
          .Append("td,th{border:1px solid #999;padding:2px 4px;text-align:left}</style></head><body>")
          .Append("<h1>Conversion report</h1><table>");
        void Row(string label, string value) => sb.Append($"<tr><th>{E(label)}</th><td>{E(value)}</td></tr>");
        // The date is the local time at which the report is built.
        Row("Date", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        // Auto is shown as a fixed description, while other formats use their chart label.
        Row("Format", format == OutputFormat.Auto ? "Smart (per file type)" : format.GetChartLabel());
        Row("Output folder", string.IsNullOrEmpty(outputFolder) ? "Next to the source files" : outputFolder);
        // The hh format shows only the hours part, 0 to 23, so a run of 25 hours is shown as
        // 01:00:00.
        Row("Elapsed", elapsed.ToString(@"hh\:mm\:ss"));
        Row("Files", $"{result.TotalCount}: {result.SuccessCount} converted, {result.FailureCount} failed, {result.SkippedCount} skipped");
        Row("Size", $"{WpdFileInfo.FormatSize(result.SuccessfulInputSize)} in, {WpdFileInfo.FormatSize(result.TotalOutputSize)} out");
        sb.Append("</table>");

        void Section(string title, string[] headers, IEnumerable<string[]> rows)
        {
            var list = rows.ToList();
            // A section with no rows is left out entirely, heading included.
            if (list.Count == 0) return;
            sb.Append($"<h2>{E(title)}</h2><table><tr>");
            foreach (var h in headers) sb.Append($"<th>{E(h)}</th>");
            sb.Append("</tr>");
            foreach (var row in list)
                sb.Append("<tr>").Append(string.Concat(row.Select(c => $"<td>{E(c)}</td>"))).Append("</tr>");
            sb.Append("</table>");
        }
        Section("Converted", new[] { "Source", "Output", "Size" },
            result.SuccessfulFiles.Select(f => new[] { f.SourceFile.FullPath, f.OutputPath, WpdFileInfo.FormatSize(f.OutputFileSize) }));
        Section("Failed", new[] { "Source", "Error" }, result.FailedFiles.Select(f => new[] { f.File.FullPath, f.Error }));
        Section("Skipped", new[] { "Source", "Reason" }, result.SkippedFiles.Select(f => new[] { f.File.FullPath, f.Reason }));
        return sb.Append("</body></html>").ToString();
    }
}

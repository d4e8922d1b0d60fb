/*
 * Writes one CSV row per input path. Each row holds the file-system facts, the format family from
 * WorksFormatRegistry and selected summary properties read from the file's OLE compound storage.
 * The header and the rows both follow the order of SummaryColumns, so the columns stay aligned. A
 * path that does not exist still gets a row, with empty size and time cells. Progress is reported
 * after each row is written.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using OpenMcdf;
using WpdConverter.Core.Conversion;

namespace WpdConverter.Core.Metadata;

/// <summary>Writes a CSV of the source files' facts and their OLE summary properties.</summary>
public static class WpdMetadataExtractor
{
    // Summary-information property ids, in column order.
    private static readonly (uint Id, string Column)[] SummaryColumns =
    {
        (2, "Title"), (3, "Subject"), (4, "Author"), (5, "Keywords"), (6, "Comments"),
        (8, "LastAuthor"), (18, "Application"), (12, "DocumentCreatedUtc"), (13, "DocumentSavedUtc"),
    };

    public static async Task ExtractToCsvAsync(IEnumerable<string> paths, string csvPath,
        IProgress<(int Current, int Total)>? progress = null, CancellationToken ct = default)
    {
        // The paths are put in a list once, so the total is known for the progress reports.
        var list = paths.ToList();
        var dir = Path.GetDirectoryName(Path.GetFullPath(csvPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // The CSV is UTF-8 with a byte-order mark, and passing false overwrites any existing file.
        await using var writer = new StreamWriter(csvPath, false, new UTF8Encoding(true));
        var header = new[] { "FileName", "FullPath", "SizeBytes", "CreatedUtc", "ModifiedUtc", "Kind" }
            .Concat(SummaryColumns.Select(c => c.Column));
        await writer.WriteLineAsync(string.Join(",", header));

        for (var i = 0; i < list.Count; i++)
        {
            if (ct.IsCancellationRequested)
            {
                // A cancelled export leaves no half-written CSV behind.
                await writer.DisposeAsync();
                File.Delete(csvPath);
                // Cancellation is checked before each row, so any rows already written are
                // discarded together with the file.
                ct.ThrowIfCancellationRequested();
            }
            var path = list[i];
            var info = new FileInfo(path);
            var summary = info.Exists ? ReadSummary(path) : new Dictionary<uint, string>();
            var row = new[]
            {
                info.Name, info.FullName,
                info.Exists ? info.Length.ToString(CultureInfo.InvariantCulture) : "",
                info.Exists ? FormatTime(info.CreationTimeUtc) : "",
                info.Exists ? FormatTime(info.LastWriteTimeUtc) : "",
                WorksFormatRegistry.GetFamily(path).ToString(),
            }.Concat(SummaryColumns.Select(c => summary.GetValueOrDefault(c.Id, "")));
            await writer.WriteLineAsync(string.Join(",", row.Select(Quote)));
            progress?.Report((i + 1, list.Count));
        }
    }

    private static string FormatTime(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Fields that contain a comma, a quote or a line break are wrapped in quotes with inner quotes
    /// doubled, so a"b,c becomes "a""b,c".
    /// </summary>
    private static string Quote(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>The string and time properties of the file's "\u0005SummaryInformation" stream, if it has one.</summary>
    private static Dictionary<uint, string> ReadSummary(string path)
    {
        var result = new Dictionary<uint, string>();
        try
        {
            byte[] data;
            using (var root = RootStorage.OpenRead(path, StorageModeFlags.None))
            {
                if (!root.TryOpenStream("\u0005SummaryInformation", out var stream)) return result;
                using (stream)
                {
                    data = new byte[stream.Length];
                    stream.ReadExactly(data);
                }
            }
            uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            // A property set starts with the byte-order mark 0xFFFE; without it, no properties are
            // read.
            if (BinaryPrimitives.ReadUInt16LittleEndian(data) != 0xFFFE) return result;
            var section = (int)U32(44); // offset of the first section, after its FMTID
            // The section starts with its size and its property count, followed by id/offset
            // pairs, and each offset is relative to the start of the section.
            var count = (int)U32(section + 4);
            for (var i = 0; i < count; i++)
            {
                var id = U32(section + 8 + 8 * i);
                var at = section + (int)U32(section + 12 + 8 * i);
                // The first four bytes of each value give its type; types other than these two are
                // skipped.
                switch (U32(at))
                {
                    case 0x1E: // VT_LPSTR: length (with the terminator), then the bytes
                        // Latin-1 maps each byte to one char, and the length includes the
                        // terminating zero, which TrimEnd then removes.
                        result[id] = Encoding.Latin1.GetString(data, at + 8, (int)U32(at + 4)).TrimEnd('\0');
                        break;
                    case 0x40: // VT_FILETIME
                        var ticks = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(at + 4));
                        // Zero and negative FILETIME values are left out, so an unset date gives
                        // an empty cell.
                        if (ticks > 0) result[id] = FormatTime(DateTime.FromFileTimeUtc(ticks));
                        break;
                }
            }
        }
        catch (Exception) { } // not an OLE file, or a damaged property set: the file-system facts still go out
        return result;
    }
}

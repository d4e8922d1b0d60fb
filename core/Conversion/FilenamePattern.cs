using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Names output files from a pattern. Tokens: {name} the source name without extension (the default),
/// {basename} the source file name with its extension, {ext} the source extension, {folder} the source's
/// folder name, {side} the output format (e.g. pdf), {date}, {time}, {datetime} the run's start.
/// </summary>
public static partial class FilenamePattern
{
    private const string Default = "{name}";

    private static readonly char[] Invalid = "<>:\"/\\|?*".ToCharArray();

    public static string Preview(string pattern, OutputFormat format) =>
        Apply(pattern, Path.Combine("Documents", "Letter.wps"), format, DateTime.Now);

    /// <summary>The output file name (with the format's extension) for one source file.</summary>
    public static string Apply(string? pattern, string sourcePath, OutputFormat format, DateTime runTime, string? folderName = null)
    {
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var stem = TokenRegex().Replace(string.IsNullOrWhiteSpace(pattern) ? Default : pattern, m =>
            m.Groups[1].Value.ToLowerInvariant() switch
            {
                "name" => name,
                "basename" => Path.GetFileName(sourcePath),
                "ext" => Path.GetExtension(sourcePath).TrimStart('.'),
                "folder" => folderName ?? Path.GetFileName(Path.GetDirectoryName(sourcePath)) ?? "",
                "side" => OutputFormatExtensions.GetExtension(format).TrimStart('.'),
                "date" => runTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "time" => runTime.ToString("HH-mm-ss", CultureInfo.InvariantCulture),
                "datetime" => runTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture),
                _ => m.Value,
            });
        var clean = new StringBuilder(stem.Length);
        foreach (var c in stem)
            clean.Append(c < 32 || Invalid.Contains(c) ? '_' : c);
        var result = clean.ToString().Trim().TrimEnd('.');
        return (result.Length == 0 ? name : result) + OutputFormatExtensions.GetExtension(format);
    }

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex TokenRegex();
}

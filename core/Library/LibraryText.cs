/*
 * Turns a converted file into plain text for the library index, choosing the method by file
 * extension. Plain text files are read as they are. HTML, and the XML parts of the zip formats, go
 * through one markup stripper. RTF loses its header groups and control words. Every result is cut
 * to a fixed length. Any exception while reading or parsing gives an empty string, so the file is
 * found by name only.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PmdConverter.Preview;

/// <summary>
/// The plain text the library index keeps for a converted file: text-like outputs are read, office
/// zip formats (docx, xlsx, odt, ods, epub) give the text of their main XML parts, and other binary
/// outputs (pdf, images...) are found by name only.
/// </summary>
internal static class LibraryText
{
    /// <summary>
    /// This is a cap in UTF-16 chars: a 300,000-char document keeps only its first 200,000.
    /// </summary>
    private const int MaxChars = 200_000;

    private static readonly Regex ScriptOrStyle = new(@"<(script|style)\b.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex BlockEnd = new(@"</(p|div|li|tr|td|th|h[1-6]|w:p|text:p|text:h|si|table:table-cell)>|<br\s*/?>|<w:tab/>|<w:br/>", RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new("<[^>]*>");
    /// <summary>
    /// Removes whole destination groups such as the font and colour tables, allowing one level of
    /// nested braces inside them.
    /// </summary>
    private static readonly Regex RtfTables = new(@"\{\\(\*|fonttbl|colortbl|stylesheet|info)(?:[^{}]|\{[^{}]*\})*\}");
    private static readonly Regex RtfHex = new(@"\\'([0-9a-fA-F]{2})");
    private static readonly Regex RtfWord = new(@"\\(par[d]?|line)\b ?|\\[a-zA-Z]+-?\d* ?|[{}]");

    public static string Extract(string path)
    {
        try
        {
            var text = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".txt" or ".md" or ".csv" => File.ReadAllText(path),
                ".html" or ".htm" or ".xhtml" => FromMarkup(File.ReadAllText(path)),
                ".rtf" => FromRtf(File.ReadAllText(path)),
                ".docx" or ".xlsx" or ".odt" or ".ods" or ".epub" => FromZip(path),
                _ => ""
            };
            return text.Length > MaxChars ? text[..MaxChars] : text;
        }
        catch
        {
            return "";
        }
    }

    private static string FromZip(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var text = new StringBuilder();
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName;
            // Only the main text parts are read: the Word body, the spreadsheet shared-string
            // table, OpenDocument content.xml and any HTML or XHTML entry, such as EPUB chapters.
            if (name is "word/document.xml" or "xl/sharedStrings.xml" or "content.xml" ||
                name.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            {
                using var reader = new StreamReader(entry.Open());
                text.AppendLine(FromMarkup(reader.ReadToEnd()));
            }
        }
        return text.ToString();
    }

    private static string FromMarkup(string markup)
    {
        var text = ScriptOrStyle.Replace(markup, " ");
        // Block ends become newlines before Tag strips all tags, so text from adjacent paragraphs
        // or cells does not join into one word.
        text = BlockEnd.Replace(text, "\n");
        return WebUtility.HtmlDecode(Tag.Replace(text, ""));
    }

    private static string FromRtf(string rtf)
    {
        var text = RtfTables.Replace(rtf, "");
        // Each \'xx escape becomes the char with that byte value, so \'e9 gives U+00E9, which is
        // the Latin-1 reading of the byte.
        text = RtfHex.Replace(text, m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        // \par, \pard and \line become newlines, while all other control words and the braces are
        // removed.
        return RtfWord.Replace(text, m => m.Value.StartsWith("\\par") || m.Value.StartsWith("\\line") ? "\n" : "");
    }
}

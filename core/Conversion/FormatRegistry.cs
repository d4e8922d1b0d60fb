namespace WpdConverter.Core.Conversion;

/// <summary>What LibreOffice can write for each family of Works file.</summary>
public static class FormatRegistry
{
    private static readonly OutputFormat[] WriterTargets =
    {
        OutputFormat.Pdf, OutputFormat.Html, OutputFormat.Markdown, OutputFormat.Epub,
        OutputFormat.Docx, OutputFormat.Odt, OutputFormat.Rtf, OutputFormat.Txt,
    };

    // Databases open in Calc like spreadsheets.
    private static readonly OutputFormat[] CalcTargets =
    {
        OutputFormat.Pdf, OutputFormat.Html, OutputFormat.Markdown,
        OutputFormat.Csv, OutputFormat.Xls, OutputFormat.Xlsx, OutputFormat.Ods,
    };

    public static OutputFormat DefaultTargetFor(OutputFamily family) => family switch
    {
        OutputFamily.Word => OutputFormat.Docx,
        OutputFamily.Spreadsheet or OutputFamily.Database => OutputFormat.Xlsx,
        _ => OutputFormat.Pdf,
    };

    /// <summary>Txl, archives, graphs, charts and metadata files have no LibreOffice writer: no family takes them.</summary>
    public static bool SupportsOutputTarget(OutputFamily family, OutputFormat format) => family switch
    {
        OutputFamily.Word => WriterTargets.Contains(format),
        OutputFamily.Spreadsheet or OutputFamily.Database => CalcTargets.Contains(format),
        _ => format == OutputFormat.Pdf,
    };

    /// <summary>The soffice --convert-to argument; Markdown is made from the HTML.</summary>
    internal static string ConvertToArgument(OutputFamily family, OutputFormat format)
    {
        var writer = family == OutputFamily.Word;
        return format switch
        {
            OutputFormat.Html or OutputFormat.Markdown => writer ? "html:HTML (StarWriter):EmbedImages" : "html",
            OutputFormat.Docx => "docx:MS Word 2007 XML",
            OutputFormat.Txt => "txt:Text (encoded):UTF8",
            OutputFormat.Csv => "csv:Text - txt - csv (StarCalc):44,34,76,1",
            OutputFormat.Xls => "xls:MS Excel 97",
            OutputFormat.Xlsx => "xlsx:Calc MS Excel 2007 XML",
            _ => OutputFormatExtensions.GetExtension(format).TrimStart('.'),
        };
    }
}

public static class OutputFormatExtensions
{
    /// <summary>The output file extension with its dot; empty for Auto, whose extension depends on the file.</summary>
    /// <remarks>Spelled out: ToString() of an aliased value (Xlsx, Ods) may give the alias.</remarks>
    public static string GetExtension(OutputFormat format) => format switch
    {
        OutputFormat.Pdf => ".pdf",
        OutputFormat.Html => ".html",
        OutputFormat.Markdown => ".md",
        OutputFormat.Epub => ".epub",
        OutputFormat.Docx => ".docx",
        OutputFormat.Odt => ".odt",
        OutputFormat.Rtf => ".rtf",
        OutputFormat.Txt => ".txt",
        OutputFormat.Txl => ".txl",
        OutputFormat.Csv or OutputFormat.MetadataCsv => ".csv",
        OutputFormat.Xls => ".xls",
        OutputFormat.Xlsx => ".xlsx",
        OutputFormat.Ods => ".ods",
        OutputFormat.Archive => ".zip",
        OutputFormat.WorksGraph or OutputFormat.Chart => ".png",
        OutputFormat.JsonGraph or OutputFormat.MetadataJson => ".json",
        OutputFormat.MetadataXml => ".xml",
        _ => "",
    };

    /// <summary>The short name a format's progress chart and segment are labelled with.</summary>
    public static string GetChartLabel(this OutputFormat format) => format switch
    {
        OutputFormat.Auto => "Smart",
        OutputFormat.Markdown => "Markdown",
        OutputFormat.Archive or OutputFormat.WorksGraph or OutputFormat.Chart or OutputFormat.JsonGraph
            or OutputFormat.MetadataJson or OutputFormat.MetadataXml or OutputFormat.MetadataCsv => format.ToString(),
        _ => GetExtension(format).TrimStart('.').ToUpperInvariant(),
    };
}

namespace WpdConverter.Core.Conversion;

/// <summary>
/// Output targets. Several names share a value, and ToString() gives one of them: the canonical name
/// for Auto, Docx, Markdown, Odt, Rtf, Txt and Xls, but on .NET 10 the alias for Xlsx ("WordXlsx") and
/// Ods ("ExcelWithImages"). Settings and presets store ToString(), so read back by parsing, not by name.
/// </summary>
public enum OutputFormat
{
    Auto,
    Pdf,
    Html,
    Markdown,
    Epub,
    Docx,
    Odt,
    Rtf,
    Txt,
    Txl,
    Csv,
    Xls,
    Xlsx,
    Ods,
    Archive,
    WorksGraph,
    Chart,
    JsonGraph,
    MetadataJson,
    MetadataXml,
    MetadataCsv,

    Smart = Auto,
    Keep = Auto,
    Md = Markdown,
    DocX = Docx,

    // The Smart sub-targets chosen per family in the Smart combos.
    PlainText = Txt,
    RichText = Rtf,
    Word = Docx,
    WordWithImages = Odt,
    WordXlsx = Xlsx,
    Excel = Xls,
    ExcelWithImages = Ods,
}

public enum OutputMode
{
    InPlaceAlongside,
    InPlaceReplace,
    MirrorStructure,

    Alongside = InPlaceAlongside,
    NewFilesAlongside = InPlaceAlongside,
    Replace = InPlaceReplace,
    ArchiveReplace = InPlaceReplace,
    MirrorFolders = MirrorStructure,
    MirrorReplace = MirrorStructure,
    ConvertAndMove = MirrorStructure,
}

public enum ConflictResolution
{
    Overwrite,
    Skip,
    Rename,
}

/// <summary>The kind of Works file, which decides what it can be converted to.</summary>
public enum OutputFamily
{
    Unknown,
    Word,
    Spreadsheet,
    Database,
}

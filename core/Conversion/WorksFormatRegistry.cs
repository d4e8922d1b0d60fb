namespace WpdConverter.Core.Conversion;

/// <summary>Which family a Works file belongs to, which decides the targets it can take.</summary>
public static class WorksFormatRegistry
{
    public static OutputFamily GetFamily(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".wps" or ".wpt" => OutputFamily.Word,
        ".wks" or ".xlr" => OutputFamily.Spreadsheet,
        ".wdb" => OutputFamily.Database,
        _ => WorksFileDetector.DetectFamily(path),
    };

    public static bool IsDatabase(string path) => GetFamily(path) == OutputFamily.Database;
}

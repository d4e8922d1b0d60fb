namespace WpdConverter.Core.Conversion;

/// <summary>The product this build converts from: Microsoft Works documents, spreadsheets and databases.</summary>
public sealed class ConverterProduct
{
    public static readonly ConverterProduct Works = new();

    private static readonly string[] RecognizedExtensions = { ".wps", ".wpt", ".wks", ".xlr", ".wdb" };

    /// <summary>The source files' name shown to users.</summary>
    public string SourceFormatLabel => "Works";

    /// <summary>The per-user data folder name under LocalApplicationData.</summary>
    public string DataFolderName => "WorksConverter";

    public string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataFolderName);

    public bool IsRecognizedInput(string path) =>
        RecognizedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

/*
 * Stores named conversion presets as one indented JSON list in presets.json under the product's
 * data folder. Every read and write takes one lock, and Save and Delete reread the whole file,
 * change the list and write all of it back.
 */
using System.Text.Json;

namespace WpdConverter.Core.Conversion;

/// <summary>A named set of the main window's conversion choices; enums are stored by name.</summary>
public sealed class ConversionPreset
{
    /// <summary>
    /// The key GetByName, Save and Delete match on, ignoring case.
    /// </summary>
    public string Name { get; set; } = "";
    public List<string> Formats { get; set; } = new();
    /// <summary>
    /// Stored as a name; the defaults are the nameof strings InPlaceAlongside and Rename.
    /// </summary>
    public string OutputMode { get; set; } = nameof(Conversion.OutputMode.InPlaceAlongside);
    public string OutputDirectory { get; set; } = "";
    public bool KeepFolderStructure { get; set; }
    public string ConflictResolution { get; set; } = nameof(Conversion.ConflictResolution.Rename);
    public string FilenamePattern { get; set; } = "{name}";
    public bool PreserveMetadata { get; set; }
    public bool ExtractMetadata { get; set; }
    public bool MetadataOnly { get; set; }
}

/// <summary>The user's presets, kept in one JSON file; names compare case-insensitively.</summary>
public static class PresetManager
{
    private static readonly object Gate = new();

    private static string PathFor(ConverterProduct product) => Path.Combine(product.DataDirectory, "presets.json");

    public static List<ConversionPreset> GetAll(ConverterProduct product)
    {
        lock (Gate)
        {
            var path = PathFor(product);
            // A missing file reads as no presets; a file that is not a valid JSON list also reads
            // as empty, so the next Save writes a file holding only the saved preset.
            if (!File.Exists(path)) return new();
            try { return JsonSerializer.Deserialize<List<ConversionPreset>>(File.ReadAllText(path)) ?? new(); }
            catch (JsonException) { return new(); }
        }
    }

    public static ConversionPreset? GetByName(string name, ConverterProduct product) =>
        GetAll(product).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds the preset, or replaces the one with the same name in its place.</summary>
    public static void Save(ConversionPreset preset, ConverterProduct product)
    {
        // GetAll takes the same lock again; the lock is re-entrant on one thread, so the read,
        // change and write are one step.
        lock (Gate)
        {
            var all = GetAll(product);
            var index = all.FindIndex(p => string.Equals(p.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            // A match ignoring case replaces the old entry at its position, and the stored name
            // takes the new preset's casing.
            if (index >= 0) all[index] = preset;
            else all.Add(preset);
            Write(all, product);
        }
    }

    public static void Delete(string name, ConverterProduct product)
    {
        lock (Gate)
        {
            var all = GetAll(product);
            // Nothing is written when no preset matched.
            if (all.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
                Write(all, product);
        }
    }

    private static void Write(List<ConversionPreset> presets, ConverterProduct product)
    {
        // The data folder may not exist before the first save.
        Directory.CreateDirectory(product.DataDirectory);
        File.WriteAllText(PathFor(product), JsonSerializer.Serialize(presets, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/*
 * Holds the scanned tree: file entries with their size and selection, and folder nodes whose
 * counts add up all their subfolders recursively on every read.
 */
namespace WpdConverter.Core.Conversion;

public class WpdFileInfo
{
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public string Directory { get; set; } = "";
    public long FileSize { get; set; }
    /// <summary>
    /// Every scanned file starts selected.
    /// </summary>
    public bool IsSelected { get; set; } = true;

    public string FileSizeFormatted => FormatSize(FileSize);

    public static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double size = bytes;
        var unit = 0;
        // Divides by 1024 up to GB: 1536 gives 1.5 KB, 1023 stays 1023 B, and sizes beyond GB stay
        // in GB, so 2 TB shows as 2048 GB.
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {units[unit]}";
    }
}

public class WpdFolderInfo
{
    public string FolderName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public string RelativePath { get; set; } = "";
    public bool IsExpanded { get; set; }
    public List<WpdFileInfo> Files { get; set; } = new();
    public List<WpdFolderInfo> SubFolders { get; set; } = new();

    public int SelectedFileCount => Files.Count(f => f.IsSelected) + SubFolders.Sum(s => s.SelectedFileCount);
    public int TotalFileCount => Files.Count + SubFolders.Sum(s => s.TotalFileCount);
}

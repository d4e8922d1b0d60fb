using System.Windows.Controls;

namespace WorksConverter.App.Views;

/// <summary>Picks one or several files: recognised Works files, or every file when detecting by content.</summary>
public sealed class FileBrowserWindow : FileSystemBrowserWindow
{
    private readonly bool _detectByContent;

    public FileBrowserWindow(string? initialDir, bool detectByContent) : base("Choose Files", "Open", initialDir)
    {
        _detectByContent = detectByContent;
        Heading.Text = detectByContent
            ? "Choose files (all files are listed; Works files are recognised by their content)"
            : "Choose one or more Works files (.wps, .wpt, .wks, .xlr, .wdb)";
        Note.Text = "Hold Ctrl or Shift to pick several files.";
        Entries.SelectionMode = SelectionMode.Extended;
    }

    public List<string> SelectedFiles { get; } = new();

    protected override bool ShowFile(string path) => _detectByContent || App.Product.IsRecognizedInput(path);

    protected override void Accept()
    {
        var picked = Entries.SelectedItems.OfType<Entry>().ToList();
        var files = picked.Where(e => !e.IsFolder).Select(e => e.FullPath).ToList();
        if (files.Count == 0)
        {
            // Open on a folder goes into it.
            if (picked.FirstOrDefault() is { } folder) Navigate(folder.FullPath);
            return;
        }
        SelectedFiles.Clear();
        SelectedFiles.AddRange(files);
        DialogResult = true;
    }
}

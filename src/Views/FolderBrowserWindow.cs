using System.IO;
using System.Windows;

namespace WorksConverter.App.Views;

/// <summary>Picks a folder: the source folder to scan, or (after ConfigureForOutputFolder) the output folder.</summary>
public sealed class FolderBrowserWindow : FileSystemBrowserWindow
{
    private readonly System.Windows.Controls.Button _newFolder;
    private bool _includeSubfolders;

    public FolderBrowserWindow(string? initialPath) : base("Choose a Folder", "Select Folder", initialPath)
    {
        Heading.Text = "Choose the folder to scan for Works files";
        IncludeSubfolders = false;
        _newFolder = AddButton("New Folder\u2026", NewFolder);
        _newFolder.Visibility = Visibility.Collapsed;
    }

    public string? SelectedPath { get; private set; }

    public bool IncludeSubfolders
    {
        get => _includeSubfolders;
        set
        {
            _includeSubfolders = value;
            Note.Text = value ? "Subfolders are scanned too." : "Only this folder is scanned, not its subfolders.";
        }
    }

    public void ConfigureForOutputFolder()
    {
        Title = "Choose Output Folder";
        Heading.Text = "Choose where the converted files are saved";
        Note.Text = "";
        _newFolder.Visibility = Visibility.Visible;
    }

    protected override void Accept()
    {
        var path = Entries.SelectedItem is Entry { IsFolder: true } entry ? entry.FullPath : CurrentFolder;
        if (path.Length == 0) return;
        SelectedPath = path;
        DialogResult = true;
    }

    private void NewFolder()
    {
        if (CurrentFolder.Length == 0) return;
        var dialog = new InputDialog("New Folder", "Name of the new folder:", "New folder") { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;
        try
        {
            Navigate(Directory.CreateDirectory(Path.Combine(CurrentFolder, dialog.InputText.Trim())).FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StyledMessageBox.Show("Could not create the folder.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
        }
    }
}

using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace WorksConverter.App.Views;

/// <summary>Asks where to save a file: a folder and a file name, with the system's save dialog behind Browse.</summary>
public partial class SaveFileWindow : Window
{
    private readonly string _ext;
    private readonly string _filter;

    public SaveFileWindow(string heading, string description, string fileName, string ext, string filter)
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _ext = ext;
        _filter = filter;
        HeadingText.Text = heading;
        DescriptionText.Text = description;
        FolderBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        NameBox.Text = fileName;
        TypeText.Text = "Saved as " + filter.Split('|')[0];
    }

    public string? SelectedFilePath { get; private set; }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = _filter,
            DefaultExt = _ext,
            FileName = NameBox.Text,
            InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : "",
            OverwritePrompt = false,
        };
        if (dialog.ShowDialog(this) != true) return;
        FolderBox.Text = Path.GetDirectoryName(dialog.FileName) ?? "";
        NameBox.Text = Path.GetFileName(dialog.FileName);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var folder = FolderBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (!Directory.Exists(folder))
        {
            StyledMessageBox.Show("Please choose a folder that exists.", Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            StyledMessageBox.Show("Please enter a valid file name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            return;
        }
        if (!name.EndsWith(_ext, StringComparison.OrdinalIgnoreCase))
            name += _ext;

        var path = Path.Combine(folder, name);
        if (File.Exists(path) && StyledMessageBox.Show($"\"{name}\" already exists. Replace it?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question, this) != MessageBoxResult.Yes)
            return;

        SelectedFilePath = path;
        DialogResult = true;
    }
}

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WorksConverter.App.Views;

/// <summary>A plain folder list: a path box, Up, the entries of the current folder, and OK/Cancel.</summary>
public abstract class FileSystemBrowserWindow : Window
{
    protected sealed record Entry(string Name, string FullPath, bool IsFolder)
    {
        public override string ToString() => (IsFolder ? "\U0001F4C1  " : "\U0001F4C4  ") + Name;
    }

    protected readonly TextBlock Heading = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    protected readonly TextBlock Note = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    protected readonly ListBox Entries = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal };
    private readonly TextBox _pathBox = new() { VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4) };

    protected string CurrentFolder { get; private set; } = "";

    protected FileSystemBrowserWindow(string title, string okText, string? initialPath)
    {
        Title = title;
        Width = 640;
        Height = 480;
        MinWidth = 420;
        MinHeight = 300;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogSetup.Theme(this);
        DialogSetup.Field(Entries);
        DialogSetup.Field(_pathBox);
        Note.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var up = new Button { Content = "\u2191 Up", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        up.Click += (_, _) => Navigate(CurrentFolder.Length == 0 ? "" : Directory.GetParent(CurrentFolder)?.FullName ?? "");
        _pathBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            Navigate(_pathBox.Text.Trim());
        };
        Entries.MouseDoubleClick += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(Entries, e.OriginalSource as DependencyObject) is ListBoxItem { Content: Entry entry })
            {
                if (entry.IsFolder) Navigate(entry.FullPath);
                else Accept();
            }
        };
        var ok = MakeButton(okText, Accept);
        ok.IsDefault = true;
        var cancel = MakeButton("Cancel", () => DialogResult = false);
        cancel.IsCancel = true;
        _buttons.Children.Add(ok);
        _buttons.Children.Add(cancel);

        var pathRow = new DockPanel();
        DockPanel.SetDock(up, Dock.Left);
        pathRow.Children.Add(up);
        pathRow.Children.Add(_pathBox);
        var bottom = new DockPanel();
        DockPanel.SetDock(_buttons, Dock.Right);
        bottom.Children.Add(_buttons);
        bottom.Children.Add(Note);

        var root = new DockPanel { Margin = new Thickness(16) };
        foreach (var (part, dock) in new (UIElement, Dock)[] { (Heading, Dock.Top), (pathRow, Dock.Top), (bottom, Dock.Bottom) })
        {
            DockPanel.SetDock(part, dock);
            root.Children.Add(part);
        }
        root.Children.Add(Entries);
        Content = root;

        // Navigating once loaded lets the subclass's constructor finish before ShowFile is asked.
        Loaded += (_, _) => Navigate(StartFolder(initialPath));
    }

    protected virtual bool ShowFile(string path) => false;

    protected abstract void Accept();

    /// <summary>Adds a button to the left of OK/Cancel.</summary>
    protected Button AddButton(string text, Action onClick)
    {
        var button = MakeButton(text, onClick);
        _buttons.Children.Insert(_buttons.Children.Count - 2, button);
        return button;
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 80, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Lists a folder's subfolders (and the files ShowFile accepts); an empty path lists the drives.</summary>
    protected void Navigate(string path)
    {
        var entries = new List<Entry>();
        try
        {
            if (path.Length == 0)
            {
                entries.AddRange(DriveInfo.GetDrives().Where(d => d.IsReady)
                    .Select(d => new Entry(d.Name, d.RootDirectory.FullName, true)));
            }
            else
            {
                var dir = new DirectoryInfo(Path.GetFullPath(path));
                path = dir.FullName;
                entries.AddRange(dir.EnumerateDirectories()
                    .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(d => new Entry(d.Name, d.FullName, true)));
                entries.AddRange(dir.EnumerateFiles().Where(f => ShowFile(f.FullName))
                    .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => new Entry(f.Name, f.FullName, false)));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            StyledMessageBox.Show($"Cannot open \"{path}\".\n\n{ex.Message}", Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
            _pathBox.Text = CurrentFolder;
            return;
        }
        CurrentFolder = path;
        _pathBox.Text = path;
        Entries.ItemsSource = entries;
    }

    private static string StartFolder(string? initialPath)
    {
        var path = string.IsNullOrWhiteSpace(initialPath) ? null : initialPath;
        while (path is not null && !Directory.Exists(path))
            path = Path.GetDirectoryName(path);
        return path ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}

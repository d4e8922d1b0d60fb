using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PmdConverter.Preview.Localization;
using WorksConverter.App;
using WorksConverter.App.Views;

namespace PmdConverter.Preview.Views;

/// <summary>
/// One library folder: its converted files, opened with the shell, and a search over their text.
/// Searching needs Plus or one of the search trial's free searches.
/// </summary>
public sealed class ConversionLibraryWindow : Window
{
    private readonly string _folder;
    private readonly ConversionLibrary _library = ConversionLibraryHost.Library;
    private readonly TextBox _query = new() { MinWidth = 260, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(0, 0, 8, 8) };
    private readonly TextBlock _trialMeter = LibraryUi.Text("", "TextMutedBrush", 12);
    private readonly TextBlock _status = LibraryUi.Text("", "TextSecondaryBrush", 12);
    private readonly ListBox _files = new() { BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };

    public ConversionLibraryWindow(string folder)
    {
        _folder = folder;
        Title = "Conversion Library - " + Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        Width = 720;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogSetup.Theme(this);

        var top = new StackPanel { Margin = new Thickness(20, 20, 20, 0) };
        top.Children.Add(LibraryUi.Text("Conversion Library", size: 20, bold: true));
        top.Children.Add(LibraryUi.Text(folder, "TextMutedBrush", 12));
        var search = LibraryUi.Button("Search", () => Load(_query.Text), accent: true);
        search.IsDefault = true;
        var row = new WrapPanel();
        row.Children.Add(_query);
        row.Children.Add(search);
        row.Children.Add(LibraryUi.Button("Show all", () => { _query.Text = ""; Load(""); }));
        row.Children.Add(LibraryUi.Button("Open folder", () => OpenWithShell(_folder)));
        top.Children.Add(row);
        top.Children.Add(_trialMeter);
        top.Children.Add(_status);

        var close = LibraryUi.Button("Close", Close);
        close.IsCancel = true;
        var bottom = LibraryUi.Buttons(close);
        bottom.Margin = new Thickness(20, 8, 12, 12);

        _files.MouseDoubleClick += (_, _) => OpenSelected();
        _files.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                OpenSelected();
        };
        _files.Margin = new Thickness(16, 0, 16, 0);

        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(top);
        dock.Children.Add(bottom);
        dock.Children.Add(_files);
        Content = dock;

        Loaded += (_, _) => Load("");
    }

    /// <summary>Indexes what is still queued, then lists (no query) or searches the folder's files.</summary>
    private async void Load(string query)
    {
        var hasPlus = App.HasPlusEntitlement;
        _status.Text = "Searching…";
        LibrarySearchResult result;
        try
        {
            result = await Task.Run(() =>
            {
                _library.Flush();
                return _library.Search(_folder, query, hasPlus);
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _status.Text = "The library could not be read: " + ex.Message;
            return;
        }

        ShowTrial(hasPlus, result.Trial);
        if (!string.IsNullOrWhiteSpace(query) && !hasPlus)
            CompletionDialog.RefreshMainWindowLibraryRecents(Owner);
        // Closed while searching: a closed window can own no dialog.
        if (PresentationSource.FromVisual(this) is null) return;
        if (result.Refused)
        {
            _status.Text = "Search is not available: the free searches are used up.";
            if (LibraryMessageDialog.Confirm(this, "Library search",
                    $"You have used all {result.Trial.Limit} free library searches. Plus gives you unlimited search of your converted files.",
                    "Learn about Plus", "Close"))
                OpenWithShell(PlusUpsellWindow.MarketingUrl);
            return;
        }

        _files.Items.Clear();
        foreach (var hit in result.Hits)
        {
            var item = new StackPanel { Margin = new Thickness(4, 4, 4, 6) };
            item.Children.Add(LibraryUi.Text(Path.GetFileName(hit.Path), bold: true));
            item.Children.Add(LibraryUi.Text(Path.GetDirectoryName(hit.Path) ?? "", "TextMutedBrush", 11));
            if (hit.Snippet != null)
                item.Children.Add(LibraryUi.Text(hit.Snippet, "TextSecondaryBrush", 12));
            _files.Items.Add(new ListBoxItem { Content = item, Tag = hit.Path });
        }
        _status.Text = string.IsNullOrWhiteSpace(query)
            ? (result.Hits.Count == 0 ? "No converted files are indexed in this folder yet." : $"{result.Hits.Count:N0} converted file(s)")
            : $"{result.Hits.Count:N0} match(es) for \"{query.Trim()}\"";
    }

    private void ShowTrial(bool hasPlus, SearchTrialStatus trial)
    {
        _trialMeter.Visibility = hasPlus ? Visibility.Collapsed : Visibility.Visible;
        _trialMeter.Text = LibraryStrings.Format(LibraryStrings.SearchTrial_Remaining, trial.Remaining, trial.Limit);
    }

    private void OpenSelected()
    {
        if ((_files.SelectedItem as ListBoxItem)?.Tag is string path)
            OpenWithShell(path);
    }

    private void OpenWithShell(string target) => LibraryUi.OpenWithShell(this, "Conversion Library", target);
}

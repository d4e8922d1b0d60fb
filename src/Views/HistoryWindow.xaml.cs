using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpdConverter.Core.Conversion;

namespace WorksConverter.App.Views;

/// <summary>Lists past conversion sessions, newest first, and opens a session's log.</summary>
public partial class HistoryWindow : Window
{
    public sealed record Row(string Date, string Formats, int Files, int Converted, int Failed, int Skipped, string Time, string Sizes, string? LogFilePath);

    public HistoryWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        var rows = ConversionHistory.GetSessions(App.Product).Select(s => new Row(
            s.Date.ToString("g"),
            string.Join(", ", s.Formats),
            s.TotalFiles, s.SuccessCount, s.FailedCount, s.SkippedCount,
            TimeSpan.FromSeconds(Math.Round(s.ElapsedSeconds)).ToString(@"h\:mm\:ss"),
            WpdFileInfo.FormatSize(s.TotalInputBytes) + " \u2192 " + WpdFileInfo.FormatSize(s.TotalOutputBytes),
            s.LogFilePath)).ToList();
        SessionsGrid.ItemsSource = rows;
        SummaryText.Text = rows.Count == 0
            ? "No conversions yet."
            : $"{rows.Count} session(s), {rows.Sum(r => r.Converted):N0} file(s) converted.";
    }

    private Row? Selected => SessionsGrid.SelectedItem as Row;

    private void SessionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        OpenLogButton.IsEnabled = Selected?.LogFilePath is { } path && File.Exists(path);

    private void SessionsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OpenLogButton.IsEnabled) OpenLog_Click(sender, e);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (Selected?.LogFilePath is not { } path) return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show("Could not open the log.\n\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);
        }
    }
}

using System.IO;
using System.Windows;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;

namespace WorksConverter.App.Views;

/// <summary>
/// Watches a folder and converts each new Works file with the saved settings, behind the same
/// licence/trial check as Convert.
/// </summary>
public partial class WatchFolderWindow : Window
{
    private sealed record SavedSettings(List<OutputFormat> Formats, OutputMode Mode, string? OutputDirectory,
        bool KeepFolderStructure, ConflictResolution Conflict, string FilenamePattern, bool PreserveMetadata);

    private readonly List<string> _queue = new();
    private FolderWatcher? _watcher;
    private ConversionService? _service;
    private CancellationTokenSource? _cts;
    private SavedSettings? _settings;
    private string _root = "";
    private bool _converting;

    public WatchFolderWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        FolderBox.Text = Settings.Default.LastSourceDirectory ?? "";
        IncludeSubfoldersBox.IsChecked = Settings.Default.IncludeSubfolders;
        SettingsText.Text = Describe(ReadSettings());
        Closed += (_, _) => StopWatching();
    }

    private static T Parse<T>(string? name, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(name, out var value) ? value : fallback;

    /// <summary>Reads the settings the main window saved, the way it reads them back.</summary>
    private static SavedSettings ReadSettings()
    {
        var formats = (Settings.Default.LastOutputFormats ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => Enum.TryParse<OutputFormat>(n, out var f) ? f : (OutputFormat?)null)
            .OfType<OutputFormat>().Distinct().ToList();
        if (formats.Count == 0) formats.Add(OutputFormat.Smart);
        var mode = Parse(Settings.Default.LastOutputMode, OutputMode.InPlaceAlongside);
        return new SavedSettings(formats, mode,
            mode == OutputMode.MirrorStructure ? Settings.Default.LastOutputDirectory : null,
            Settings.Default.KeepFolderStructure,
            Parse(Settings.Default.LastConflictResolution, ConflictResolution.Rename),
            Settings.Default.FilenamePattern ?? "{name}",
            Settings.Default.PreserveMetadata);
    }

    private static string FormatName(OutputFormat f) => f == OutputFormat.Smart ? "Smart" : f.ToString().ToUpperInvariant();

    private static string Describe(SavedSettings s) =>
        $"Formats: {string.Join(", ", s.Formats.Select(FormatName))} \u00B7 Destination: " + s.Mode switch
        {
            OutputMode.InPlaceReplace => "replace the originals",
            OutputMode.MirrorStructure => string.IsNullOrWhiteSpace(s.OutputDirectory) ? "output folder not chosen yet" : s.OutputDirectory,
            _ => "next to the originals",
        } + $" \u00B7 Existing files: {s.Conflict}";

    private void Log(string line)
    {
        LogList.Items.Add($"{DateTime.Now:HH:mm:ss}  {line}");
        LogList.ScrollIntoView(LogList.Items[^1]);
    }

    private void Warn(string text) => StyledMessageBox.Show(text, Title, MessageBoxButton.OK, MessageBoxImage.Warning, this);

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(FolderBox.Text) { Owner = this, IncludeSubfolders = IncludeSubfoldersBox.IsChecked == true };
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            FolderBox.Text = dialog.SelectedPath;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        var folder = FolderBox.Text.Trim();
        if (!Directory.Exists(folder))
        {
            Warn("Please choose a folder that exists.");
            return;
        }
        var settings = ReadSettings();
        SettingsText.Text = Describe(settings);
        if (settings.Mode == OutputMode.MirrorStructure && string.IsNullOrWhiteSpace(settings.OutputDirectory))
        {
            Warn("Your settings save converted files to an output folder, but none is chosen. Choose one in the main window first.");
            return;
        }
        if (App.LicenseManager.GetStatus().State == LicenseState.Expired)
        {
            Warn("Your trial has ended. Enter a license key to keep converting.");
            return;
        }
        if (settings.Mode == OutputMode.InPlaceReplace && StyledMessageBox.Show(
                "Your settings replace the original files: each new Works file in this folder will be DELETED after it is converted.\n\nStart watching anyway?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, this) != MessageBoxResult.Yes)
            return;

        StartButton.IsEnabled = false;
        _service ??= new ConversionService(App.Product);
        var ready = await _service.InitializeAsync();
        // Closed while LibreOffice was looked for: its Closed handler has run, so nothing may start now.
        if (PresentationSource.FromVisual(this) is null) return;
        if (!ready)
        {
            StartButton.IsEnabled = true;
            Warn(ConversionService.BuildLibreOfficeMissingDialogMessage(App.Product));
            return;
        }
        if (Enum.TryParse<OutputFormat>(Settings.Default.SmartDocumentTarget, out var doc)) _service.SmartDocumentTarget = doc;
        if (Enum.TryParse<OutputFormat>(Settings.Default.SmartSpreadsheetTarget, out var sheet)) _service.SmartSpreadsheetTarget = sheet;
        if (Enum.TryParse<OutputFormat>(Settings.Default.SmartImageTarget, out var db)) _service.SmartDatabaseTarget = db;

        try
        {
            _watcher = new FolderWatcher(App.Product, folder, IncludeSubfoldersBox.IsChecked == true,
                batch => Dispatcher.InvokeAsync(() => Enqueue(batch)));
            _watcher.Start();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            _watcher?.Dispose();
            _watcher = null;
            StartButton.IsEnabled = true;
            Warn("Could not watch the folder.\n\n" + ex.Message);
            return;
        }
        _settings = settings;
        _root = folder;
        _cts = new CancellationTokenSource();
        SetWatching(true);
        Log("Watching " + folder);
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        StopWatching();
        Log("Stopped watching.");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void SetWatching(bool watching)
    {
        StartButton.IsEnabled = !watching;
        StopButton.IsEnabled = watching;
        FolderBox.IsEnabled = BrowseButton.IsEnabled = IncludeSubfoldersBox.IsEnabled = !watching;
    }

    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        _cts?.Cancel();
        _queue.Clear();
        SetWatching(false);
    }

    private async void Enqueue(IReadOnlyList<string> batch)
    {
        if (_watcher is null) return;
        _queue.AddRange(batch);
        Log($"Found {batch.Count} new file(s).");
        if (_converting) return;
        _converting = true;
        try
        {
            while (_queue.Count > 0 && _watcher is not null)
            {
                var paths = _queue.ToList();
                _queue.Clear();
                await ConvertAsync(paths);
            }
        }
        finally
        {
            _converting = false;
        }
    }

    private async Task ConvertAsync(List<string> paths)
    {
        if (_service is null || _settings is not { } s || _cts is not { } cts) return;
        var status = App.LicenseManager.GetStatus();
        if (status.State == LicenseState.Expired)
        {
            Log($"Your trial has ended: {paths.Count} file(s) not converted. Enter a license key to continue.");
            return;
        }
        var isTrial = status.State == LicenseState.Trial;
        if (isTrial && paths.Count > status.TrialFilesRemaining)
        {
            var allowed = Math.Max(0, status.TrialFilesRemaining);
            Log($"Trial limit reached: {paths.Count - allowed} file(s) not converted.");
            paths = paths.Take(allowed).ToList();
        }

        var files = new List<WpdFileInfo>();
        foreach (var path in paths)
        {
            try
            {
                files.Add(new WpdFileInfo
                {
                    FileName = Path.GetFileName(path),
                    FullPath = path,
                    RelativePath = Path.GetRelativePath(_root, path),
                    Directory = Path.GetDirectoryName(path) ?? "",
                    FileSize = new FileInfo(path).Length,
                });
            }
            catch (IOException) { }
        }
        if (files.Count == 0) return;

        try
        {
            // The service's run: the plan first, then a pass a format; replaced sources go only in the finalize step.
            _service.ApplyArchiveOutputPlan(s.Mode);
            for (var i = 0; i < s.Formats.Count; i++)
            {
                var result = await _service.ConvertParallelAsync(files, s.Formats[i], s.Mode, s.OutputDirectory, _root,
                    s.KeepFolderStructure, s.Conflict, new Progress<ParallelConversionProgress>(), cts.Token,
                    s.FilenamePattern, s.PreserveMetadata);
                // A file converted to several formats is charged once, as in the main window.
                var toRecord = TrialPassAccounting.FilesToRecord(isTrial, i == 0, result.SuccessCount);
                if (toRecord > 0)
                {
                    App.LicenseManager.RecordConversions(toRecord);
                    (Owner as MainWindow)?.UpdateTrialBanner();
                }
                Log($"{FormatName(s.Formats[i])}: {result.SuccessCount} converted, {result.FailureCount} failed, {result.SkippedCount} skipped.");
            }
            await _service.FinalizeArchivesAsync();
        }
        catch (OperationCanceledException)
        {
            Log("Conversion cancelled.");
        }
        catch (Exception ex)
        {
            Log("Conversion failed: " + ex.Message);
        }
    }
}

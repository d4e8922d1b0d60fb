/*
 * Runs a batch conversion from the main window and drives the progress UI while it runs.
 * Convert_Click validates the selection, output formats, engine, license and destination, then
 * either exports a metadata CSV only or runs one conversion pass per format. For each pass it
 * merges results into one aggregate, records trial usage and finalizes archives, then saves a
 * history session and updates the lifetime counter. Service progress flows through a Progress
 * callback into MultiFormatProgressMapper, then into the single bar or the per-format segment
 * strip, the charts, the footer status and the lifetime total. Layout helpers swap the window
 * between the convert form and a progress dashboard, and the finally block clears the two busy
 * flags and restores the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;
using PmdConverter.Preview;
using WorksConverter.App.Localization;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The guards run in a fixed order and each one returns early. Only the engine check and the
    /// expired-license check have side effects on the way out: a footer message, and the license
    /// dialog plus a banner refresh.
    /// </summary>
    private async void Convert_Click(object sender, RoutedEventArgs e)
    {
        // With no scanned root folder there is nothing to convert, so the method returns silently
        // without a dialog.
        if (_rootFolder == null) return;

        var selectedFiles = _scanner.GetSelectedFiles(_rootFolder).ToList();

        if (selectedFiles.Count == 0)
        {
            StyledMessageBox.Show(
                Strings.Msg_NoFilesSelected,
                Strings.Msg_NoFilesTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                owner: this);
            return;
        }

        var formats = GetSelectedFormats();
        if (formats.Count == 0)
        {
            StyledMessageBox.Show(
                Strings.Msg_NoFormat,
                Strings.Msg_NoFormatTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                owner: this);
            return;
        }

        // The engine is initialized before the license is read, so a missing engine is reported
        // even for an expired trial. The footer message goes through the idle path and is ignored
        // if a batch is already busy.
        var libreReady = await _conversionService.InitializeAsync();
        if (!libreReady)
        {
            SetFooterIdleStatus(Strings.Msg_EngineMissing);
            StyledMessageBox.Show(
                ConversionService.BuildLibreOfficeMissingDialogMessage(App.Product),
                Strings.Msg_EngineMissingTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                owner: this);
            return;
        }

        var licenseStatus = App.LicenseManager.GetStatus();
        if (licenseStatus.State == LicenseState.Expired)
        {
            StyledMessageBox.Show(
                Strings.Msg_TrialExpired,
                Strings.Msg_TrialExpiredTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                owner: this);
            new LicenseWindow { Owner = this }.ShowDialog();
            UpdateTrialBanner();
            return;
        }

        List<WpdFileInfo>? trialSkippedFiles = null;
        // This applies only in the Trial state. Example: 12 selected files with 5 trial files left
        // shows the dialog; Yes keeps the first 5 for conversion and moves the other 7 into
        // trialSkippedFiles, which are reported as skipped after the run.
        if (licenseStatus.State == LicenseState.Trial && selectedFiles.Count > licenseStatus.TrialFilesRemaining)
        {
            var result = StyledMessageBox.Show(
                string.Format(Strings.Msg_TrialLimitFormat, selectedFiles.Count, licenseStatus.TrialFilesRemaining),
                Strings.Msg_TrialLimitTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                owner: this);
            if (result != MessageBoxResult.Yes) return;

            trialSkippedFiles = selectedFiles.Skip(licenseStatus.TrialFilesRemaining).ToList();
            selectedFiles = selectedFiles.Take(licenseStatus.TrialFilesRemaining).ToList();
        }

        // Settings are saved before the output-folder check, so they are persisted even when the
        // missing-folder dialog then cancels the run.
        SaveCurrentSettings();

        var mode = GetSelectedOutputMode();
        // Only ConvertAndMove has an output folder. Other modes pass null, and later CSV and
        // library-index paths fall back to the root folder.
        var outputDir = mode == OutputMode.ConvertAndMove ? OutputPathTextBox.Text : null;

        if (mode == OutputMode.ConvertAndMove && string.IsNullOrWhiteSpace(outputDir))
        {
            StyledMessageBox.Show(
                Strings.Msg_OutputRequired,
                Strings.Msg_OutputRequiredTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                owner: this);
            return;
        }

        // The count in this warning is taken after any trial trimming, so it matches the number of
        // files that will actually be processed.
        if (mode == OutputMode.Replace)
        {
            var confirmResult = StyledMessageBox.Show(
                $"WARNING: You have selected to replace original files.\n\n" +
                $"This will permanently DELETE {selectedFiles.Count} original {App.Product.SourceFormatLabel} file(s) after conversion.\n\n" +
                $"This action cannot be undone. Are you sure you want to continue?",
                Strings.Msg_ConfirmDeleteTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                owner: this);
            if (confirmResult != MessageBoxResult.Yes) return;
        }

        // From here the UI is in its busy state. Every change made from this line through
        // SetPurchaseCtasEnabled is undone in the finally block.
        _isConversionRunning = true;
        ProgressPanel.Visibility = Visibility.Visible;
        _latestChartSnapshot = null;
        ProgressCharts.Reset();
        try
        {
            _lifetimeTotalAtConversionStart = ConversionLifetimeStats.GetSuccessfulFormatJobs(App.Product);
            RefreshLifetimeTotalDisplay();
        }
        catch
        {
            _lifetimeTotalAtConversionStart = 0;
        }
        // persist is false so that opening the charts for this run does not overwrite the user's
        // saved expand or collapse preference.
        ApplyProgressChartsExpanded(true, persist: false);
        EnterProgressDashboardLayout();
        SetConversionFooter(true);
        SetFooterStatus(ConversionLiveStatus.Starting(formats.Count), live: true);
        FormatPanel.IsEnabled = false;
        DestinationPanel.IsEnabled = false;
        _conversionInProgress = true;
        SetPurchaseCtasEnabled(false);

        // The token source is kept in a field so code outside this method can reach it. It is
        // disposed and set to null in finally.
        _cancellationTokenSource = new CancellationTokenSource();
        var isTrial = licenseStatus.State == LicenseState.Trial;
        // These options are read once here, so every pass in the batch uses the same values no
        // matter what the controls show later.
        var keepFolderStructure = KeepFolderStructureCheckBox.IsChecked ?? false;
        var conflictResolution = GetSelectedConflictResolution();
        var filenamePattern = FilenamePatternBox.Text?.Trim();
        var preserveMetadata = PreserveMetadataCheckBox.IsChecked ?? false;
        var extractMetadata = ExtractMetadataCheckBox.IsChecked ?? false;
        var metadataOnly = MetadataOnlyCheckBox.IsChecked ?? false;
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // The service targets and the archive plan are set once before any pass begins, so they
        // apply to every format in the batch.
        _conversionService.SmartDatabaseTarget = GetSmartDatabaseTarget();
        _conversionService.SmartDocumentTarget = GetSmartDocumentTarget();
        _conversionService.SmartSpreadsheetTarget = GetSmartSpreadsheetTarget();
        _conversionService.ArchiveOutputAsZip = GetArchiveOutputAsZip();
        _conversionService.ApplyArchiveOutputPlan(mode);
        _conversionService.LibraryIndexPreferredRoot =
            App.ResolveLibraryIndexRoot(outputDir, _rootFolder.FullPath);

        var aggregatedResult = new ConversionResult();
        var completedFormats = new List<string>();

        try
        {
            // The log directory under LocalApplicationData is created first because
            // File.AppendAllText does not create missing folders.
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WpdConverter", "debug_log.txt");
            var logDir = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrEmpty(logDir) && !Directory.Exists(logDir))
                Directory.CreateDirectory(logDir);

            // The metadata-only path converts nothing. It records no trial usage, saves no history
            // session and adds nothing to the lifetime counter.
            if (metadataOnly)
            {
                ProgressFileText.Text = Strings.Status_ExtractingMetadata;
                SetFooterStatus(ConversionLiveStatus.ExtractingMetadata(), live: true);

                var outputPath = outputDir ?? _rootFolder.FullPath;
                // The CSV name carries a timestamp to the second, so repeated exports into the
                // same folder get distinct names unless they start within the same second.
                var csvPath = Path.Combine(outputPath, $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");

                var progress = new Progress<(int Current, int Total)>(p =>
                {
                    // The bar shows a whole-number percentage, for example 3 of 12 files gives
                    // (int)(0.25 * 100) = 25.
                    ConversionProgressBar.Value = (int)((double)p.Current / p.Total * 100);
                    ProgressCountText.Text = $"{p.Current} of {p.Total} files";
                });

                await WpdConverter.Core.Metadata.WpdMetadataExtractor.ExtractToCsvAsync(
                    selectedFiles.Select(f => f.FullPath), csvPath, progress, _cancellationTokenSource.Token);

                sw.Stop();

                StyledMessageBox.Show(
                    $"Metadata extracted for {selectedFiles.Count} files.\n\nSaved to: {csvPath}",
                    Strings.Msg_MetadataExportedTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    owner: this);
            }
            else
            {
                // Input sizes are summed only for files that still exist. Any per-file error is
                // swallowed, so an unreadable file adds 0 bytes instead of stopping the batch.
                long totalBatchInputBytes = 0;
                foreach (var f in selectedFiles)
                {
                    try { if (File.Exists(f.FullPath)) totalBatchInputBytes += new FileInfo(f.FullPath).Length; } catch { }
                }

                var formatLabels = formats.Select(f => f.GetChartLabel()).ToList();
                var progressMapper = new MultiFormatProgressMapper(
                    selectedFiles.Count,
                    formatLabels,
                    totalBatchInputBytes);

                ConversionProgressBar.IsIndeterminate = false;
                // With several formats the single bar is hidden and replaced by a strip with one
                // segment per format.
                if (formats.Count > 1)
                {
                    ConversionProgressBar.Visibility = Visibility.Collapsed;
                    EnsureFormatSegmentStrip(formats.Count);
                }

                for (var formatIndex = 0; formatIndex < formats.Count; formatIndex++)
                {
                    var thisFormat = formats[formatIndex];
                    var formatName = GetFormatDisplayName(thisFormat);
                    // The pass label is appended to the count text, for example " · format 2/3".
                    // With a single format it is empty.
                    var passLabel = formats.Count > 1 ? $" · format {formatIndex + 1}/{formats.Count}" : "";

                    var isFirstPass = formatIndex == 0;
                    // BeginPass is called before any progress for this pass is reported. EndPass
                    // later closes the pass with the last progress seen, or with an empty progress
                    // object if the pass reported none.
                    progressMapper.BeginPass(formatIndex);
                    ParallelConversionProgress? lastPassProgress = null;
                    var fallbackActivity = "Converting to " + formatName + "…";
                    SetFooterStatus(
                        ConversionLiveStatus.ForPass(formatName, formatIndex + 1, formats.Count, fallbackActivity),
                        live: true);

                    // Progress<T> posts to the synchronization context it was created on, which is
                    // the UI thread here, so this handler can update controls directly.
                    var progress = new Progress<ParallelConversionProgress>(p =>
                    {
                        lastPassProgress = p;
                        var mapped = progressMapper.Map(p);
                        ApplyConversionProgressBars(mapped);
                        ProgressCountText.Text = mapped.StatusMessage + passLabel;
                        var activity = string.IsNullOrEmpty(mapped.ActivityMessage)
                            ? fallbackActivity
                            : mapped.ActivityMessage;
                        ProgressFileText.Text = activity;
                        SetFooterStatus(
                            ConversionLiveStatus.ForPass(formatName, formatIndex + 1, formats.Count, activity),
                            live: true);
                        // The newest chart snapshot is stored even while the charts are collapsed,
                        // so expanding them later can show it at once.
                        if (mapped.Charts is not null)
                        {
                            _latestChartSnapshot = mapped.Charts;
                            if (ProgressChartsHost.Visibility == Visibility.Visible)
                                ProgressCharts.ApplySnapshot(mapped.Charts);
                        }

                        RefreshLifetimeTotalDuringRun(mapped);
                    });

                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Starting conversion pass {formatIndex + 1}/{formats.Count} — format: {thisFormat}\n");

                    var passResult = await _conversionService.ConvertParallelAsync(
                        selectedFiles, thisFormat, mode, outputDir, _rootFolder.FullPath,
                        keepFolderStructure, conflictResolution,
                        progress, _cancellationTokenSource.Token, filenamePattern, preserveMetadata);

                    // Results from each pass are appended to one aggregate. Pass errors are joined
                    // with "; ", so errors A and B become "A; B; ".
                    foreach (var success in passResult.SuccessfulFiles) aggregatedResult.SuccessfulFiles.Add(success);
                    foreach (var fail in passResult.FailedFiles) aggregatedResult.FailedFiles.Add(fail);
                    foreach (var skip in passResult.SkippedFiles) aggregatedResult.SkippedFiles.Add(skip);
                    if (!string.IsNullOrEmpty(passResult.Error))
                        aggregatedResult.Error = aggregatedResult.Error + passResult.Error + "; ";

                    progressMapper.EndPass(lastPassProgress ?? new ParallelConversionProgress());

                    completedFormats.Add(formatName);

                    // TrialPassAccounting decides how many files to charge, based on trial state,
                    // whether this is the first pass and this pass's success count. Nothing is
                    // recorded when it returns 0.
                    var countThisFormat = TrialPassAccounting.FilesToRecord(isTrial, isFirstPass, passResult.SuccessCount);
                    if (countThisFormat > 0)
                    {
                        App.LicenseManager.RecordConversions(countThisFormat);
                        UpdateTrialBanner();
                    }

                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Pass {formatIndex + 1} complete — Success: {passResult.SuccessCount}, Failed: {passResult.FailureCount}\n");
                }

                // The metadata CSV is written only when at least one file succeeded. Its failures
                // are swallowed so they cannot turn a finished conversion into an error dialog. It is
                // written before the archives are finalized, which removes the Replace-mode sources.
                if (extractMetadata && aggregatedResult.SuccessCount > 0)
                {
                    try
                    {
                        var outPath = outputDir ?? _rootFolder.FullPath;
                        var csvPath = Path.Combine(outPath, $"wpd_metadata_{DateTime.Now:yyyyMMdd_HHmmss}.csv");
                        await WpdConverter.Core.Metadata.WpdMetadataExtractor.ExtractToCsvAsync(
                            selectedFiles.Select(f => f.FullPath), csvPath);
                    }
                    catch { }
                }

                // Archives are packed once, after every pass and the optional CSV have finished.
                SetFooterStatus(ConversionLiveStatus.PackingArchives(), live: true);
                var archivedPaths = await _conversionService.FinalizeArchivesAsync();
                if (archivedPaths.Count > 0)
                    File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] UI: Re-zipped {archivedPaths.Count} archive(s).\n");
            }

            // In the metadata-only path the stopwatch was already stopped; stopping a stopped
            // Stopwatch leaves its elapsed time unchanged.
            sw.Stop();

            if (!metadataOnly)
            {
                // Trial-skipped files are added after the passes, with the trial-limit reason, so
                // the saved session and the completion dialog include them.
                if (trialSkippedFiles != null)
                    foreach (var skipped in trialSkippedFiles)
                        aggregatedResult.SkippedFiles.Add((skipped, Strings.Status_TrialLimitReached));

                // The current log file is snapshotted, and the snapshot path is stored in the
                // session and passed to the completion dialog.
                var snapshot = ConversionHistory.SnapshotLogFile(ConversionService.GetLogFilePath(App.Product), App.Product);
                ConversionHistory.SaveSessionAsync(new ConversionSession
                {
                    Date = DateTime.Now,
                    Formats = completedFormats,
                    TotalFiles = aggregatedResult.TotalCount,
                    SuccessCount = aggregatedResult.SuccessCount,
                    FailedCount = aggregatedResult.FailureCount,
                    SkippedCount = aggregatedResult.SkippedCount,
                    ElapsedSeconds = sw.Elapsed.TotalSeconds,
                    TotalInputBytes = aggregatedResult.TotalInputSize,
                    TotalOutputBytes = aggregatedResult.TotalOutputSize,
                    LogFilePath = snapshot
                }, App.Product);

                // The lifetime counter grows by the aggregate success count gathered across all
                // passes.
                RecordLifetimeSuccessfulFormatJobs(aggregatedResult.SuccessCount);

                App.TryFlushLibraryIndexInBackground(
                    null,
                    App.ResolveLibraryIndexRoot(outputDir, _rootFolder?.FullPath));

                var skippedCount = trialSkippedFiles?.Count ?? 0;
                // The completion dialog receives only the first selected format, along with the
                // count of trial-skipped files.
                ShowCompletionDialog(aggregatedResult, sw.Elapsed, outputDir, formats.First(), skippedCount, snapshot);
            }
        }
        catch (OperationCanceledException)
        {
            SetFooterStatus(ConversionLiveStatus.Cancelled(), live: false);
        }
        catch (Exception ex)
        {
            // Any other failure is shown in an error dialog with the exception message, and the
            // footer switches to its failed status.
            SetFooterStatus(ConversionLiveStatus.Failed(), live: false);
            StyledMessageBox.Show(
                string.Format(Strings.Msg_ConversionErrorFormat, ex.Message),
                Strings.Error,
                MessageBoxButton.OK,
                MessageBoxImage.Error,
                owner: this);
        }
        finally
        {
            // This cleanup runs on success, on cancellation and on error. It resets the charts,
            // the bars and the layout, then re-enables the controls.
            _isConversionRunning = false;
            ProgressChartsHost.Visibility = Visibility.Collapsed;
            _latestChartSnapshot = null;
            ConversionProgressBar.IsIndeterminate = false;
            ConversionProgressBar.Visibility = Visibility.Visible;
            ResetMultiFormatProgressChrome();
            ProgressPanel.Visibility = Visibility.Collapsed;
            RestoreConvertFormAfterProgress();
            SetConversionFooter(false);
            // The button is enabled here explicitly because SetConversionFooter(false) never
            // re-enables it.
            ConvertButton.IsEnabled = true;
            FormatPanel.IsEnabled = true;
            DestinationPanel.IsEnabled = true;
            _conversionInProgress = false;
            SetPurchaseCtasEnabled(true);
            RefreshLifetimeTotalDisplay();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    private void ProgressExpandButton_Click(object sender, RoutedEventArgs e)
    {
        // The charts toggle from their current visibility, and this choice is persisted, unlike
        // the automatic expand at the start of a run.
        var expand = ProgressChartsHost.Visibility != Visibility.Visible;
        ApplyProgressChartsExpanded(expand, persist: true);
    }

    /// <summary>
    /// Shows cumulative <see cref="ConversionLifetimeStats"/> count in the main window and progress charts;
    /// optional overlay adds in-flight successes during Convert.
    /// </summary>
    private void RefreshLifetimeTotalDisplay(long? overlayTotal = null)
    {
        try
        {
            // An overlay total, when given, replaces the stored value for display only. Nothing is
            // written to the stats.
            var total = overlayTotal ?? ConversionLifetimeStats.GetSuccessfulFormatJobs(App.Product);
            var label = FormatLifetimeTotalLabel(total);
            if (LifetimeTotalText is not null)
                LifetimeTotalText.Text = label;
            ProgressCharts?.SetLifetimeTotal(total);
        }
        catch
        {
            // UI must stay responsive even if stats I/O fails
        }
    }

    /// <summary>
    /// N0 uses the current culture's digit grouping, for example 12345 becomes "Total file
    /// conversions: 12,345". A total of zero or below shows the localized zero text.
    /// </summary>
    private static string FormatLifetimeTotalLabel(long total) =>
        total > 0 ? $"Total file conversions: {total:N0}" : Strings.Main_TotalConversionsZero;

    private void RefreshLifetimeTotalDuringRun(ParallelConversionProgress p)
    {
        // Example: a baseline of 100 with 7 in-flight successes displays 107. The stored counter
        // is only updated later, by RecordLifetimeSuccessfulFormatJobs.
        var inFlight = p.Charts?.SuccessJobs ?? 0;
        RefreshLifetimeTotalDisplay(_lifetimeTotalAtConversionStart + inFlight);
    }

    private void RecordLifetimeSuccessfulFormatJobs(int successCount)
    {
        // A zero or negative count writes nothing and skips the refresh.
        if (successCount <= 0)
            return;
        try
        {
            ConversionLifetimeStats.AddSuccessfulFormatJobs(App.Product, successCount);
        }
        catch
        {
            // Still refresh UI below
        }
        // If the write failed, the refresh shows whatever the stats store still returns.
        RefreshLifetimeTotalDisplay();
    }

    private void ResetMultiFormatProgressChrome()
    {
        if (FormatSegmentStrip is null)
            return;
        FormatSegmentStrip.Children.Clear();
        FormatSegmentStrip.Visibility = Visibility.Collapsed;
    }

    private void EnsureFormatSegmentStrip(int formatCount)
    {
        // A strip is built only for two or more formats. With one format the strip is left as it
        // is.
        if (FormatSegmentStrip is null || formatCount <= 1)
            return;
        FormatSegmentStrip.Visibility = Visibility.Visible;
        FormatSegmentStrip.Columns = formatCount;
        // Existing segments are reused. The loop adds new ones up to the count, giving each one
        // after the first a 3-pixel left gap, and the next loop trims any extras from the end.
        while (FormatSegmentStrip.Children.Count < formatCount)
        {
            var segment = new ProgressBar
            {
                Style = (Style)FindResource("ModernProgressBar"),
                Height = 8,
                Margin = new Thickness(FormatSegmentStrip.Children.Count == 0 ? 0 : 3, 0, 0, 0),
                Maximum = 100,
                Value = 0
            };
            FormatSegmentStrip.Children.Add(segment);
        }

        while (FormatSegmentStrip.Children.Count > formatCount)
            FormatSegmentStrip.Children.RemoveAt(FormatSegmentStrip.Children.Count - 1);
    }

    private void ApplyConversionProgressBars(ParallelConversionProgress p)
    {
        // The format count is raised to at least 1, so zero or missing counts take the single-bar
        // path.
        var n = Math.Max(1, p.FormatCount);
        if (n <= 1)
        {
            ConversionProgressBar.Visibility = Visibility.Visible;
            ConversionProgressBar.Value = p.PercentComplete;
            if (FormatSegmentStrip is not null)
                FormatSegmentStrip.Visibility = Visibility.Collapsed;
            return;
        }

        ConversionProgressBar.Visibility = Visibility.Collapsed;
        EnsureFormatSegmentStrip(n);

        // Overall progress is split into equal slices, one per segment. Example: 3 formats with 5
        // of 10 jobs gives frac 0.5, so segment 0 is clamped to 100, segment 1 gets (0.5 - 1/3) /
        // (1/3) = 50, and segment 2 is clamped to 0. With no jobs every segment stays at 0.
        var frac = p.TotalJobs > 0 ? (double)p.CompletedJobs / p.TotalJobs : 0;
        for (var i = 0; i < FormatSegmentStrip.Children.Count; i++)
        {
            if (FormatSegmentStrip.Children[i] is not ProgressBar pb)
                continue;
            var start = (double)i / n;
            var end = (double)(i + 1) / n;
            double segPct;
            if (end <= start)
                segPct = 0;
            else
                segPct = Math.Clamp((frac - start) / (end - start), 0, 1);
            pb.Value = segPct * 100;
        }
    }

    private void ApplyProgressChartsExpanded(bool expanded, bool persist)
    {
        ProgressChartsHost.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        ProgressExpandButton.Content = expanded ? Strings.Main_Charts : Strings.Main_ChartsCollapsed;
        ProgressExpandButton.ToolTip = expanded
            ? Strings.Status_HideCharts
            : Strings.Status_ShowCharts;

        // The layout changes only while a batch is running. Outside a run, only the visibility,
        // the button text and the tooltip change.
        if (_isConversionRunning)
        {
            if (expanded)
                EnterProgressDashboardLayout();
            else
                ExitProgressDashboardLayout();
        }

        // Expanding replays the last stored snapshot, so the charts are not empty until the next
        // progress report arrives.
        if (expanded && _latestChartSnapshot is not null)
            ProgressCharts.ApplySnapshot(_latestChartSnapshot);

        if (persist)
        {
            Properties.Settings.Default.ProgressChartsMaximized = expanded;
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>Progress session: hide convert form &amp; recents, fill window, center progress + charts.</summary>
    private void EnterProgressDashboardLayout()
    {
        // Whether the recents card was visible is saved here so ExitProgressDashboardLayout can
        // decide whether to bring it back.
        _libraryRecentsWasVisible = LibraryRecentsCard.Visibility == Visibility.Visible;
        LibraryRecentsCard.Visibility = Visibility.Collapsed;

        ConvertFormHost.Visibility = Visibility.Collapsed;
        // The form and recents rows collapse to zero height and the progress row takes all
        // remaining space as a star row.
        ConvertFormRow.Height = new GridLength(0);
        ConvertFormRow.MinHeight = 0;
        LibraryRecentsRow.Height = new GridLength(0);
        LibraryRecentsRow.MinHeight = 0;
        ProgressPanelRow.Height = new GridLength(1, GridUnitType.Star);
        ProgressPanelRow.MinHeight = 0;
        ProgressPanel.Margin = new Thickness(0, 8, 0, 0);
        ProgressPanel.VerticalAlignment = VerticalAlignment.Stretch;
        ProgressPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        ProgressPanel.ClipToBounds = true;
        MainContentGrid.ClipToBounds = true;
        ProgressChartsHost.ClipToBounds = true;
        ProgressCharts.MinHeight = 0;
        ProgressCharts.VerticalAlignment = VerticalAlignment.Stretch;
        ProgressCharts.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    private void ExitProgressDashboardLayout()
    {
        ConvertFormHost.Visibility = Visibility.Visible;
        ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
        LibraryRecentsRow.Height = GridLength.Auto;
        ProgressPanelRow.Height = GridLength.Auto;
        ProgressPanel.Margin = new Thickness(0, 16, 0, 0);

        // Recents are refreshed only if the card was visible before, the user has the Plus
        // entitlement, or the search trial reports Enabled.
        if (_libraryRecentsWasVisible || App.HasPlusEntitlement ||
            (TryGetSearchTrial(out var idleTrial) && idleTrial.Enabled))
        {
            RefreshLibraryRecents();
        }
    }

    private void RestoreConvertFormAfterProgress()
    {
        // Unlike ExitProgressDashboardLayout, this always refreshes recents and keeps clipping on
        // the progress panel.
        ConvertFormHost.Visibility = Visibility.Visible;
        ConvertFormRow.Height = new GridLength(1, GridUnitType.Star);
        LibraryRecentsRow.Height = GridLength.Auto;
        ProgressPanelRow.Height = GridLength.Auto;
        ProgressPanel.Margin = new Thickness(0, 16, 0, 0);
        ProgressPanel.ClipToBounds = true;
        RefreshLibraryRecents();
    }

    private void SetConversionFooter(bool running)
    {
        // While running, the auxiliary panel and the convert ring are hidden and Cancel is shown.
        // The convert button is disabled here but left for the caller to re-enable.
        FooterAuxiliaryPanel.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ConvertButtonRing.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        if (running)
            ConvertButton.IsEnabled = false;
    }

    /// <summary>True while a conversion batch is in progress.</summary>
    private bool IsConversionUiBusy => _conversionInProgress || _isConversionRunning;

    private void SetFooterStatus(string text, bool live)
    {
        StatusText.Text = text;
        // Live status is semibold with the primary brush, and idle status uses normal weight with
        // the secondary brush.
        StatusText.FontWeight = live ? FontWeights.SemiBold : FontWeights.Normal;
        try
        {
            // FindResource throws if the key is missing. The catch keeps the previous brush, so
            // the text still updates.
            StatusText.Foreground = (Brush)FindResource(live ? "TextPrimaryBrush" : "TextSecondaryBrush");
        }
        catch { }
    }

    private void SetFooterIdleStatus(string text)
    {
        // Idle messages are dropped while a batch is busy so they cannot overwrite the live
        // progress status.
        if (IsConversionUiBusy)
            return;
        SetFooterStatus(text, live: false);
    }
}

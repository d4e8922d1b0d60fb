/*
 * Loads dropped files and folders into a folder tree and keeps the panels that depend on it in
 * step: the selection summary, the file preview and the output plan. It also applies and stores
 * conversion presets and previews the filename pattern. LoadMultipleItemsAsync sets the shared
 * _rootFolder and then calls RefreshFileSelectionSummary, which runs UpdateFilePreview, then
 * RefreshOutputPlan, then BuildOutputPlan. Extract folders are snapshotted before the new tree is
 * built and retired only after _rootFolder is replaced. The _suppressPresetChange and
 * _suppressFormatCheck flags mute change handlers while code sets controls itself.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using WorksConverter.App.Localization;
using WorksConverter.App.ViewModels;
using WpdConverter.Core.Conversion;
using Microsoft.Win32;
using WpdConverter.Core.Services;

namespace WorksConverter.App.Views;

public partial class MainWindow
{
    /// <summary>
    /// Dropped .wpd files are grouped by parent directory into one flat entry per directory, and
    /// dropped folders are scanned. A single entry becomes the root; several are wrapped under a
    /// synthetic root. A cancel from the scanning indicator stops before the next folder, and
    /// folders already scanned are kept.
    /// </summary>
    private async Task LoadMultipleItemsAsync(List<string> wpdFiles, List<string> folders)
    {
        SetFooterIdleStatus(Strings.Status_LoadingDropped);
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();
        // Snapshot the extract folders we already have open. After this load
        // builds a new tree, anything no longer referenced gets retired so the
        // previous drop doesn't leak extract folders forever.
        var previousExtracts = ArchiveExtractor.SnapshotExtractRoots();

        var folderInfos = new List<WpdFolderInfo>();

        // If we have specific .wpd files, treat their parent folders as folder entries
        if (wpdFiles.Count > 0)
        {
            // A file with no directory part groups under the "" key. For example, a\x.wpd, a\y.wpd
            // and b\z.wpd give two entries: a with 2 files and b with 1.
            var grouped = wpdFiles.GroupBy(f => Path.GetDirectoryName(f) ?? "")
                                   .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var kvp in grouped)
            {
                var folderPath = kvp.Key;
                var filesInFolder = kvp.Value;
                var folderName = Path.GetFileName(folderPath);

                // These entries are flat: each file's RelativePath is just its name and SubFolders
                // is empty. Every file starts selected, so it counts toward conversion at once,
                // and FileSize is read from disk now.
                var folderInfo = new WpdFolderInfo
                {
                    FolderName = folderName,
                    FullPath = folderPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = filesInFolder.Select(f => new WpdFileInfo
                    {
                        FileName = Path.GetFileName(f),
                        FullPath = f,
                        RelativePath = Path.GetFileName(f),
                        Directory = folderPath,
                        FileSize = new FileInfo(f).Length,
                        IsSelected = true,
                    }).ToList(),
                    SubFolders = new List<WpdFolderInfo>()
                };

                folderInfos.Add(folderInfo);
            }
        }

        if (folders.Count > 0)
        {
            // The token is checked once before each folder, so a scan already in progress runs to
            // the end of its own ScanAsync call.
            var scanCt = ShowScanningIndicator(Strings.Status_ScanningDropped);
            var progress = new Progress<string>(msg => ScanningDetailText.Text = msg);
            for (int fi = 0; fi < folders.Count; fi++)
            {
                if (scanCt.IsCancellationRequested) break;
                var folderPath = folders[fi];
                var includeSubs = IncludeSubfoldersCheckBox.IsChecked == true;
                // Honour the toolbar toggle so a dropped folder respects the same
                // content-sniff setting the Browse button uses.
                var detectByContent = DetectByContentCheckBox.IsChecked == true;
                // A scan that fails, or that returns no root folder, is dropped without a message.
                var result = await _scanner.ScanAsync(folderPath, includeSubs, progress, scanCt, detectByContent, false);
                if (result.Success && result.RootFolder != null)
                {
                    folderInfos.Add(result.RootFolder);
                }
            }
            // This runs after a cancel break as well as after a full loop, so the indicator never
            // stays up.
            HideScanningIndicator();
        }

        if (folderInfos.Count == 0)
        {
            // The tree was cleared above, so the previous load's root goes with it.
            _rootFolder = null;
            UpdateSourceFileCount(0);
            FileCountText.Text = Strings.Main_NoFilesFound;
            SetFooterIdleStatus(Strings.Main_Ready);
            return;
        }

        // Only a single entry is recorded as LastSourceDirectory; a synthetic root has no one real
        // directory to reopen.
        if (folderInfos.Count == 1)
        {
            _rootFolder = folderInfos[0];
            // A dropped folder is now the current session. Record it as the
            // last-used directory so the next visit opens here.
            Settings.Default.LastSourceDirectory = _rootFolder.FullPath;
        }
        else
        {
            // The synthetic root has no files of its own and borrows its FullPath from the first
            // entry. The loaded entries become its subfolders.
            _rootFolder = new WpdFolderInfo
            {
                FolderName = Strings.Status_DroppedItems,
                FullPath = folderInfos[0].FullPath,
                RelativePath = "",
                IsExpanded = true,
                Files = new List<WpdFileInfo>(),
                SubFolders = folderInfos
            };
        }
        Settings.Default.Save();

        // The tree is built from a fresh _rootFolder, so any extract folder the
        // previous load owned is now unreferenced — delete it.
        ArchiveExtractor.RetireExtractRoots(previousExtracts);

        // nextCount counts every file in the tree, selected or not.
        var nextCount = CountFilesInFolder(_rootFolder);
        RefreshFileSelectionSummary();
        PopulateTreeView(_rootFolder);
        // This is set after RefreshFileSelectionSummary, so the last word on the button here is
        // the total file count, not the selected count.
        ConvertButton.IsEnabled = nextCount > 0;
        SetFooterIdleStatus(Strings.Main_Ready);
    }

    /// <summary>
    /// Updates the source file count label and refreshes the file preview.
    /// </summary>
    private void UpdateSourceFileCount(int fileCount)
    {
        // Zero shows an empty label, not "(0 files)".
        SourceFileCount.Text = fileCount > 0 ? $"({fileCount} files)" : "";
        UpdateFilePreview();
    }

    /// <summary>
    /// Refreshes every piece of UI that depends on the current selection:
    /// selected count, file count summary, convert button and file preview.
    /// </summary>
    private void RefreshFileSelectionSummary()
    {
        // With no tree, every dependent control is reset and the source section is collapsed.
        if (_rootFolder is null)
        {
            UpdateSourceFileCount(0);
            FileCountText.Text = Strings.Main_NoFilesFound;
            ConvertButton.IsEnabled = false;
            _sourceExpanded = false;
            UpdateStackedCollapse();
            return;
        }

        var totalFiles = CountFilesInFolder(_rootFolder);
        var selectedFiles = _rootFolder.SelectedFileCount;

        SourceFileCount.Text = selectedFiles > 0
            ? $"({selectedFiles} files)"
            : "";

        // With 10 files in total, 10 selected gives "10 files selected" and 4 selected gives "4 of
        // 10 files selected".
        FileCountText.Text = totalFiles == 0
            ? Strings.Main_NoFilesFound
            : selectedFiles == totalFiles
                ? $"{totalFiles} files selected"
                : $"{selectedFiles} of {totalFiles} files selected";

        ConvertButton.IsEnabled = selectedFiles > 0;

        UpdateFilePreview();
        UpdateStackedCollapse();
    }

    /// <summary>
    /// Shows the drop zone when there is no tree or no files. If any files exist, the preview panel
    /// is shown, even when none are selected, and the count, size and date range are filled from
    /// the selected files only.
    /// </summary>
    private void UpdateFilePreview()
    {
        if (_rootFolder == null)
        {
            DropZoneDefault.Visibility = Visibility.Visible;
            FilePreviewPanel.Visibility = Visibility.Collapsed;
            return;
        }

        var allFiles = new List<WpdFileInfo>();
        CollectAllFiles(_rootFolder, allFiles);

        if (allFiles.Count == 0)
        {
            DropZoneDefault.Visibility = Visibility.Visible;
            FilePreviewPanel.Visibility = Visibility.Collapsed;
            return;
        }

        DropZoneDefault.Visibility = Visibility.Collapsed;
        FilePreviewPanel.Visibility = Visibility.Visible;

        var selectedFiles = allFiles.Where(f => f.IsSelected).ToList();
        PreviewFileCount.Text = selectedFiles.Count.ToString();

        // The sizes come from the FileSize stored at load time; the files are not measured again.
        var totalSize = selectedFiles.Sum(f => f.FileSize);
        PreviewTotalSize.Text = FormatPreviewSize(totalSize);

        // ---- Detailed summary stats (selected files only) -----------------
        try
        {
            // Date range from file modification times of selected files
            var dates = selectedFiles
                .Select(f => new FileInfo(f.FullPath))
                .Where(fi => fi.Exists)
                .Select(fi => fi.LastWriteTime)
                .ToList();

            if (dates.Count > 0)
            {
                // When the earliest and latest write times fall in the same year, only the
                // earliest month and year are shown. Otherwise a range from the earliest to the
                // latest month is shown, formatted in the current culture.
                var earliest = dates.Min();
                var latest = dates.Max();
                PreviewDateRange.Text = earliest.Year == latest.Year
                    ? earliest.ToString("MMM yyyy")
                    : $"{earliest:MMM yyyy} – {latest:MMM yyyy}";
            }
            else
            {
                PreviewDateRange.Text = "—";
            }
        }
        catch
        {
            // Any exception while reading file times falls back to the same dash as "no dates".
            PreviewDateRange.Text = "—";
        }

        // The selection already collected is passed on, so the tree is not walked a second time.
        RefreshOutputPlan(selectedFiles);
    }

    /// <summary>
    /// Rebuilds the "Output plan" readout: per selected source type,
    /// where the current format checkboxes + smart mappings say it will land.
    /// Collapsed to the first few lines with a toggle when it runs long.
    /// </summary>
    private void RefreshOutputPlan(List<WpdFileInfo>? selectedFiles = null)
    {
        if (OutputPlanBox == null || OutputPlanList == null) return;
        OutputPlanList.Children.Clear();

        // A null list means the caller is the toggle, so the selection is collected again from the
        // current tree.
        if (selectedFiles == null)
        {
            if (_rootFolder == null)
            {
                OutputPlanBox.Visibility = Visibility.Collapsed;
                return;
            }
            var all = new List<WpdFileInfo>();
            CollectAllFiles(_rootFolder, all);
            selectedFiles = all.Where(f => f.IsSelected).ToList();
        }

        var (main, universal) = BuildOutputPlan(selectedFiles);
        if (main.Count == 0 && universal.Count == 0)
        {
            OutputPlanBox.Visibility = Visibility.Collapsed;
            return;
        }

        // Two columns when the box is wide enough, else single.
        UpdateOutputPlanColumns();

        // Collapse the (tall) Smart-mapping readout to a few lines until the
        // user asks for more; the small universal block is always shown whole.
        bool overflow = main.Count > OutputPlanTypeCap;
        // With a cap of 3 and 5 main lines, collapsed mode shows 3 lines and the toggle reads "+ 2
        // more file types". The universal lines are never capped.
        IEnumerable<string> mainShown = (overflow && !_outputPlanExpanded)
            ? main.Take(OutputPlanTypeCap)
            : main;
        foreach (var line in mainShown)
            OutputPlanList.Children.Add(CreatePlanLine(line, false));
        foreach (var line in universal)
            OutputPlanList.Children.Add(CreatePlanLine(line, true));

        // Expanded main plan gets its own scroll region (so a long list can't
        // grow the window). Never scroll just because the universal
        // summary line(s) are long.
        if (_outputPlanExpanded && overflow)
        {
            // A height limit with scrolling applies only when the list is expanded and
            // overflowing.
            OutputPlanScroll.MaxHeight = 150;
            OutputPlanScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        else
        {
            // Setting infinity clears any limit left by an earlier expanded state.
            OutputPlanScroll.MaxHeight = double.PositiveInfinity;
            OutputPlanScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }

        if (overflow)
        {
            OutputPlanToggle.Visibility = Visibility.Visible;
            OutputPlanToggle.Text = _outputPlanExpanded
                ? "▴  Show fewer file types"
                : $"▾  + {main.Count - OutputPlanTypeCap} more file types";
        }
        else
        {
            OutputPlanToggle.Visibility = Visibility.Collapsed;
        }

        OutputPlanBox.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Universal lines use the muted brush and Smart lines the secondary brush. Both are looked up
    /// as window resources by key.
    /// </summary>
    private System.Windows.Controls.TextBlock CreatePlanLine(string text, bool muted) => new()
    {
        Text = text,
        FontSize = 12,
        Margin = new Thickness(0, 0, 16, 1),
        TextWrapping = TextWrapping.Wrap,
        Foreground = (System.Windows.Media.Brush)FindResource(
            muted ? "TextMutedBrush" : "TextSecondaryBrush"),
    };

    /// <summary>
    /// Flips the expanded state and rebuilds with a null list, so the selection is collected fresh.
    /// </summary>
    private void OutputPlanToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _outputPlanExpanded = !_outputPlanExpanded;
        RefreshOutputPlan();
    }

    /// <summary>Two columns when the plan box is wide enough, otherwise one.</summary>
    private void UpdateOutputPlanColumns()
    {
        if (OutputPlanList == null || OutputPlanScroll == null) return;
        // Columns is assigned only when the count really changes.
        var columns = OutputPlanScroll.ActualWidth >= OutputPlanTwoColumnMinWidth ? 2 : 1;
        if (OutputPlanList.Columns != columns)
            OutputPlanList.Columns = columns;
    }

    /// <summary>
    /// A resize only re-evaluates the column count; the lines themselves are not rebuilt.
    /// </summary>
    private void OutputPlanScroll_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
    {
        UpdateOutputPlanColumns();
    }

    /// <summary>
    /// Computes the output plan for the current selection + checkbox
    /// state, weighting by file count. Returns two groups: SMART-mapping lines
    /// ("1,210 WPD → 1,210 DOCX") and matrix-target lines for explicit formats
    /// ("9 files → 9 PDF").
    /// </summary>
    private (List<string> Smart, List<string> Universal) BuildOutputPlan(List<WpdFileInfo> files)
    {
        // Smart lines exist only when Auto is among the checked formats. Each non-Auto checked
        // format adds at most one universal line.
        var smartPlan = new List<string>();
        var universalPlan = new List<string>();
        if (files.Count == 0) return (smartPlan, universalPlan);

        var checkedFormats = GetCheckedFormats();
        // When no format is checked, the plan is built as if Smart (Auto) were checked.
        if (checkedFormats.Count == 0) checkedFormats.Add(OutputFormat.Auto);
        bool smart = checkedFormats.Contains(OutputFormat.Auto);

        if (smart)
        {
            // Database files land on their own smart target.
            var databaseTarget = GetSmartDatabaseTarget();
            var wordTarget = GetSmartDocumentTarget();
            var spreadsheetTarget = GetSmartSpreadsheetTarget();
            // Extensions are compared in lower case, so .WPD and .wpd fall into one group. The
            // largest groups come first, and the stable sort keeps first-seen order when two
            // groups tie.
            var bySourceExt = files
                .GroupBy(f => (Path.GetExtension(f.FileName) ?? string.Empty).ToLowerInvariant())
                .OrderByDescending(g => g.Count());
            foreach (var group in bySourceExt)
            {
                int n = group.Count();
                // The target for a whole group is decided from its first file only. The database
                // check comes before the family check.
                string representative = group.First().FullPath;
                OutputFormat target;
                if (WorksFormatRegistry.IsDatabase(representative)) target = databaseTarget;
                else target = WorksFormatRegistry.GetFamily(representative) switch
                {
                    OutputFamily.Word => wordTarget,
                    OutputFamily.Spreadsheet => spreadsheetTarget,
                    _ => FormatRegistry.DefaultTargetFor(WorksFormatRegistry.GetFamily(representative)),
                };
                // For example, 12 .wpd files give "12 WPD → 12 X", where X is the upper-cased
                // extension of the chosen target.
                smartPlan.Add($"{n} {ExtLabel(group.Key)} → {n} {OutputFormatLabel(target)}");
            }
        }

        foreach (var fmt in checkedFormats.Where(f => f != OutputFormat.Auto))
        {
            // For example, with 10 files of which 7 have a family that supports the format, the
            // line reads "7 files → 7 <label>  (3 not supported)". A format with no eligible file
            // adds no line.
            int eligible = files.Count(f => SupportsUniversalTarget(WorksFormatRegistry.GetFamily(f.FullPath), fmt));
            if (eligible == 0) continue;
            int skipped = files.Count - eligible;
            string skip = skipped > 0 ? $"  ({skipped} not supported)" : string.Empty;
            universalPlan.Add($"{eligible} files → {eligible} {OutputFormatLabel(fmt)}{skip}");
        }

        return (smartPlan, universalPlan);
    }

    private static bool SupportsUniversalTarget(OutputFamily family, OutputFormat format) =>
        FormatRegistry.SupportsOutputTarget(family, format);

    /// <summary>
    /// ".wpd" becomes "WPD"; an empty extension becomes "(no ext)".
    /// </summary>
    private static string ExtLabel(string ext) =>
        string.IsNullOrEmpty(ext) ? "(no ext)" : ext.TrimStart('.').ToUpperInvariant();

    private static string OutputFormatLabel(OutputFormat of) =>
        OutputFormatExtensions.GetExtension(of).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// Depth-first: a folder's own files come before those of its subfolders.
    /// </summary>
    private static void CollectAllFiles(WpdFolderInfo folder, List<WpdFileInfo> files)
    {
        files.AddRange(folder.Files);
        foreach (var sub in folder.SubFolders)
            CollectAllFiles(sub, files);
    }

    /// <summary>
    /// The thresholds are binary (1,048,576 = 1024 × 1024). So 1,572,864 gives "1.5 MB", 1536 gives
    /// "1.5 KB" and 1023 gives "1023 B".
    /// </summary>
    private static string FormatPreviewSize(long bytes)
    {
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }

    private int CountFilesInFolder(WpdFolderInfo folder)
    {
        int count = folder.Files.Count;
        foreach (var sub in folder.SubFolders)
            count += CountFilesInFolder(sub);
        return count;
    }

    /// <summary>
    /// The folder counts itself, so a folder with two leaf subfolders gives 3.
    /// </summary>
    private int CountFoldersInFolder(WpdFolderInfo folder)
    {
        int count = 1; // the folder itself
        foreach (var sub in folder.SubFolders)
            count += CountFoldersInFolder(sub);
        return count;
    }

    // ---- Preset UI ----

    private void RefreshPresetDropdown()
    {
        // The flag keeps PresetCombo_Changed from applying a preset while the list is rebuilt.
        // Index 0 is always "(None)".
        _suppressPresetChange = true;
        PresetCombo.Items.Clear();
        PresetCombo.Items.Add("(None)");

        var presets = PresetManager.GetAll(App.Product);
        foreach (var p in presets)
            PresetCombo.Items.Add(p.Name);

        // Restore last-used preset selection
        var lastPreset = Settings.Default.LastPresetName;
        // The name must match exactly. If it does not, SelectedIndex stays negative after the
        // Clear and is then reset to "(None)".
        if (!string.IsNullOrEmpty(lastPreset))
        {
            for (int i = 0; i < PresetCombo.Items.Count; i++)
            {
                if (PresetCombo.Items[i]?.ToString() == lastPreset)
                {
                    PresetCombo.SelectedIndex = i;
                    break;
                }
            }
        }

        if (PresetCombo.SelectedIndex < 0)
            PresetCombo.SelectedIndex = 0;

        _suppressPresetChange = false;
    }

    private void PresetCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Choosing "(None)" applies nothing, so the current settings stay as they are.
        if (_suppressPresetChange || PresetCombo.SelectedIndex <= 0) return;

        var name = PresetCombo.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        var preset = PresetManager.GetByName(name, App.Product);
        if (preset == null) return;

        // Format change handlers are muted while the checkboxes are set one by one, so they see
        // only the finished set. The label and Smart targets panel are then refreshed once.
        _suppressFormatCheck = true;
        // Format names are plain strings; they match the enum names that SavePreset_Click stores
        // with ToString.
        FormatSmart.IsChecked = preset.Formats.Contains("Auto");
        FormatPdf.IsChecked = preset.Formats.Contains("Pdf");
        FormatHtml.IsChecked = preset.Formats.Contains("Html");
        FormatMarkdown.IsChecked = preset.Formats.Contains("Markdown");
        FormatEpub.IsChecked = preset.Formats.Contains("Epub");
        // This runs while the handlers are still muted, so a preset with no known format still
        // leaves one format checked.
        EnsureAtLeastOneFormatSelected();
        _suppressFormatCheck = false;
        UpdateFormatLabel();
        UpdateSmartTargetsPanel();

        // An unknown OutputMode leaves the current mode radio button unchanged. An unknown
        // ConflictResolution falls back to AutoRename.
        switch (preset.OutputMode)
        {
            case "InPlaceAlongside": ModeAlongside.IsChecked = true; break;
            case "InPlaceReplace": ModeReplace.IsChecked = true; break;
            case "MirrorStructure": ModeMirror.IsChecked = true; break;
        }

        // An empty preset directory keeps whatever path is already in the box.
        if (!string.IsNullOrEmpty(preset.OutputDirectory))
            OutputPathTextBox.Text = preset.OutputDirectory;

        KeepFolderStructureCheckBox.IsChecked = preset.KeepFolderStructure;

        switch (preset.ConflictResolution)
        {
            case "Overwrite": ConflictOverwrite.IsChecked = true; break;
            case "Skip": ConflictSkip.IsChecked = true; break;
            default: ConflictAutoRename.IsChecked = true; break;
        }

        // The default "{name}" is shown as an empty box. SavePreset_Click turns an empty box back
        // into "{name}", so the value round-trips.
        FilenamePatternBox.Text = preset.FilenamePattern == "{name}" ? "" : preset.FilenamePattern;

        PreserveMetadataCheckBox.IsChecked = preset.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = preset.ExtractMetadata;
        MetadataOnlyCheckBox.IsChecked = preset.MetadataOnly;

        Settings.Default.LastPresetName = name;
        Settings.Default.Save();
    }

    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // When a preset is already chosen, its name is offered as the default, so saving under the
        // same name is one click.
        var existingName = PresetCombo.SelectedIndex > 0 ? PresetCombo.SelectedItem?.ToString() : null;
        var dialog = new InputDialog("Save Preset", Strings.Input_PresetName, existingName ?? "")
        {
            Owner = this,
        };

        // Cancelling the dialog or entering a blank name saves nothing.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.InputText)) return;

        var preset = new ConversionPreset
        {
            Name = dialog.InputText.Trim(),
            Formats = GetSelectedFormats().Select(f => f.ToString()).ToList(),
            OutputMode = GetSelectedOutputMode().ToString(),
            OutputDirectory = OutputPathTextBox.Text,
            KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked == true,
            ConflictResolution = GetSelectedConflictResolution().ToString(),
            FilenamePattern = string.IsNullOrWhiteSpace(FilenamePatternBox.Text) ? "{name}" : FilenamePatternBox.Text.Trim(),
            PreserveMetadata = PreserveMetadataCheckBox.IsChecked == true,
            ExtractMetadata = ExtractMetadataCheckBox.IsChecked == true,
            MetadataOnly = MetadataOnlyCheckBox.IsChecked == true,
        };

        PresetManager.Save(preset, App.Product);
        Settings.Default.LastPresetName = preset.Name;
        Settings.Default.Save();
        // The rebuild reselects the new preset by the LastPresetName just saved.
        RefreshPresetDropdown();
    }

    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        if (PresetCombo.SelectedIndex <= 0) return;
        var name = PresetCombo.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(name)) return;

        if (StyledMessageBox.Show($"Delete preset \"{name}\"?", Strings.Msg_DeletePresetTitle,
            MessageBoxButton.YesNo, MessageBoxImage.Question, this) != MessageBoxResult.Yes) return;

        PresetManager.Delete(name, App.Product);
        // Clearing the name makes the rebuilt dropdown fall back to "(None)".
        Settings.Default.LastPresetName = "";
        Settings.Default.Save();
        RefreshPresetDropdown();
    }

    // ---- Filename pattern ----

    private void FilenamePattern_Changed(object sender, TextChangedEventArgs e)
    {
        // While PatternPreview is null, the handler does nothing.
        if (PatternPreview == null) return;
        var pattern = FilenamePatternBox.Text?.Trim();
        if (string.IsNullOrEmpty(pattern))
        {
            PatternPreview.Text = "";
            return;
        }

        // The preview uses the first selected format. With none selected, FirstOrDefault passes
        // the enum's default value.
        var fmt = GetSelectedFormats().FirstOrDefault();
        var preview = FilenamePattern.Preview(pattern, fmt);
        PatternPreview.Text = $"{Strings.Status_PreviewPrefix} {preview}";
    }

    private void InsertPatternToken_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        // The token comes from the element's Tag. When there is no Tag, the Content of a
        // ContentControl is used.
        var token = (element.Tag ?? (element as ContentControl)?.Content)?.ToString();
        if (string.IsNullOrEmpty(token)) return;

        // The token is inserted at the caret, and the caret is moved to just after it, so several
        // tokens can be inserted one after another.
        var caretPos = FilenamePatternBox.CaretIndex;
        FilenamePatternBox.Text = FilenamePatternBox.Text.Insert(caretPos, token);
        FilenamePatternBox.CaretIndex = caretPos + token.Length;
        FilenamePatternBox.Focus();
    }
}

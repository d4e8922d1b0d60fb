/*
 * Handles the main window's Conversion Library recents card, the search-trial meter, the file-tree
 * search filter and drag-and-drop of files and folders, along with several menu and settings
 * handlers. A drop is classified in ProcessDroppedPathsAsync and then either replaces the current
 * selection or is merged into it by AddToExistingSelectionAsync, which skips files already in the
 * tree and nests new items under a synthetic root. The handlers share _rootFolder, the loaded
 * folder tree that search filtering, drop merging and drop-zone visuals all read.
 * RefreshLibraryRecents rebuilds _libraryRecentRows and clears the cached column and visible
 * counts, which forces ApplyLibraryRecentsLayout to rebuild the one-row panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Preview;
using PmdConverter.Preview;
using WorksConverter.App.Localization;
using WorksConverter.App.ViewModels;
using WorksConverter.App.Views;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Maps an output format to the label shown to the user; Keep gets a descriptive phrase, and
    /// any member not listed falls back to its enum name in upper case.
    /// </summary>
    private static string GetFormatDisplayName(OutputFormat format) => format switch
    {
        OutputFormat.Keep => "modern equivalent",
        OutputFormat.Docx => "DOCX",
        OutputFormat.Pdf => "PDF",
        OutputFormat.Rtf => "RTF",
        OutputFormat.Txt => "TXT",
        OutputFormat.Odt => "ODT",
        OutputFormat.Html => "HTML",
        OutputFormat.Md => "Markdown",
        OutputFormat.Epub => "EPUB",
        _ => format.ToString().ToUpperInvariant()
    };

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional makes Cancel a no-op when no token source exists; otherwise it only
        // signals the token, and the running work must observe it.
        _cancellationTokenSource?.Cancel();
    }

    private void ShowCompletionDialog(ConversionResult result, TimeSpan elapsed, string outputFolder, OutputFormat format, int trialSkippedCount = 0, string? sessionLogPath = null)
    {
        // The banner is updated both before the dialog call and after it returns, so it is current
        // while the dialog shows and again afterwards.
        UpdateTrialBanner();
        CompletionDialog.Show(this, result, elapsed, outputFolder, format, trialSkippedCount, sessionLogPath);
        UpdateTrialBanner();
        RefreshLibraryRecents();
        // The footer switches to the non-live completed state, showing the result's success count.
        SetFooterStatus(ConversionLiveStatus.Completed(result.SuccessCount), live: false);
    }



    private void OpenLicenseWindow_Click(object sender, RoutedEventArgs e)
    {
        // The license window cannot be opened while a conversion runs, and the banner is refreshed
        // only when the dialog closes with a true result.
        if (_conversionInProgress)
            return;
        var window = new LicenseWindow { Owner = this };
        if (window.ShowDialog() == true)
            UpdateTrialBanner();
    }
    private async void OpenAbout_Click(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();

        // The flag is read only after ShowDialog returns, that is, after the About window has
        // closed.
        if (about.RestartOnboardingRequested)
        {
            // Reuse the same code path as the first-launch onboarding.
            // Wrapped in try/catch so a failure here never surfaces
            // as a fatal exception.
            try { ShowOnboardingTour(); }
            catch (Exception) { }
        }
    }

    /// <summary>Opens the Conversion Library.</summary>
    private void OpenConversionLibrary_Click(object sender, RoutedEventArgs e)
    {
        App.OpenConversionLibrary(this);
    }

    private void OpenRecentLibrary_Click(object sender, RoutedEventArgs e)
    {
        // The recent entry's folder path travels in the clicked element's Tag; a missing,
        // non-string or blank tag is ignored.
        var folder = (sender as FrameworkElement)?.Tag as string;
        if (!string.IsNullOrWhiteSpace(folder))
            App.OpenConversionLibrary(this, folder);
    }

    private void RemoveRecentLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem)
            return;
        // The folder is resolved in order: the Tag of the context menu's placement target, then
        // that target's RecentLibraryRow data context, then the menu item's own data context.
        string? folder = null;
        if (menuItem.Parent is System.Windows.Controls.ContextMenu contextMenu &&
            contextMenu.PlacementTarget is FrameworkElement target)
            folder = target.Tag as string ?? (target.DataContext as RecentLibraryRow)?.FolderPath;
        folder ??= (menuItem.DataContext as RecentLibraryRow)?.FolderPath;
        if (string.IsNullOrWhiteSpace(folder))
            return;
        // The preview layer is configured before the library host is touched, and the card is
        // rebuilt so the removed entry disappears at once.
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.RemoveRecentLibrary(folder);
        RefreshLibraryRecents();
    }

    private void ClearRecentLibraries_Click(object sender, RoutedEventArgs e)
    {
        // Clears every recent library entry, then rebuilds the card, which then shows its empty
        // state if the library is still visible.
        App.EnsurePreviewConfigured();
        ConversionLibraryHost.ClearRecentLibrary();
        RefreshLibraryRecents();
    }

    /// <summary>
    /// Returns true only when the preview layer reports it is configured and the host returns a
    /// status; any exception, or an unconfigured layer, yields false with status left at its
    /// default.
    /// </summary>
    private static bool TryGetSearchTrial(out PmdConverter.Preview.SearchTrialStatus status)
    {
        status = default;
        try
        {
            App.EnsurePreviewConfigured();
            if (!PreviewBootstrap.IsConfigured)
                return false;
            status = ConversionLibraryHost.GetSearchTrialStatus();
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The meter can be absent when this runs, hence the null check; it is shown only to users
    /// without Plus whose trial is enabled.
    /// </summary>
    private void UpdateSearchTrialMeter(bool plusLicensed, PmdConverter.Preview.SearchTrialStatus trial)
    {
        if (LibrarySearchTrialMeter == null)
            return;
        if (!plusLicensed && trial.Enabled)
        {
            // For example, Remaining 3 and Limit 10 are passed as the two arguments of the
            // SearchTrial_Remaining format string.
            LibrarySearchTrialMeter.Text = PmdConverter.Preview.Localization.LibraryStrings.Format(
                PmdConverter.Preview.Localization.LibraryStrings.SearchTrial_Remaining,
                trial.Remaining, trial.Limit);
            LibrarySearchTrialMeter.Visibility = Visibility.Visible;
        }
        else
        {
            LibrarySearchTrialMeter.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Uses the same visibility rule as RefreshLibraryRecents, but only for the footer button and
    /// the meter; the recents card is left as it is.
    /// </summary>
    private void ApplyLibraryChrome()
    {
        var plusLicensed = App.HasPlusEntitlement;
        var trialAvailable = TryGetSearchTrial(out var searchTrial);
        var showLibrary = plusLicensed || (trialAvailable && searchTrial.Enabled);
        if (LibraryFooterButton != null)
            LibraryFooterButton.Visibility = showLibrary ? Visibility.Visible : Visibility.Collapsed;
        UpdateSearchTrialMeter(plusLicensed, trialAvailable ? searchTrial : default);
    }

    internal void RefreshLibraryRecents()
    {
        var plusLicensed = App.HasPlusEntitlement;
        var trialAvailable = TryGetSearchTrial(out var searchTrial);
        // The library is offered when Plus is owned, or when the trial status could be read and is
        // enabled.
        var showLibrary = plusLicensed || (trialAvailable && searchTrial.Enabled);

        LibraryRecentsCard.Visibility = showLibrary ? Visibility.Visible : Visibility.Collapsed;
        LibraryFooterButton.Visibility = showLibrary ? Visibility.Visible : Visibility.Collapsed;
        UpdateSearchTrialMeter(plusLicensed, trialAvailable ? searchTrial : default);

        // When the library is hidden, rows are not rebuilt, so _libraryRecentRows keeps whatever
        // it held before.
        if (!showLibrary)
            return;

        App.EnsurePreviewConfigured();
        // At most 32 entries are requested; a blank display name falls back to the folder's last
        // segment after trailing separators are trimmed, so "C:\Docs\Letters\" shows as "Letters".
        _libraryRecentRows = ConversionLibraryHost.GetRecentLibraries(32)
            .Select(entry => new RecentLibraryRow
            {
                DisplayName = string.IsNullOrWhiteSpace(entry.DisplayName)
                    ? Path.GetFileName(entry.FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                    : entry.DisplayName,
                FolderPath = entry.FolderPath,
                MetaLine = BuildRecentMeta(entry.FileCount, entry.LastOpenedUtc)
            })
            .ToList();
        // Resetting the cached layout values to -1 defeats the equality check in
        // ApplyLibraryRecentsLayout, so new rows always get a fresh panel.
        _libraryRecentColumns = -1;
        _libraryRecentVisible = -1;
        var empty = _libraryRecentRows.Count == 0;
        LibraryRecentsEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        LibraryRecentsList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // The full list is bound here and then replaced by the trimmed list in
        // ApplyLibraryRecentsLayout; if the list has no width yet, that happens later on
        // SizeChanged.
        LibraryRecentsList.ItemsSource = empty ? null : _libraryRecentRows;
        if (!empty)
            ApplyLibraryRecentsLayout();
    }

    private void LibraryRecentsList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width affects the column count, so height-only changes are ignored.
        if (e.WidthChanged)
            ApplyLibraryRecentsLayout();
    }

    /// <summary>Shows as many recents as fit side by side in a single row.</summary>
    private void ApplyLibraryRecentsLayout()
    {
        // Before the list has been measured, its ActualWidth is 0 and the layout cannot be worked
        // out, so it waits for a later size change.
        if (_libraryRecentRows.Count == 0 || LibraryRecentsList.ActualWidth < 1)
            return;

        // Each cell needs 200 units plus an 8-unit gap, and 8 is added to the width because the
        // last cell has no gap after it; at 640 wide, 648 / 208 = 3.1 gives 3 columns, so 5 rows
        // show as 3 cells.
        const double minCellWidth = 200 + 8;
        const int rowCount = 1;
        var maxColumns = Math.Max(1, (int)Math.Floor((LibraryRecentsList.ActualWidth + 8) / minCellWidth));
        var sampleCount = Math.Min(_libraryRecentRows.Count, maxColumns);
        var columns = sampleCount <= maxColumns
            ? Math.Max(1, sampleCount)
            : Math.Min(maxColumns, (int)Math.Ceiling(sampleCount / 2.0));

        // Skips rebuilding the items and panel when a resize leaves the column and visible counts
        // unchanged, which avoids churn while the window is dragged.
        if (columns == _libraryRecentColumns && sampleCount == _libraryRecentVisible)
            return;

        _libraryRecentColumns = columns;
        _libraryRecentVisible = sampleCount;
        // The fixed 52-unit height together with a one-row UniformGrid keeps the recents to a
        // single strip.
        LibraryRecentsList.Height = 52;
        LibraryRecentsList.ItemsSource = _libraryRecentRows.Take(sampleCount).ToList();

        // A new ItemsPanelTemplate is built each time the column count changes, because the grid's
        // columns are baked into the template.
        var itemsFactory = new FrameworkElementFactory(typeof(UniformGrid));
        itemsFactory.SetValue(UniformGrid.RowsProperty, rowCount);
        itemsFactory.SetValue(UniformGrid.ColumnsProperty, columns);
        LibraryRecentsList.ItemsPanel = new ItemsPanelTemplate(itemsFactory);
    }

    private static string BuildRecentMeta(int? fileCount, DateTimeOffset lastOpenedUtc)
    {
        // "g" is the culture's short date plus short time, in local time.
        var last = lastOpenedUtc.ToLocalTime().ToString("g");
        // A count is shown only when present and positive, with group separators; 1234 shows as
        // "1,234 file(s) · " followed by the date in en-US, while null or 0 shows only the date.
        if (fileCount is { } n and > 0)
            return $"{n:N0} file(s) · {last}";
        return last;
    }

    private void OpenFeedback_Click(object sender, RoutedEventArgs e)
    {
        new FeedbackWindow { Owner = this }.ShowDialog();
    }

    private void OpenHistory_Click(object sender, RoutedEventArgs e)
    {
        new HistoryWindow { Owner = this }.ShowDialog();
    }

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        // The theme is toggled first, so the button label and chart colours then read the new
        // setting.
        App.ToggleTheme();
        UpdateThemeButton();
        ProgressCharts.ApplyThemeColors();
    }

    private void CheckUpdatesToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The handler can be raised while the window is still being built, before the toggle field
        // is assigned.
        if (CheckUpdatesToggle == null) return;
        Settings.Default.CheckForUpdates = CheckUpdatesToggle.IsChecked == true;
        // The setting is saved at once; turning it off hides a visible banner, but turning it on
        // does not show one.
        Settings.Default.Save();
        // If the banner is currently shown and they disable, hide it now.
        if (!Settings.Default.CheckForUpdates && UpdateBanner != null)
            UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void UpdateThemeButton()
    {
        // The label follows the saved DarkMode setting, so it must be called after that setting
        // changes.
        ThemeToggleButton.Content = Settings.Default.DarkMode
            ? Strings.Main_ThemeDark
            : Strings.Main_ThemeLight;
    }



    private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel input over the file tree is left to the tree's own scrolling.
        if (IsMouseOverElement(FileTreeView))
            return;

        if (sender is ScrollViewer scrollViewer)
        {
            // Scrolls by a third of the wheel delta; one standard notch of 120 moves 40 units, and
            // marking the event handled stops the default scroll.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 3.0);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Tests only whether the pointer lies within the element's bounds, edges included; visibility
    /// and overlapping elements are not considered.
    /// </summary>
    private bool IsMouseOverElement(FrameworkElement? element)
    {
        if (element == null) return false;

        var pos = Mouse.GetPosition(element);
        return pos.X >= 0 && pos.X <= element.ActualWidth &&
               pos.Y >= 0 && pos.Y <= element.ActualHeight;
    }

    private void FileSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Search does nothing until a folder tree is loaded.
        if (_rootFolder == null)
            return;

        var query = FileSearchBox.Text?.Trim() ?? "";

        // The tree is always emptied first. On no match it stays empty and the count text shows
        // the no-match status instead, until a later query shows files again.
        FileTreeView.Items.Clear();
        // If the last query matched nothing, the count text is restored first, so a new result
        // never keeps the stale no-match message.
        if (FileCountText.Text == Strings.Status_NoMatching)
            RefreshFileSelectionSummary();

        if (string.IsNullOrEmpty(query))
        {
            PopulateTreeView(_rootFolder);
            return;
        }

        // Builds a pruned copy, leaving _rootFolder untouched so clearing the query restores the
        // full tree.
        var filteredRoot = CreateFilteredFolderTree(_rootFolder, query);

        if (filteredRoot != null)
        {
            var rootTreeItem = CreateFolderTreeItem(filteredRoot);
            FileTreeView.Items.Add(rootTreeItem);
            rootTreeItem.IsExpanded = true;

            // Every level is expanded so that matches deep in the tree are visible at once.
            ExpandAllTreeItems(rootTreeItem);
        }
        else
        {
            FileCountText.Text = Strings.Status_NoMatching;
        }
    }

    /// <summary>
    /// Recursive, case-insensitive substring match on file names only; a folder survives when it
    /// has a matching file or any descendant does, and otherwise yields null, so a match in a deep
    /// subfolder keeps its whole parent chain.
    /// </summary>
    private WpdFolderInfo? CreateFilteredFolderTree(WpdFolderInfo folder, string query)
    {
        // The matched file objects are the same instances as in the source tree, so changes to
        // them through the filtered view, such as selection, apply to the loaded tree too.
        var matchingFiles = folder.Files
            .Where(f => f.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var filteredSubFolders = folder.SubFolders
            .Select(sf => CreateFilteredFolderTree(sf, query))
            .Where(sf => sf != null)
            .Cast<WpdFolderInfo>()
            .ToList();

        if (matchingFiles.Count == 0 && filteredSubFolders.Count == 0)
            return null;

        return new WpdFolderInfo
        {
            FolderName = folder.FolderName,
            FullPath = folder.FullPath,
            RelativePath = folder.RelativePath,
            IsExpanded = true,
            Files = matchingFiles,
            SubFolders = filteredSubFolders
        };
    }

    /// <summary>
    /// Only items that are already TreeViewItem objects are visited; any other item type is
    /// skipped.
    /// </summary>
    private void ExpandAllTreeItems(TreeViewItem item)
    {
        item.IsExpanded = true;
        foreach (var child in item.Items.OfType<TreeViewItem>())
        {
            ExpandAllTreeItems(child);
        }
    }

    private void DropZone_DragEnter(object sender, DragEventArgs e)
    {
        // Only file drops are accepted; the tree is hidden and the prompt restyled with the accent
        // icon and text.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // Hide the current tree while hovering so the user
            // sees the drop prompt clearly.
            FilePreviewPanel.Visibility = Visibility.Collapsed;
            DropZoneDefault.Visibility = Visibility.Visible;

            DropZone.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            DropZoneIcon.Data = System.Windows.Media.Geometry.Parse("M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z");
            DropZoneIcon.Fill = (System.Windows.Media.Brush)FindResource("AccentBrush");
            DropZoneText.Text = Strings.Status_DropToAdd;
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void DropZone_DragLeave(object sender, DragEventArgs e)
    {
        // Restores the idle look and picks the pane that matches the loaded state.
        ResetDropZoneVisual();
        e.Handled = true;
    }

    private void DropZone_DragOver(object sender, DragEventArgs e)
    {
        // The effect is set again on every DragOver, because WPF does not keep the value chosen in
        // DragEnter.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private async void DropZone_Drop(object sender, DragEventArgs e)
    {
        // The visuals are reset before any check, so a rejected drop still returns the zone to its
        // idle look.
        ResetDropZoneVisual();

        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        var droppedItems = (string[])e.Data.GetData(DataFormats.FileDrop)!;

        // Guards against an empty or missing path array before any processing.
        if (droppedItems == null || droppedItems.Length == 0)
            return;

        await ProcessDroppedPathsAsync(droppedItems);
        e.Handled = true;
    }

    private void ResetDropZoneVisual()
    {
        DropZone.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
        DropZone.Background = (System.Windows.Media.Brush)FindResource("SurfaceBrush");
        DropZoneIcon.Data = System.Windows.Media.Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z");
        DropZoneIcon.Fill = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
        DropZoneText.Text = Strings.Main_DragAndDrop;

        // Restore the pane that matches the current state: if
        // files/folders are already loaded, put the tree back;
        // otherwise keep the prominent prompt visible.
        if (_rootFolder != null && CountFilesInFolder(_rootFolder) > 0)
        {
            DropZoneDefault.Visibility = Visibility.Collapsed;
            FilePreviewPanel.Visibility = Visibility.Visible;
        }
        else
        {
            DropZoneDefault.Visibility = Visibility.Visible;
            FilePreviewPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async Task ProcessDroppedPathsAsync(string[] paths)
    {
        // Merging happens only when the checkbox is ticked and a tree is already loaded; otherwise
        // a drop replaces the selection.
        var addingToExisting = AddToExistingCheckBox.IsChecked == true && _rootFolder != null;

        var wpdFiles = new List<string>();
        var folders = new List<string>();

        // Any directory is kept; a file is kept only if it exists and the product recognises it as
        // input; anything else is silently dropped.
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                folders.Add(p);
            }
            else if (File.Exists(p) && App.Product.IsRecognizedInput(p))
            {
                wpdFiles.Add(p);
            }
        }

        if (wpdFiles.Count == 0 && folders.Count == 0)
        {
            // The tip about detection by content is added only when that option is off, since with
            // it on the tip would not help.
            var hint = DetectByContentCheckBox.IsChecked == true
                ? ""
                : "\n\nTip: Enable \"Detect Microsoft Works files by content\" to include files without a recognised extension.";
            StyledMessageBox.Show(
                $"No valid {App.Product.SourceFormatLabel} files or folders were found in the dropped items.\n\n" +
                $"Please drop {App.Product.SourceFormatLabel} files or folders containing them.{hint}",
                Strings.Msg_NoValidDropTitle, MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }

        if (addingToExisting)
        {
            await AddToExistingSelectionAsync(wpdFiles, folders);
        }
        else
        {
            // Without "add to existing", a drop behaves like Open:
            // a single folder becomes the active folder and a
            // single recognised file becomes a one-file preview.
            // Anything mixed (2+ items, or folder + loose files)
            // falls back to a synthetic root so each item gets
            // its own node in the tree.
            if (folders.Count == 1 && wpdFiles.Count == 0)
            {
                var folderPath = folders[0];
                Settings.Default.LastSourceDirectory = folderPath;
                Settings.Default.Save();
                ScanDirectory(folderPath);
            }
            else if (wpdFiles.Count == 1 && folders.Count == 0)
            {
                var filePath = wpdFiles[0];
                // GetDirectoryName returns null for a root path, so an empty string is stored
                // instead.
                var fileDir = Path.GetDirectoryName(filePath) ?? "";
                Settings.Default.LastSourceDirectory = fileDir;
                Settings.Default.Save();
                LoadSingleFile(filePath);
            }
            else
            {
                // Mixed drops are handed to a fire-and-forget wrapper, so this method does not
                // wait for that load to finish.
                LoadMultipleItems(wpdFiles, folders);
            }
        }
    }

    private async Task AddToExistingSelectionAsync(List<string> wpdFiles, List<string> folders)
    {
        SetFooterIdleStatus(Strings.Status_AddingItems);

        // Paths are compared case-insensitively, so the same file dropped with different casing
        // counts as already present.
        var existingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectExistingFilePaths(_rootFolder!, existingPaths);

        var newFolderInfos = new List<WpdFolderInfo>();

        var newWpdFiles = wpdFiles.Where(f => !existingPaths.Contains(f)).ToList();

        if (newWpdFiles.Count > 0)
        {
            // Loose files are grouped by parent directory into one node each, all selected;
            // dropping A\x, A\y and B\z gives node A with 2 files and node B with 1.
            var filesByDir = newWpdFiles.GroupBy(f => Path.GetDirectoryName(f) ?? "")
                                        .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var kvp in filesByDir)
            {
                var folderPath = kvp.Key;
                var folderName = Path.GetFileName(folderPath);
                var files = kvp.Value;

                var folderInfo = new WpdFolderInfo
                {
                    FolderName = folderName,
                    FullPath = folderPath,
                    RelativePath = "",
                    IsExpanded = true,
                    Files = files.Select(f => new WpdFileInfo
                    {
                        FileName = Path.GetFileName(f),
                        FullPath = f,
                        RelativePath = Path.GetFileName(f),
                        Directory = folderPath,
                        FileSize = new FileInfo(f).Length,
                        IsSelected = true
                    }).ToList(),
                    SubFolders = new List<WpdFolderInfo>()
                };

                newFolderInfos.Add(folderInfo);
            }
        }

        if (folders.Count > 0)
        {
            var ct = ShowScanningIndicator(Strings.Status_ScanningDropped);

            var progress = new Progress<string>(msg => ScanningDetailText.Text = msg);
            // Each folder is scanned with the current subfolder and content-detection options; a
            // cancellation stops the remaining folders, but folders already scanned are kept.
            foreach (var folder in folders)
            {
                if (ct.IsCancellationRequested) break;

                var result = await _scanner.ScanAsync(
                    folder,
                    IncludeSubfoldersCheckBox.IsChecked == true,
                    progress,
                    ct,
                    DetectByContentCheckBox.IsChecked == true);

                if (result.Success && result.RootFolder != null)
                {
                    // Files already in the tree are removed from the scan result in place, and a
                    // folder left with no files is not added.
                    RemoveDuplicateFiles(result.RootFolder, existingPaths);

                    if (result.RootFolder.TotalFileCount > 0)
                    {
                        newFolderInfos.Add(result.RootFolder);
                    }
                }
            }

            HideScanningIndicator();
        }

        if (newFolderInfos.Count == 0)
        {
            SetFooterIdleStatus(Strings.Status_ReadyNoNew);
            return;
        }

        // A root already named Dropped Items or Selected Files counts as synthetic and is appended
        // to; any other root is wrapped under a new Dropped Items root that keeps its FullPath.
        if (_rootFolder!.FolderName == Strings.Status_DroppedItems || _rootFolder.FolderName == Strings.Status_SelectedFiles)
        {
            _rootFolder.SubFolders.AddRange(newFolderInfos);
        }
        else
        {
            var oldRoot = _rootFolder;
            _rootFolder = new WpdFolderInfo
            {
                FolderName = Strings.Status_DroppedItems,
                FullPath = oldRoot.FullPath,
                RelativePath = "",
                IsExpanded = true,
                Files = new List<WpdFileInfo>(),
                SubFolders = new List<WpdFolderInfo> { oldRoot }
            };
            _rootFolder.SubFolders.AddRange(newFolderInfos);
        }

        // The tree is rebuilt from the merged root, and Convert is enabled only when it holds
        // files.
        FileTreeView.Items.Clear();
        var totalFiles = CountFilesInFolder(_rootFolder);
        RefreshFileSelectionSummary();
        PopulateTreeView(_rootFolder);
        ConvertButton.IsEnabled = totalFiles > 0;
        SetFooterIdleStatus(Strings.Main_Ready);
    }

    /// <summary>
    /// Walks the whole tree recursively, adding every file's full path to the set.
    /// </summary>
    private void CollectExistingFilePaths(WpdFolderInfo folder, HashSet<string> paths)
    {
        foreach (var file in folder.Files)
        {
            paths.Add(file.FullPath);
        }
        foreach (var subFolder in folder.SubFolders)
        {
            CollectExistingFilePaths(subFolder, paths);
        }
    }

    private void RemoveDuplicateFiles(WpdFolderInfo folder, HashSet<string> existingPaths)
    {
        // Mutates the scanned tree's file lists in place throughout every level.
        folder.Files.RemoveAll(f => existingPaths.Contains(f.FullPath));
        foreach (var subFolder in folder.SubFolders)
        {
            RemoveDuplicateFiles(subFolder, existingPaths);
        }
    }

    /// <summary>
    /// Because this is async void, a caller that invokes it regains control at the first incomplete
    /// await inside LoadMultipleItemsAsync.
    /// </summary>
    private async void LoadMultipleItems(List<string> wpdFiles, List<string> folders)
    {
        await LoadMultipleItemsAsync(wpdFiles, folders);
    }
}

/*
 * Scans a chosen folder into a folder/file model, shows it as a WPF tree with a checkbox per file,
 * and handles the output format, smart target, archive and mode choices. ScanDirectory awaits the
 * scanner, then either stores the result in _rootFolder and rebuilds the tree or resets the count
 * and status text. The selection helpers walk and change that shared _rootFolder model. Format
 * checkboxes set in code are wrapped in _suppressFormatCheck so Format_CheckChanged skips them.
 * Format, smart target and archive choices are written to settings only once _settingsLoaded is
 * true.
 */
using System.IO;
using WpdConverter.Core.Conversion;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Strings = WorksConverter.App.Localization.Strings;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Convert is disabled and the tree cleared before the await, so a stale list can't be
    /// converted during the scan. Extract roots are snapshotted first and retired only after a
    /// successful scan, so a failed scan keeps the previous extracts.
    /// </summary>
    private async void ScanDirectory(string path)
    {
        SetFooterIdleStatus("Scanning...");
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();

        // Snapshot extract roots before rescanning.
        var previousExtracts = ArchiveExtractor.SnapshotExtractRoots();

        // IsChecked is a nullable bool, so comparing with true treats an indeterminate box as
        // unchecked.
        var includeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        // The token returned by the indicator is the one handed to the scanner; only the label
        // depends on subfolder mode.
        var ct = includeSubfolders
            ? ShowScanningIndicator(Strings.Main_ScanningSubfolders)
            : ShowScanningIndicator(Strings.Status_ScanningFolder);

        // Progress<T> posts callbacks to the context it was created on, here the UI thread, so the
        // lambda can set controls directly.
        var progress = new Progress<string>(msg =>
        {
            SetFooterIdleStatus(msg);
            ScanningDetailText.Text = msg;
        });

        var result = await _scanner.ScanAsync(
            path,
            includeSubfolders,
            progress,
            ct,
            DetectByContentCheckBox.IsChecked == true);
        // The indicator is hidden before the result is checked, so it goes away in every outcome.
        HideScanningIndicator();

        // A successful scan that finds zero files is not treated as ready and falls to the else
        // branch.
        if (result.Success && result.RootFolder != null && result.TotalFiles > 0)
        {
            ArchiveExtractor.RetireExtractRoots(previousExtracts);
            _rootFolder = result.RootFolder;
            RefreshFileSelectionSummary();
            PopulateTreeView(result.RootFolder);
            ConvertButton.IsEnabled = true;
            SetFooterIdleStatus(Strings.Main_Ready);
        }
        else
        {
            // A successful but empty scan still retires the old extracts; a failed one leaves them
            // in place.
            if (result.Success)
            {
                ArchiveExtractor.RetireExtractRoots(previousExtracts);
            }
            _rootFolder = null;
            UpdateSourceFileCount(0);
            // Cancellation is recognised only by an exact match on the error text. Example:
            // Success true with no files shows the no-source message; Success false with a null
            // Error shows Main_NoFilesFound.
            FileCountText.Text = result.Error == "Scan cancelled."
                ? Strings.Status_ScanStopped
                : result.Success
                    ? string.Format(Strings.Folder_NoSourceInFolderFormat, App.Product.SourceFormatLabel)
                    : result.Error ?? Strings.Main_NoFilesFound;
            SetFooterIdleStatus(Strings.Main_Ready);
        }
    }

    private void PopulateTreeView(WpdFolderInfo folder)
    {
        var rootNode = CreateFolderTreeItem(folder);
        FileTreeView.Items.Add(rootNode);
        rootNode.IsExpanded = true;
    }

    /// <summary>
    /// Builds one folder node recursively, using FullPath when the folder has no name, and keeps
    /// the model object in Tag. Subfolders for which CountFilesInFolder returns 0 are left out of
    /// the tree.
    /// </summary>
    private TreeViewItem CreateFolderTreeItem(WpdFolderInfo folder)
    {
        var folderName = string.IsNullOrEmpty(folder.FolderName) ? folder.FullPath : folder.FolderName;
        var node = new TreeViewItem
        {
            Header = CreateFolderHeader(folderName),
            IsExpanded = folder.IsExpanded,
            Tag = folder
        };

        foreach (var file in folder.Files)
        {
            var fileNode = new TreeViewItem { Header = CreateFileHeader(file), Tag = file };
            // Each foreach iteration has its own file variable, so every node previews its own
            // file in a modal dialog.
            fileNode.MouseDoubleClick += (_, _) => new PreviewDialog(file.FullPath) { Owner = this }.ShowDialog();
            node.Items.Add(fileNode);
        }

        foreach (var sub in folder.SubFolders)
        {
            if (CountFilesInFolder(sub) > 0)
            {
                node.Items.Add(CreateFolderTreeItem(sub));
            }
        }

        return node;
    }

    /// <summary>
    /// FindResource throws if TextPrimaryBrush cannot be found, so the resource must exist before
    /// any folder header is built.
    /// </summary>
    private object CreateFolderHeader(string folderName)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        var icon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z"),
            Fill = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
            Width = 16,
            Height = 16,
            Stretch = System.Windows.Media.Stretch.Uniform,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };

        var text = new System.Windows.Controls.TextBlock
        {
            Text = folderName,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        panel.Children.Add(icon);
        panel.Children.Add(text);

        return panel;
    }

    /// <summary>
    /// IsChecked is set before the handlers are attached, so building the header does not fire them
    /// or change the model.
    /// </summary>
    private object CreateFileHeader(WpdFileInfo file)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

        var checkbox = new System.Windows.Controls.CheckBox
        {
            IsChecked = file.IsSelected,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Each toggle writes straight to the model and refreshes the summary; the checkbox is not
        // bound, so later model changes do not reach it.
        checkbox.Checked += (s, e) =>
        {
            file.IsSelected = true;
            RefreshFileSelectionSummary();
        };
        checkbox.Unchecked += (s, e) =>
        {
            file.IsSelected = false;
            RefreshFileSelectionSummary();
        };

        var nameText = new System.Windows.Controls.TextBlock
        {
            Text = file.FileName,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        var sizeText = new System.Windows.Controls.TextBlock
        {
            Text = $"  ({file.FileSizeFormatted})",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Opacity = 0.6
        };

        panel.Children.Add(checkbox);
        panel.Children.Add(nameText);
        panel.Children.Add(sizeText);

        return panel;
    }

    /// <summary>
    /// The path is applied and saved only when the dialog returns true with a non-empty path.
    /// </summary>
    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(Settings.Default.LastOutputDirectory)
        { Owner = this };
        dialog.ConfigureForOutputFolder();

        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            OutputPathTextBox.Text = dialog.SelectedPath;

            Settings.Default.LastOutputDirectory = dialog.SelectedPath;
            Settings.Default.Save();
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllFilesSelected(true);
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        SetAllFilesSelected(false);
    }

    private void ClearFiles_Click(object sender, RoutedEventArgs e)
    {
        _rootFolder = null;
        FileTreeView.Items.Clear();
        UpdateSourceFileCount(0);
        FileCountText.Text = Strings.Main_NoFilesFound;
        ConvertButton.IsEnabled = false;
        SetFooterIdleStatus(Strings.Main_Ready);
    }

    /// <summary>
    /// Does nothing before a scan. The tree is rebuilt because the header checkboxes read
    /// IsSelected only when they are created.
    /// </summary>
    private void SetAllFilesSelected(bool selected)
    {
        if (_rootFolder == null)
        {
            return;
        }

        SetFolderFilesSelected(_rootFolder, selected);

        FileTreeView.Items.Clear();
        PopulateTreeView(_rootFolder);
        RefreshFileSelectionSummary();
    }

    /// <summary>
    /// Depth-first walk that sets every file at every level.
    /// </summary>
    private void SetFolderFilesSelected(WpdFolderInfo folder, bool selected)
    {
        foreach (var file in folder.Files)
        {
            file.IsSelected = selected;
        }

        foreach (var subFolder in folder.SubFolders)
        {
            SetFolderFilesSelected(subFolder, selected);
        }
    }

    /// <summary>
    /// Keeps at least one format checked. Example: only PDF is checked and the user clears it, so
    /// the count is 0 and PDF is rechecked under suppression. The nested Checked call then returns
    /// early, and no label, plan or settings update happens.
    /// </summary>
    private void Format_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck)
        {
            return;
        }

        if (sender is System.Windows.Controls.Primitives.ToggleButton toggle
            && toggle.IsChecked == false
            && GetCheckedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            toggle.IsChecked = true;
            _suppressFormatCheck = false;
            return;
        }

        UpdateFormatLabel();
        UpdateSmartTargetsPanel();
        RefreshOutputPlan(null);
        if (_settingsLoaded)
        {
            PersistOutputFormats();
        }
    }

    /// <summary>
    /// Returns early while the panel field is still null, as it can be during window
    /// initialization.
    /// </summary>
    private void UpdateSmartTargetsPanel()
    {
        if (SmartTargetsPanel == null)
        {
            return;
        }

        SmartTargetsPanel.Visibility = FormatSmart?.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Combo index to format; index 0, no selection (-1) or a null combo all give Excel. Example:
    /// index 3 gives ExcelWithImages. These indexes must match the combo item order.
    /// </summary>
    private OutputFormat GetSmartDatabaseTarget()
    {
        return SmartDatabaseFormatCombo?.SelectedIndex switch
        {
            1 => OutputFormat.Csv,
            2 => OutputFormat.WordXlsx,
            3 => OutputFormat.ExcelWithImages,
            _ => OutputFormat.Excel
        };
    }

    /// <summary>
    /// Same mapping for documents; index 0, -1 or a null combo gives PlainText.
    /// </summary>
    private OutputFormat GetSmartDocumentTarget()
    {
        return SmartDocFormatCombo?.SelectedIndex switch
        {
            1 => OutputFormat.RichText,
            2 => OutputFormat.Word,
            3 => OutputFormat.WordWithImages,
            _ => OutputFormat.PlainText
        };
    }

    /// <summary>
    /// Same mapping for spreadsheets; index 0, -1 or a null combo gives Csv.
    /// </summary>
    private OutputFormat GetSmartSpreadsheetTarget()
    {
        return SmartSheetFormatCombo?.SelectedIndex switch
        {
            1 => OutputFormat.WordXlsx,
            2 => OutputFormat.Excel,
            3 => OutputFormat.ExcelWithImages,
            _ => OutputFormat.Csv
        };
    }

    /// <summary>
    /// The plan is refreshed even during loading, but the enum name is saved only afterwards, so
    /// loaded values are not written back.
    /// </summary>
    private void SmartDatabaseFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        RefreshOutputPlan(null);
        if (!_settingsLoaded)
        {
            return;
        }

        Settings.Default.SmartImageTarget = GetSmartDatabaseTarget().ToString();
        Settings.Default.Save();
    }

    private void SmartDocFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        RefreshOutputPlan(null);
        if (!_settingsLoaded)
        {
            return;
        }

        Settings.Default.SmartDocumentTarget = GetSmartDocumentTarget().ToString();
        Settings.Default.Save();
    }

    private void SmartSheetFormat_Changed(object sender, SelectionChangedEventArgs e)
    {
        RefreshOutputPlan(null);
        if (!_settingsLoaded)
        {
            return;
        }

        Settings.Default.SmartSpreadsheetTarget = GetSmartSpreadsheetTarget().ToString();
        Settings.Default.Save();
    }

    /// <summary>
    /// A null toggle counts as not-zip.
    /// </summary>
    private bool GetArchiveOutputAsZip()
    {
        return ArchiveOutputZip?.IsChecked == true;
    }

    private void ArchivePackage_Changed(object sender, RoutedEventArgs e)
    {
        UpdateArchiveOutputDescription();
        if (!_settingsLoaded)
        {
            return;
        }

        Settings.Default.ArchiveOutputAsZip = GetArchiveOutputAsZip();
        Settings.Default.Save();
    }

    /// <summary>
    /// Covers three cases: mirror mode with a path, mirror mode without one, and all other modes,
    /// which write next to the archive. Trim makes a whitespace-only path count as missing.
    /// </summary>
    private void UpdateArchiveOutputDescription()
    {
        if (ArchiveOutputLocationText == null)
        {
            return;
        }

        var asZip = GetArchiveOutputAsZip();
        var mode = GetSelectedOutputMode();
        var folderPath = OutputPathTextBox?.Text?.Trim();

        if (mode == OutputMode.MirrorFolders && !string.IsNullOrEmpty(folderPath))
        {
            ArchiveOutputLocationText.Text = asZip
                ? $"Location: your export folder ({folderPath}). Each archive becomes <name>-converted.zip."
                : $"Location: your export folder ({folderPath}). Each archive gets a subfolder named after the archive file.";
            return;
        }

        if (mode == OutputMode.MirrorFolders)
        {
            ArchiveOutputLocationText.Text = asZip
                ? "Location: your export folder (choose a path above). Each archive becomes <name>-converted.zip."
                : "Location: your export folder (choose a path above). Each archive gets a subfolder named after the archive file.";
            return;
        }

        ArchiveOutputLocationText.Text = asZip
            ? "Location: next to each original archive. Output: <name>-converted.zip."
            : "Location: next to each original archive. Output: a \"(converted)\" folder mirroring the archive structure.";
    }

    private void UpdateArchiveOptionsVisibility()
    {
        if (ArchiveOutputPanel == null)
        {
            return;
        }

        ArchiveOutputPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// All five boxes are set under suppression so Format_CheckChanged does not run for each one.
    /// The update sequence then runs once.
    /// </summary>
    private void SelectAllFormats_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _suppressFormatCheck = true;
        FormatSmart.IsChecked = true;
        FormatPdf.IsChecked = true;
        FormatHtml.IsChecked = true;
        FormatMarkdown.IsChecked = true;
        FormatEpub.IsChecked = true;
        _suppressFormatCheck = false;
        UpdateFormatLabel();
        UpdateSmartTargetsPanel();
        RefreshOutputPlan(null);
        if (_settingsLoaded)
        {
            PersistOutputFormats();
        }
    }

    /// <summary>
    /// Smart stays checked so that clearing still leaves one format, keeping the at-least-one rule.
    /// </summary>
    private void ClearAllFormats_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _suppressFormatCheck = true;
        FormatPdf.IsChecked = false;
        FormatHtml.IsChecked = false;
        FormatMarkdown.IsChecked = false;
        FormatEpub.IsChecked = false;
        FormatSmart.IsChecked = true;
        _suppressFormatCheck = false;
        UpdateFormatLabel();
        UpdateSmartTargetsPanel();
        RefreshOutputPlan(null);
        if (_settingsLoaded)
        {
            PersistOutputFormats();
        }
    }

    /// <summary>
    /// Saves enum names joined by commas in GetCheckedFormats order, for example "Smart,Pdf".
    /// </summary>
    private void PersistOutputFormats()
    {
        Settings.Default.LastOutputFormats = string.Join(",",
            GetSelectedFormats().Select(f => f.ToString()));
        Settings.Default.Save();
    }

    /// <summary>Shows how many output formats are selected.</summary>
    private void UpdateFormatLabel()
    {
        if (FormatLabel == null)
        {
            return;
        }

        // 5 means every box is checked; if nothing were checked, the label would read "Format (0
        // selected)".
        var count = GetCheckedFormats().Count;
        FormatLabel.Text = count switch
        {
            1 => Strings.Main_FormatOneSelected,
            5 => "Format (all 5 selected)",
            _ => $"Format ({count} selected)"
        };
    }

    private void EnsureAtLeastOneFormatSelected()
    {
        if (GetCheckedFormats().Count == 0)
        {
            FormatSmart.IsChecked = true;
        }
    }

    /// <summary>
    /// The list follows a fixed order: Smart, Pdf, Html, Markdown, Epub. Controls that are still
    /// null are skipped.
    /// </summary>
    private List<OutputFormat> GetCheckedFormats()
    {
        var list = new List<OutputFormat>();
        if (FormatSmart?.IsChecked == true)
        {
            list.Add(OutputFormat.Smart);
        }

        if (FormatPdf?.IsChecked == true)
        {
            list.Add(OutputFormat.Pdf);
        }

        if (FormatHtml?.IsChecked == true)
        {
            list.Add(OutputFormat.Html);
        }

        if (FormatMarkdown?.IsChecked == true)
        {
            list.Add(OutputFormat.Markdown);
        }

        if (FormatEpub?.IsChecked == true)
        {
            list.Add(OutputFormat.Epub);
        }

        return list;
    }

    /// <summary>
    /// Smart is added when nothing is checked, so the result is never empty.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var formats = GetCheckedFormats();
        if (formats.Count == 0)
        {
            formats.Add(OutputFormat.Smart);
        }

        return formats;
    }

    /// <summary>First selected format.</summary>
    private OutputFormat GetSelectedFormat()
    {
        // First() cannot throw because GetSelectedFormats always returns at least one item.
        return GetSelectedFormats().First();
    }

    /// <summary>
    /// Radio buttons are checked in a fixed order; if none is checked, the mode falls back to
    /// Alongside.
    /// </summary>
    private OutputMode GetSelectedOutputMode()
    {
        if (ModeAlongside.IsChecked == true)
        {
            return OutputMode.Alongside;
        }
        if (ModeReplace.IsChecked == true)
        {
            return OutputMode.Replace;
        }
        if (ModeMirror.IsChecked == true)
        {
            return OutputMode.MirrorFolders;
        }
        return OutputMode.Alongside;
    }

    /// <summary>
    /// Rename applies whenever neither Overwrite nor Skip is checked.
    /// </summary>
    private ConflictResolution GetSelectedConflictResolution()
    {
        if (ConflictOverwrite.IsChecked == true)
        {
            return ConflictResolution.Overwrite;
        }
        if (ConflictSkip.IsChecked == true)
        {
            return ConflictResolution.Skip;
        }
        return ConflictResolution.Rename;
    }
}

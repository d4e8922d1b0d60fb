/*
 * Drives the main window's settings, licensing and source-loading behaviour. It maps a chosen
 * output format onto the format boxes and Smart target combos, and shows an update banner when a
 * newer version is found. It restores and saves user choices through Properties.Settings.Default.
 * It redraws the trial and license banner and purchase buttons from the license state and the Plus
 * and Standard entitlements, and each purchase handler redraws the banner when its flow returns.
 * For source loading it builds the _rootFolder tree from folder or file pickers, and it manages a
 * scanning overlay whose cancellation source lives in _scanCancellationTokenSource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WorksConverter.App.Localization;
using WorksConverter.App.Purchasing;
using WpdConverter.Core.Conversion;
using WpdConverter.Core.Licensing;
using WpdConverter.Core.Services;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles one format at a time. Pdf, Html, Markdown, Epub and Smart check their own box.
    /// Document and sheet formats check Smart and pick an index in the matching Smart combo, for
    /// example Rtf gives document index 2. Archive, graph and metadata formats only check Smart. A
    /// combo that is null is skipped, which leaves just Smart checked. Any enum value not listed
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private void ApplyOnboardingFormat(OutputFormat format)
    {
        switch (format)
        {
            case OutputFormat.Smart:
                FormatSmart.IsChecked = true;
                break;
            case OutputFormat.Pdf:
                FormatPdf.IsChecked = true;
                break;
            case OutputFormat.Html:
                FormatHtml.IsChecked = true;
                break;
            case OutputFormat.Markdown:
                FormatMarkdown.IsChecked = true;
                break;
            case OutputFormat.Epub:
                FormatEpub.IsChecked = true;
                break;
            case OutputFormat.Odt:
                FormatSmart.IsChecked = true;
                if (SmartDocFormatCombo != null) SmartDocFormatCombo.SelectedIndex = 0;
                break;
            case OutputFormat.Txt:
                FormatSmart.IsChecked = true;
                if (SmartDocFormatCombo != null) SmartDocFormatCombo.SelectedIndex = 1;
                break;
            case OutputFormat.Rtf:
                FormatSmart.IsChecked = true;
                if (SmartDocFormatCombo != null) SmartDocFormatCombo.SelectedIndex = 2;
                break;
            case OutputFormat.Txl:
                FormatSmart.IsChecked = true;
                if (SmartDocFormatCombo != null) SmartDocFormatCombo.SelectedIndex = 3;
                break;
            case OutputFormat.Csv:
                FormatSmart.IsChecked = true;
                if (SmartSheetFormatCombo != null) SmartSheetFormatCombo.SelectedIndex = 0;
                break;
            case OutputFormat.Xls:
                FormatSmart.IsChecked = true;
                if (SmartSheetFormatCombo != null) SmartSheetFormatCombo.SelectedIndex = 1;
                break;
            case OutputFormat.Ods:
                FormatSmart.IsChecked = true;
                if (SmartSheetFormatCombo != null) SmartSheetFormatCombo.SelectedIndex = 2;
                // Ods also resets the Smart database combo to its first entry, unlike the other sheet
                // formats.
                if (SmartDatabaseFormatCombo != null) SmartDatabaseFormatCombo.SelectedIndex = 0;
                break;
            case OutputFormat.Xlsx:
                FormatSmart.IsChecked = true;
                if (SmartSheetFormatCombo != null) SmartSheetFormatCombo.SelectedIndex = 3;
                break;
            case OutputFormat.Archive:
            case OutputFormat.WorksGraph:
            case OutputFormat.Chart:
            case OutputFormat.JsonGraph:
            case OutputFormat.MetadataJson:
            case OutputFormat.MetadataXml:
            case OutputFormat.MetadataCsv:
                FormatSmart.IsChecked = true;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(format), format, null);
        }
    }

    /// <summary>
    /// The banner is shown only when the checker reports an update. The download URL is kept for
    /// UpdateDownload_Click. Any exception is swallowed, so a failed check leaves the banner
    /// unchanged.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            var result = await UpdateChecker.CheckForUpdateAsync();
            if (result.IsUpdateAvailable)
            {
                _updateDownloadUrl = result.DownloadUrl;
                UpdateBannerText.Text = $"🚀 Version {result.LatestVersion} is available! You have {result.CurrentVersion}.";
                UpdateBanner.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            // Silently ignore update check errors
        }
    }

    private void UpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        // Stays a no-op until CheckForUpdatesAsync has stored a URL.
        if (string.IsNullOrEmpty(_updateDownloadUrl)) return;
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler
            // instead of starting it as a program. Launch failures are ignored.
            Process.Start(new ProcessStartInfo { FileName = _updateDownloadUrl, UseShellExecute = true });
        }
        catch
        {
            // Ignore
        }
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void LoadSavedSettings()
    {
        // Load output directory
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastOutputDirectory))
            OutputPathTextBox.Text = Properties.Settings.Default.LastOutputDirectory;

        // Load output formats (comma-separated list)
        var outputFormatsStr = Properties.Settings.Default.LastOutputFormats;
        // A null or empty setting means nothing was saved yet, so the else branch falls back to
        // Smart alone.
        if (!string.IsNullOrEmpty(outputFormatsStr))
        {
            // Empty pieces are dropped and whitespace is trimmed, so "Auto, Pdf,," becomes
            // ["Auto","Pdf"]. The Contains checks that follow are exact, case-sensitive matches,
            // and the Smart box matches the token "Auto".
            var formats = outputFormatsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            FormatSmart.IsChecked = formats.Contains("Auto");
            FormatPdf.IsChecked = formats.Contains("Pdf");
            FormatHtml.IsChecked = formats.Contains("Html");
            FormatMarkdown.IsChecked = formats.Contains("Markdown");
            FormatEpub.IsChecked = formats.Contains("Epub");

            // This case is reached when the setting holds only commas or spaces, such as " , ",
            // which leaves zero tokens.
            if (formats.Length == 0)
                FormatSmart.IsChecked = true;
        }
        else
        {
            FormatSmart.IsChecked = true;
        }

        // Runs after all five boxes have been set, so it sees the final restored state, including
        // a list whose tokens matched none of the five names.
        EnsureAtLeastOneFormatSelected();

        // The stored target is lowercased before matching, so "RTF" gives index 1. A null setting
        // passes through ?. as null and falls to index 0, as any unknown value does.
        SmartDocFormatCombo.SelectedIndex = Properties.Settings.Default.SmartDocumentTarget?.ToLowerInvariant() switch
        {
            "rtf" => 1,
            "docx" => 2,
            "odt" => 3,
            _ => 0
        };
        // Each index accepts two spellings, so "WordXlsx" and "xlsx" both select index 1.
        SmartSheetFormatCombo.SelectedIndex = Properties.Settings.Default.SmartSpreadsheetTarget?.ToLowerInvariant() switch
        {
            "xlsx" or "wordxlsx" => 1,
            "xls" => 2,
            "ods" or "excelwithimages" => 3,
            _ => 0
        };
        // These two run after the sheet combo is set but before the database combo is set.
        UpdateArchiveOutputDescription();
        UpdateArchiveOptionsVisibility();
        // This combo's index comes from the SmartImageTarget setting, using the same lowercase
        // matching with index 0 as the fallback.
        SmartDatabaseFormatCombo.SelectedIndex = Properties.Settings.Default.SmartImageTarget?.ToLowerInvariant() switch
        {
            "csv" => 1,
            "xlsx" or "wordxlsx" => 2,
            "ods" or "excelwithimages" => 3,
            _ => 0
        };
        UpdateFormatLabel();
        UpdateSmartTargetsPanel();

        // Load output mode
        switch (Properties.Settings.Default.LastOutputMode)
        {
            case "InPlaceAlongside":
                ModeAlongside.IsChecked = true;
                break;
            case "InPlaceReplace":
                ModeReplace.IsChecked = true;
                break;
            case "MirrorStructure":
                ModeMirror.IsChecked = true;
                break;
            default:
                ModeAlongside.IsChecked = true;
                break;
        }

        // Load conflict resolution
        switch (Properties.Settings.Default.LastConflictResolution)
        {
            case "Overwrite":
                ConflictOverwrite.IsChecked = true;
                break;
            case "Skip":
                ConflictSkip.IsChecked = true;
                break;
            case "AutoRename":
                ConflictAutoRename.IsChecked = true;
                break;
            default:
                ConflictAutoRename.IsChecked = true;
                break;
        }

        // Load checkboxes
        KeepFolderStructureCheckBox.IsChecked = Properties.Settings.Default.KeepFolderStructure;
        IncludeSubfoldersCheckBox.IsChecked = Properties.Settings.Default.IncludeSubfolders;
        DetectByContentCheckBox.IsChecked = Properties.Settings.Default.DetectWpdByContent;
        CheckUpdatesToggle.IsChecked = Properties.Settings.Default.CheckForUpdates;

        var filenamePattern = Properties.Settings.Default.FilenamePattern;
        // SaveCurrentSettings writes "{name}" for an empty box, so that value counts as unset and
        // the box keeps its current text.
        if (!string.IsNullOrEmpty(filenamePattern) && filenamePattern != "{name}")
            FilenamePatternBox.Text = filenamePattern;
        PreserveMetadataCheckBox.IsChecked = Properties.Settings.Default.PreserveMetadata;
        ExtractMetadataCheckBox.IsChecked = Properties.Settings.Default.ExtractMetadata;
        MetadataOnlyCheckBox.IsChecked = Properties.Settings.Default.MetadataOnly;
        RefreshPresetDropdown();
        UpdateConflictResolutionVisibility();

        // Any value other than "Columns" or "Split", null included, gives the stacked layout.
        _layoutMode = Properties.Settings.Default.LayoutMode switch
        {
            "Columns" => LayoutKind.Columns,
            "Split" => LayoutKind.Split,
            _ => LayoutKind.Stacked
        };
        ApplyLayout(_layoutMode);

        // Mark settings as loaded
        _settingsLoaded = true;
    }

    private void SaveCurrentSettings()
    {
        // Joined with a bare comma. LoadSavedSettings trims each token, so spacing makes no
        // difference on reload.
        Properties.Settings.Default.LastOutputFormats = string.Join(",", GetSelectedFormats().Select(f => f.ToString()));
        Properties.Settings.Default.LastOutputMode = GetSelectedOutputMode().ToString();
        Properties.Settings.Default.LastConflictResolution = GetSelectedConflictResolution().ToString();
        Properties.Settings.Default.KeepFolderStructure = KeepFolderStructureCheckBox.IsChecked ?? false;
        Properties.Settings.Default.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked ?? false;
        Properties.Settings.Default.DetectWpdByContent = DetectByContentCheckBox.IsChecked ?? false;
        // An empty path box keeps the previously stored directory instead of clearing it.
        if (!string.IsNullOrEmpty(OutputPathTextBox.Text))
            Properties.Settings.Default.LastOutputDirectory = OutputPathTextBox.Text;
        // A blank or whitespace-only pattern is stored as "{name}", the value LoadSavedSettings
        // treats as unset.
        var fp = FilenamePatternBox.Text?.Trim();
        Properties.Settings.Default.FilenamePattern = string.IsNullOrEmpty(fp) ? "{name}" : fp;
        Properties.Settings.Default.PreserveMetadata = PreserveMetadataCheckBox.IsChecked ?? false;
        Properties.Settings.Default.ExtractMetadata = ExtractMetadataCheckBox.IsChecked ?? false;
        Properties.Settings.Default.MetadataOnly = MetadataOnlyCheckBox.IsChecked ?? false;
        // Everything assigned above is persisted in a single Save call.
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Updates the trial/license status banner.
    /// </summary>
    internal void UpdateTrialBanner()
    {
        // Valid with Plus hides all purchase marketing and shows the library button. Valid without
        // Plus shows the standard-license banner and offers only the Plus upgrade. Trial and
        // Expired show both buy buttons and the trial text. Any other state throws before
        // ApplyLibraryChrome is reached.
        var status = App.LicenseManager.GetStatus();
        var hasPlus = App.HasPlusEntitlement;

        switch (status.State)
        {
            case LicenseState.Valid:
                if (hasPlus)
                {
                    HidePurchaseMarketingChrome();
                    LibraryFooterButton.Visibility = Visibility.Visible;
                }
                else
                {
                    TrialBannerText.Text = Strings.Main_StandardLicensedBanner;
                    BuyLicenseButton.Visibility = Visibility.Collapsed;
                    BuyPlusButton.Visibility = Visibility.Visible;
                    // Passing true asks for the Plus button text used when Standard is already
                    // owned. ApplyUnlicensedPurchaseButtons passes false.
                    BuyPlusButton.Content = PmdConverter.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(true);
                    EnterLicenseKeyButton.Content = Strings.Main_EnterPlusKey;
                    LibraryFooterButton.Visibility = Visibility.Collapsed;
                    ApplyPurchaseChromeLayout(true);
                }
                break;

            case LicenseState.Trial:
                if (TrialBannerText != null)
                    TrialBannerText.Text = $"📁 Trial Mode: {status.TrialFilesRemaining} of {App.LicenseManager.TrialFileLimit} files remaining";
                ApplyUnlicensedPurchaseButtons();
                LibraryFooterButton.Visibility = Visibility.Collapsed;
                ApplyPurchaseChromeLayout(true);
                break;

            case LicenseState.Expired:
                if (TrialBannerText != null)
                    TrialBannerText.Text = "⚠️ Trial expired - Please purchase a license to continue";
                ApplyUnlicensedPurchaseButtons();
                LibraryFooterButton.Visibility = Visibility.Collapsed;
                ApplyPurchaseChromeLayout(true);
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(status.State), status.State, null);
        }

        ApplyLibraryChrome();
    }

    private void ApplyUnlicensedPurchaseButtons()
    {
        // Sets the content and visibility of both buy buttons and the key-entry label together, so
        // the Trial and Expired branches stay identical.
        BuyLicenseButton.Content = PmdConverter.Purchasing.PurchaseFlow.UpgradeButtonTextWithPrice;
        BuyLicenseButton.Visibility = Visibility.Visible;
        BuyPlusButton.Visibility = Visibility.Visible;
        BuyPlusButton.Content = PmdConverter.Purchasing.PurchaseFlow.PlusUpgradeButtonTextForEntitlement(false);
        EnterLicenseKeyButton.Content = Strings.Main_EnterKey;
    }

    private void HidePurchaseMarketingChrome()
    {
        // Hides the banner and the three chrome toggle buttons. The buy buttons are left
        // untouched.
        TrialBanner.Visibility = Visibility.Collapsed;
        ShowPurchaseChromeButton.Visibility = Visibility.Collapsed;
        HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = Visibility.Collapsed;
    }

    private void ApplyPurchaseChromeLayout(bool showMarketing)
    {
        // Every caller in this partial passes true, so this branch is only reached from elsewhere.
        if (!showMarketing)
        {
            HidePurchaseMarketingChrome();
            return;
        }

        // When the collapsed flag is set, only the "show" button stays visible. Otherwise the
        // banner and the Learn-about-Plus button are shown, and the hide button appears only when
        // collapsing is allowed.
        var collapsed = Purchasing.PurchaseChromeSettings.ShouldHideUnentitledMarketing;
        ShowPurchaseChromeButton.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        LearnAboutPlusButton.Visibility = !collapsed ? Visibility.Visible : Visibility.Collapsed;

        if (collapsed)
        {
            TrialBanner.Visibility = Visibility.Collapsed;
            HidePurchaseChromeButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            TrialBanner.Visibility = Visibility.Visible;
            HidePurchaseChromeButton.Visibility = Purchasing.PurchaseChromeSettings.CanCollapse
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private void LearnAboutPlus_Click(object sender, RoutedEventArgs e)
    {
        // Browser launches are blocked while a conversion runs, matching the buy handlers.
        if (_conversionInProgress)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = PlusUpsellWindow.MarketingUrl, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The URL is included in the message so the user can open it by hand when the shell
            // launch fails.
            StyledMessageBox.Show(
                "Could not open the Plus page in your browser.\n\n" + PlusUpsellWindow.MarketingUrl + "\n\n" + ex.Message,
                Strings.Msg_OpenBrowserTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
        }
    }

    private void HidePurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        // This mirrors the CanCollapse rule that decides whether the hide button is visible.
        if (!Purchasing.PurchaseChromeSettings.CanCollapse)
        {
            return;
        }

        // Sets the flag, then redraws the chrome through UpdateTrialBanner so the layout reflects
        // it.
        Purchasing.PurchaseChromeSettings.IsCollapsed = true;
        UpdateTrialBanner();
    }

    private void ShowPurchaseChrome_Click(object sender, RoutedEventArgs e)
    {
        // Clears the flag and redraws the chrome through UpdateTrialBanner.
        Purchasing.PurchaseChromeSettings.IsCollapsed = false;
        UpdateTrialBanner();
    }

    private void SetPurchaseCtasEnabled(bool enabled)
    {
        // Toggles five purchase controls. HidePurchaseChromeButton is not among them.
        BuyLicenseButton.IsEnabled = enabled;
        BuyPlusButton.IsEnabled = enabled;
        LearnAboutPlusButton.IsEnabled = enabled;
        EnterLicenseKeyButton.IsEnabled = enabled;
        ShowPurchaseChromeButton.IsEnabled = enabled;
    }

    /// <summary>
    /// This is an async void handler, so every failure is caught here and shown in a message box
    /// rather than escaping to the dispatcher.
    /// </summary>
    private async void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        if (_conversionInProgress)
        {
            return;
        }

        try
        {
            await PmdConverter.Purchasing.PurchaseFlow.StartUpgradeAsync(
                this,
                Purchasing.AppPurchaseSetup.RunStorePurchaseAsync,
                true);
            // The banner is redrawn after the flow completes, so a finished purchase shows the new
            // license state at once.
            UpdateTrialBanner();
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                "Could not open checkout.\n\n" + ex.Message,
                "Purchase",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
        }
    }

    private async void BuyPlus_Click(object sender, RoutedEventArgs e)
    {
        if (_conversionInProgress)
        {
            return;
        }

        try
        {
            // Preview configuration runs before checkout opens.
            App.EnsurePreviewConfigured();
            // ConfigureAwait(true) resumes on the UI thread, which the UpdateTrialBanner call that
            // follows needs in order to touch controls.
            await OpenPlusCheckoutAsync(this).ConfigureAwait(true);
            UpdateTrialBanner();
        }
        catch (Exception ex)
        {
            StyledMessageBox.Show(
                "Could not open Plus checkout.\n\n" + ex.Message,
                "Purchase",
                MessageBoxButton.OK,
                MessageBoxImage.Warning,
                this);
        }
    }

    /// <summary>
    /// Static so other windows can open Plus checkout under their own owner. The product is chosen
    /// by whether a Standard entitlement is already held.
    /// </summary>
    internal static Task OpenPlusCheckoutAsync(Window owner)
    {
        var product = PmdConverter.Purchasing.PurchaseFlow.PlusProductForEntitlement(
            App.HasStandardEntitlement);

        return PmdConverter.Purchasing.PurchaseFlow.StartPlusPurchaseAsync(
            owner,
            product);
    }

    private void BrowseSource_Click(object sender, RoutedEventArgs e)
    {
        // The picker opens at the last source directory, and it receives the current
        // include-subfolders choice.
        var dialog = new FolderBrowserWindow(Properties.Settings.Default.LastSourceDirectory)
        {
            Owner = this,
            IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked ?? false
        };
        // The chosen path is saved as soon as the dialog is confirmed, before any scanning starts.
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
        {
            // Save for next time
            Properties.Settings.Default.LastSourceDirectory = dialog.SelectedPath;
            Properties.Settings.Default.Save();

            // If "Add to Current List" is checked, add to existing
            if (AddToExistingCheckBox.IsChecked == true && _rootFolder != null)
            {
                AddFolderToExistingSelection(dialog.SelectedPath);
            }
            else
            {
                ScanDirectory(dialog.SelectedPath);
            }
        }
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FileBrowserWindow(Properties.Settings.Default.LastSourceDirectory, DetectByContentCheckBox.IsChecked == true)
        {
            Owner = this
        };
        if (dialog.ShowDialog() == true && dialog.SelectedFiles.Count > 0)
        {
            var filePaths = dialog.SelectedFiles;
            // Only the first file's directory is remembered. A path with no directory part stores
            // an empty string.
            var directory = Path.GetDirectoryName(filePaths[0]) ?? "";

            // Save for next time
            Properties.Settings.Default.LastSourceDirectory = directory;
            Properties.Settings.Default.Save();

            // If "Add to Current List" is checked, add to existing
            if (AddToExistingCheckBox.IsChecked == true && _rootFolder != null)
            {
                AddFilesToExistingSelection(filePaths);
            }
            else if (filePaths.Count == 1)
            {
                LoadSingleFile(filePaths[0]);
            }
            else
            {
                LoadMultipleFiles(filePaths);
            }
        }
    }

    /// <summary>
    /// Adds a folder (and its subfolders if enabled) to the existing file selection.
    /// </summary>
    private async void AddFolderToExistingSelection(string folderPath)
    {
        // The shared async helper takes file paths and folder paths. Here the file list is empty
        // and the folder list holds the one chosen folder.
        await AddToExistingSelectionAsync(new List<string>(), new List<string> { folderPath });
    }

    /// <summary>
    /// Adds individual files to the existing file selection.
    /// </summary>
    private async void AddFilesToExistingSelection(List<string> filePaths)
    {
        // The same helper is called with the chosen files and an empty folder list.
        await AddToExistingSelectionAsync(filePaths, new List<string>());
    }

    /// <summary>
    /// Replaces the whole tree. Files are grouped by their parent directory, and each group becomes
    /// a flat folder node with every file selected. Each file's size is read from disk while
    /// loading.
    /// </summary>
    private void LoadMultipleFiles(List<string> filePaths)
    {
        SetFooterIdleStatus(Strings.Status_LoadingFiles);
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();

        // Group files by directory to create a folder structure
        var filesByDirectory = filePaths
            .GroupBy(f => Path.GetDirectoryName(f) ?? "")
            .ToDictionary(g => g.Key, g => g.ToList());

        var rootFolders = new List<WpdFolderInfo>();

        foreach (var (folderPath, files) in filesByDirectory)
        {
            var folder = new WpdFolderInfo
            {
                FolderName = Path.GetFileName(folderPath),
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
            rootFolders.Add(folder);
        }

        // If all files are in one folder, just use that folder as the root
        if (rootFolders.Count == 1)
        {
            _rootFolder = rootFolders[0];
        }
        else
        {
            // Multiple folders - create a virtual root
            _rootFolder = new WpdFolderInfo
            {
                FolderName = Strings.Status_SelectedFiles,
                FullPath = rootFolders[0].FullPath,
                RelativePath = "",
                IsExpanded = true,
                Files = new List<WpdFileInfo>(),
                SubFolders = rootFolders
            };
        }

        var fileCount = CountFilesInFolder(_rootFolder);
        RefreshFileSelectionSummary();

        PopulateTreeView(_rootFolder);

        // Convert is enabled only when the built tree actually contains files.
        ConvertButton.IsEnabled = fileCount > 0;
        SetFooterIdleStatus(Strings.Main_Ready);
    }

    private void LoadSingleFile(string filePath)
    {
        SetFooterIdleStatus(Strings.Status_LoadingFile);
        ConvertButton.IsEnabled = false;
        FileTreeView.Items.Clear();

        var fileInfo = new FileInfo(filePath);
        // A missing file resets the count and shows a not-found message. Convert stays disabled,
        // and _rootFolder keeps its previous value.
        if (!fileInfo.Exists)
        {
            UpdateSourceFileCount(0);
            FileCountText.Text = Strings.Status_FileNotFound;
            SetFooterIdleStatus(Strings.Main_Ready);
            return;
        }

        var directory = fileInfo.DirectoryName ?? "";
        var file = new WpdFileInfo
        {
            FileName = fileInfo.Name,
            FullPath = filePath,
            RelativePath = fileInfo.Name,
            Directory = directory,
            FileSize = fileInfo.Length,
            IsSelected = true
        };

        // Create a virtual root folder containing just this file
        _rootFolder = new WpdFolderInfo
        {
            FolderName = Path.GetFileName(directory),
            FullPath = directory,
            RelativePath = "",
            IsExpanded = true,
            Files = new List<WpdFileInfo> { file },
            SubFolders = new List<WpdFolderInfo>()
        };

        RefreshFileSelectionSummary();

        PopulateTreeView(_rootFolder);
        ConvertButton.IsEnabled = true;
        SetFooterIdleStatus(Strings.Main_Ready);
    }

    /// <summary>
    /// Cancels and disposes any earlier scan source before creating a new one, so a scan still
    /// holding the old token is told to stop. The returned token belongs to the new scan, and
    /// HideScanningIndicator should be called when that scan ends.
    /// </summary>
    private CancellationToken ShowScanningIndicator(string message = null)
    {
        message ??= Strings.Status_ScanningForFiles;
        _scanCancellationTokenSource?.Cancel();
        _scanCancellationTokenSource?.Dispose();
        _scanCancellationTokenSource = new CancellationTokenSource();

        ScanningStatusText.Text = message;
        ScanningDetailText.Text = "";
        StopScanButton.IsEnabled = true;
        ScanningOverlay.Visibility = Visibility.Visible;

        return _scanCancellationTokenSource.Token;
    }

    private void HideScanningIndicator()
    {
        ScanningOverlay.Visibility = Visibility.Collapsed;
        // The source is disposed without being cancelled and then cleared, so a later
        // StopScan_Click does nothing.
        _scanCancellationTokenSource?.Dispose();
        _scanCancellationTokenSource = null;
    }

    private void StopScan_Click(object sender, RoutedEventArgs e)
    {
        // Cancel only signals the token, and the overlay stays up until the scan calls
        // HideScanningIndicator. The button is disabled so the stop cannot be requested twice.
        _scanCancellationTokenSource?.Cancel();
        StopScanButton.IsEnabled = false;
        ScanningStatusText.Text = Strings.Status_Stopping;
    }
}

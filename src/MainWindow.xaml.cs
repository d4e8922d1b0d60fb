/*
 * Code-behind for the converter's main window. The constructor wires option controls so that the
 * conflict-resolution panel and the archive output description follow the chosen output mode. It
 * also hooks window placement to saved settings and hands each converted output to the library
 * indexer. The shared sections (source, drop zone, files, output) are physical elements that
 * ApplyLayout moves between slots of three alternative layouts. On Loaded, the window sets up the
 * purchase UI, restores settings, initialises the conversion engine, and may start an update
 * check. It then opens any startup path and, on a true first run, shows a guided tour. The
 * onboarding wizard path copies the user's answers into the same controls, loads the chosen items,
 * and can start a conversion directly.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PmdConverter.Purchasing;
using WorksConverter.App.Localization;
using WorksConverter.App.Store;
using WpdConverter.Core.Conversion;

namespace WorksConverter.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kept so that starting a new tour can first dispose the one still held.
    /// </summary>
    private ConverterUiTour? _uiTour;

    /// <summary>
    /// Read in MainWindow_Loaded, so it must be set before the window loads; it is opened only when
    /// the conversion engine initialised.
    /// </summary>
    public string? StartupPath { get; set; }

    private readonly DirectoryScanner _scanner;
    private readonly ConversionService _conversionService;
    /// <summary>
    /// Root of the currently scanned source; null until a source is loaded, and the layout and
    /// onboarding code check for that.
    /// </summary>
    private WpdFolderInfo? _rootFolder;
    private CancellationTokenSource? _cancellationTokenSource;
    private CancellationTokenSource? _scanCancellationTokenSource;
    private List<RecentLibraryRow> _libraryRecentRows = new();
    private int _libraryRecentColumns = -1;
    private int _libraryRecentVisible = -1;

    private string? _updateDownloadUrl;
    /// <summary>
    /// Set while ApplyOnboardingFormats clears and re-checks the format boxes, and cleared once all
    /// of them are applied.
    /// </summary>
    private bool _suppressFormatCheck;
    private bool _conversionInProgress;
    private ConversionChartSnapshot? _latestChartSnapshot;

    private long _lifetimeTotalAtConversionStart;

    private bool _isConversionRunning;

    private bool _libraryRecentsWasVisible;

    /// <summary>
    /// Until this is true, ApplyLayout only writes the layout into the in-memory settings without
    /// saving them.
    /// </summary>
    private bool _settingsLoaded;

    private LayoutKind _layoutMode = LayoutKind.Stacked;

    /// <summary>Stacked layout only: show expanded folder tree vs compact "N files selected" bar.</summary>
    private bool _sourceExpanded;

    private bool _outputPlanExpanded;

    private const int OutputPlanTypeCap = 6;

    private const double OutputPlanTwoColumnMinWidth = 340;

    private bool _suppressPresetChange;

    /// <summary>
    /// InitializeComponent must run first, because the handlers below reference named controls it
    /// creates.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        AttachWindowPlacement();
        App.HookTitleBarTheme(this);
        _scanner = new DirectoryScanner(App.Product);
        _conversionService = new ConversionService(App.Product);
        // Each converted output path, together with its source root, is passed on for library
        // indexing.
        _conversionService.OnConvertedOutputReady = (path, root) => App.TryEnqueueLibraryIndex(path, root);
        Loaded += MainWindow_Loaded;
        // Both Checked and Unchecked refresh the panel, because its visibility depends on whether
        // Mirror is currently on.
        ModeMirror.Checked += (_, _) =>
        {
            UpdateConflictResolutionVisibility();
            UpdateArchiveOutputDescription();
        };
        ModeMirror.Unchecked += (_, _) =>
        {
            UpdateConflictResolutionVisibility();
            UpdateArchiveOutputDescription();
        };
        ModeAlongside.Checked += (_, _) => UpdateArchiveOutputDescription();
        ModeReplace.Checked += (_, _) => UpdateArchiveOutputDescription();
        OutputPathTextBox.TextChanged += (_, _) => UpdateArchiveOutputDescription();
        KeepFolderStructureCheckBox.Checked += (_, _) => UpdateConflictResolutionVisibility();
        KeepFolderStructureCheckBox.Unchecked += (_, _) => UpdateConflictResolutionVisibility();
    }

    private void AttachWindowPlacement()
    {
        // The first delegate restores a saved placement and the second persists every change
        // immediately; a maximized window is stored as Maximized and any other state as Normal.
        WindowPlacement.Attach(
            this,
            () => WindowPlacement.TryLoad(
                Settings.Default.WindowLeft,
                Settings.Default.WindowTop,
                Settings.Default.WindowWidth,
                Settings.Default.WindowHeight,
                Settings.Default.WindowState),
            placement =>
            {
                Settings.Default.WindowLeft = placement.Left;
                Settings.Default.WindowTop = placement.Top;
                Settings.Default.WindowWidth = placement.Width;
                Settings.Default.WindowHeight = placement.Height;
                Settings.Default.WindowState = placement.Maximized ? nameof(WindowState.Maximized) : nameof(WindowState.Normal);
                Settings.Default.Save();
            });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Temporary extraction files are removed before the base close logic runs.
        ArchiveExtractor.CleanupTempRoot();
        base.OnClosed(e);
    }

    private void UpdateConflictResolutionVisibility()
    {
        // Conflict-resolution controls only apply to Mirror, and only while Keep Folder Structure is unchecked.
        bool isMirror = ModeMirror.IsChecked == true && KeepFolderStructureCheckBox.IsChecked == false;
        ConflictResolutionPanel.Visibility = isMirror ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A WPF element can have only one logical parent, so the section is detached from its current
    /// host before being assigned to the target. If it already sits in the target, nothing is done.
    /// Parents other than a content control, panel or decorator are left untouched.
    /// </summary>
    private static void MoveSection(FrameworkElement section, ContentControl target)
    {
        if (section == null || target == null || ReferenceEquals(target.Content, section))
            return;

        switch (section.Parent)
        {
            case ContentControl host:
                host.Content = null;
                break;
            case Panel panel:
                panel.Children.Remove(section);
                break;
            case Decorator decorator:
                decorator.Child = null;
                break;
        }

        target.Content = section;
    }

    private void ApplyLayout(LayoutKind mode)
    {
        // The mode is recorded before the SectionStash null check, so a call made before the named
        // elements exist still remembers the choice.
        _layoutMode = mode;
        if (SectionStash == null)
            return;

        LayoutStacked.Visibility = mode == LayoutKind.Stacked ? Visibility.Visible : Visibility.Collapsed;
        LayoutColumns.Visibility = mode == LayoutKind.Columns ? Visibility.Visible : Visibility.Collapsed;
        LayoutSplit.Visibility = mode == LayoutKind.Split ? Visibility.Visible : Visibility.Collapsed;

        // Only the section placements differ between modes; each MoveSection is independent, so
        // their order within a case does not matter.
        switch (mode)
        {
            case LayoutKind.Stacked:
                MoveSection(SecSource, SlotStkSource);
                MoveSection(DropZone, SlotStkSummary);
                MoveSection(SecFiles, SlotStkFiles);
                MoveSection(SecOutput, SlotStkOutput);
                break;
            case LayoutKind.Columns:
                MoveSection(SecSource, SlotColSource);
                MoveSection(SecOutput, SlotColOutput);
                MoveSection(DropZone, SlotColSummary);
                MoveSection(SecFiles, SlotColFiles);
                break;
            case LayoutKind.Split:
                MoveSection(SecSource, SlotSplSource);
                MoveSection(DropZone, SlotSplSummary);
                MoveSection(SecFiles, SlotSplFiles);
                MoveSection(SecOutput, SlotSplOutput);
                break;
        }

        // These refreshes run after the sections are moved, because the collapse state and output
        // plan depend on which layout is active.
        UpdateLayoutButtons();
        UpdateStackedCollapse();
        RefreshOutputPlan();

        Settings.Default.LayoutMode = mode.ToString();
        if (_settingsLoaded)
            Settings.Default.Save();
    }

    private void UpdateLayoutButtons()
    {
        var accent = TryFindResource("AccentBrush") as Brush;
        // If no accent brush is found, active buttons fall back to the muted brush, and muted
        // itself falls back to gray.
        var muted = TryFindResource("TextSecondaryBrush") as Brush ?? Brushes.Gray;

        StyleLayoutButton(BtnLayoutStacked, _layoutMode == LayoutKind.Stacked);
        StyleLayoutButton(BtnLayoutColumns, _layoutMode == LayoutKind.Columns);
        StyleLayoutButton(BtnLayoutSplit, _layoutMode == LayoutKind.Split);

        void StyleLayoutButton(Button button, bool active)
        {
            if (button == null)
                return;
            button.Foreground = active && accent != null ? accent : muted;
        }
    }

    private void UpdateStackedCollapse()
    {
        if (StackedSourceCard == null || StackedSlimBar == null)
            return;

        // The slim bar appears only in Stacked mode, with at least one file present, and while the
        // user has not expanded the source.
        bool hasFiles = _rootFolder != null && CountFilesInFolder(_rootFolder) > 0;
        bool showSlim = _layoutMode == LayoutKind.Stacked && hasFiles && !_sourceExpanded;

        StackedSlimBar.Visibility = showSlim ? Visibility.Visible : Visibility.Collapsed;
        StackedSourceCard.Visibility = showSlim ? Visibility.Collapsed : Visibility.Visible;
        // The collapse link is the reverse case: Stacked, files present and expanded.
        StackedCollapseLink.Visibility = _layoutMode == LayoutKind.Stacked && hasFiles && _sourceExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (showSlim && _rootFolder != null)
        {
            int total = CountFilesInFolder(_rootFolder);
            int selected = _rootFolder.SelectedFileCount;
            // For example, 12 files of which 12 are selected shows "12 files selected", while 5
            // selected shows "5 of 12 files selected".
            StackedSlimText.Text = selected == total
                ? $"{total} files selected"
                : $"{selected} of {total} files selected";
        }
    }

    private void StackedSlimBar_Click(object sender, MouseButtonEventArgs e)
    {
        _sourceExpanded = true;
        UpdateStackedCollapse();
    }

    private void StackedCollapseLink_Click(object sender, MouseButtonEventArgs e)
    {
        _sourceExpanded = false;
        UpdateStackedCollapse();
    }

    private void LayoutStacked_Click(object sender, RoutedEventArgs e)
    {
        // Switching to Stacked always starts from the compact source view.
        _sourceExpanded = false;
        ApplyLayout(LayoutKind.Stacked);
    }

    private void LayoutColumns_Click(object sender, RoutedEventArgs e)
    {
        ApplyLayout(LayoutKind.Columns);
    }

    private void LayoutSplit_Click(object sender, RoutedEventArgs e)
    {
        ApplyLayout(LayoutKind.Split);
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the rest of this handler on the UI thread, which the
        // following control updates require.
        await PmdConverter.Purchasing.PurchaseFlow.ApplyPurchaseUiAsync(BuyLicenseButton, EnterLicenseKeyButton, addWgmChecklistBonus: false).ConfigureAwait(true);

        UpdateTrialBanner();
        UpdateThemeButton();

        // Saved settings are restored before the recent-library rows are refreshed.
        LoadSavedSettings();
        RefreshLibraryRecents();

        // Check engine availability
        bool engineReady = await _conversionService.InitializeAsync();
        if (!engineReady)
        {
            SetFooterIdleStatus(Strings.Msg_EngineMissing);
        }
        else
        {
            SetFooterIdleStatus(Strings.Main_Ready);
        }

        RefreshLifetimeTotalDisplay();

        // Check for updates — skipped on MS Store builds, which update through the Store
        if (StoreBootstrap.ShouldCheckForExternalUpdates && Settings.Default.CheckForUpdates)
        {
            // Started without awaiting, so the update check does not hold up the remaining startup
            // steps.
            _ = CheckForUpdatesAsync();
        }

        // Open a source handed in at startup.
        if (!string.IsNullOrEmpty(StartupPath) && engineReady)
        {
            // A directory is checked before a file; a path that is neither is ignored.
            if (Directory.Exists(StartupPath)) ScanDirectory(StartupPath);
            else if (File.Exists(StartupPath)) LoadSingleFile(StartupPath);
        }

        // First run — show a quick intro to the chrome controls. Deferred to Loaded so the tour can
        // measure where everything landed.
        if (Settings.Default.OnboardingCompleted == false
            && string.IsNullOrWhiteSpace(Settings.Default.LastSourceDirectory)
            && string.IsNullOrWhiteSpace(Settings.Default.LastOutputDirectory))
        {
            try
            {
                ShowOnboardingTour();
            }
            catch (Exception)
            {
                // Never strand users behind a broken tour — mark onboarding done so it can't return.
                Settings.Default.OnboardingCompleted = true;
                Settings.Default.Save();
            }
        }
    }

    /// <summary>First-run tour that walks the main controls step by step.</summary>
    private void ShowOnboardingTour()
    {
        // Disposing the previous tour first avoids two tours running at once.
        _uiTour?.Dispose();
        var chrome = new ConverterUiTour.ChromeText(
            Strings.Onboarding_StepFormat,
            Strings.Skip, Strings.Back, Strings.Next, Strings.Done,
            Strings.Tour_GraphicKeepBoth, Strings.Tour_GraphicReplace, Strings.Tour_GraphicKeepFolders);
        // Steps given target controls point at them, PlaceAbove changes where the tip is drawn,
        // and the final callback marks onboarding as completed and saves it.
        _uiTour = new ConverterUiTour(this, chrome, new[]
        {
            new ConverterUiTour.Step(Strings.Tour_WelcomeTitle, Strings.Tour_WelcomeBody),
            new ConverterUiTour.Step(Strings.Tour_DropTitle, Strings.Tour_DropBody, BrowseSourceButtons, DropZone),
            new ConverterUiTour.Step(Strings.Tour_FilesTitle, Strings.Tour_FilesBody, SecFiles) { PlaceAbove = true },
            new ConverterUiTour.Step(Strings.Tour_FormatsTitle, Strings.Tour_FormatsBody, FormatPanel),
            new ConverterUiTour.Step(Strings.Tour_DestinationTitle, Strings.Tour_DestinationBody, ModeAlongside, ModeReplace, ModeMirror)
                { ShowDestinationGraphic = true, PlaceAbove = true },
            new ConverterUiTour.Step(Strings.Tour_ConvertTitle, Strings.Tour_ConvertBody, ConvertButtonRing) { PlaceAbove = true },
        }, () =>
        {
            Settings.Default.OnboardingCompleted = true;
            Settings.Default.Save();
        });
        _uiTour.Start();
    }

    private Task ShowOnboardingAsync()
    {
        ShowOnboardingTour();
        return Task.CompletedTask;
    }

    private async Task ShowOnboardingWizardAsync()
    {
        var wizard = new OnboardingWizardWindow { Owner = this };
        // ShowDialog blocks until the wizard closes, and true means the user accepted it.
        var result = wizard.ShowDialog();

        // Completion is saved when the wizard is accepted or the user opted out, but answers are
        // applied only when it was accepted.
        if (result == true || wizard.DontShowAgain)
        {
            Settings.Default.OnboardingCompleted = true;
            Settings.Default.Save();
        }

        if (result != true)
            return;

        await ApplyOnboardingAsync(wizard.Answers);
    }

    private async Task ApplyOnboardingAsync(OnboardingAnswers answers)
    {
        // The answers are copied into the normal controls, so the rest of the window reads them as
        // if the user had set them by hand.
        IncludeSubfoldersCheckBox.IsChecked = answers.IncludeSubfolders;
        ApplyOnboardingFormats(answers.Formats);

        switch (answers.OutputMode)
        {
            case OutputMode.NewFilesAlongside:
                ModeAlongside.IsChecked = true;
                break;
            case OutputMode.ArchiveReplace:
                ModeReplace.IsChecked = true;
                break;
            case OutputMode.MirrorReplace:
                ModeMirror.IsChecked = true;
                break;
            default:
                // An unknown mode throws here, before anything is saved.
                throw new ArgumentOutOfRangeException(nameof(answers.OutputMode), answers.OutputMode, null);
        }

        if (!string.IsNullOrEmpty(answers.OutputDirectory))
            OutputPathTextBox.Text = answers.OutputDirectory;

        UpdateConflictResolutionVisibility();
        // Settings are saved before any items load, so the chosen options persist even if loading
        // fails.
        SaveCurrentSettings();

        // When no files or folders were picked, the window only focuses Convert and shows a ready
        // hint.
        if (answers.Files.Count == 0 && answers.Folders.Count == 0)
        {
            ConvertButton.Focus();
            SetFooterIdleStatus("Ready — browse a folder, then click Convert All.");
            return;
        }

        await LoadMultipleItemsAsync(answers.Files, answers.Folders);

        // Conversion starts automatically only if requested, a root was loaded, and the scan left
        // at least one selected file; Convert_Click is called directly, as if the button were
        // pressed.
        if (!answers.StartConversion || _rootFolder == null)
            return;

        if (!_scanner.GetSelectedFiles(_rootFolder).Any())
            return;

        Convert_Click(this, new RoutedEventArgs());
    }

    private void ApplyOnboardingFormats(IReadOnlyList<OutputFormat> formats)
    {
        // All five format boxes are cleared first, so only the requested formats end up checked.
        _suppressFormatCheck = true;
        FormatSmart.IsChecked = false;
        FormatPdf.IsChecked = false;
        FormatHtml.IsChecked = false;
        FormatMarkdown.IsChecked = false;
        FormatEpub.IsChecked = false;

        foreach (var format in formats)
            ApplyOnboardingFormat(format);

        _suppressFormatCheck = false;

        // If nothing was chosen, for example an empty formats list, Smart is checked so at least
        // one format always remains.
        if (GetCheckedFormats().Count == 0)
            FormatSmart.IsChecked = true;

        // Label, Smart targets panel and output plan are refreshed once after all changes rather
        // than per checkbox.
        UpdateFormatLabel();
        UpdateSmartTargetsPanel();
        RefreshOutputPlan();
    }
}

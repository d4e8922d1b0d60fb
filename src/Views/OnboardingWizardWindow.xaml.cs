using System.IO;
using System.Windows;
using WpdConverter.Core.Conversion;

namespace WorksConverter.App.Views;

/// <summary>The first-run answers the main window applies.</summary>
public sealed class OnboardingAnswers
{
    public bool IncludeSubfolders { get; init; }
    public List<OutputFormat> Formats { get; init; } = new();
    public OutputMode OutputMode { get; init; } = OutputMode.NewFilesAlongside;
    public string? OutputDirectory { get; init; }
    public List<string> Files { get; init; } = new();
    public List<string> Folders { get; init; } = new();
    public bool StartConversion { get; init; }
}

/// <summary>A four-step first-run wizard: sources, formats, destination, start.</summary>
public partial class OnboardingWizardWindow : Window
{
    private readonly List<string> _files = new();
    private readonly List<string> _folders = new();
    private readonly FrameworkElement[] _steps;
    private int _step;

    public OnboardingWizardWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        _steps = new FrameworkElement[] { SourceStep, FormatStep, DestinationStep, FinishStep };
        ShowStep(0);
    }

    public bool DontShowAgain => DontShowAgainBox.IsChecked == true;

    public OnboardingAnswers Answers { get; private set; } = new();

    private void ShowStep(int step)
    {
        _step = step;
        for (var i = 0; i < _steps.Length; i++)
            _steps[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;
        StepCounter.Text = $"Step {step + 1} of {_steps.Length}";
        BackButton.IsEnabled = step > 0;
        NextButton.Content = step == _steps.Length - 1 ? "Finish" : "Next";
        if (step == _steps.Length - 1)
        {
            var hasSources = _files.Count + _folders.Count > 0;
            StartNowBox.IsEnabled = hasSources;
            if (!hasSources) StartNowBox.IsChecked = false;
            SummaryText.Text = hasSources
                ? $"{_files.Count} file(s) and {_folders.Count} folder(s) will be loaded. Your choices are saved as the starting settings."
                : "Your choices are saved as the starting settings. Add files or a folder in the main window when you are ready.";
        }
    }

    private void RefreshSources() => SourcesList.ItemsSource = _folders.Select(f => "\U0001F4C1  " + f).Concat(_files.Select(f => "\U0001F4C4  " + f)).ToList();

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FileBrowserWindow(Settings.Default.LastSourceDirectory, false) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        _files.AddRange(dialog.SelectedFiles.Except(_files));
        RefreshSources();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(Settings.Default.LastSourceDirectory) { Owner = this, IncludeSubfolders = IncludeSubfoldersBox.IsChecked == true };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedPath) || _folders.Contains(dialog.SelectedPath)) return;
        _folders.Add(dialog.SelectedPath);
        RefreshSources();
    }

    private void ClearSources_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        _folders.Clear();
        RefreshSources();
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new FolderBrowserWindow(OutputBox.Text) { Owner = this };
        dialog.ConfigureForOutputFolder();
        if (dialog.ShowDialog() == true && !string.IsNullOrEmpty(dialog.SelectedPath))
            OutputBox.Text = dialog.SelectedPath;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowStep(Math.Max(0, _step - 1));

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_steps[_step] == DestinationStep && MirrorRadio.IsChecked == true && !Directory.Exists(OutputBox.Text.Trim()))
        {
            StyledMessageBox.Show("Please choose the folder the converted files go to.", Title, MessageBoxButton.OK, MessageBoxImage.Information, this);
            return;
        }
        if (_step < _steps.Length - 1)
        {
            ShowStep(_step + 1);
            return;
        }

        var formats = new List<OutputFormat>();
        foreach (var (box, format) in new[] { (SmartBox, OutputFormat.Smart), (PdfBox, OutputFormat.Pdf), (HtmlBox, OutputFormat.Html), (MarkdownBox, OutputFormat.Markdown), (EpubBox, OutputFormat.Epub) })
            if (box.IsChecked == true) formats.Add(format);
        var mirror = MirrorRadio.IsChecked == true;
        Answers = new OnboardingAnswers
        {
            IncludeSubfolders = IncludeSubfoldersBox.IsChecked == true,
            Formats = formats,
            OutputMode = mirror ? OutputMode.MirrorReplace : ReplaceRadio.IsChecked == true ? OutputMode.ArchiveReplace : OutputMode.NewFilesAlongside,
            OutputDirectory = mirror ? OutputBox.Text.Trim() : null,
            Files = _files.ToList(),
            Folders = _folders.ToList(),
            StartConversion = StartNowBox.IsChecked == true,
        };
        DialogResult = true;
    }
}

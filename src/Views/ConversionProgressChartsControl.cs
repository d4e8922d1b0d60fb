/*
 * Shows a running conversion as a line of text and two chart images. Callers call Reset when a run
 * starts and ApplySnapshot for each progress report, which records elapsed seconds against files
 * finished. A DispatcherTimer batches the reports, so one timed Draw follows 250 ms after the
 * first report since the last draw. Draw renders both ScottPlot charts to PNG bytes and loads them
 * as frozen BitmapImages. Theme colours are copied from resources only when ApplyThemeColors runs,
 * so a theme switch needs that call to recolour the charts.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpdConverter.Core.Conversion;
using Plot = ScottPlot.Plot;
using SpColor = ScottPlot.Color;
using SpColors = ScottPlot.Colors;

namespace WorksConverter.App.Views;

/// <summary>Live charts of a conversion run (file outcomes, progress over time), drawn with ScottPlot to PNG images.</summary>
public sealed class ConversionProgressChartsControl : UserControl
{
    /// <summary>
    /// Pixel size of each rendered PNG. The Images use Stretch.Uniform, so this sets resolution and
    /// aspect ratio rather than the size on screen.
    /// </summary>
    private const int ChartWidth = 480, ChartHeight = 260;

    private readonly Image _outcomes = new() { Stretch = Stretch.Uniform };
    private readonly Image _timeline = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// _seconds and _done are parallel lists with one entry per snapshot, giving the progress
    /// line's x and y; only Reset clears them.
    /// </summary>
    private readonly List<double> _seconds = new();
    private readonly List<double> _done = new();
    private readonly Stopwatch _clock = new();
    private readonly DispatcherTimer _redraw = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private ConversionChartSnapshot? _last;
    /// <summary>
    /// Zero or below leaves the lifetime text out of the summary.
    /// </summary>
    private long _lifetimeTotal;
    private SpColor _text = SpColors.Black, _grid = SpColors.LightGray, _accent = SpColors.SteelBlue;

    public ConversionProgressChartsControl()
    {
        // A resource reference, so the summary follows a theme switch by itself, unlike the chart
        // images.
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        var charts = new UniformGrid { Columns = 2 };
        charts.Children.Add(_outcomes);
        charts.Children.Add(_timeline);
        var panel = new DockPanel();
        DockPanel.SetDock(_summary, Dock.Top);
        panel.Children.Add(_summary);
        panel.Children.Add(charts);
        Content = panel;
        _redraw.Tick += (_, _) => Draw();
        ApplyThemeColors();
    }

    /// <summary>
    /// Clears the previous run and restarts the clock so the timeline starts at zero seconds; the
    /// immediate draw shows all-zero bars.
    /// </summary>
    public void Reset()
    {
        _last = null;
        _seconds.Clear();
        _done.Clear();
        _clock.Restart();
        Draw();
    }

    public void ApplySnapshot(ConversionChartSnapshot s)
    {
        _last = s;
        _seconds.Add(_clock.Elapsed.TotalSeconds);
        // Files finished counts successes, failures and skips alike: 5 converted, 1 failed and 2
        // skipped record 8.
        _done.Add(s.SuccessJobs + s.FailedJobs + s.SkippedJobs);
        // Reports can come many times a second; drawing waits for a short quiet spell.
        if (!_redraw.IsEnabled) _redraw.Start();
    }

    public void SetLifetimeTotal(long n)
    {
        _lifetimeTotal = n;
        UpdateSummary();
    }

    public void ApplyThemeColors()
    {
        _text = ThemeColor("TextPrimaryBrush", _text);
        _grid = ThemeColor("BorderBrush", _grid);
        _accent = ThemeColor("AccentBrush", _accent);
        Draw();
    }

    private SpColor ThemeColor(string key, SpColor fallback) =>
        TryFindResource(key) is SolidColorBrush { Color: var c } ? new SpColor(c.R, c.G, c.B, c.A) : fallback;

    private void UpdateSummary()
    {
        var s = _last;
        // N0 adds the current culture's group separators, e.g. 12345 shows as 12,345 in English.
        var lifetime = _lifetimeTotal > 0 ? $"Total file conversions: {_lifetimeTotal:N0}" : "";
        _summary.Text = s is null
            ? lifetime
            : $"{s.SuccessJobs + s.FailedJobs + s.SkippedJobs} of {s.TotalJobs} done \u00B7 {s.SuccessJobs} converted, {s.FailedJobs} failed, {s.SkippedJobs} skipped \u00B7 " +
              $"{WpdFileInfo.FormatSize(s.InputBytesDone)} read, {WpdFileInfo.FormatSize(s.OutputBytesDone)} written" +
              (lifetime.Length > 0 ? " \u00B7 " + lifetime : "");
    }

    private void Draw()
    {
        // Stopping the timer lets the next ApplySnapshot start it again. A Draw called from Reset
        // or ApplyThemeColors also cancels any pending timed draw, since it already shows the
        // latest data.
        _redraw.Stop();
        UpdateSummary();
        var s = _last;
        _outcomes.Source = Render(plot =>
        {
            // Waiting is the remainder, clamped at zero: TotalJobs 10 with 4 converted, 1 failed
            // and 2 skipped gives 3 waiting. Before any snapshot, all four bars are zero.
            double[] values = s is null
                ? new double[4]
                : new double[] { s.SuccessJobs, s.FailedJobs, s.SkippedJobs, Math.Max(0, s.TotalJobs - s.SuccessJobs - s.FailedJobs - s.SkippedJobs) };
            // Colours pair by index with values and with the tick labels below; Waiting takes the
            // theme grid colour.
            SpColor[] colors = { SpColor.FromHex("#2E7D32"), SpColor.FromHex("#C62828"), SpColor.FromHex("#F9A825"), _grid };
            var bars = plot.Add.Bars(values);
            for (var i = 0; i < values.Length; i++)
            {
                bars.Bars[i].FillColor = colors[i];
                bars.Bars[i].LineWidth = 0;
            }
            plot.Axes.Bottom.SetTicks(new double[] { 0, 1, 2, 3 }, new[] { "Converted", "Failed", "Skipped", "Waiting" });
            plot.Axes.Margins(bottom: 0);
            plot.HideGrid();
            plot.Title("Files");
        });
        _timeline.Source = Render(plot =>
        {
            if (_seconds.Count > 0)
            {
                var line = plot.Add.Scatter(_seconds.ToArray(), _done.ToArray());
                line.Color = _accent;
                line.LineWidth = 2;
                line.MarkerSize = 0;
            }
            // Fixing y to 0..TotalJobs keeps the line's height in proportion to the whole run;
            // without a total the axis scales to the data.
            if (s is { TotalJobs: > 0 }) plot.Axes.SetLimitsY(0, s.TotalJobs);
            plot.Axes.Bottom.Label.Text = "Seconds";
            plot.Axes.Left.Label.Text = "Files done";
            plot.Title("Progress");
        });
    }

    private BitmapImage Render(Action<Plot> build)
    {
        var plot = new Plot();
        plot.FigureBackground.Color = SpColors.Transparent;
        plot.DataBackground.Color = SpColors.Transparent;
        plot.Axes.Color(_text);
        plot.Grid.MajorLineColor = _grid;
        build(plot);
        plot.Axes.Title.Label.ForeColor = _text;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed after
        // it. Freeze then makes the image read-only for assigning to Source.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(plot.GetImageBytes(ChartWidth, ChartHeight, ScottPlot.ImageFormat.Png));
        image.EndInit();
        image.Freeze();
        return image;
    }
}

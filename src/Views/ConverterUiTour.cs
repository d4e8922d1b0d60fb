/*
 * Runs a guided tour over a window's content. Start adds an Overlay adorner to the content's
 * adorner layer, and ShowStep builds a card for the current step. Refresh then measures that
 * step's target controls into rectangles. The Overlay paints a dim layer with those rectangles cut
 * out and ringed, and places the card beside them. Skip and Done both go through Finish, which
 * removes the overlay and unhooks window events before calling the completion callback; Dispose
 * does the same cleanup without the callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace WorksConverter.App.Views;

/// <summary>
/// A step-by-step tour over a window: dims it, rings each step's controls and shows a card with the
/// step's text and Skip / Back / Next buttons.
/// </summary>
public sealed class ConverterUiTour : IDisposable
{
    /// <summary>The tour's own words. StepFormat takes {0} = step number and {1} = step count.</summary>
    public sealed record ChromeText(string StepFormat, string Skip, string Back, string Next, string Done,
        string GraphicKeepBoth, string GraphicReplace, string GraphicKeepFolders);

    /// <summary>
    /// One tour stage. Empty Targets give no cut-out and a centred card; PlaceAbove prefers the
    /// card above the targets, and ShowDestinationGraphic adds three picture rows.
    /// </summary>
    public sealed class Step
    {
        public Step(string title, string body, params FrameworkElement[] targets)
        {
            Title = title;
            Body = body;
            Targets = targets;
        }

        public string Title { get; }
        public string Body { get; }
        public FrameworkElement[] Targets { get; }
        public bool PlaceAbove { get; init; }
        public bool ShowDestinationGraphic { get; init; }
    }

    private readonly Window _window;
    private readonly ChromeText _chrome;
    private readonly IReadOnlyList<Step> _steps;
    private readonly Action _onCompleted;
    private Overlay? _overlay;
    /// <summary>
    /// The step on screen. The Back and Next handlers read it when clicked instead of using the
    /// index their card was built for.
    /// </summary>
    private int _index;

    public ConverterUiTour(Window window, ChromeText chrome, IReadOnlyList<Step> steps, Action onCompleted)
    {
        _window = window;
        _chrome = chrome;
        _steps = steps;
        _onCompleted = onCompleted;
    }

    public void Start()
    {
        // Returns when already running or when there are no steps, since ShowStep(0) would index
        // an empty list.
        if (_overlay is not null || _steps.Count == 0) return;
        // Before Loaded, the adorner layer may not exist yet, so starting waits for the Loaded
        // event, which calls Start again.
        if (!_window.IsLoaded)
        {
            _window.Loaded += StartWhenLoaded;
            return;
        }
        // Without UIElement content or an adorner layer above it, the tour does not start and the
        // completion callback is never called.
        if (_window.Content is not UIElement root || AdornerLayer.GetAdornerLayer(root) is not { } layer) return;
        _overlay = new Overlay(root);
        layer.Add(_overlay);
        _window.SizeChanged += OnWindowSizeChanged;
        ShowStep(0);
    }

    private void StartWhenLoaded(object sender, RoutedEventArgs e)
    {
        // Unhooks itself first so a later Loaded does not start the tour again.
        _window.Loaded -= StartWhenLoaded;
        Start();
    }

    /// <summary>
    /// Target positions move with the window size, so the cut-outs are measured again.
    /// </summary>
    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => Refresh();

    public void Dispose()
    {
        // Can run more than once: removing handlers that are not attached does nothing, and
        // _overlay is null after the first run.
        _window.Loaded -= StartWhenLoaded;
        _window.SizeChanged -= OnWindowSizeChanged;
        if (_overlay is not null)
            AdornerLayer.GetAdornerLayer(_overlay.AdornedElement)?.Remove(_overlay);
        _overlay = null;
    }

    private void Finish()
    {
        Dispose();
        _onCompleted();
    }

    /// <summary>
    /// Rebuilds the whole card on each call rather than updating the previous one.
    /// </summary>
    private void ShowStep(int index)
    {
        if (_overlay is null) return;
        _index = index;
        var step = _steps[index];
        var last = index == _steps.Count - 1;

        var card = new StackPanel();
        string counter;
        // A StepFormat with bad placeholders throws, and the fallback then shows e.g. "2 / 5" for
        // the second of five steps.
        try { counter = string.Format(_chrome.StepFormat, index + 1, _steps.Count); }
        catch (FormatException) { counter = $"{index + 1} / {_steps.Count}"; }
        card.Children.Add(MakeText(counter, 12, "TextMutedBrush"));
        var title = MakeText(step.Title, 17, "TextPrimaryBrush");
        title.FontWeight = FontWeights.SemiBold;
        title.Margin = new Thickness(0, 4, 0, 6);
        card.Children.Add(title);
        card.Children.Add(MakeText(step.Body, 13, "TextSecondaryBrush"));
        if (step.ShowDestinationGraphic)
        {
            var graphic = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var (picture, label) in new[]
                     {
                         ("\U0001F4C4 \u2192 \U0001F4C4\U0001F4C4", _chrome.GraphicKeepBoth),
                         ("\U0001F4C4 \u2192 \U0001F4C4", _chrome.GraphicReplace),
                         ("\U0001F4C1 \u2192 \U0001F4C1", _chrome.GraphicKeepFolders),
                     })
            {
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var pic = MakeText(picture, 14, "AccentBrush");
                pic.Width = 90;
                row.Children.Add(pic);
                row.Children.Add(MakeText(label, 13, "TextPrimaryBrush"));
                graphic.Children.Add(row);
            }
            card.Children.Add(graphic);
        }

        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        var skip = MakeButton(_chrome.Skip, Finish);
        // The last step hides Skip, since Done ends the tour the same way.
        skip.Visibility = last ? Visibility.Collapsed : Visibility.Visible;
        buttons.Children.Add(skip);
        // On the last step the button reads Done and finishes; otherwise it moves one step on from
        // _index.
        var next = MakeButton(last ? _chrome.Done : _chrome.Next, () => { if (last) Finish(); else ShowStep(_index + 1); });
        next.IsDefault = true;
        // With LastChildFill off, Next docks at the far right, Back, added after it, lands to its
        // left, and Skip stays at the left edge.
        DockPanel.SetDock(next, Dock.Right);
        buttons.Children.Add(next);
        if (index > 0)
        {
            var back = MakeButton(_chrome.Back, () => ShowStep(_index - 1));
            DockPanel.SetDock(back, Dock.Right);
            buttons.Children.Add(back);
        }
        card.Children.Add(buttons);

        _overlay.SetCard(card, step.PlaceAbove);
        step.Targets.FirstOrDefault()?.BringIntoView();
        // Targets are measured once the layout has settled after BringIntoView.
        _window.Dispatcher.InvokeAsync(Refresh, DispatcherPriority.Loaded);
        // Focus together with IsDefault lets Enter advance the tour.
        next.Focus();
    }

    private void Refresh()
    {
        if (_overlay is null) return;
        var root = _overlay.AdornedElement;
        var holes = new List<Rect>();
        foreach (var target in _steps[_index].Targets)
        {
            // Hidden targets and ones outside the adorned root are skipped, because
            // TransformToAncestor throws when root is not an ancestor.
            if (!target.IsVisible || !root.IsAncestorOf(target)) continue;
            var rect = target.TransformToAncestor(root).TransformBounds(new Rect(target.RenderSize));
            // Inflates by 6 px on every side so the ring and cut-out leave a margin; a 100x30
            // control becomes a 112x42 hole.
            rect.Inflate(6, 6);
            holes.Add(rect);
        }
        _overlay.SetHoles(holes);
    }

    private static TextBlock MakeText(string text, double size, string brushKey)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap };
        block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return block;
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 72, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Dims the window except the current targets, rings them, and holds the card.</summary>
    private sealed class Overlay : Adorner
    {
        /// <summary>
        /// Alpha 140 of 255 leaves the window partly visible beneath the dimming.
        /// </summary>
        private static readonly Brush Dim = Freeze(new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)));
        private readonly Border _card = new() { Width = 380, Padding = new Thickness(16), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(2) };
        private List<Rect> _holes = new();
        private bool _above;

        public Overlay(UIElement root) : base(root)
        {
            _card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            _card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            // The card is the adorner's only visual child, registered here so it takes part in
            // layout, rendering and input.
            AddVisualChild(_card);
        }

        private static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }

        public void SetCard(UIElement content, bool above)
        {
            _card.Child = content;
            _above = above;
            InvalidateMeasure();
        }

        public void SetHoles(List<Rect> holes)
        {
            _holes = holes;
            InvalidateArrange();
            InvalidateVisual();
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _card;

        protected override Size MeasureOverride(Size constraint)
        {
            // The card is measured at its fixed 380 width with unbounded height, so its
            // DesiredSize height fits its text; the overlay itself claims the whole adorned area.
            _card.Measure(new Size(_card.Width, double.PositiveInfinity));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var area = AdornedElement.RenderSize;
            var size = _card.DesiredSize;
            Point at;
            if (_holes.Count == 0)
            {
                at = new Point((area.Width - size.Width) / 2, (area.Height - size.Height) / 2);
            }
            else
            {
                // The card is placed against the box that encloses all holes.
                var union = _holes.Aggregate((a, b) => Rect.Union(a, b));
                var below = union.Bottom + 12;
                var over = union.Top - size.Height - 12;
                // With PlaceAbove, the card goes 12 px above the box if that stays at or below the
                // top edge, else below; otherwise it goes below if it fits, else above. E.g. box
                // top 300 and card height 200 give over = 88, so an above placement fits.
                var y = _above ? (over >= 0 ? over : below) : (below + size.Height <= area.Height ? below : over);
                at = new Point(union.Left + (union.Width - size.Width) / 2, y);
            }
            // Keeps a 12 px margin from the edges. Math.Max stops Clamp's maximum from falling
            // under its minimum when the card is wider than the area minus margins, which would
            // make Clamp throw.
            at.X = Math.Clamp(at.X, 12, Math.Max(12, area.Width - size.Width - 12));
            at.Y = Math.Clamp(at.Y, 12, Math.Max(12, area.Height - size.Height - 12));
            _card.Arrange(new Rect(at, size));
            return finalSize;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Each hole is cut out with 6 px rounded corners, matching the ring drawn over it.
            Geometry dim = new RectangleGeometry(new Rect(AdornedElement.RenderSize));
            foreach (var hole in _holes)
                dim = Geometry.Combine(dim, new RectangleGeometry(hole, 6, 6), GeometryCombineMode.Exclude, null);
            dc.DrawGeometry(Dim, null, dim);
            // AccentBrush is looked up on each render; without that resource, only the dim layer
            // is drawn.
            if (TryFindResource("AccentBrush") is Brush accent)
            {
                var pen = new Pen(accent, 2);
                foreach (var hole in _holes)
                    dc.DrawRoundedRectangle(null, pen, hole, 6, 6);
            }
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using PmdConverter.Purchasing;
using WorksConverter.App;

namespace PmdConverter.Preview.Views;

/// <summary>Shows a finished batch and offers every action the app handed over, purchase offers included.</summary>
public sealed class ConversionCompleteWindow : Window
{
    private readonly ConversionCompleteHostActions _actions;
    private readonly StackPanel _offers = new();
    private readonly Border _offersCard;
    private bool _offersHidden;

    public ConversionCompleteWindow(ConversionCompleteSummary summary, ConversionCompleteHostActions actions)
    {
        _actions = actions;
        DialogSetup.Apply(this, "Conversion complete", 520);

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(LibraryUi.Text(summary.FailureCount > 0 ? "Conversion finished with errors" : "Conversion complete", size: 20, bold: true));
        panel.Children.Add(LibraryUi.Text(SummaryText(summary)));
        if (!string.IsNullOrWhiteSpace(summary.OutputFolder))
            panel.Children.Add(LibraryUi.Text(summary.OutputFolder, "TextMutedBrush", 12));

        var buttons = new List<UIElement>();
        void Add(string text, Action? action)
        {
            if (action != null)
                buttons.Add(LibraryUi.Button(text, action));
        }
        // With outputs beside their sources there is no one output folder, and the host's action would do nothing.
        Add("Open output folder", string.IsNullOrWhiteSpace(summary.OutputFolder) ? null : actions.ViewOutputFolder);
        Add("Save PDF report", actions.SavePdfReport);
        Add("Save CSV", actions.SaveCsv);
        Add("View log", actions.ViewLog);
        Add("Leave a review", actions.LeaveReview);
        var actionRow = LibraryUi.Buttons(buttons.ToArray());
        actionRow.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(actionRow);

        _offersCard = new Border
        {
            Child = _offers,
            Padding = new Thickness(14),
            Margin = new Thickness(0, 12, 0, 0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        _offersCard.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        _offersCard.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        panel.Children.Add(_offersCard);
        RefreshOffers();

        var close = LibraryUi.Button("Close", Close, accent: true);
        close.IsDefault = true;
        close.IsCancel = true;
        panel.Children.Add(LibraryUi.Buttons(close));
        Content = panel;
    }

    private static string SummaryText(ConversionCompleteSummary s)
    {
        var lines = new List<string> { $"{s.SuccessCount:N0} of {s.TotalCount:N0} file(s) converted" };
        if (s.FailureCount > 0)
            lines.Add($"{s.FailureCount:N0} failed");
        if (s.SkippedCount > 0)
            lines.Add($"{s.SkippedCount:N0} skipped");
        lines.Add($"Time: {s.Elapsed:hh\\:mm\\:ss}");
        lines.Add($"Size: {Size(s.InputBytes)} → {Size(s.OutputBytes)}");
        return string.Join("\n", lines);
    }

    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB"
    };

    /// <summary>Rebuilds the offers from the app's current entitlements (after a purchase or key, say).</summary>
    private void RefreshOffers()
    {
        _offers.Children.Clear();
        var a = _actions;
        var ctas = a.GetPurchaseCtas?.Invoke() ?? new PurchaseCtaState
        {
            ShowStandard = a.BuyStandardLicenseAsync != null,
            ShowPlus = a.BuyPlusAsync != null,
            StandardButtonText = a.StandardBuyButtonText,
            PlusPriceDisplay = a.PlusPriceDisplay,
            TrialBannerText = a.TrialBannerText
        };
        var showStandard = ctas.ShowStandard && a.BuyStandardLicenseAsync != null;
        var showPlus = ctas.ShowPlus && a.BuyPlusAsync != null;
        if ((!showStandard && !showPlus) || _offersHidden || a.HideUnentitledLibraryMarketing?.Invoke() == true)
        {
            _offersCard.Visibility = Visibility.Collapsed;
            return;
        }
        _offersCard.Visibility = Visibility.Visible;

        var banner = ctas.TrialBannerText ?? a.TrialBannerText;
        if (!string.IsNullOrWhiteSpace(banner))
            _offers.Children.Add(LibraryUi.Text(banner));
        if (showPlus)
            _offers.Children.Add(LibraryUi.Text(
                $"Plus adds the Conversion Library: every converted file searchable by its text ({ctas.PlusPriceDisplay ?? a.PlusPriceDisplay}).",
                "TextSecondaryBrush", 12));

        var buttons = new List<UIElement>();
        if (showStandard)
            buttons.Add(LibraryUi.Button(ctas.StandardButtonText ?? a.StandardBuyButtonText ?? "Buy License",
                () => Buy(a.BuyStandardLicenseAsync!), accent: true));
        if (showPlus)
            buttons.Add(LibraryUi.Button(ctas.PlusButtonText ?? "Get Plus", () => Buy(a.BuyPlusAsync!), accent: !showStandard));
        // Without the licence the key entered is a licence key; with it, the key is for Plus.
        Action? enterKey = showStandard
            ? (a.EnterStandardLicenseKey is { } enterStandard ? () => { enterStandard(this); RefreshOffers(); } : null)
            : (a.EnterPlusKey is { } enterPlus ? () => { enterPlus(this); RefreshOffers(); } : null);
        if (enterKey != null)
            buttons.Add(LibraryUi.Button(ctas.EnterKeyButtonText ?? "Enter key", enterKey));
        if (!string.IsNullOrWhiteSpace(a.PlusMarketingUrl))
            buttons.Add(LibraryUi.Button("Learn about Plus", () => LibraryUi.OpenWithShell(this, Title, a.PlusMarketingUrl)));
        if (!string.IsNullOrWhiteSpace(a.PlusPromoVideoPath))
            buttons.Add(LibraryUi.Button("Watch the Plus video", () => LibraryUi.OpenWithShell(this, Title, a.PlusPromoVideoPath)));
        if (a.HideOffers != null && a.ShowHideOffersButton?.Invoke() == true)
            buttons.Add(LibraryUi.Button("Hide offers", () => { a.HideOffers(); _offersHidden = true; RefreshOffers(); }));
        var row = LibraryUi.Buttons(buttons.ToArray());
        row.HorizontalAlignment = HorizontalAlignment.Left;
        _offers.Children.Add(row);
    }

    private async void Buy(Func<Window, Task<bool>> buy)
    {
        try
        {
            await buy(this).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LibraryMessageDialog.ShowInfo(this, "Purchase", "Could not open checkout.\n\n" + ex.Message);
        }
        RefreshOffers();
    }
}

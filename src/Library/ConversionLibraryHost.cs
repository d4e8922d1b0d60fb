using System.Windows;
using PmdConverter.Preview.Views;
using PmdConverter.Purchasing;
using WorksConverter.App;

namespace PmdConverter.Preview;

/// <summary>What the app hands the completion window: each action given is offered, a null one is not.</summary>
public sealed class ConversionCompleteHostActions
{
    public Action? ViewOutputFolder { get; init; }
    public Action? SavePdfReport { get; init; }
    public Action? SaveCsv { get; init; }
    public Action? ViewLog { get; init; }
    public Action? LeaveReview { get; init; }
    public string? PlusMarketingUrl { get; init; }
    public string? PlusPromoVideoPath { get; init; }
    public string? PlusPriceDisplay { get; init; }
    public string? TrialBannerText { get; init; }
    public string? StandardBuyButtonText { get; init; }
    /// <summary>Each returns whether the entitlement is now held.</summary>
    public Func<Window, Task<bool>>? BuyPlusAsync { get; init; }
    public Func<Window, Task<bool>>? BuyStandardLicenseAsync { get; init; }
    public Func<Window, bool>? EnterPlusKey { get; init; }
    public Action<Window>? EnterStandardLicenseKey { get; init; }
    public Func<PurchaseCtaState>? GetPurchaseCtas { get; init; }
    public Func<bool>? HideUnentitledLibraryMarketing { get; init; }
    public Func<bool>? ShowHideOffersButton { get; init; }
    public Action? HideOffers { get; init; }
}

/// <summary>The app's door to the Conversion Library kept under the per-user data folder.</summary>
public static class ConversionLibraryHost
{
    internal static ConversionLibrary Library
    {
        get
        {
            App.EnsurePreviewConfigured();
            return PreviewBootstrap.Library!;
        }
    }

    public static IReadOnlyList<RecentLibrary> GetRecentLibraries(int max) => Library.GetRecent(max);

    public static void RemoveRecentLibrary(string folder) => Library.RemoveRecent(folder);

    public static void ClearRecentLibrary() => Library.ClearRecent();

    public static SearchTrialStatus GetSearchTrialStatus() => Library.GetSearchTrialStatus();

    public static void RememberConversionBatch(ConversionCompleteSummary summary) => Library.RememberBatch(summary);

    public static bool? ShowCompletion(Window owner, ConversionCompleteSummary summary, ConversionCompleteHostActions actions) =>
        new ConversionCompleteWindow(summary, actions) { Owner = owner }.ShowDialog();
}

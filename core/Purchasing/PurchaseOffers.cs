using System.Globalization;
using System.Text.RegularExpressions;

namespace PmdConverter.Purchasing;

/// <summary>The prices the purchase buttons and banners show.</summary>
public sealed class PurchaseOptions
{
    public string? LicensePriceDisplay { get; init; } = PurchaseOffers.DefaultLicensePrice;
    public string? PlusAddonPriceDisplay { get; init; } = PurchaseOffers.DefaultPlusAddonPrice;
    public string? PlusBundlePriceDisplay { get; init; } = PurchaseOffers.DefaultPlusBundlePrice;
}

public static class PurchaseBootstrap
{
    /// <summary>This build has no remote price list, so these are the built-in prices.</summary>
    public static PurchaseOptions Options { get; } = new();
}

public static class RemotePricing
{
    private static readonly Regex PricePattern = new(@"^(\D*?)(\d+)(?:([.,])(\d{1,2}))?(\D*)$");

    /// <summary>
    /// Shows a bundle price with two decimals, keeping its currency sign and separator ("$69.9" gives
    /// "$69.90"); anything that is not a positive price gives the fallback.
    /// </summary>
    public static string NormalizePlusBundleDisplayPrice(string? price, string fallback)
    {
        var m = PricePattern.Match(price?.Trim() ?? "");
        if (!m.Success)
            return fallback;
        var fraction = m.Groups[4].Value.PadRight(2, '0');
        if (!decimal.TryParse(m.Groups[2].Value + "." + fraction, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return fallback;
        var separator = m.Groups[3].Success ? m.Groups[3].Value : ".";
        return m.Groups[1].Value + m.Groups[2].Value + separator + fraction + m.Groups[5].Value;
    }
}

/// <summary>What the completion window offers to buy, and with which texts.</summary>
public sealed class PurchaseCtaState
{
    public bool ShowStandard { get; init; }
    public bool ShowPlus { get; init; }
    public string? StandardButtonText { get; init; }
    public string? PlusButtonText { get; init; }
    public string? PlusPriceDisplay { get; init; }
    public string? TrialBannerText { get; init; }
    public string? EnterKeyButtonText { get; init; }
}

/// <summary>Products, prices and button texts; the purchase flow shows these.</summary>
public static class PurchaseOffers
{
    public const string DefaultLicensePrice = "$39.95";
    public const string DefaultPlusAddonPrice = "$29.95";
    public const string DefaultPlusBundlePrice = "$69.90";

    public const string StandardProduct = "standard";
    public const string PlusAddonProduct = "plus-addon";
    public const string PlusBundleProduct = "plus-bundle";

    public static string LicensePrice => OrDefault(PurchaseBootstrap.Options.LicensePriceDisplay, DefaultLicensePrice);

    public static string UpgradeButtonText => $"Buy License ({LicensePrice})";

    /// <summary>A licence holder adds Plus on its own; anyone else gets the licence and Plus together.</summary>
    public static string PlusPrice(bool standardEntitled) => standardEntitled
        ? OrDefault(PurchaseBootstrap.Options.PlusAddonPriceDisplay, DefaultPlusAddonPrice)
        : RemotePricing.NormalizePlusBundleDisplayPrice(PurchaseBootstrap.Options.PlusBundlePriceDisplay, DefaultPlusBundlePrice);

    public static string PlusButtonText(bool standardEntitled) => standardEntitled
        ? $"Add Plus ({PlusPrice(true)})"
        : $"Get License + Plus ({PlusPrice(false)})";

    public static string PlusProduct(bool standardEntitled) => standardEntitled ? PlusAddonProduct : PlusBundleProduct;

    private static string OrDefault(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}

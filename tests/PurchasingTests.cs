/*
 * Checks the purchase button texts, prices and products, and how a bundle price from the server is
 * normalised for display.
 */
using PmdConverter.Purchasing;

namespace WorksConverter.Tests;

public class PurchasingTests
{
    [Fact]
    public void Offers_follow_the_standard_entitlement()
    {
        Assert.Equal("Buy License ($39.95)", PurchaseOffers.UpgradeButtonText);

        // With false the offer is the license-plus-Plus bundle; with true it is the Plus add-on
        // alone.
        Assert.Equal("$69.90", PurchaseOffers.PlusPrice(false));
        Assert.Equal("Get License + Plus ($69.90)", PurchaseOffers.PlusButtonText(false));
        Assert.Equal(PurchaseOffers.PlusBundleProduct, PurchaseOffers.PlusProduct(false));

        Assert.Equal("$29.95", PurchaseOffers.PlusPrice(true));
        Assert.Equal("Add Plus ($29.95)", PurchaseOffers.PlusButtonText(true));
        Assert.Equal(PurchaseOffers.PlusAddonProduct, PurchaseOffers.PlusProduct(true));
    }

    /// <summary>
    /// A valid price keeps its currency text and position, is trimmed and gets two decimals, so
    /// "69,5" becomes "69,50"; an empty, non-numeric or zero price falls back to the default given,
    /// and so does one written with a thousands separator.
    /// </summary>
    [Theory]
    [InlineData("$69.9", "$69.90")]
    [InlineData(" 69,5 € ", "69,50 €")]
    [InlineData("USD 70", "USD 70.00")]
    [InlineData("", "$1.00")]
    [InlineData("free", "$1.00")]
    [InlineData("$0.00", "$1.00")]
    [InlineData("$1,299.00", "$1.00")]
    public void Bundle_prices_are_shown_with_two_decimals_or_fall_back(string price, string expected)
    {
        Assert.Equal(expected, RemotePricing.NormalizePlusBundleDisplayPrice(price, "$1.00"));
    }
}

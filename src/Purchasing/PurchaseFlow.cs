using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using PmdConverter.Preview.Views;
using WpdConverter.Core.Services;

namespace PmdConverter.Purchasing;

/// <summary>
/// The purchase buttons' texts and the checkouts they open. Checkout is the services site's page in
/// the browser (or the Microsoft Store in a Store install); nothing here grants an entitlement.
/// </summary>
public static class PurchaseFlow
{
    public static string UpgradeButtonTextWithPrice => PurchaseOffers.UpgradeButtonText;

    public static string PlusUpgradeButtonTextForEntitlement(bool standardEntitled) => PurchaseOffers.PlusButtonText(standardEntitled);

    public static string PlusPriceDisplayForEntitlement(bool standardEntitled) => PurchaseOffers.PlusPrice(standardEntitled);

    public static string PlusProductForEntitlement(bool standardEntitled) => PurchaseOffers.PlusProduct(standardEntitled);

    /// <summary>Puts the price on the buy button. This product has no checklist bonus, so that flag adds nothing.</summary>
    public static Task ApplyPurchaseUiAsync(Button buyButton, Button keyButton, bool addWgmChecklistBonus)
    {
        buyButton.Content = UpgradeButtonTextWithPrice;
        buyButton.ToolTip = "Opens checkout for a license: unlimited conversions";
        keyButton.ToolTip = "Enter the license key you received after buying";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Buys the licence: through the Store when preferStore is set and storePurchase answers (null means
    /// no Store here), otherwise on the web checkout.
    /// </summary>
    public static async Task StartUpgradeAsync(Window owner, Func<Window, Task<bool?>> storePurchase, bool preferStore)
    {
        if (preferStore && await storePurchase(owner).ConfigureAwait(true) is bool paid)
        {
            if (!paid)
                LibraryMessageDialog.ShowInfo(owner, "Purchase", "The Microsoft Store did not complete the purchase.");
            return;
        }
        OpenCheckout(owner, PurchaseOffers.StandardProduct);
    }

    public static Task StartPlusPurchaseAsync(Window owner, string product)
    {
        OpenCheckout(owner, product);
        return Task.CompletedTask;
    }

    private static void OpenCheckout(Window owner, string product)
    {
        var url = ServiceEndpoints.BaseUrl.TrimEnd('/') + "/checkout?product=" + Uri.EscapeDataString(product);
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        LibraryMessageDialog.ShowInfo(owner, "Checkout",
            "The checkout page is open in your browser. Once you have your key, enter it with the Enter key button.");
    }
}

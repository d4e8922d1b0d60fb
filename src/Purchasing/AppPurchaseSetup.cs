using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using PmdConverter.Purchasing;
using WorksConverter.App.Store;
using WpdConverter.Core.Licensing;

namespace WorksConverter.App.Purchasing;

/// <summary>Whether the purchase offers on the main window and completion window may be collapsed.</summary>
public static class PurchaseChromeSettings
{
    /// <summary>An expired trial keeps its offers on screen; other unentitled users may collapse them.</summary>
    public static bool CanCollapse => App.LicenseManager.GetStatus().State != LicenseState.Expired;

    public static bool IsCollapsed
    {
        get => Settings.Default.TrialNoticeCollapsed;
        set
        {
            Settings.Default.TrialNoticeCollapsed = value;
            Settings.Default.Save();
        }
    }

    public static bool ShouldHideUnentitledMarketing => IsCollapsed && CanCollapse;
}

public static class AppPurchaseSetup
{
    private const int AppModelErrorNoPackage = 15700;

    /// <summary>
    /// Buys the licence through the Microsoft Store when the app was installed from it (it runs with a
    /// package identity): returns whether the Store reports it paid, or null when this is no Store
    /// install, so the web checkout is used instead.
    /// </summary>
    public static async Task<bool?> RunStorePurchaseAsync(Window owner)
    {
        if (!IsStoreInstall())
            return null;
        var status = await StoreStub.RequestPurchaseAsync(new WindowInteropHelper(owner).Handle, PurchaseOffers.StandardProduct)
            .ConfigureAwait(true);
        return status is StorePurchaseStatus.Succeeded or StorePurchaseStatus.AlreadyPurchased;
    }

    private static bool IsStoreInstall()
    {
        try
        {
            var length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);
}

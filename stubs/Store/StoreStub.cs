// Stand-in for the Windows Store purchase API (Windows.Services.Store.StoreContext.RequestPurchaseAsync,
// with the owner window it would be initialised with). Nothing can be bought through it: every request
// answers NotPurchased.
namespace WorksConverter.App.Store;

public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

public static class StoreStub
{
    public static Task<StorePurchaseStatus> RequestPurchaseAsync(IntPtr ownerWindow, string storeId) =>
        Task.FromResult(StorePurchaseStatus.NotPurchased);
}

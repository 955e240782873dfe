// Stand-in for the Windows SDK projection's Microsoft Store billing, built into the tests of
// StoreBridge.cs in place of the real projection (the app itself is built against the real one).
// The Microsoft Store can't be had here. This stand-in answers unpaid: no package identity, no
// add-on licence, no products, so no purchase goes through. Only a test's own call sets a
// package identity, a licence, a product with its purchase result, or a query error.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal static Package? Identity;

        // Like the real one, it throws when the process has no package identity.
        public static Package Current => Identity ?? throw new InvalidOperationException("The process has no package identity.");

        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
    }
}

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased, NetworkError, ServerError }

    public sealed class StoreContext
    {
        // What the Store holds for this user and app, keyed by Store ID: empty unless a test sets it.
        internal static readonly Dictionary<string, StoreLicense> AddOnLicenses = new();
        internal static readonly Dictionary<string, StoreProduct> Products = new();
        internal static Exception? QueryError;

        public static StoreContext GetDefault() => new();

        public Task<StoreAppLicense> GetAppLicenseAsync() => Task.FromResult(new StoreAppLicense(AddOnLicenses));

        public Task<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds) =>
            Task.FromResult(new StoreProductQueryResult(QueryError, Products));
    }

    public sealed class StoreAppLicense(IReadOnlyDictionary<string, StoreLicense> addOnLicenses)
    {
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; } = addOnLicenses;
    }

    public sealed class StoreLicense
    {
        public bool IsActive { get; init; }
        public string InAppOfferToken { get; init; } = "";
        public DateTimeOffset ExpirationDate { get; init; }
    }

    public sealed class StoreProductQueryResult(Exception? extendedError, IReadOnlyDictionary<string, StoreProduct> products)
    {
        public Exception? ExtendedError { get; } = extendedError;
        public IReadOnlyDictionary<string, StoreProduct> Products { get; } = products;
    }

    public sealed class StoreProduct
    {
        public string InAppOfferToken { get; init; } = "";
        // The answer of the purchase dialog: the user closes it unless a test says otherwise.
        internal StorePurchaseStatus PurchaseStatus { get; init; } = StorePurchaseStatus.NotPurchased;

        public Task<StorePurchaseResult> RequestPurchaseAsync() => Task.FromResult(new StorePurchaseResult(PurchaseStatus));
    }

    public sealed class StorePurchaseResult(StorePurchaseStatus status)
    {
        public StorePurchaseStatus Status { get; } = status;
    }
}

namespace WinRT.Interop
{
    public static class InitializeWithWindow
    {
        // The real one binds the Store's dialogs to their owner window; there are no dialogs here.
        public static void Initialize(object target, nint hwnd)
        {
        }
    }
}

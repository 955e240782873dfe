using System;
using System.Linq;
using System.Threading.Tasks;

namespace DalviNor;

// AgentDock's Microsoft Store billing for the Store build. It reads the
// user's add-on licenses to find an active Pro plan and opens the native
// purchase dialog.
//
// Store add-ons (Durable):
//   pro_month
//   pro_year
//
// The WinRT Store APIs need package identity. Without it this class fails
// soft: the license reports the app as not packaged, and a purchase returns
// a message telling the user to install from the Microsoft Store.
internal sealed class StoreBridge
{
    public record License(string type, bool packaged, bool active, string sku, string expires);

    private static readonly string[] Skus = ["pro_month", "pro_year"];
    private readonly nint _hwnd;
    private Windows.Services.Store.StoreContext? _ctx;

    public StoreBridge(nint hwnd)
    {
        _hwnd = hwnd;
        // Evaluated once; Packaged never changes for this instance.
        Packaged = IsPackaged();
    }

    public bool Packaged { get; }

    private static bool IsPackaged()
    {
        try
        {
            // Package.Current throws if there is no package identity.
            return Windows.ApplicationModel.Package.Current?.Id != null;
        }
        catch { return false; }
    }

    private Windows.Services.Store.StoreContext Ctx()
    {
        if (_ctx == null)
        {
            _ctx = Windows.Services.Store.StoreContext.GetDefault();
            // The owner window is bound only on first creation, so every later dialog reuses that
            // binding.
            WinRT.Interop.InitializeWithWindow.Initialize(_ctx, _hwnd);  // dialogs need an owner window
        }
        return _ctx;
    }

    // App-license snapshot: the first active add-on license for a known SKU
    // counts as Pro. Expiration dates outside a sane range are reported as "".
    public async Task<License> CheckAsync()
    {
        if (!Packaged)
            return new License("storeLicense", false, false, "", "");
        try
        {
            var lic = await Ctx().GetAppLicenseAsync();
            foreach (var kv in lic.AddOnLicenses)
            {
                var a = kv.Value;
                // The first matching active licence wins; with both plans active, dictionary order
                // decides which SKU is reported.
                if (!a.IsActive || !Skus.Contains(a.InAppOfferToken)) continue;
                // Year 2000 or 9000 itself also yields "". A valid date becomes a UTC round-trip
                // string, e.g. "2025-03-01T00:00:00.0000000Z".
                var expires = (a.ExpirationDate.Year > 2000 && a.ExpirationDate.Year < 9000)
                    ? a.ExpirationDate.UtcDateTime.ToString("o") : "";
                return new License("storeLicense", true, true, a.InAppOfferToken, expires);
            }
        }
        catch { /* a failing Store probe reports no active plan */ }
        // Packaged but no active known plan, or the probe failed; active stays false either way.
        return new License("storeLicense", true, false, "", "");
    }

    // The native purchase dialog. Returns (ok, user-facing error) — a cancel
    // is (false, "") so the caller can tell an abandoned checkout apart from
    // a real error and stay quiet about it.
    public async Task<(bool ok, string error)> BuyAsync(string sku)
    {
        if (!Packaged) return (false, "Get AgentDock from the Microsoft Store to buy Pro here, or buy it on shop.example.");
        // Checked before any Store call, so an unknown SKU never reaches the network.
        if (!Skus.Contains(sku)) return (false, "Unknown plan.");
        try
        {
            var q = await Ctx().GetAssociatedStoreProductsAsync(new[] { "Durable" });
            // Any extended error aborts the purchase, even if some products came back.
            if (q.ExtendedError != null) return (false, "Could not reach the Microsoft Store. Check your connection.");
            var product = q.Products.Values.FirstOrDefault(p => p.InAppOfferToken == sku);
            if (product == null) return (false, "This plan isn't in the Store yet. Try again later.");
            var result = await product.RequestPurchaseAsync();
            switch (result.Status)
            {
                case Windows.Services.Store.StorePurchaseStatus.Succeeded:
                // A repeat purchase counts as success, so the caller unlocks Pro instead of
                // showing an error.
                case Windows.Services.Store.StorePurchaseStatus.AlreadyPurchased:
                    return (true, "");
                case Windows.Services.Store.StorePurchaseStatus.NotPurchased:
                    return (false, "");
                case Windows.Services.Store.StorePurchaseStatus.NetworkError:
                    return (false, "The Store couldn't connect. Try again.");
                default:
                    return (false, "The Store couldn't finish the purchase. Try again.");
            }
        }
        catch (Exception ex) { return (false, "The Store couldn't open: " + ex.Message); }
    }
}

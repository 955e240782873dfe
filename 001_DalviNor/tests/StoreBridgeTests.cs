using System;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Xunit;

namespace DalviNor;

// StoreBridge as MainWindow drives it, against the Store stand-in, which each test sets up.
public class StoreBridgeTests
{
    public StoreBridgeTests()
    {
        Package.Identity = null;
        StoreContext.AddOnLicenses.Clear();
        StoreContext.Products.Clear();
        StoreContext.QueryError = null;
    }

    /// <summary>
    /// Gives the bridge a package identity, which makes it behave as an app installed from the
    /// Store; the identity has to be set before the add-ons are queried.
    /// </summary>
    private static StoreBridge Packaged()
    {
        Package.Identity = new Package();
        return new StoreBridge(0x1234);
    }

    [Fact]
    public async Task PlanCheckOutsideTheStoreReportsNotPackaged()
    {
        // Outside the Store, both flags are false and the plan and expiry are empty.
        Assert.Equal(new StoreBridge.License("storeLicense", false, false, "", ""), await new StoreBridge(0x1234).CheckAsync());
    }

    [Fact]
    public async Task PlanCheckReportsTheActivePlanWithItsExpiry()
    {
        StoreContext.AddOnLicenses["9P1"] = new StoreLicense { IsActive = true, InAppOfferToken = "pro_year", ExpirationDate = new DateTimeOffset(2027, 3, 1, 0, 0, 0, TimeSpan.Zero) };
        // The expiry comes back as an ISO 8601 round-trip string in UTC, with seven fractional
        // digits and a trailing Z.
        Assert.Equal(new StoreBridge.License("storeLicense", true, true, "pro_year", "2027-03-01T00:00:00.0000000Z"), await Packaged().CheckAsync());
    }

    [Fact]
    public async Task PlanCheckGivesNoExpiryForADateOutsideTheSaneRange()
    {
        StoreContext.AddOnLicenses["9P1"] = new StoreLicense { IsActive = true, InAppOfferToken = "pro_month", ExpirationDate = DateTimeOffset.MaxValue };
        // DateTimeOffset.MaxValue counts as no real expiry, so the plan is reported with an empty
        // expiry string.
        Assert.Equal(new StoreBridge.License("storeLicense", true, true, "pro_month", ""), await Packaged().CheckAsync());
    }

    [Fact]
    public async Task PlanCheckSkipsInactiveAndUnknownAddOns()
    {
        StoreContext.AddOnLicenses["9P1"] = new StoreLicense { IsActive = false, InAppOfferToken = "pro_year" };
        StoreContext.AddOnLicenses["9P2"] = new StoreLicense { IsActive = true, InAppOfferToken = "theme_pack" };
        // 9P1 is skipped because it is inactive, and 9P2 because theme_pack is not a plan, so the
        // result is packaged with no active plan.
        Assert.Equal(new StoreBridge.License("storeLicense", true, false, "", ""), await Packaged().CheckAsync());
    }

    [Fact]
    public async Task BuyingOutsideTheStoreSendsTheUserToTheStore()
    {
        var (ok, error) = await new StoreBridge(0x1234).BuyAsync("pro_month");
        Assert.False(ok);
        Assert.StartsWith("Get AgentDock from the Microsoft Store", error);
    }

    [Fact]
    public async Task BuyingAPlanThroughTheStore()
    {
        StoreContext.Products["9P1"] = new StoreProduct { InAppOfferToken = "pro_month", PurchaseStatus = StorePurchaseStatus.Succeeded };
        Assert.Equal((true, ""), await Packaged().BuyAsync("pro_month"));
    }

    [Fact]
    public async Task BuyingIsRefusedWithoutAMatchingPlan()
    {
        var bridge = Packaged();
        StoreContext.Products["9P1"] = new StoreProduct { InAppOfferToken = "pro_month", PurchaseStatus = StorePurchaseStatus.Succeeded };
        // The Store lists only pro_month, so asking for pro_year gets the "not in the Store yet"
        // answer rather than "Unknown plan".
        Assert.Equal((false, "This plan isn't in the Store yet. Try again later."), await bridge.BuyAsync("pro_year"));
        // An unknown plan is refused before the Store is asked, or its error would show.
        StoreContext.QueryError = new Exception("offline");
        Assert.Equal((false, "Unknown plan."), await bridge.BuyAsync("pro_lifetime"));
        Assert.Equal((false, "Could not reach the Microsoft Store. Check your connection."), await bridge.BuyAsync("pro_month"));
    }

    [Theory]
    [InlineData(StorePurchaseStatus.AlreadyPurchased, true, "")]
    [InlineData(StorePurchaseStatus.NotPurchased, false, "")]
    [InlineData(StorePurchaseStatus.NetworkError, false, "The Store couldn't connect. Try again.")]
    [InlineData(StorePurchaseStatus.ServerError, false, "The Store couldn't finish the purchase. Try again.")]
    public async Task EachPurchaseStatusGetsItsAnswer(StorePurchaseStatus status, bool ok, string error)
    {
        // AlreadyPurchased counts as success, and NotPurchased fails with an empty error message.
        StoreContext.Products["9P1"] = new StoreProduct { InAppOfferToken = "pro_year", PurchaseStatus = status };
        Assert.Equal((ok, error), await Packaged().BuyAsync("pro_year"));
    }
}

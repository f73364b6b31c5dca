using Newtonsoft.Json.Linq;
using Xunit;

namespace FortniteLauncher.Tests;

// The item shop's catalogue and purchases.
[Collection("Launcher")]
public class ShopTests
{
    static JToken Offer(JObject Shop, string Id) =>
        Shop["featured"].Concat(Shop["daily"]).Single(O => (string)O["offerId"] == Id);

    [Fact]
    public async Task TheCatalogueShowsTheBalanceAndWhatIsOwned()
    {
        JObject Shop = await DorvirexApi.GetLauncherShop("jonesy@dorvirex.test", "battlebus");

        Assert.Equal("Success", (string)Shop["status"]);
        Assert.True((int)Shop["vbucks"] > 0);
        Assert.Equal(2, Shop["featured"].Count());
        Assert.True((bool)Offer(Shop, "glider.umbrella")["owned"]);
        Assert.False((bool)Offer(Shop, "bundle.raven")["owned"]);
        Assert.Equal(2, (int)Offer(Shop, "bundle.raven")["itemCount"]);
        Assert.Equal("Invalid", (string)(await DorvirexApi.GetLauncherShop("jonesy@dorvirex.test", "wrong"))["status"]);
    }

    [Fact]
    public async Task APurchaseLowersTheBalanceAndOwnsTheOffer()
    {
        const string Email = "ramirez@dorvirex.test", Password = "supplydrop";
        int Before = (int)(await DorvirexApi.GetLauncherShop(Email, Password))["vbucks"];

        JObject Purchase = await DorvirexApi.PurchaseShopItem(Email, Password, "outfit.drift");
        JObject After = await DorvirexApi.GetLauncherShop(Email, Password);

        Assert.Equal("Success", (string)Purchase["status"]);
        Assert.Equal(Before - 1500, (int)Purchase["vbucks"]);
        Assert.Equal(Before - 1500, (int)After["vbucks"]);
        Assert.True((bool)Offer(After, "outfit.drift")["owned"]);
        Assert.Equal("AlreadyOwned", (string)(await DorvirexApi.PurchaseShopItem(Email, Password, "outfit.drift"))["status"]);
    }

    [Fact]
    public async Task APurchaseBeyondTheBalanceIsRefused()
    {
        JObject Purchase = await DorvirexApi.PurchaseShopItem("raven@dorvirex.test", "nevermore", "emote.floss");

        Assert.Equal("InsufficientFunds", (string)Purchase["status"]);
        Assert.Equal(0, (int)Purchase["vbucks"]);
        Assert.Null(await DorvirexApi.PurchaseShopItem("raven@dorvirex.test", "nevermore", " "));
    }
}

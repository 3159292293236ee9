/*
 * Tests IGDB metadata, regional offers and price history, promotions and affiliate store links,
 * all through services from the shared StandIn fixture. Tests pass a name such as us, br or links
 * to Services. The offers test saves a region first, and prices are then read for that region.
 */
using Dalsavan.Application.Backend;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Pricing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Metadata;

[Collection("Environment")]
public sealed class PriceTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Igdb_metadata_comes_through_the_backend()
    {
        var igdb = standIn.Services().GetRequiredService<IIgdbMetadataService>();
        var cancel = TestContext.Current.CancellationToken;

        // The metadata comes back tagged IGDB as its source. An unknown title throws
        // BackendApiException rather than returning empty metadata.
        var metadata = await igdb.GetAsync("Hades", 2020, cancel);

        Assert.Equal(("Hades", "IGDB"), (metadata.Title, metadata.MetadataSource));
        await Assert.ThrowsAsync<BackendApiException>(() => igdb.GetAsync("Jogo Inexistente", null, cancel));
    }

    [Fact]
    public async Task Offers_and_history_are_those_of_the_saved_region()
    {
        var services = standIn.Services("us");
        var cancel = TestContext.Current.CancellationToken;
        // Saves the US region with an empty dictionary before the price services are used, so
        // offers and history are those of the US.
        await services.GetRequiredService<IRegionSettingsStore>().SaveAsync(new RegionSettings("US", new Dictionary<string, string>()), cancel);
        var prices = services.GetRequiredService<IGamePriceService>();
        var history = services.GetRequiredService<IPriceHistoryService>();

        // Exactly one offer comes back, a Steam price of 7.49 USD.
        var offer = Assert.Single(await prices.GetOffersAsync(StandIn.Game("Hollow Knight"), cancel));
        var low = await history.GetAsync(StandIn.Game("The Witcher 3: Wild Hunt"), cancel);

        Assert.Equal(("steam", 7.49m, "USD"), (offer.StoreId, offer.Price, offer.Currency));
        // The historical low is 7.99 at GOG. An unknown title gives no offers and an empty history
        // instead of an error.
        Assert.Equal((7.99m, "GOG"), (low.HistoricalLow!.Value, low.HistoricalLowShop));
        Assert.Empty(await prices.GetOffersAsync(StandIn.Game("Jogo Inexistente"), cancel));
        Assert.Empty((await history.GetAsync(StandIn.Game("Jogo Inexistente"), cancel)).Points);
    }

    [Fact]
    public async Task Promotions_gather_discounted_offers_from_every_provider()
    {
        var promotions = standIn.Services("br").GetRequiredService<IPromotionService>();
        var progress = new Recorder();
        var games = new[] { StandIn.Game("Hades"), StandIn.Game("Stardew Valley"), StandIn.Game("Jogo Inexistente") };

        var result = await promotions.GetPromotionsAsync(games, progress, TestContext.Current.CancellationToken);

        // The backend's Hades on Steam is confirmed; the demo's are not. Hades on Steam at full
        // price (demo) and the undiscounted backend offers are left out.
        var verified = Assert.Single(result.Verified);
        // Only the backend's discounted Hades offer on Steam, at 36.79, counts as verified.
        Assert.Equal(("Hades", "steam", 36.79m), (verified.Game.Title, verified.Offer.StoreId, verified.Offer.Price));
        // Unverified deals are sorted here because their order is not checked.
        Assert.Equal(["Hades epic", "Stardew Valley gog"], result.Unverified.Select(deal => $"{deal.Game.Title} {deal.Offer.StoreId}").Order());
        // Progress ends at 2 processed of 2 total, although three games were passed in.
        Assert.Equal((2, 2), (progress.Last!.Processed, progress.Last.Total));
    }

    [Fact]
    public async Task Store_link_carries_the_backend_affiliate_program()
    {
        var services = standIn.Services("links");
        var cancel = TestContext.Current.CancellationToken;
        var game = StandIn.Game("The Witcher 3: Wild Hunt");
        var offers = await services.GetRequiredService<IGamePriceService>().GetOffersAsync(game, cancel);
        var resolver = services.GetRequiredService<IStoreLinkResolver>();

        var gog = offers.Single(offer => offer.StoreId == "gog");
        var steam = offers.Single(offer => offer.StoreId == "steam");

        // The GOG link gets the backend's affiliate parameter appended, and the Steam URL comes
        // back unchanged. An offer with no URL resolves to null.
        Assert.Equal(gog.Url + "?pp=dalsavan", await resolver.ResolveAsync(game, gog, cancel));
        Assert.Equal(steam.Url, await resolver.ResolveAsync(game, steam, cancel));
        Assert.Null(await resolver.ResolveAsync(game, gog with { Url = null }, cancel));
    }

    private sealed class Recorder : IProgress<PromotionProgress>
    {
        /// <summary>
        /// Keeps only the latest report, so after the call it holds the final count.
        /// </summary>
        public PromotionProgress? Last { get; private set; }

        public void Report(PromotionProgress value) => Last = value;
    }
}

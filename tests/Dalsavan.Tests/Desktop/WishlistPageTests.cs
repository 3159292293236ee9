/*
 * Tests the wishlist page view models over a PagesHost. Most tests replace the price service with
 * one fixed offer at 50.00 in BRL (FixedPrice). OpenAsync saves one item to the repository and
 * loads the page, so each test starts with exactly one card. The assertions cover the card labels,
 * the saved repository rows, the notifications the host collects, and the wishlist the backend
 * returns. The last test instead uses the host's Refuse hook to fail uploads for one sync pass.
 */
using Avalonia.Headless.XUnit;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Shell;
using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Wishlist;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Wishlist;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Desktop;

/// <summary>
/// Shares the non-parallel collection because each PagesHost changes process-wide variables.
/// </summary>
[Collection("Environment")]
public sealed class WishlistPageTests
{
    /// <summary>
    /// The target is in USD while the fixed offer is in BRL, so a freshly opened card reports the
    /// currency mismatch instead of a distance.
    /// </summary>
    private static readonly WishlistItem Hades = new() { GameId = "game_hades", Title = "Hades", TargetPrice = 30m, TargetCurrency = "USD" };

    [AvaloniaFact]
    public async Task A_target_is_reached_remaining_or_in_another_currency_and_a_bad_one_is_refused()
    {
        await using var host = await PagesHost.StartAsync(FixedPrice);
        var (page, card) = await OpenAsync(host, Hades);
        Assert.Equal("R$ 50,00", card.PriceLabel);
        Assert.Equal("Moeda da oferta (BRL) difere da do alvo (USD)", card.TargetStatusLabel);
        var changed = new List<string?>();
        // Records every property the card announces, to check that a refresh tells bindings about
        // the discount.
        card.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        await page.RefreshPricesCommand.ExecuteAsync(null);
        Assert.Contains(nameof(card.IsDiscounted), changed);

        // The new target is compared in the offer's currency: 50 against 40 leaves 10 to go.
        card.TargetPriceText = "40,00";
        await page.SaveTargetAsync(card);
        Assert.Equal(("Faltam R$ 10,00", false), (card.TargetStatusLabel, card.IsTargetReached));

        // Text that doesn't parse only sets the hint; the repository keeps the last valid target
        // of 40.
        card.TargetPriceText = "quarenta";
        await page.SaveTargetAsync(card);
        Assert.Equal("Digite um preço válido, por exemplo 49,90.", card.TargetStatusLabel);
        Assert.Equal(40m, (await host.Get<IWishlistRepository>().GetAllAsync()).Single().TargetPrice);

        // A target equal to the price already counts as reached.
        card.TargetPriceText = "50";
        await page.SaveTargetAsync(card);
        Assert.Equal(("Preço-alvo atingido", true), (card.TargetStatusLabel, card.IsTargetReached));
    }

    [AvaloniaFact]
    public async Task The_monitor_notifies_a_reached_target_once_not_at_every_refresh()
    {
        await using var host = await PagesHost.StartAsync(FixedPrice);
        var (page, card) = await OpenAsync(host, Hades);
        // A target of 55 is above the price of 50, so it is reached from the save on.
        card.TargetPriceText = "55";
        await page.SaveTargetAsync(card);
        await page.RefreshPricesCommand.ExecuteAsync(null);
        await page.RefreshPricesCommand.ExecuteAsync(null);

        // Across the save and two refreshes, exactly one notification is shown.
        Assert.Equal("Preço-alvo atingido: Hades está por R$ 50,00 na Steam.", Assert.Single(host.Notifications));
        var saved = (await host.Get<IWishlistRepository>().GetAllAsync()).Single();
        // The saved price and target record what was last notified; these are the values the
        // monitor keeps to avoid notifying again.
        Assert.Equal((50m, 55m), (saved.LastNotifiedPrice, saved.LastNotifiedTarget));
    }

    [AvaloniaFact]
    public async Task A_removed_game_moves_to_the_removed_list_and_online_and_comes_back_on_restore()
    {
        await using var host = await PagesHost.StartAsync(FixedPrice);
        var (page, card) = await OpenAsync(host, Hades);
        var backend = host.Get<IBackendAccountService>();
        // Adding and loading already put the item on the backend.
        Assert.Contains(await backend.GetWishlistAsync(), item => item.GameKey == "game_hades");

        // Removing empties the page and the backend but keeps the item in the removed list;
        // restoring puts it back in both.
        await page.RemoveAsync(card);
        Assert.Empty(page.Items);
        Assert.Empty(await backend.GetWishlistAsync());
        await Assert.Single(page.IgnoredItems).RestoreCommand.ExecuteAsync(null);

        Assert.Equal("Hades", Assert.Single(page.Items).Title);
        Assert.Empty(page.IgnoredItems);
        Assert.Contains(await backend.GetWishlistAsync(), item => item.GameKey == "game_hades");
    }

    [AvaloniaFact]
    public async Task Importing_the_Steam_wishlist_adds_only_the_games_not_yet_listed()
    {
        // The Steam link flow opens a URL. This service fetches it over HTTP instead of opening a
        // browser, so the flow completes against the stub server.
        await using var host = await PagesHost.StartAsync(services => services.AddSingleton<IExternalLinkService, Browser>());
        await host.Get<SteamLinkService>().LinkAsync();
        var (page, _) = await OpenAsync(host, new WishlistItem { GameId = "game_celeste", Title = "Celeste" });

        // Only one of the stub's Steam wishlist games is new, so the first import adds one; the
        // second finds nothing new.
        await page.ImportSteamCommand.ExecuteAsync(null);
        Assert.Equal("Jogos novos importados da Steam: 1.", page.ImportStatusText);
        await page.ImportSteamCommand.ExecuteAsync(null);

        Assert.Equal("Jogos novos importados da Steam: 0.", page.ImportStatusText);
        // Sorted before comparing, since the page order isn't what this test checks.
        Assert.Equal(["Celeste", "Cyberpunk 2077"], page.Items.Select(item => item.Title).Order());
    }

    [AvaloniaFact]
    public async Task The_start_sync_drops_locally_a_game_removed_online_not_one_it_failed_to_upload()
    {
        await using var host = await PagesHost.StartAsync();
        var backend = host.Get<IBackendAccountService>();
        await host.Get<IWishlistRepository>().AddAsync(Hades);
        // Uploads fail in the first pass, so the item is local but not online. That first sync
        // must keep it, the case named in the test.
        host.Refuse = request => request.Method == "PUT";
        await host.Get<WishlistBackendSyncService>().SyncAllAsync();
        host.Refuse = null;
        // With uploads allowed again, the second pass puts the item online; it is then deleted on
        // the backend only.
        await host.Get<WishlistBackendSyncService>().SyncAllAsync();
        Assert.Contains(await backend.GetWishlistAsync(), item => item.GameKey == Hades.GameId);
        await backend.DeleteWishlistItemAsync(Hades.GameId);

        var page = host.Page<WishlistViewModel>();
        // Loading the page syncs, and the item once uploaded but now gone online is dropped
        // locally as well.
        await page.LoadAsync();

        Assert.True(page.IsEmpty);
        Assert.Empty(await host.Get<IWishlistRepository>().GetAllAsync());
    }

    /// <summary>
    /// Every game gets the same single offer, whatever is asked.
    /// </summary>
    private static void FixedPrice(IServiceCollection services) =>
        services.AddSingleton<IGamePriceService>(new Prices(new StoreOffer("steam", 50m, 100m, "BRL")));

    private static async Task<(WishlistViewModel Page, WishlistCardViewModel Card)> OpenAsync(PagesHost host, WishlistItem item)
    {
        await host.Get<IWishlistRepository>().AddAsync(item);
        var page = host.Page<WishlistViewModel>();
        await page.LoadAsync();
        return (page, Assert.Single(page.Items));
    }

    private sealed class Prices(StoreOffer offer) : IGamePriceService
    {
        public Task<IReadOnlyList<StoreOffer>> GetOffersAsync(Game game, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<StoreOffer>>([offer]);
    }

    /// <summary>Opens links as a browser would: fetches them.</summary>
    internal sealed class Browser : IExternalLinkService
    {
        /// <summary>
        /// Reports success only for a success status; OpenFolderAsync reports true without doing
        /// anything.
        /// </summary>
        public async Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default)
        {
            using var http = new HttpClient();
            return (await http.GetAsync(url, cancellationToken)).IsSuccessStatusCode;
        }

        public Task<bool> OpenFolderAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(true);
    }
}

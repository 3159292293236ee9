/*
 * Drives three desktop pages through a PagesHost in Avalonia's headless test runner: the Deals
 * page's sorting, store filter and saved choices; a Discover release card opening a catalog-only
 * game page; and a download that was active at exit coming back paused and then resuming to the
 * end. Each test builds its own host and disposes it when done, and the "Environment" collection
 * keeps these tests from running beside others that change process environment variables.
 */
using Avalonia.Headless.XUnit;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Deals;
using Dalsavan.Desktop.ViewModels.Discover;
using Dalsavan.Desktop.ViewModels.Downloads;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Dalsavan.Infrastructure.Platform;
using Xunit;

namespace Dalsavan.Tests.Desktop;

[Collection("Environment")]
public sealed class DealsDiscoverDownloadsTests
{
    [AvaloniaFact]
    public async Task Deals_of_the_library_are_sorted_and_filtered_by_store_and_both_choices_kept()
    {
        await using var host = await PagesHost.StartAsync();
        await host.Get<IRegionSettingsStore>().SaveAsync(new RegionSettings("BR", new Dictionary<string, string>()));
        // The same executable file is added under three titles, so the library holds three games
        // before the deals are loaded.
        var executable = Path.Combine(host.Root, "jogo.sh");
        File.WriteAllText(executable, "#!/bin/sh\n");
        foreach (var title in new[] { "The Witcher 3: Wild Hunt", "Celeste", "Hades" })
        {
            await host.Get<ILocalGameLibrary>().AddAsync(executable, title);
        }

        await host.Shell.RefreshAsync();
        var page = host.Page<DealsViewModel>();
        await page.LoadAsync();
        // Choosing the "price" sort orders the deals by ascending price; the two 25.99 offers tie.
        page.SelectedSortOption = page.SortOptions.Single(option => option.Key == "price");

        // The simulated (demo) offers carry no source, so they are the unverified ones.
        Assert.Equal([9.19m, 14.69m, 25.99m, 25.99m, 28.49m, 36.79m], page.Deals.Select(deal => deal.Offer.Price));
        Assert.Equal(["epic", "epic"], page.Deals.Where(deal => deal.IsUnverified).Select(deal => deal.Offer.StoreId));
        Assert.DoesNotContain(page.Deals, deal => deal.IsDemo);
        // Deselecting every store except gog leaves only The Witcher 3's GOG offer.
        foreach (var store in page.StoreOptions.Where(store => store.Key != "gog"))
        {
            store.IsSelected = false;
        }

        Assert.Equal(("The Witcher 3: Wild Hunt", "gog"), (Assert.Single(page.Deals).Title, page.Deals[0].Offer.StoreId));
        // A new UiSettingsStore reads the settings back, so changing the sort and the store
        // selection alone must have saved both; the test never saves them itself.
        var saved = new UiSettingsStore();
        Assert.Equal("price", saved.DealsSort);
        Assert.Equal(["gog"], saved.DealsStores!);
    }

    [AvaloniaFact]
    public async Task A_release_card_opens_its_game_page_as_a_catalog_entry()
    {
        await using var host = await PagesHost.StartAsync();
        await host.Shell.RefreshAsync();
        var page = host.Page<DiscoverViewModel>();
        await page.LoadAsync();
        // One LoadMore on the first section exhausts it, so HasMore turns false.
        var recent = page.Sections[0];
        await recent.LoadMoreCommand.ExecuteAsync(null);
        Assert.False(recent.HasMore);

        recent.Cards.Single(card => card.Title == "Hades").OpenCommand.Execute(null);

        var game = Assert.IsType<GameDetailsViewModel>(host.Shell.CurrentPage);
        // Nothing was added to this host's library, so the opened page is marked catalog-only.
        Assert.Equal(("Hades", true), (game.Title, game.IsCatalogOnly));
        Assert.Contains(page.Sections[1].Cards, card => card.Title == "Hades II");
    }

    [AvaloniaFact]
    public async Task A_download_interrupted_by_an_exit_comes_back_paused_and_resumes_to_the_end()
    {
        // The callback saves a download record in the "active" state at 40 per cent, as a run that
        // stopped in the middle of a download would leave it.
        await using var host = await PagesHost.StartAsync(_ => new DownloadStore().Save(
        [
            new DownloadRecord("game_celeste", "Celeste", "celeste", "Epic Games Store", "epic", "Salt", "",
                Path.Combine(AppDataPaths.Root, "games"), "active", "Baixando", 40, DateTimeOffset.UtcNow)
        ]));
        var epic = host.Get<IEnumerable<IProviderAccountConnector>>().Single(connector => connector.ProviderId == "epic");
        // The record's store is epic, and the test connects the Epic account before it resumes the
        // download.
        Assert.True((await epic.CompleteConnectAsync("codigo-epic")).Success);
        var download = Assert.Single(host.Page<DownloadsViewModel>().Items);
        // The record comes back paused rather than active: Resume is shown, Cancel is hidden and
        // progress stays at 40.
        Assert.Equal((true, true, false, 40d), (download.IsPaused, download.ShowResume, download.ShowCancel, download.Progress));

        await download.ResumeCommand.ExecuteAsync(null);

        await download.Completion;
        Assert.Equal((true, 100d), (download.IsCompleted, download.Progress));
        // Once the download finishes its record is dropped, so the saved download list is empty.
        Assert.Empty(new DownloadStore().Load());
        // The shell refreshes the library on its own once the resumed download finishes.
        for (var wait = 0; wait < 100 && host.Shell.Snapshot is null; wait++)
        {
            await Task.Delay(100);
        }

        Assert.True(host.Shell.Snapshot?.Games.Single(game => game.Title == "Celeste").IsInstalled);
    }
}

using Avalonia.Headless.XUnit;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Services;
using Dalsavan.Domain.Catalog;
using Xunit;

namespace Dalsavan.Tests.Desktop;

[Collection("Environment")]
public sealed class GamePageTests
{
    private static string Text(string key) => LocalizationService.Instance.Get(key);

    [AvaloniaFact]
    public async Task Opening_a_game_enriches_it_into_the_overlay_and_fills_the_page()
    {
        await using var setup = await GamePageSetup.StartAsync();
        var game = GamePageSetup.EpicGame("Hollow Knight", "Hollow");
        Game? opened = null;
        // The callback stores the game the page asks to open, so the Similar Games card can be
        // checked below.
        var page = setup.Open(game, related => opened = related);

        await page.LoadAsync();

        var metadata = setup.Get<IGameMetadataOverlay>().Get(game.Id);
        // EpicGame set the source to "Provider", so an IGDB source with HLTB hours in the overlay
        // shows that loading enriched the game and stored the result.
        Assert.Equal("IGDB", metadata.MetadataSource);
        Assert.NotNull(metadata.HltbMainHours);
        Assert.Equal("Team Cherry", page.DeveloperLabel);
        Assert.NotEqual("—", page.HltbMainLabel);
        Assert.StartsWith("Trilhe seu próprio caminho", page.Summary);
        // The description shown is the pt-BR one, and the page reports that language.
        Assert.Equal("pt-BR", page.SummaryLanguage);
        Assert.Equal(3, page.Screenshots.Count);
        Assert.NotEmpty(page.Videos);
        Assert.True(page.HasOffers);
        // The best offer must be the cheapest of all the listed offers.
        Assert.Equal(page.Offers.Min(offer => offer.Offer.Price), page.BestOffer!.Offer.Price);
        Assert.True(page.HasPriceHistory);
        page.SimilarGames.Single(related => related.Title == "Celeste").OpenCommand.Execute(null);
        Assert.Equal(GameIdentity.CreateId("Celeste"), opened?.Id);
    }

    [AvaloniaTheory]
    [InlineData("Jogo Sem Ofertas", false, "Common.NoOffers")]
    [InlineData("Hollow Knight", true, "Game.OffersOffline")]
    public async Task Offers_show_searching_then_none_or_offline(string title, bool backendDown, string statusKey)
    {
        await using var setup = await GamePageSetup.StartAsync();
        if (backendDown)
            await setup.StopServerAsync();
        var page = setup.Open(GamePageSetup.EpicGame(title, "Hollow"));
        // Before LoadAsync the status already reads as searching.
        Assert.Equal(Text("Deals.StatusSearching"), page.OfferStatusMessage);

        await page.LoadAsync();

        Assert.Equal(Text(statusKey), page.OfferStatusMessage);
        Assert.False(page.HasOffers);
        // In both cases the lowest-price text falls back to the no-offer message.
        Assert.Equal(Text("Common.NoOfferAvailable"), page.LowestPriceDisplay);
    }

    [AvaloniaFact]
    public async Task An_offer_opens_its_store_link_through_the_affiliate_program()
    {
        await using var setup = await GamePageSetup.StartAsync();
        var page = setup.Open(GamePageSetup.EpicGame("The Witcher 3: Wild Hunt", "Witcher"));
        await page.LoadAsync();

        await page.Offers.Single(offer => offer.Offer.StoreId == "gog").AddToCartCommand.ExecuteAsync(null);

        // Exactly one link is opened: a gog.com address that carries the pp=dalsavan parameter.
        var link = Assert.Single(setup.OpenedLinks);
        Assert.StartsWith("https://www.gog.com/", link);
        Assert.Contains("pp=dalsavan", link);
    }

    [AvaloniaFact]
    public async Task The_historical_low_becomes_the_wishlist_target()
    {
        await using var setup = await GamePageSetup.StartAsync();
        var game = GamePageSetup.EpicGame("Hades", "Min");
        var page = setup.Open(game);
        await page.LoadAsync();

        // The command adds the game to the wishlist with the historical low as its target price.
        // The check formats that target with two decimals in the current culture and looks for it
        // in HistoricalLowDisplay.
        await page.UseHistoryTargetCommand.ExecuteAsync(null);

        var item = Assert.Single(await setup.Get<IWishlistRepository>().GetAllAsync());
        Assert.Equal(game.Id, item.GameId);
        Assert.NotNull(item.TargetPrice);
        Assert.Contains(item.TargetPrice!.Value.ToString("0.00", LocalizationService.Instance.Culture), page.HistoricalLowDisplay);
        Assert.True(page.IsInWishlist);
    }

    [AvaloniaFact]
    public async Task Install_runs_as_a_download_to_completion()
    {
        await using var setup = await GamePageSetup.StartAsync();
        await setup.SignInToEpicAsync();
        var page = setup.Open(GamePageSetup.EpicGame("Celeste", "Salt"));

        // The command returns only when the whole download is over: one completed download, the
        // page installed, the picked folder kept as Epic's install base path, and the file written
        // under InstallFolder/Celeste.
        await page.InstallCommand.ExecuteAsync(null);

        var download = Assert.Single(setup.Get<DownloadCenter>().Items);
        Assert.True(download.IsCompleted, download.Status);
        Assert.True(page.IsInstalled);
        Assert.False(page.CanInstall);
        Assert.Null(page.ActiveInstall);
        Assert.Equal(setup.InstallFolder, setup.Get<UiSettingsStore>().GetInstallBasePath("epic"));
        Assert.True(File.Exists(Path.Combine(setup.InstallFolder, "Celeste", "celeste")));
    }

    [AvaloniaFact]
    public async Task A_cancelled_install_leaves_the_game_installable()
    {
        await using var setup = await GamePageSetup.StartAsync();
        await setup.SignInToEpicAsync();
        var page = setup.Open(GamePageSetup.EpicGame("Hades", "Min"));

        // The install is started without awaiting it, and the loop waits in 20 ms steps until
        // progress is above zero, so the cancel hits a download that is already running.
        var install = page.InstallCommand.ExecuteAsync(null);
        while (page.InstallProgress <= 0)
            await Task.Delay(20);
        Assert.True(page.CancelInstallCommand.CanExecute(null));
        page.CancelInstallCommand.Execute(null);
        await install;

        var download = Assert.Single(setup.Get<DownloadCenter>().Items);
        // A cancelled download is neither completed, active nor paused, and its status shows the
        // cancelled text.
        Assert.False(download.IsCompleted || download.IsActive || download.IsPaused);
        Assert.Equal(Text("Game.InstallCanceled"), download.Status);
        Assert.False(page.IsInstalled);
        Assert.True(page.CanInstall);
        Assert.Null(page.ActiveInstall);
    }

    [AvaloniaFact]
    public async Task Uninstall_waits_for_confirmation()
    {
        await using var setup = await GamePageSetup.StartAsync();
        await setup.SignInToEpicAsync();
        // The game is installed straight through GameInstallService, and the page is opened with
        // installed set to true, so it starts out installed.
        var installed = await setup.Get<GameInstallService>()
            .InstallAsync(GamePageSetup.EpicGame("Celeste", "Salt"), null, default, setup.InstallFolder);
        Assert.True(installed.Success, installed.Error);
        var page = setup.Open(GamePageSetup.EpicGame("Celeste", "Salt", installed: true));

        // Confirm stays disabled until an uninstall is requested, and cancelling the request
        // disables it again; only the second request followed by confirm removes the game.
        Assert.False(page.ConfirmUninstallCommand.CanExecute(null));
        page.RequestUninstallCommand.Execute(null);
        page.CancelUninstallCommand.Execute(null);
        Assert.False(page.ConfirmUninstallCommand.CanExecute(null));
        Assert.True(page.IsInstalled);
        page.RequestUninstallCommand.Execute(null);
        await page.ConfirmUninstallCommand.ExecuteAsync(null);

        Assert.False(page.IsInstalled);
        Assert.True(page.CanInstall);
        // Uninstalling also deletes the install directory.
        Assert.False(Directory.Exists(installed.InstallPath));
    }

    [AvaloniaFact]
    public async Task A_link_note_is_saved_opened_and_deleted_through_the_backend()
    {
        await using var setup = await GamePageSetup.StartAsync();
        var game = GamePageSetup.EpicGame("Hades", "Min");
        var page = setup.Open(game);
        await page.LoadAsync();
        var backend = setup.Get<IBackendAccountService>();

        page.OpenNoteEditorCommand.Execute(null);
        // Saving with no content only sets the empty-note status.
        await page.SaveNoteCommand.ExecuteAsync(null);
        Assert.Equal(Text("Game.NoteEmpty"), page.NoteStatus);
        page.SelectedNoteKind = "Link";
        page.NoteContent = "https://example.com/guia-hades";
        await page.SaveNoteCommand.ExecuteAsync(null);

        var note = Assert.Single(page.Notes);
        Assert.True(note.IsLink);
        Assert.False(page.IsNoteEditorVisible);
        // The backend keeps the note under the game's Id, the same key used to list and delete it.
        Assert.Single(await backend.GetGameNotesAsync(game.Id));
        await page.OpenNoteLinkAsync(note);
        // Opening a link note passes its URL to the link service unchanged.
        Assert.Equal(["https://example.com/guia-hades"], setup.OpenedLinks);

        // Deleting removes the note both from the page and from the backend.
        await page.DeleteNoteCommand.ExecuteAsync(note);
        Assert.Empty(page.Notes);
        Assert.Empty(await backend.GetGameNotesAsync(game.Id));
    }
}

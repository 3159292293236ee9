/*
 * Each xUnit test gets a fresh instance. InitializeAsync starts the stub server on a free port,
 * points the data folder and host URLs at it and builds the program's services through
 * App.BuildServices; DisposeAsync tears these down. Most tests take MainViewModel from those
 * services and replace its snapshot with games built here (Shell). They then open the Library page
 * through navigation and await its load (ShowLibrary) before asserting. One plain test drives
 * Program's single-instance check from two threads.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Dalsavan.Desktop.ViewModels.Library;
using Dalsavan.Desktop.ViewModels.Wishlist;
using Dalsavan.Desktop.Views;
using Dalsavan.Desktop.Views.Library;
using Dalsavan.Domain.Catalog;
using Dalsavan.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Desktop;

/// <summary>
/// The shell and the Library page through the view models the program builds (App's services,
/// MainViewModel, pages made by it), with the stand-in server behind the backend settings.
/// </summary>
[Collection("Environment")]
public sealed class ShellTests : IAsyncLifetime
{
    /// <summary>
    /// One temporary folder per test holds both the stub's data ("stub") and the app's ("app"), and
    /// is deleted on dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dalsavan-shell-").FullName;
    private WebApplication _stub = null!;
    private ServiceProvider _services = null!;

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the system pick a free port, so the real address can only be read from Urls
        // after StartAsync.
        _stub = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(_folder, "stub")]);
        await _stub.StartAsync();
        var url = _stub.Urls.First().TrimEnd('/');
        // These are set before App.BuildServices runs, so the services built from it see the
        // stub's address and this test's folder.
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", Path.Combine(_folder, "app"));
        Environment.SetEnvironmentVariable("DALSAVAN_API_URL", url);
        Environment.SetEnvironmentVariable("DALSAVAN_GOG_URL", url + "/gog");
        Environment.SetEnvironmentVariable("DALSAVAN_STEAM_STORE_URL", url + "/steam-store");
        Environment.SetEnvironmentVariable("DALSAVAN_HLTB_URL", url + "/hltb");
        _services = App.BuildServices();
    }

    public async ValueTask DisposeAsync()
    {
        // Services go first, then the stub, and the folder is deleted last, after both are
        // disposed.
        await _services.DisposeAsync();
        await _stub.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [AvaloniaFact]
    public async Task MainWindowOpensOnTheLibraryPage()
    {
        var viewModel = _services.GetRequiredService<MainViewModel>();
        var window = new MainWindow { DataContext = viewModel };
        // The window is shown before InitializeAsync, so the page's view is created inside a live
        // visual tree.
        window.Show();
        await viewModel.InitializeAsync();

        Assert.IsType<LibraryPageViewModel>(viewModel.CurrentPage);
        Assert.Equal(NavigationKey.Library, viewModel.SelectedNavigationItem?.Key);
        Assert.False(viewModel.IsLoading);
        Assert.NotNull(viewModel.Snapshot);
        // Proves the DataTemplates turned the Library view model into a LibraryPageView inside the
        // window.
        Assert.Contains(window.GetVisualDescendants(), visual => visual is LibraryPageView);
        window.ExitApplication();
    }

    [AvaloniaFact]
    public async Task NavigationSwitchesPagesAndThePressedItemRunsAgain()
    {
        // Games(3) names the games by index, so Snapshot.Games[1] below is "Jogo 01".
        var shell = Shell(Games(3));
        var library = await ShowLibrary(shell);

        shell.SelectedNavigationItem = shell.NavigationItems.Single(item => item.Key == NavigationKey.Wishlist);
        Assert.IsType<WishlistViewModel>(shell.CurrentPage);
        Assert.Equal("Lista de desejos", shell.CurrentPageTitle);

        shell.ActivateNavigation(NavigationKey.Library);
        // Returning to Library reuses the same page object rather than building a new one.
        Assert.Same(library, shell.CurrentPage);
        shell.OpenGame(shell.Snapshot!.Games[1]);
        Assert.IsType<GameDetailsViewModel>(shell.CurrentPage);
        Assert.Equal("Jogo 01", shell.CurrentPageTitle);

        // The selected item pressed again: back from the game page to the same Library page.
        shell.ActivateNavigation(NavigationKey.Library);
        Assert.Same(library, shell.CurrentPage);
        Assert.Equal("Biblioteca", shell.CurrentPageTitle);

        // The lower-case query still finds "Jogo 02", so the search ignores case; with one match
        // the count text is singular.
        shell.SearchText = "jogo 02";
        Assert.Equal(["Jogo 02"], library.InstalledGames.Select(card => card.Title));
        Assert.Equal("1 jogo", library.GameCountText);
    }

    [AvaloniaFact]
    public async Task LibraryFiltersByStoreAndInstallStateAndPages()
    {
        // Of Games(30), indices 0–3 are installed, and the other 26 make up the library list. That
        // list first shows PageSize games, then all 26 after one load-more.
        var library = await ShowLibrary(Shell(Games(30)));

        Assert.Equal(4, library.InstalledGames.Count);
        Assert.Equal(LibraryPageViewModel.PageSize, library.LibraryGames.Count);
        Assert.True(library.ShowLoadMore);
        library.LoadMoreCommand.Execute(null);
        Assert.Equal(26, library.LibraryGames.Count);
        Assert.False(library.ShowLoadMore);

        // GOG holds every third index, 0, 3 … 27, which makes 10 games. Of these, 0 and 3 are
        // installed and the other 8 are in the library list.
        library.StoreOptions.Single(option => option.Key == "gog").IsSelected = true;
        Assert.Equal("GOG", library.SelectedStoreLabel);
        Assert.Equal(["Jogo 00", "Jogo 03"], library.InstalledGames.Select(card => card.Title));
        Assert.Equal(8, library.LibraryGames.Count);
        // The store filter is saved in the shared UiSettingsStore, which is how the next page
        // below picks it up.
        Assert.Equal(["gog"], _services.GetRequiredService<UiSettingsStore>().LibraryStoresV2);

        // The saved filter is read back by the next Library page.
        var next = await ShowLibrary(Shell(Games(30)));
        Assert.True(next.StoreOptions.Single(option => option.Key == "gog").IsSelected);

        // Only installed games: the library list empties and the count covers the two installed
        // GOG games.
        library.OnlyInstalled = true;
        Assert.False(library.HasLibraryGames);
        Assert.Equal("2 jogos", library.GameCountText);

        // Clearing the store filter stores null, not an empty list, and a search with no match
        // gives the empty state.
        library.ClearStoreFilterCommand.Execute(null);
        library.ApplySearch("nada assim");
        Assert.True(library.IsEmpty);
        Assert.Equal("Nenhum jogo encontrado", library.EmptyTitle);
        Assert.Null(_services.GetRequiredService<UiSettingsStore>().LibraryStoresV2);
    }

    /// <summary>
    /// The stand-in's featured slides (a campaign tied to The Witcher 3, an event, a campaign for a
    /// game not owned) come first; the owned games follow by popularity, The Witcher 3 only once.
    /// </summary>
    [AvaloniaFact]
    public async Task FeaturedMergesSlidesWithGamesByPopularityAndCycles()
    {
        // Popularity is asked with the device token, which the shell's account load creates.
        await _services.GetRequiredService<IBackendAccountService>().GetAccountAsync();
        // Only these games carry an IGDB id. The expected order below is the ranking the stub
        // server's popularity answer gives, with the slide-linked game left out of the game
        // entries.
        var library = await ShowLibrary(Shell(
        [
            Game("The Witcher 3: Wild Hunt", 1942),
            Game("Hades", 113112),
            Game("Stardew Valley", 17000),
            Game("Hollow Knight", 14593),
        ]));

        // Stepping forward once per slot brings the carousel back to the first slide, which the
        // next assertion relies on.
        var titles = new List<string>();
        for (var i = 0; i < LibraryPageViewModel.FeaturedSlots; i++)
        {
            titles.Add(library.Featured!.Title);
            library.NextFeaturedCommand.Execute(null);
        }

        Assert.Equal(
            ["The Witcher 3 com 80% de desconto", "Festival de jogos independentes", "Hades II chega em breve", "Stardew Valley", "Hollow Knight"],
            titles);
        Assert.Equal("The Witcher 3 com 80% de desconto", library.Featured!.Title);
        // Going back from the first slide wraps to the last; the direction becomes -1 and the
        // position reads 5 of 5.
        library.PreviousFeaturedCommand.Execute(null);
        Assert.Equal("Hollow Knight", library.Featured.Title);
        Assert.Equal(-1, library.FeaturedDirection);
        Assert.Equal("5 / 5", library.FeaturedPositionText);
    }

    /// <summary>
    /// Five games reveal three slots. Two games reveal only two. Refresh is offered only when the
    /// library has more games than are revealed.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(5, 3)]
    [InlineData(2, 2)]
    public async Task SuggestionRevealsDifferentLibraryGames(int games, int revealed)
    {
        var shell = Shell(Games(games));
        var library = await ShowLibrary(shell);

        await library.SuggestGameCommand.ExecuteAsync(null);

        Assert.True(library.IsSuggestionOpen);
        var shown = library.Suggestions.Where(slot => slot.IsSlotVisible).ToList();
        Assert.Equal(revealed, shown.Count);
        Assert.All(shown, slot => Assert.True(slot.IsRevealed));
        // Visible titles are distinct and all come from the shell's snapshot.
        Assert.Equal(revealed, shown.Select(slot => slot.Title).Distinct().Count());
        Assert.All(shown, slot => Assert.Contains(slot.Title, shell.Snapshot!.Games.Select(game => game.Title)));
        Assert.Equal(games > revealed, library.CanRefreshSuggestions);

        // Opening a suggestion closes the overlay and navigates to that game's details page.
        shown[0].OpenCommand.Execute(null);
        Assert.False(library.IsSuggestionOpen);
        Assert.IsType<GameDetailsViewModel>(shell.CurrentPage);
    }

    [Fact]
    public void SecondStartSignalsTheFirstAndIsRefused()
    {
        // A fresh name per run keeps this check apart from any running instance and from earlier
        // runs.
        var name = "dalsavan-test-" + Guid.NewGuid().ToString("N");
        bool first = false, second = true;
        using var claimed = new ManualResetEventSlim();
        using var end = new ManualResetEventSlim();
        // The first instance's thread keeps running, as the program's main thread does.
        new Thread(() =>
        {
            first = Dalsavan.Desktop.Program.TryBecomeFirstInstance(name);
            claimed.Set();
            end.Wait();
        }).Start();
        // The second attempt starts only after the first thread has made its claim.
        claimed.Wait();

        // The second start runs on its own thread and is joined before the assertions read its
        // result.
        var secondStart = new Thread(() => second = Dalsavan.Desktop.Program.TryBecomeFirstInstance(name));
        secondStart.Start();
        secondStart.Join();

        Assert.True(first);
        Assert.False(second);
        // The refused second start signals the first, waking this handle within five seconds; then
        // the first thread is released.
        Assert.True(Dalsavan.Desktop.Program.SingleInstanceSignal!.WaitOne(TimeSpan.FromSeconds(5)));
        end.Set();
    }

    /// <summary>
    /// Two stores, both with library and launch capabilities. SetSnapshot replaces whatever the
    /// services loaded, so each test controls the exact game list.
    /// </summary>
    private MainViewModel Shell(IReadOnlyList<Game> games)
    {
        var shell = _services.GetRequiredService<MainViewModel>();
        ProviderInfo Store(string id, string name) => new(id, name, "#7C5CFF", false, true, ProviderCapabilities.Library | ProviderCapabilities.Launch);
        shell.SetSnapshot(new LibrarySnapshot([Store("epic", "Epic Games"), Store("gog", "GOG")], games, [], DateTimeOffset.UtcNow));
        return shell;
    }

    /// <summary>
    /// Navigation yields the Library page, and its LoadAsync must complete before its lists are
    /// read.
    /// </summary>
    private static async Task<LibraryPageViewModel> ShowLibrary(MainViewModel shell)
    {
        shell.ActivateNavigation(NavigationKey.Library);
        var library = Assert.IsType<LibraryPageViewModel>(shell.CurrentPage);
        await library.LoadAsync();
        return library;
    }

    /// <summary>"Jogo 00"…: every third game on GOG, the rest on Epic; the first four installed.</summary>
    private static Game[] Games(int count) => Enumerable.Range(0, count)
        .Select(i => Game($"Jogo {i:00}", null, i % 3 == 0 ? "gog" : "epic", i < 4))
        .ToArray();

    /// <summary>
    /// Each game has one ownership on the given store, installed or not. Its metadata carries the
    /// IGDB id that the featured test uses.
    /// </summary>
    private static Game Game(string title, int? igdbId, string store = "epic", bool installed = false) => new()
    {
        Id = GameIdentity.CreateId(title),
        Title = title,
        MatchKey = GameIdentity.CreateKey(title),
        Metadata = new GameMetadata { Title = title, IgdbId = igdbId },
        Ownerships = [new GameOwnership(store, title, installed)],
    };
}

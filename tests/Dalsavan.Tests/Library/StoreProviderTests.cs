/*
 * Drives the Epic and Amazon providers end to end through the services that
 * AddDalsavanInfrastructure registers, with the legendary and nile tools taken from the stubs/bin
 * folder at the front of PATH. Each test gets its own StubToolsEnvironment, whose Dispose restores
 * the environment variables, kills processes started from the data folder and deletes that folder.
 * The Environment collection keeps these tests from running alongside others that change PATH or
 * the data folder. Most tests sign in first, read the library through LibraryService.RefreshAsync,
 * and then install, launch, uninstall or refresh, checking both the returned results and the files
 * left on disk.
 */
using Dalsavan.Application.Library;
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Library;

/// <summary>Epic and Amazon through the real providers and the legendary and nile stand-ins.</summary>
[Collection("Environment")]
public sealed class StoreProviderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test has its own data folder and
    /// service provider.
    /// </summary>
    private readonly StubToolsEnvironment _env = new();

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// Resolved again on every access instead of being held in a field; the registry always comes
    /// from this test's service provider.
    /// </summary>
    private IGameProvider Epic => _env.Get<IGameProviderRegistry>().GetById("epic");

    /// <summary>
    /// Refreshes the whole library and picks the one game with exactly this title; Single throws if
    /// the title is absent or listed twice, so a broken merge fails here.
    /// </summary>
    private async Task<Game> LibraryGameAsync(string title)
        => (await _env.Get<LibraryService>().RefreshAsync()).Games.Single(game => game.Title == title);

    [Fact]
    public async Task Epic_library_is_refused_before_sign_in_and_read_after_it()
    {
        // Before sign-in the provider gives an empty library instead of throwing, and reports
        // itself as not connected.
        Assert.Empty(await Epic.GetLibraryAsync());
        Assert.False(Epic.Info.IsConnected);

        // The connect start only matters here for its sign-in URL. Completion then takes a JSON
        // payload that carries a redirect URL and an authorization code.
        var start = await _env.Connector("epic").BeginConnectAsync();
        Assert.Equal("www.epicgames.com", start.AuthorizationUrl!.Host);
        var result = await _env.Connector("epic").CompleteConnectAsync("{\"redirectUrl\":\"x\",\"authorizationCode\":\"abc123\"}");
        Assert.True(result.Success, result.Error);

        // After connecting, the list holds the soundtrack as well as the games, in the order the
        // provider returns them.
        var games = await Epic.GetLibraryAsync();
        Assert.Equal(["Hollow Knight", "Hollow Knight Soundtrack", "Celeste", "Hades"], games.Select(game => game.Title));
        // The single addon points to its parent by the provider's game id, Hollow, rather than by
        // title.
        Assert.Equal("Hollow", Assert.Single(games, game => game.IsAddon).ParentProviderGameId);
        // The account name becomes known only after connecting.
        Assert.Equal((true, "jogador_epic"), (Epic.Info.IsConnected, Epic.Info.AccountName));
    }

    [Fact]
    public async Task Install_reports_progress_to_100_and_a_paused_install_resumes_to_the_end()
    {
        await _env.SignInAsync();
        var celeste = await LibraryGameAsync("Celeste");
        var install = _env.Get<GameInstallService>();
        // Installs go under a Jogos folder in the data folder. Each game gets its own subfolder,
        // and partial downloads are kept in a .parts folder inside it.
        var basePath = Path.Combine(_env.DataDir, "Jogos");
        // Setting PreservePartial on this shared state before cancelling makes the stop a pause.
        // Without it, as the next test shows, the partial download is dropped.
        var state = new InstallCancellationState();
        using var pause = new CancellationTokenSource();
        // Sink calls the lambda on the reporting thread, so the cancel is raised from inside the
        // progress report as soon as 25% or more is seen.
        var pausing = new Sink<ProviderTaskProgress>(update =>
        {
            if (update.Percent >= 25)
            {
                state.PreservePartial = true;
                pause.Cancel();
            }
        });

        // The pause surfaces as a cancellation exception, not as a failed result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install.InstallAsync(celeste, pausing, pause.Token, basePath, state));
        // The range leaves room for the timing of the 0.05 s stub steps, while requiring that some
        // part files were kept.
        Assert.InRange(Directory.GetFiles(Path.Combine(basePath, "Celeste", ".parts")).Length, 5, 19);

        var updates = new List<ProviderTaskProgress>();
        // The resume uses a fresh state and no token. It relies only on the parts still on disk.
        var result = await install.InstallAsync(celeste, new Sink<ProviderTaskProgress>(updates.Add), default, basePath, new());
        Assert.True(result.Success, result.Error);
        // The first reported percent is already above 25, which shows the install continued from
        // the kept parts instead of restarting at 0.
        Assert.True(updates.First(update => update.Percent is not null).Percent > 25);
        // The final update is 100% of 1200 MiB, that is 1200 × 1024 × 1024 = 1,258,291,200 bytes.
        Assert.Equal((100d, 1200L * 1024 * 1024), (updates[^1].Percent, updates[^1].BytesTotal));
        // The installed executable, named celeste, is inside the InstallPath that the result
        // returns.
        Assert.True(File.Exists(Path.Combine(result.InstallPath!, "celeste")));
        Assert.True((await LibraryGameAsync("Celeste")).IsInstalled);
    }

    [Fact]
    public async Task A_cancelled_install_drops_its_partial_download()
    {
        await _env.SignInAsync();
        var stardew = await LibraryGameAsync("Stardew Valley");
        using var cancel = new CancellationTokenSource();
        var cancelling = new Sink<ProviderTaskProgress>(update =>
        {
            if (update.Percent >= 10)
            {
                cancel.Cancel();
            }
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _env.Get<GameInstallService>().InstallAsync(stardew, cancelling, cancel.Token, _env.DataDir, new()));
        Assert.False(Directory.Exists(Path.Combine(_env.DataDir, "StardewValley")));
    }

    [Fact]
    public async Task Launch_starts_the_installed_game_and_uninstall_removes_it()
    {
        await _env.SignInAsync();
        // No progress sink, no token and no base path, so the service uses its own default install
        // location.
        var installed = await _env.Get<GameInstallService>().InstallAsync(await LibraryGameAsync("Hollow Knight"), null, default);
        Assert.True(installed.Success, installed.Error);
        // Reread after the install so that the ownership carries the install state and path.
        var game = await LibraryGameAsync("Hollow Knight");

        var launched = await _env.Get<GameLaunchService>().LaunchAsync(game);
        Assert.True(launched.Success, launched.Error);
        // The process is matched by name and by having the data folder in its command line. The
        // environment's Dispose kills it later.
        Assert.NotEmpty(_env.GameProcesses("hollowknight"));

        var removed = await _env.Get<GameUninstallService>().UninstallAsync(game);
        Assert.True(removed.Success, removed.Error);
        // The install path comes from the game read before the uninstall; the folder it names must
        // now be gone.
        Assert.False(Directory.Exists(game.Ownerships[0].InstallPath));
        Assert.False((await LibraryGameAsync("Hollow Knight")).IsInstalled);
    }

    [Fact]
    public async Task Snapshot_merges_a_title_owned_on_two_stores_and_is_cached()
    {
        await _env.SignInAsync();
        // A local program that only writes its arguments to args.txt; it adds Meu Jogo through the
        // local provider.
        Assert.True((await _env.Get<ILocalGameLibrary>().AddAsync(_env.WriteProgram("meujogo"), "Meu Jogo")).Success);
        var progress = new List<LibraryLoadProgress>();

        var snapshot = await _env.Get<LibraryService>().RefreshAsync(new Sink<LibraryLoadProgress>(progress.Add));

        // Titles come back sorted, and Hades appears once although both Epic and Amazon own it.
        Assert.Equal(["Celeste", "Hades", "Hollow Knight", "Meu Jogo", "Stardew Valley"], snapshot.Games.Select(game => game.Title));
        var hades = snapshot.Games.Single(game => game.Title == "Hades");
        // The merged game keeps one ownership per store, Epic before Amazon.
        Assert.Equal(["epic", "amazon"], hades.Ownerships.Select(ownership => ownership.ProviderId));
        // Addons are kept out of Games and listed in Addons. They are sorted here because their
        // order is not checked.
        Assert.Equal(["Hollow Knight Soundtrack", "Stardew Valley Soundtrack"], snapshot.Addons.Select(addon => addon.Title).Order());
        // GOG is signed out here and Steam's backend is not running: only Steam warns.
        Assert.All(snapshot.Providers.Where(provider => provider.Id is not ("gog" or "steam")), provider => Assert.True(provider.IsConnected));
        // DALSAVAN_API_URL points at port 1 on loopback, so the Steam read fails the same way on
        // every machine and produces the only warnings.
        Assert.All(snapshot.Warnings!, warning => Assert.StartsWith("Steam:", warning));
        // The last progress report is step 5 of 5 with the finished message.
        Assert.Equal(new LibraryLoadProgress(5, 5, "Biblioteca atualizada"), progress[^1]);

        // LoadCachedAsync reads what RefreshAsync stored: the same ids and ownership counts come
        // back, in the same order.
        var cached = await _env.Get<LibraryService>().LoadCachedAsync();
        Assert.Equal(
            snapshot.Games.Select(game => (game.Id, game.Ownerships.Count)),
            cached!.Games.Select(game => (game.Id, game.Ownerships.Count)));
    }

    [Fact]
    public async Task A_provider_that_fails_is_reported_and_skipped()
    {
        await _env.SignInAsync();
        // Only legendary on PATH: nile is not found.
        var bin = Directory.CreateDirectory(Path.Combine(_env.DataDir, "bin")).FullName;
        File.CreateSymbolicLink(Path.Combine(bin, "legendary"), Path.Combine(StubToolsEnvironment.StubBin, "legendary"));
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _env.OriginalPath);
        // A second provider is built after PATH changed, so its tool lookups see the new PATH. It
        // is disposed at the end of the test, and the environment's Dispose restores PATH.
        using var services = new ServiceCollection().AddDalsavanInfrastructure().BuildServiceProvider();

        // The refresh still completes even though nile cannot be found.
        var snapshot = await services.GetRequiredService<LibraryService>().RefreshAsync();

        // Steam's backend is not running here either.
        Assert.Equal("Amazon Games: nile não encontrado. Instale-o ou informe NILE_PATH.", snapshot.Warnings![0]);
        // The nile warning is the first entry in Warnings. Even so, every provider stays listed in
        // registration order, including the one that failed.
        Assert.Equal(["epic", "amazon", "gog", "steam", "local"], snapshot.Providers.Select(provider => provider.Id));
        // Amazon's library could not be read, so Hades keeps only its Epic ownership.
        Assert.Equal(["epic"], snapshot.Games.Single(game => game.Title == "Hades").Ownerships.Select(ownership => ownership.ProviderId));
    }
}

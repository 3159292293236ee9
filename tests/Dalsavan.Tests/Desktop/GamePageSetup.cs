/*
 * StartAsync starts the stub server on a loopback port the system chooses, with its state under
 * the setup's temporary folder, and points the program's data folder, API address, Steam store and
 * HowLongToBeat addresses at it. It puts the stub tool folder first on PATH and builds the service
 * provider only after every variable is set. Open then builds a GameDetailsViewModel from those
 * services, with the setup serving as both the link service and the folder picker. DisposeAsync
 * disposes the services and the server, puts back every variable Set changed, and deletes the
 * folder.
 */
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Shell;
using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure;
using Dalsavan.Stubs;
using Dalsavan.Tests.Library;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Tests.Desktop;

/// <summary>
/// The game page against the stand-ins: the stand-in server and store tools with every setting and
/// a data folder of their own, and the services as the program joins them. The links the page
/// opens are recorded, and the folder picker answers with a folder in the data folder.
/// </summary>
internal sealed class GamePageSetup : IAsyncDisposable, IExternalLinkService, IFolderPicker
{
    /// <summary>
    /// Holds each variable's value from before the first Set, or null when it was unset, for
    /// DisposeAsync to put back.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = [];
    /// <summary>
    /// Assigned in StartAsync; StopServerAsync and DisposeAsync need StartAsync to have run.
    /// </summary>
    private WebApplication _server = null!;

    /// <summary>
    /// Each instance gets a fresh temporary folder, created when the object is constructed.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("dalsavan-gamepage-").FullName;
    public string InstallFolder => Path.Combine(DataDir, "Games");
    public ServiceProvider Services { get; private set; } = null!;
    public List<string> OpenedLinks { get; } = [];

    public static async Task<GamePageSetup> StartAsync()
    {
        var setup = new GamePageSetup();
        setup._server = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(setup.DataDir, "stub")]);
        await setup._server.StartAsync();
        // After StartAsync, Urls holds the bound address with its real port; the trailing slash is
        // trimmed so the paths added below join with a single slash.
        var url = setup._server.Urls.First().TrimEnd('/');
        setup.Set("DALSAVAN_DATA_DIR", Path.Combine(setup.DataDir, "app"));
        setup.Set("DALSAVAN_API_URL", url);
        setup.Set("DALSAVAN_STEAM_STORE_URL", url + "/steam-store");
        setup.Set("DALSAVAN_HLTB_URL", url + "/hltb");
        setup.Set("STUB_TOOL_STEP_SECONDS", "0.05");
        // Putting the stub tool folder first makes a command name resolve to the stub before any
        // tool of the same name installed on the machine.
        setup.Set("PATH", StubToolsEnvironment.StubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The setup is registered as the link service, so every link the services open ends up in
        // OpenedLinks.
        setup.Services = new ServiceCollection()
            .AddLogging()
            .AddDalsavanInfrastructure()
            .AddSingleton<IExternalLinkService>(setup)
            .AddSingleton<UiSettingsStore>()
            .AddSingleton<DownloadStore>()
            .AddSingleton<DownloadCenter>()
            .AddSingleton<WishlistBackendSyncService>()
            .AddSingleton<GameSessionTracker>()
            .BuildServiceProvider();
        return setup;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Uses the same code as the other tests that connect Epic.
    /// </summary>
    public async Task SignInToEpicAsync() =>
        await Services.GetServices<IProviderAccountConnector>().Single(c => c.ProviderId == "epic").CompleteConnectAsync("codigo-epic");

    /// <summary>
    /// Id and MatchKey both come from the title through GameIdentity, and the only ownership is an
    /// Epic one with the given id and installed flag.
    /// </summary>
    public static Game EpicGame(string title, string epicId, bool installed = false) => new()
    {
        Id = GameIdentity.CreateId(title),
        Title = title,
        MatchKey = GameIdentity.CreateKey(title),
        Metadata = new GameMetadata { Title = title, MetadataSource = "Provider" },
        Ownerships = [new GameOwnership("epic", epicId, installed)]
    };

    /// <summary>The page as MainViewModel opens it, for a library holding only this game.</summary>
    public GameDetailsViewModel Open(Game game, Action<Game>? openGame = null)
    {
        var providers = Get<IGameProviderRegistry>().Providers.Select(provider => provider.Info).ToArray();
        // The setup is passed twice, once in each of the two roles it implements. The plain
        // callbacks do nothing and the async ones complete at once, so only openGame can be
        // watched from a test.
        return new GameDetailsViewModel(
            game,
            new LibrarySnapshot(providers, [game], [], DateTimeOffset.UtcNow),
            Get<IWishlistRepository>(),
            Get<GameLaunchService>(),
            Get<GameInstallService>(),
            Get<GameUninstallService>(),
            this,
            Get<IIgdbMetadataService>(),
            Get<IHltbMetadataService>(),
            Get<ILocalizedDescriptionService>(),
            Get<ISteamMediaService>(),
            Get<IGamePriceService>(),
            Get<IPriceHistoryService>(),
            Get<IGameMetadataOverlay>(),
            Get<IBackendAccountService>(),
            Get<UiSettingsStore>(),
            this,
            Get<DownloadCenter>(),
            openGame ?? (_ => { }),
            () => { },
            () => { },
            () => Task.CompletedTask,
            () => Task.CompletedTask,
            services: Services);
    }

    public Task StopServerAsync() => _server.StopAsync();

    public Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        // Records the link and reports success without opening anything.
        OpenedLinks.Add(url);
        return Task.FromResult(true);
    }

    public Task<bool> OpenFolderAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(true);

    /// <summary>
    /// Ignores the title and starting path and always answers InstallFolder, so installs land under
    /// DataDir/Games.
    /// </summary>
    public Task<string?> PickAsync(string title, string initialPath, CancellationToken cancellationToken = default) =>
        Task.FromResult<string?>(InstallFolder);

    public async ValueTask DisposeAsync()
    {
        // The services go first, then the server, and the folder is deleted only after the
        // environment has been put back.
        await Services.DisposeAsync();
        await _server.DisposeAsync();
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(DataDir, recursive: true);
    }

    private void Set(string name, string? value)
    {
        // TryAdd keeps the first value seen, so setting one variable twice still restores what it
        // held before the setup.
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }
}

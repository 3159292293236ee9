/*
 * Runs GOG sign-in, library paging and Steam linking, launching and uninstalling through the
 * in-process StubServer. InitializeAsync starts the server on a free loopback port, saves four
 * environment variables and then points them at the server, a temporary data folder and a PATH
 * with stubs/bin first, and only then builds the services. DisposeAsync disposes the services,
 * stops the server, puts the saved variables back and deletes the folder. xUnit makes a new
 * instance for each test, so each test starts with no credentials and no logged links.
 */
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Shell;
using Dalsavan.Infrastructure;
using Dalsavan.Infrastructure.Platform;
using Dalsavan.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Stores;

/// <summary>
/// GOG and Steam through the stand-in server (GOG hosts and backend) and the stand-in link
/// handler, with the services as AddDalsavanInfrastructure joins them.
/// </summary>
[Collection("Environment")]
public sealed class GogSteamTests : IAsyncLifetime
{
    /// <summary>
    /// Order matters: the values array in InitializeAsync is matched by index, and PATH must stay
    /// at index 3.
    /// </summary>
    private static readonly string[] Settings = ["DALSAVAN_GOG_URL", "DALSAVAN_API_URL", "DALSAVAN_DATA_DIR", "PATH"];
    private readonly string _dir = Directory.CreateTempSubdirectory("dalsavan-stores-").FullName;
    /// <summary>
    /// Read at construction, before InitializeAsync overwrites them; a null (unset) value removes
    /// the variable again on restore.
    /// </summary>
    private readonly string?[] _saved = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
    private readonly CancellationToken _ct = TestContext.Current.CancellationToken;
    private WebApplication _stub = null!;
    private ServiceProvider _services = null!;

    public async ValueTask InitializeAsync()
    {
        // Port 0 lets the OS pick a free port; the real address is read from Urls after
        // StartAsync.
        _stub = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(_dir, "stub")]);
        await _stub.StartAsync();
        var url = _stub.Urls.First();
        // Walks up from the test output folder to the repository's stubs/bin, which goes before
        // the saved PATH so programs there are found first.
        var stubBin = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin");
        string[] values = [url + "/gog", url, Path.Combine(_dir, "app"), stubBin + Path.PathSeparator + _saved[3]];
        for (var i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], values[i]);
        // Built only after the variables are set so the services see the server and the temporary
        // folder.
        _services = new ServiceCollection().AddDalsavanInfrastructure().BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        await _stub.DisposeAsync();
        for (var i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], _saved[i]);
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Single throws if no connector, or more than one, has the id "gog".
    /// </summary>
    private IProviderAccountConnector GogConnector => _services.GetServices<IProviderAccountConnector>().Single(c => c.ProviderId == "gog");
    private IGameProvider Provider(string id) => _services.GetServices<IGameProvider>().Single(p => p.Info.Id == id);

    [Fact]
    public async Task GogSignInWithRedirectLinkThenLibraryAcrossPages()
    {
        var start = await GogConnector.BeginConnectAsync(cancellationToken: _ct);
        Assert.Equal("auth.gog.com", start.AuthorizationUrl!.Host);
        Assert.Contains("client_id=", start.AuthorizationUrl.Query);

        // Surrounding spaces and a full redirect URL with a percent-encoded code are passed on
        // purpose; success means the connector takes this form, not just a bare code.
        var result = await GogConnector.CompleteConnectAsync(" https://embed.gog.com/on_login_success?origin=client&code=abc%2D123 ", cancellationToken: _ct);
        Assert.True(result.Success, result.Error);
        Assert.True(File.Exists(AppDataPaths.GogCredentials));

        var gog = Provider("gog");
        var games = await gog.GetLibraryAsync(_ct);

        // Five owned releases over three pages: the hidden one is left out, the DLC is an add-on,
        // the one GamesDB does not know comes from the product API.
        Assert.Equal(
            ["Cyberpunk 2077", "Stardew Valley", "The Witcher 3: Wild Hunt", "The Witcher 3: Wild Hunt - Hearts of Stone"],
            games.Select(g => g.Title));
        Assert.Equal([false, false, false, true], games.Select(g => g.IsAddon));
        // Index 1 is Stardew Valley, the title GamesDB does not know.
        Assert.Equal("GOG Produtos", games[1].Metadata!.MetadataSource);
        Assert.Equal(["Role-playing"], games[2].Metadata!.Genres);
        Assert.Equal(2015, games[2].ReleaseYear);
        Assert.Equal((true, "viajante_gog"), (gog.Info.IsConnected, gog.Info.AccountName));
    }

    [Fact]
    public async Task GogRefusedCodeSavesNothing()
    {
        // The server answers this code with HTTP 400, which must show in the error while nothing
        // is saved.
        var result = await GogConnector.CompleteConnectAsync("bad-code", cancellationToken: _ct);

        Assert.False(result.Success);
        Assert.Contains("400", result.Error);
        Assert.False(File.Exists(AppDataPaths.GogCredentials));
        Assert.Empty(await Provider("gog").GetLibraryAsync(_ct));
    }

    [Fact]
    public async Task SteamLibraryAfterLinkMergesWithGog()
    {
        var steam = Provider("steam");
        // Before linking, Steam is empty and disconnected.
        Assert.Empty(await steam.GetLibraryAsync(_ct));
        Assert.False(steam.Info.IsConnected);

        // The link handler stand-in fetches the authorization page, as the browser would.
        var link = await _services.GetRequiredService<IBackendAccountService>().StartSteamLinkAsync("", _ct);
        Assert.True(await _services.GetRequiredService<IExternalLinkService>().OpenAsync(link.AuthorizationUrl, _ct));
        // GOG is connected too, so the refresh has both stores to merge.
        Assert.True((await GogConnector.CompleteConnectAsync("abc", cancellationToken: _ct)).Success);

        var snapshot = await _services.GetRequiredService<LibraryService>().RefreshAsync(refreshExternal: true, cancellationToken: _ct);

        var witcher = snapshot.Games.Single(g => g.Title == "The Witcher 3: Wild Hunt");
        // Order() sorts the ids so the check does not depend on merge order.
        Assert.Equal(["gog", "steam"], witcher.Ownerships.Select(o => o.ProviderId).Order());
        var onSteam = witcher.Ownerships.Single(o => o.ProviderId == "steam");
        // 5230 minutes is 87 hours 10 minutes.
        Assert.Equal((TimeSpan.FromMinutes(5230), DateTimeOffset.Parse("2026-11-02T20:15:00Z")), (onSteam.Playtime, onSteam.LastPlayed));
        Assert.Contains(snapshot.Addons, a => a.ProviderId == "gog" && a.Title.EndsWith("Hearts of Stone"));
        Assert.Equal("dalsavan_player", snapshot.Providers.Single(p => p.Id == "steam").AccountName);

        var game = (await steam.GetLibraryAsync(_ct)).Single(g => g.ProviderGameId == "292030");
        Assert.True((await steam.LaunchAsync(game, _ct)).Success);
        Assert.True((await steam.UninstallAsync(game, _ct)).Success);
        // The log holds one opened link per line in call order: the authorization page, then the
        // launch and uninstall links.
        Assert.Equal([link.AuthorizationUrl, "steam://rungameid/292030", "steam://uninstall/292030"],
            File.ReadAllLines(Path.Combine(AppDataPaths.Root, "opened-links.log")));
    }

    [Fact]
    public async Task SteamInstallFailsWithoutALinkHandler()
    {
        // The temporary folder holds no link handler; DisposeAsync restores PATH afterwards.
        Environment.SetEnvironmentVariable("PATH", _dir);
        var game = new Dalsavan.Domain.Catalog.ProviderGame("steam", "292030", "The Witcher 3: Wild Hunt");

        var result = await Provider("steam").InstallAsync(game, cancellationToken: _ct);

        Assert.False(result.Success);
        // The error carries the install link that could not be opened.
        Assert.Equal("steam://install/292030", result.Error);
    }
}

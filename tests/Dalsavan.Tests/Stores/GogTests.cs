using Dalsavan.Application.Accounts;
using Dalsavan.Application.Providers;
using Dalsavan.Infrastructure;
using Dalsavan.Infrastructure.Platform;
using Dalsavan.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Stores;

[Collection("Environment")]
public sealed class GogTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dalsavan-gog-").FullName;
    private WebApplication _stub = null!;
    private ServiceProvider _services = null!;

    public async ValueTask InitializeAsync()
    {
        _stub = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(_dir, "stub")]);
        await _stub.StartAsync();
        Environment.SetEnvironmentVariable("DALSAVAN_GOG_URL", _stub.Urls.First() + "/gog");
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", Path.Combine(_dir, "app"));
        _services = new ServiceCollection().AddLogging().AddDalsavanInfrastructure().BuildServiceProvider();
    }

    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        await _stub.DisposeAsync();
        Environment.SetEnvironmentVariable("DALSAVAN_GOG_URL", null);
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", null);
    }

    private IProviderAccountConnector Connector => _services.GetServices<IProviderAccountConnector>().Single(c => c.ProviderId == "gog");
    private IGameProvider Provider => _services.GetServices<IGameProvider>().Single(p => p.Info.Id == "gog");

    [Fact]
    public async Task SignInWithRedirectLinkThenReadsLibraryAcrossPages()
    {
        var start = await Connector.BeginConnectAsync();
        Assert.Equal("auth.gog.com", start.AuthorizationUrl!.Host);
        Assert.Contains("client_id=", start.AuthorizationUrl.Query);

        var result = await Connector.CompleteConnectAsync(" https://embed.gog.com/on_login_success?origin=client&code=abc%2D123 ");
        Assert.True(result.Success, result.Error);
        Assert.True(File.Exists(AppDataPaths.GogCredentials));

        var games = await Provider.GetLibraryAsync();

        // Five owned releases over three pages: the hidden one is left out, the DLC is an add-on,
        // the one GamesDB does not know comes from the product API.
        Assert.Equal(
            ["Cyberpunk 2077", "Stardew Valley", "The Witcher 3: Wild Hunt", "The Witcher 3: Wild Hunt - Hearts of Stone"],
            games.Select(g => g.Title));
        Assert.Equal([false, false, false, true], games.Select(g => g.IsAddon));
        Assert.Equal("GOG Produtos", games[1].Metadata!.MetadataSource);
        Assert.Equal(["Role-playing"], games[2].Metadata!.Genres);
        Assert.Equal(2015, games[2].ReleaseYear);
        Assert.True(Provider.Info.IsConnected);
        Assert.Equal("viajante_gog", Provider.Info.AccountName);
    }

    [Fact]
    public async Task RefusedCodeSavesNothing()
    {
        var result = await Connector.CompleteConnectAsync("bad-code");

        Assert.False(result.Success);
        Assert.Contains("400", result.Error);
        Assert.False(File.Exists(AppDataPaths.GogCredentials));
        Assert.Empty(await Provider.GetLibraryAsync());
    }
}

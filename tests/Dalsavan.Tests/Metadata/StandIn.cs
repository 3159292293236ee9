using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure;
using Dalsavan.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Metadata;

/// <summary>
/// The stand-in server started in-process, with the host settings and a data folder of its own
/// pointed at it, and the program's services as AddDalsavanInfrastructure joins them.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication _app = null!;

    public string Folder { get; } = Directory.CreateTempSubdirectory("dalsavan-meta-").FullName;

    public string Url { get; private set; } = string.Empty;

    public async ValueTask InitializeAsync()
    {
        _app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(Folder, "stub")]);
        await _app.StartAsync();
        Url = _app.Urls.First().TrimEnd('/');
    }

    /// <summary>Points every setting at the stand-in and returns freshly built services.</summary>
    public ServiceProvider Services(string dataDir = "app")
    {
        Environment.SetEnvironmentVariable("DALSAVAN_API_URL", Url);
        Environment.SetEnvironmentVariable("DALSAVAN_STEAM_STORE_URL", Url + "/steam-store");
        Environment.SetEnvironmentVariable("DALSAVAN_HLTB_URL", Url + "/hltb");
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", Path.Combine(Folder, dataDir));
        return new ServiceCollection().AddLogging().AddDalsavanInfrastructure().BuildServiceProvider();
    }

    public static Game Game(string title, params GameOwnership[] ownerships) => new()
    {
        Id = GameIdentity.CreateId(title),
        Title = title,
        MatchKey = GameIdentity.CreateKey(title),
        Ownerships = ownerships,
    };

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }
}

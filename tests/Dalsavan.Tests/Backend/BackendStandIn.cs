using Dalsavan.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Tests.Backend;

/// <summary>
/// The stand-in server on a free loopback port with its own data folder; DALSAVAN_API_URL points at
/// it and DALSAVAN_DATA_DIR at a fresh client folder until disposed.
/// </summary>
internal sealed class BackendStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _root;

    private BackendStandIn(WebApplication app, string root)
    {
        _app = app;
        _root = root;
    }

    public static async Task<BackendStandIn> StartAsync()
    {
        var root = Directory.CreateTempSubdirectory("dalsavan-backend-").FullName;
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", Path.Combine(root, "client"));
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(root, "stub")]);
        await app.StartAsync();
        // With port 0 the real port is known only after StartAsync, so the address is read from
        // the server's address feature rather than from the configured URL.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("DALSAVAN_API_URL", url);
        return new BackendStandIn(app, root);
    }

    public Task StopAsync() => _app.StopAsync();

    /// <summary>
    /// Both variables are cleared, not set back to earlier values, and the whole root is deleted,
    /// so neither the stub's data nor the client's outlives the test.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        Environment.SetEnvironmentVariable("DALSAVAN_API_URL", null);
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", null);
        Directory.Delete(_root, recursive: true);
    }
}

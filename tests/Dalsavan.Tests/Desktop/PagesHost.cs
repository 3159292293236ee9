using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels;
using Dalsavan.Infrastructure;
using Dalsavan.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Tests.Desktop;

/// <summary>
/// The stand-in server, a data folder of its own with every host setting pointed at the stand-in
/// and the stand-in store tools first on PATH, the program's services as App registers them (the
/// test may replace some), and the shell built from them. Pages are built as the shell builds them.
/// </summary>
internal sealed class PagesHost : IAsyncDisposable, INotificationService
{
    private readonly Dictionary<string, string?> _saved = [];
    private WebApplication _stub = null!;

    public string Root { get; } = Directory.CreateTempSubdirectory("dalsavan-pages-").FullName;
    public string DataDir => Path.Combine(Root, "app");
    public List<string> Notifications { get; } = [];
    public ServiceProvider Services { get; private set; } = null!;
    /// <summary>The stand-in answers 503 to the requests this picks, as a backend failing for a moment.</summary>
    public Func<HttpRequest, bool>? Refuse { get; set; }
    public MainViewModel Shell { get; private set; } = null!;

    public static async Task<PagesHost> StartAsync(Action<IServiceCollection>? replace = null)
    {
        var host = new PagesHost();
        host._stub = StubServer.Build(["--urls", "http://127.0.0.1:0", "--data-dir", Path.Combine(host.Root, "stub")]);
        host._stub.Use(async (context, next) =>
        {
            if (host.Refuse?.Invoke(context.Request) == true) context.Response.StatusCode = 503;
            else await next();
        });
        await host._stub.StartAsync();
        var url = host._stub.Urls.First().TrimEnd('/');
        host.Set("DALSAVAN_DATA_DIR", host.DataDir);
        host.Set("DALSAVAN_API_URL", url);
        host.Set("DALSAVAN_GOG_URL", url + "/gog");
        host.Set("DALSAVAN_STEAM_STORE_URL", url + "/steam-store");
        host.Set("DALSAVAN_HLTB_URL", url + "/hltb");
        host.Set("STUB_TOOL_STEP_SECONDS", "0.05");
        host.Set("NILE_PATH", null);
        host.Set("PATH", Library.StubToolsEnvironment.StubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        var services = new ServiceCollection().AddLogging().AddDalsavanInfrastructure();
        services.AddSingleton<INotificationService>(host);
        services.AddSingleton<UiSettingsStore>();
        services.AddSingleton<IProviderLoginPrompt, ProviderLoginPromptService>();
        services.AddSingleton<WishlistMonitorService>();
        services.AddSingleton<WishlistBackendSyncService>();
        services.AddSingleton<DownloadStore>();
        services.AddSingleton<DownloadCenter>();
        services.AddSingleton<DiagnosticService>();
        services.AddSingleton<IFolderPicker, FolderPickerService>();
        services.AddSingleton<SteamLinkService>();
        replace?.Invoke(services);
        host.Services = services.BuildServiceProvider();
        host.Shell = ActivatorUtilities.CreateInstance<MainViewModel>(host.Services);
        return host;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public T Page<T>() => ActivatorUtilities.CreateInstance<T>(Services, Shell);

    /// <summary>Runs an action as another device: the backend token lives in the data folder.</summary>
    public async Task AsOtherDeviceAsync(Func<Task> action)
    {
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", Path.Combine(Root, "other"));
        try { await action(); }
        finally { Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", DataDir); }
    }

    public Task ShowAsync(string title, string message)
    {
        Notifications.Add(title + ": " + message);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        await _stub.DisposeAsync();
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(Root, recursive: true);
    }

    private void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }
}

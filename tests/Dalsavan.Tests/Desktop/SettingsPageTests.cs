/*
 * Tests the settings page, the local games editor and the diagnostics export. Each test starts its
 * own PagesHost, with a stub server, a temporary data folder and process-wide variables. Pages are
 * built through the host's shell and driven by their commands. Each test then checks the page's
 * own state and also an effect elsewhere: the shell's library snapshot, the exported zip, or the
 * device list the backend returns after pairing.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Settings;
using Dalsavan.Infrastructure.Platform;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Desktop;

/// <summary>
/// Shares the non-parallel collection because every PagesHost rewrites DALSAVAN_DATA_DIR, the host
/// URLs and PATH for the whole process.
/// </summary>
[Collection("Environment")]
public sealed class SettingsPageTests
{
    /// <summary>
    /// A pasted code connects the account and imports its library into the shell snapshot. A null
    /// code, the prompt closed without input, leaves the account disconnected with the cancel
    /// message.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("codigo-gog", "Conectado como viajante_gog", "Conta GOG conectada: viajante_gog.")]
    [InlineData(null, "Não conectado", "Conexão cancelada.")]
    public async Task A_store_connects_with_the_code_pasted_in_the_login_prompt(string? code, string status, string message)
    {
        // The fake prompt answers with the theory's code and records the prompt it was given, so
        // the authorization URL can be checked without any UI.
        var prompt = new Prompt(code);
        // The replace callback runs after the default registrations, so this later singleton wins
        // when the provider resolves a single IProviderLoginPrompt.
        await using var host = await PagesHost.StartAsync(services => services.AddSingleton<IProviderLoginPrompt>(prompt));
        var page = host.Page<SettingsViewModel>();
        // LoadAsync fills Accounts; without it the Single lookup below finds no entry and throws.
        await page.LoadAsync();

        await page.ConnectAsync(page.Accounts.Single(account => account.Id == "gog"));

        // Shown stays null if ConnectAsync never reached the prompt, and the null-forgiving access
        // then fails the test with an exception.
        Assert.StartsWith("https://auth.gog.com/auth?", prompt.Shown!.AuthorizationUrl.ToString());
        var gog = page.Accounts.Single(account => account.Id == "gog");
        Assert.Equal((status, message), (gog.StatusText, gog.Message));
        // The `== true` turns a missing snapshot into false, so on cancel either no snapshot or a
        // snapshot without the game satisfies the expected false.
        Assert.Equal(code is not null, host.Shell.Snapshot?.Games.Any(game => game.Title == "Cyberpunk 2077") == true);
    }

    [AvaloniaFact]
    public async Task The_local_games_editor_refuses_a_blank_title_and_a_missing_file()
    {
        await using var host = await PagesHost.StartAsync();
        // A real file, so that only the final save passes the existence check.
        var executable = Path.Combine(host.Root, "jogo.sh");
        File.WriteAllText(executable, "#!/bin/sh\n");
        // The shell's RefreshAsync is handed in as a callback, which is how the saved game reaches
        // the shell snapshot checked at the end.
        var page = new LocalGamesPageViewModel(host.Get<ILocalGameLibrary>(), () => { }, host.Shell.RefreshAsync);
        await page.LoadAsync();
        page.AddCommand.Execute(null);

        // With both the title and the file wrong, the title message is reported first; only after
        // the title is fixed does the missing file show.
        page.SetExecutablePath(Path.Combine(host.Root, "sumiu.sh"));
        page.Title = " ";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Informe o título do jogo.", page.ErrorMessage);
        page.Title = "Meu Jogo";
        await page.SaveCommand.ExecuteAsync(null);
        Assert.Equal("O executável não foi encontrado.", page.ErrorMessage);
        page.SetExecutablePath(executable);
        await page.SaveCommand.ExecuteAsync(null);

        // A valid save closes the editor, and the page's list holds the single new game.
        Assert.False(page.IsEditorOpen);
        Assert.Equal("Meu Jogo", Assert.Single(page.Games).Title);
        Assert.Contains(host.Shell.Snapshot!.Games, game => game.Title == "Meu Jogo");
    }

    [AvaloniaFact]
    public async Task The_diagnostics_package_holds_report_system_providers_and_masked_logs()
    {
        await using var host = await PagesHost.StartAsync();
        Directory.CreateDirectory(AppDataPaths.Logs);
        // The log holds a bearer token, a JSON access token and a path under a user profile: the
        // three kinds of value the export must mask.
        File.WriteAllText(Path.Combine(AppDataPaths.Logs, "dalsavan.log"),
            "Authorization: Bearer abc.DEF-123\n{\"access_token\": \"segredo\"}\nC:\\Users\\joana\\Jogos\\jogo.exe\n");

        var export = await host.Get<DiagnosticService>().ExportAsync("Tela preta ao abrir", includeLogs: true);

        using var zip = ZipFile.OpenRead(export.ZipPath);
        // GetEntry returns null for a path missing from the zip, so the null-forgiving call makes
        // a missing file fail with an exception.
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.Contains("Tela preta ao abrir", Read("report.txt"));
        Assert.Contains("Runtime: .NET", Read("system.txt"));
        Assert.Contains("Provider: gog (GOG)", Read("providers.txt"));
        var log = Read("logs/dalsavan.log");
        // The bearer value, both the key and the value of the token pair, and the profile prefix
        // are replaced. Every other character, newlines included, is kept as it was.
        Assert.Equal(
            "Authorization: Bearer [REDACTED]\n{\"[REDACTED]\": \"[REDACTED]\"}\n%USERPROFILE%\\Jogos\\jogo.exe\n",
            log);
    }

    [AvaloniaFact]
    public async Task Paired_devices_are_listed_with_the_current_one_marked()
    {
        await using var host = await PagesHost.StartAsync();
        var page = host.Page<SettingsViewModel>();
        // Pairing yields a six-digit code and a QR image of it.
        await page.PairDeviceCommand.ExecuteAsync(null);
        Assert.Matches("^[0-9]{6}$", page.PairingCode);
        Assert.NotNull(page.PairingQrCode);

        // With DALSAVAN_DATA_DIR pointed at a second folder, the exchange runs without this
        // device's stored token and so registers a second device; the variable is restored
        // afterwards.
        await host.AsOtherDeviceAsync(() => host.Get<IBackendAccountService>().ExchangeDeviceCodeAsync(page.PairingCode));
        await page.LoadAsync();

        // The current device comes first with its badge text, and the paired one follows with an
        // empty badge.
        Assert.Equal([(true, "Este dispositivo"), (false, "")], page.Devices.Select(device => (device.IsCurrent, device.Badge)));
    }

    /// <summary>
    /// A null code here stands for the user closing the prompt, as the cancel case of the theory
    /// shows.
    /// </summary>
    private sealed class Prompt(string? code) : IProviderLoginPrompt
    {
        public ProviderLoginPrompt? Shown { get; private set; }

        public Task<string?> PromptAsync(ProviderLoginPrompt prompt, CancellationToken cancellationToken = default)
        {
            Shown = prompt;
            return Task.FromResult(code);
        }
    }
}

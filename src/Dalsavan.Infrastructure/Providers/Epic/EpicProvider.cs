/*
 * Connects the app to the Epic Games store through the legendary command-line tool, on top of
 * StoreToolProvider. The base class drives install, launch, uninstall and the terminal sign-in
 * with the argument lists given here. This class adds two things: parsing legendary's JSON output
 * into the account name and the flattened game list, and taking the code the user pastes after the
 * Epic web login.
 */
using System.Text.Json;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Platform;
using Dalsavan.Infrastructure.Processes;

namespace Dalsavan.Infrastructure.Providers.Epic;

/// <summary>
/// Epic Games through legendary: the managed copy under AppDataPaths when it exists, otherwise
/// "legendary" on PATH. Sign-in hands Epic's authorization code to "legendary auth --code".
/// </summary>
internal sealed class EpicProvider(IProcessRunner runner) : StoreToolProvider(runner)
{
    /// <summary>Epic's login page, which ends on a JSON page holding the authorizationCode.</summary>
    private static readonly Uri LoginUrl = new(
        "https://www.epicgames.com/id/login?redirectUrl=https%3A%2F%2Fwww.epicgames.com%2Fid%2Fapi%2Fredirect%3FclientId%3D34a02cf8f4414e29b15921876da36f9a%26responseType%3Dcode");

    /// <summary>
    /// Snake-case names are needed because legendary's JSON keys look like "app_name" and
    /// "install_path". Under this policy they bind to AppName, InstallPath and the other record
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public override string ProviderId => StoreIds.Epic;
    protected override string StoreName => "Epic Games";
    protected override string AccentColor => "#2A2A2A";
    protected override string ToolName => "legendary";

    /// <summary>
    /// The file check runs each time the property is read, so a managed copy that appears later is
    /// used without a restart. This getter never throws. When the managed copy is absent, the bare
    /// name is passed to the process runner.
    /// </summary>
    protected override string Executable => File.Exists(AppDataPaths.LegendaryExecutable)
        ? AppDataPaths.LegendaryExecutable
        : "legendary";

    /// <summary>
    /// --base-path is added only when a base path is given. Otherwise legendary's own default
    /// location is used.
    /// </summary>
    protected override IReadOnlyList<string> InstallArguments(string gameId, string? basePath)
        => basePath is null ? ["install", gameId, "-y"] : ["install", gameId, "--base-path", basePath, "-y"];

    protected override IReadOnlyList<string> LaunchArguments(string gameId) => ["launch", gameId];
    protected override IReadOnlyList<string> UninstallArguments(string gameId) => ["uninstall", gameId, "-y"];
    protected override IReadOnlyList<string> TerminalLoginArguments => ["auth"];

    protected override async Task RefreshAccountAsync(CancellationToken cancellationToken)
    {
        var status = Parse<LegendaryStatus>(await RunToolAsync(["status", "--json"], cancellationToken), Json);
        // Both an empty account and the literal "<not logged in>" leave AccountName null. The base
        // GetLibraryAsync then returns an empty list without calling ReadLibraryAsync.
        AccountName = status?.Account is { Length: > 0 } account && account != "<not logged in>" ? account : null;
    }

    protected override async Task<IReadOnlyList<ProviderGame>> ReadLibraryAsync(CancellationToken cancellationToken)
    {
        // JSON that deserializes to null is treated as an empty library instead of failing.
        var owned = Parse<List<LegendaryGame>>(await RunToolAsync(["list", "--json"], cancellationToken), Json) ?? [];
        // The installed games are keyed by app name with case-sensitive ordinal matching.
        // ToDictionary needs each AppName to appear only once in this list.
        var installed = (Parse<List<LegendaryInstall>>(await RunToolAsync(["list-installed", "--json"], cancellationToken), Json) ?? [])
            .ToDictionary(static install => install.AppName, StringComparer.Ordinal);

        ProviderGame ToGame(LegendaryGame game, string? parent)
        {
            // A game with no entry here is owned but not installed, so every install-derived field
            // stays null.
            var install = installed.GetValueOrDefault(game.AppName);
            return new ProviderGame(
                ProviderId,
                game.AppName,
                game.AppTitle,
                Installed: install is not null,
                InstallPath: install?.InstallPath,
                LaunchTarget: install?.Executable is { Length: > 0 } executable ? Path.Combine(install.InstallPath, executable) : null,
                IsAddon: parent is not null,
                ParentProviderGameId: parent);
        }

        // Each owned game is followed by its DLCs, which carry the game's AppName as parent. For
        // example, game A with DLCs D1 and D2 yields A, D1 (parent A), D2 (parent A). DLC lists
        // nested inside a DLC are not expanded.
        return owned
            .SelectMany(game => (game.Dlcs ?? []).Select(dlc => ToGame(dlc, game.AppName)).Prepend(ToGame(game, null)))
            .ToArray();
    }

    public override Task<ProviderLoginStartResult> BeginConnectAsync(
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ProviderLoginStartResult.Ready(
            "Entre na Epic Games e cole aqui o valor de \"authorizationCode\" da página que aparecer.",
            LoginUrl));

    public override Task<ProviderActionResult> CompleteConnectAsync(
        string authorizationCode,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // ExtractCode trims the input, so pasted whitespace counts as empty. In that case a
        // failure is returned without running legendary.
        var code = ExtractCode(authorizationCode);
        return code.Length == 0
            ? Task.FromResult(new ProviderActionResult(false, "Informe o código de autorização.", ProviderId: ProviderId))
            : SignInAsync(["auth", "--code", code], cancellationToken);
    }

    private sealed record LegendaryStatus(string? Account);

    private sealed record LegendaryGame(string AppName, string AppTitle, List<LegendaryGame>? Dlcs);

    private sealed record LegendaryInstall(string AppName, string InstallPath, string? Executable);
}

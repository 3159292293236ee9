/*
 * Connects the app to Amazon Games by running the nile command-line tool and reading its JSON
 * output. The class gives its StoreToolProvider base the argument lists for installing, launching,
 * uninstalling and terminal sign-in. It also reads the account status and the library, and runs a
 * two-step browser sign-in. BeginConnectAsync keeps nile's login values in _pendingLogin, so
 * CompleteConnectAsync works only after a successful BeginConnectAsync on the same instance.
 * Reading the library syncs first, then lists owned and installed games and joins the two by id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Common;
using Dalsavan.Infrastructure.Processes;

namespace Dalsavan.Infrastructure.Providers.Amazon;

/// <summary>
/// Amazon Games through nile, found by NileLocator (NileNotInstalledException when it is not
/// there). Sign-in: "nile auth --login --non-interactive" gives Amazon's login page and the
/// values that "nile register" needs with the code the page ends on.
/// </summary>
internal sealed class AmazonProvider(IProcessRunner runner, NileLocator locator) : StoreToolProvider(runner)
{
    /// <summary>
    /// Values from the last login start. CompleteConnectAsync sends them back. Each
    /// BeginConnectAsync replaces them, and they become null when that run's output parses to null.
    /// They stay unchanged when the run or the parse throws, because the assignment never happens.
    /// </summary>
    private NileLogin? _pendingLogin;

    public override string ProviderId => StoreIds.Amazon;
    protected override string StoreName => "Amazon Games";
    protected override string AccentColor => "#FF9900";
    protected override string ToolName => "nile";
    /// <summary>
    /// Looked up each time the property is read. When the locator returns null, reading it throws
    /// NileNotInstalledException.
    /// </summary>
    protected override string Executable => locator.Find() ?? throw new NileNotInstalledException();

    /// <summary>
    /// With a base path, install X under /games gives "install X --base-path /games". Without one,
    /// only "install" and the id are passed.
    /// </summary>
    protected override IReadOnlyList<string> InstallArguments(string gameId, string? basePath)
        => basePath is null ? ["install", gameId] : ["install", gameId, "--base-path", basePath];

    protected override IReadOnlyList<string> LaunchArguments(string gameId) => ["launch", gameId];
    protected override IReadOnlyList<string> UninstallArguments(string gameId) => ["uninstall", gameId];
    protected override IReadOnlyList<string> TerminalLoginArguments => ["auth", "--login"];

    protected override async Task RefreshAccountAsync(CancellationToken cancellationToken)
    {
        var status = Parse<NileStatus>(await RunToolAsync(["auth", "--status"], cancellationToken));
        // Null when the output parses to null or says LoggedIn is false. A signed-in account
        // without a username is shown under the store name.
        AccountName = status is { LoggedIn: true } ? status.Username ?? StoreName : null;
    }

    protected override async Task<IReadOnlyList<ProviderGame>> ReadLibraryAsync(CancellationToken cancellationToken)
    {
        // The sync's output is discarded; only the two list calls below are parsed.
        await RunToolAsync(["library", "sync"], cancellationToken);
        var owned = Parse<List<NileEntry>>(await RunToolAsync(["library", "list", "--json"], cancellationToken)) ?? [];
        // Ids are matched with ordinal, case-sensitive comparison. ToDictionary throws
        // ArgumentException if the installed list repeats an id.
        var installed = (Parse<List<NileInstalled>>(await RunToolAsync(["library", "list", "--installed", "--json"], cancellationToken)) ?? [])
            .ToDictionary(static install => install.Id, StringComparer.Ordinal);

        return owned
            .Select(entry =>
            {
                var install = installed.GetValueOrDefault(entry.Id);
                // A product type of "DLC", in any letter case, marks an add-on. A null or any
                // other type gives a base game, and only add-ons keep a parent id.
                var isAddon = string.Equals(entry.Product.Type, "DLC", StringComparison.OrdinalIgnoreCase);
                // A game missing from the installed list gets no path and no launch target. An
                // installed game without a usable fuel.json gets its path but a null launch
                // target.
                return new ProviderGame(
                    ProviderId,
                    entry.Id,
                    entry.Product.Title,
                    Installed: install is not null,
                    InstallPath: install?.Path,
                    LaunchTarget: install is null ? null : MainCommand(install.Path),
                    IsAddon: isAddon,
                    ParentProviderGameId: isAddon ? entry.Product.ParentId : null);
            })
            .ToArray();
    }

    /// <summary>The game's own executable, named by the fuel.json that Amazon games carry.</summary>
    private static string? MainCommand(string installPath)
    {
        var fuel = Path.Combine(installPath, "fuel.json");
        // A missing fuel.json gives null, not an error.
        if (!File.Exists(fuel))
        {
            return null;
        }

        // Malformed JSON in the file makes Parse throw JsonException, which is not caught in this
        // method.
        using var document = JsonDocument.Parse(File.ReadAllText(fuel));
        // Main.Command must be a non-empty string. For example, "bin/Game.exe" under /games/X
        // gives /games/X/bin/Game.exe. A missing property or an empty name gives null.
        return document.RootElement.TryGetProperty("Main", out var main)
            && main.TryGetProperty("Command", out var command)
            && command.GetString() is { Length: > 0 } name
                ? Path.Combine(installPath, name)
                : null;
    }

    public override async Task<ProviderLoginStartResult> BeginConnectAsync(
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Tool failures and unparsable output both become a Failed result and do not escape to the
        // caller.
        try
        {
            _pendingLogin = Parse<NileLogin>(await RunToolAsync(["auth", "--login", "--non-interactive"], cancellationToken));
        }
        catch (Exception exception) when (exception is ProviderSyncException or JsonException)
        {
            // A tool failure is described through Describe; a JSON error shows its own message.
            return ProviderLoginStartResult.Failed("Não foi possível iniciar o login na Amazon.",
                exception is ProviderSyncException sync ? Describe(sync) : exception.Message);
        }

        // Output that parses to null, or a login without a URL, also fails, with no detail.
        return _pendingLogin?.Url is { } url
            ? ProviderLoginStartResult.Ready("Entre na Amazon e cole aqui o endereço da página em que o login terminar.", new Uri(url))
            : ProviderLoginStartResult.Failed("Não foi possível iniciar o login na Amazon.");
    }

    public override Task<ProviderActionResult> CompleteConnectAsync(
        string authorizationCode,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var code = ExtractCode(authorizationCode);
        // Without a pending login, or with an empty code, nothing is run. The failed result asks
        // the user to start the login again.
        if (_pendingLogin is not { } login || code.Length == 0)
        {
            return Task.FromResult(new ProviderActionResult(false, "Comece o login e informe o código recebido.", ProviderId: ProviderId));
        }

        // The "--name=value" form keeps a value that starts with "-" (a base64url verifier can)
        // from being read as an option.
        return SignInAsync(
            ["register", $"--code={code}", $"--code-verifier={login.CodeVerifier}", $"--serial={login.Serial}", $"--client-id={login.ClientId}"],
            cancellationToken);
    }

    private sealed record NileStatus(string? Username, bool LoggedIn);

    /// <summary>
    /// Everything "nile register" needs back from the login start. client_id and code_verifier are
    /// mapped explicitly to their snake_case JSON names.
    /// </summary>
    private sealed record NileLogin(
        [property: JsonPropertyName("client_id")] string ClientId,
        [property: JsonPropertyName("code_verifier")] string CodeVerifier,
        string Serial,
        string Url);

    private sealed record NileEntry(string Id, NileProduct Product);

    private sealed record NileProduct(string Title, string? Type, string? ParentId);

    private sealed record NileInstalled(string Id, string Path);
}

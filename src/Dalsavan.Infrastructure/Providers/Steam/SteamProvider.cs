using Dalsavan.Application.Backend;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Shell;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Providers.Steam;

/// <summary>
/// The Steam games the backend holds for the account once it is linked to Steam. Launch, install
/// and uninstall hand steam:// links to the Steam client.
/// </summary>
internal sealed class SteamProvider(IBackendAccountService backend, IExternalLinkService links) : GameProviderBase
{
    /// <summary>
    /// Stays null until the first library read, so Info reports not connected until then.
    /// </summary>
    private BackendIdentity? _identity;

    /// <summary>
    /// The shown name is the identity's display name, or its external id when that is null.
    /// </summary>
    public override ProviderInfo Info => new(
        StoreIds.Steam, "Steam", "#1B2838", IsDemo: false,
        IsConnected: _identity is not null,
        ProviderCapabilities.Library | ProviderCapabilities.Launch | ProviderCapabilities.Install |
        ProviderCapabilities.Uninstall | ProviderCapabilities.ManageAccount,
        _identity?.DisplayName ?? _identity?.ExternalId);

    public override Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(CancellationToken cancellationToken = default) =>
        GetLibraryAsync(refreshExternal: false, cancellationToken);

    /// <summary>
    /// refreshExternal has the backend read the account's games from Steam again first.
    /// </summary>
    public override async Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(bool refreshExternal, CancellationToken cancellationToken = default)
    {
        var account = await backend.GetAccountAsync(cancellationToken);
        // The provider name is matched case-insensitively. When several identities match, the
        // first is used.
        _identity = account.Identities.FirstOrDefault(identity =>
            string.Equals(identity.Provider, StoreIds.Steam, StringComparison.OrdinalIgnoreCase));
        if (_identity is null)
            return [];

        // Only with refreshExternal does the backend re-read the account's games from Steam before
        // listing them. Otherwise the list the backend already holds is returned.
        if (refreshExternal)
            await backend.SyncSteamAsync(cancellationToken);
        var games = await backend.GetSteamGamesAsync(cancellationToken);
        // AppId is formatted with invariant culture, so 440 becomes "440" on any locale. The
        // action links below are built from that id.
        return games.Select(game => new ProviderGame(
            StoreIds.Steam, game.AppId.ToString(System.Globalization.CultureInfo.InvariantCulture), game.Name,
            Playtime: game.Playtime, LastPlayed: game.LastPlayed,
            LaunchTarget: $"steam://rungameid/{game.AppId}")).ToArray();
    }

    public override Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default) =>
        OpenAsync($"steam://rungameid/{game.ProviderGameId}", $"{game.Title} foi aberto na Steam.", cancellationToken);

    public override Task<ProviderActionResult> InstallAsync(
        ProviderGame game,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? installBasePath = null,
        Application.Library.InstallCancellationState? cancellationState = null) =>
        OpenAsync($"steam://install/{game.ProviderGameId}", $"A instalação de {game.Title} continua na Steam.", cancellationToken);

    public override Task<ProviderActionResult> UninstallAsync(ProviderGame game, CancellationToken cancellationToken = default) =>
        OpenAsync($"steam://uninstall/{game.ProviderGameId}", $"A desinstalação de {game.Title} continua na Steam.", cancellationToken);

    /// <summary>
    /// Success depends only on whether the link could be opened. On failure the link is returned as
    /// the error detail.
    /// </summary>
    private async Task<ProviderActionResult> OpenAsync(string link, string message, CancellationToken cancellationToken) =>
        await links.OpenAsync(link, cancellationToken)
            ? new ProviderActionResult(true, message, ProviderId: StoreIds.Steam)
            : new ProviderActionResult(false, "Não foi possível abrir a Steam.", link, ProviderId: StoreIds.Steam);
}

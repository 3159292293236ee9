/*
 * Uninstalls a game by picking its first installed ownership whose provider, looked up in the
 * registry, allows uninstalling. It then builds a provider-level game record from that ownership
 * and the game's metadata and hands it to that provider. Cancellation and other exceptions come
 * back as result values rather than being thrown.
 */
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Library;

public sealed class GameUninstallService(IGameProviderRegistry providerRegistry)
{
    public async Task<ProviderActionResult> UninstallAsync(Game game, CancellationToken cancellationToken = default)
    {
        // Ownerships are tried in their stored order, and an id the registry doesn't resolve gives
        // a null provider that is skipped. With no match, the default tuple leaves provider null.
        var (ownership, provider) = game.Ownerships
            .Where(static ownership => ownership.IsInstalled)
            .Select(ownership => (Ownership: ownership, Provider: providerRegistry.GetById(ownership.ProviderId)))
            .FirstOrDefault(static pair => pair.Provider?.Info.CanUninstall == true);

        if (provider is null)
        {
            return ProviderActionResult.NotSupported("Nenhuma loja conectada permite desinstalar este jogo pelo Dalsavan.");
        }

        var providerGame = new ProviderGame(
            ownership.ProviderId,
            ownership.ProviderGameId,
            game.Title,
            game.Metadata.ReleaseYear,
            Installed: true,
            ownership.InstallPath,
            ownership.Playtime,
            ownership.LastPlayed,
            ownership.LaunchTarget,
            ownership.IsDemo,
            game.Metadata.CoverUrl,
            game.Metadata.HeroUrl);

        try
        {
            var result = await provider.UninstallAsync(providerGame, cancellationToken);
            // The ownership's provider id is used only when the provider's result left it null.
            return result with { ProviderId = result.ProviderId ?? ownership.ProviderId };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a not-supported result instead of reaching the caller.
            return ProviderActionResult.NotSupported("Desinstalação cancelada.");
        }
        catch (Exception exception)
        {
            return new ProviderActionResult(false, "Não foi possível desinstalar o jogo.", Error: exception.Message);
        }
    }
}

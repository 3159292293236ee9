/*
 * Starts a game and reports the outcome as a ProviderActionResult instead of throwing. A
 * hand-added ownership (StoreIds.Local) always wins and goes to the local library. Otherwise, the
 * first installed ownership whose provider can launch is used through the provider registry.
 * Cancellation and any other exception become failed results, so callers only read Success,
 * Message and Error.
 */
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Library;

/// <summary>
/// Starts a game through its installed ownership whose store can launch it; games added by hand
/// are started by the local library itself.
/// </summary>
public sealed class GameLaunchService(IGameProviderRegistry providerRegistry, ILocalGameLibrary localGames)
{
    public async Task<ProviderActionResult> LaunchAsync(Game game, CancellationToken cancellationToken = default)
    {
        try
        {
            var local = game.Ownerships.FirstOrDefault(static ownership => ownership.ProviderId == StoreIds.Local);
            if (local is not null)
            {
                return await localGames.LaunchAsync(local.ToProviderGame(game), cancellationToken);
            }

            var (ownership, provider) = game.FindProvider(
                providerRegistry,
                static ownership => ownership.IsInstalled,
                static info => info.CanLaunch);
            if (provider is null)
            {
                return ProviderActionResult.NotSupported("Nenhuma loja conectada permite jogar este jogo pelo Dalsavan.");
            }

            var result = await provider.LaunchAsync(ownership.ToProviderGame(game), cancellationToken);
            // Keeps the provider's own id when it set one; otherwise the chosen ownership's store
            // id fills ProviderId.
            return result with { ProviderId = result.ProviderId ?? ownership.ProviderId };
        }
        catch (OperationCanceledException)
        {
            return ProviderActionResult.NotSupported("Execução cancelada.");
        }
        catch (Exception exception)
        {
            return new ProviderActionResult(false, "Não foi possível iniciar o jogo.", Error: exception.Message);
        }
    }
}

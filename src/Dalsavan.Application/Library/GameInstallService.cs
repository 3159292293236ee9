using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Library;

/// <summary>
/// Installs a game through the first of its stores that can install it. Cancellation (pause or
/// cancel) reaches the caller as OperationCanceledException; InstallCancellationState tells the
/// provider whether to keep the partial download.
/// </summary>
public sealed class GameInstallService(IGameProviderRegistry providerRegistry)
{
    public async Task<ProviderActionResult> InstallAsync(
        Game game,
        IProgress<ProviderTaskProgress>? progress,
        CancellationToken cancellationToken,
        string? basePath = null,
        InstallCancellationState? cancellationState = null)
    {
        var (ownership, provider) = game.FindProvider(providerRegistry, static _ => true, static info => info.CanInstall);
        if (provider is null)
        {
            return ProviderActionResult.NotSupported("Nenhuma loja conectada permite instalar este jogo pelo Dalsavan.");
        }

        var result = await provider.InstallAsync(
            ownership.ToProviderGame(game),
            progress,
            cancellationToken,
            basePath,
            cancellationState);
        return result with { ProviderId = result.ProviderId ?? ownership.ProviderId };
    }
}

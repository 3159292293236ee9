using Dalsavan.Application.Backend;
using Dalsavan.Application.Pricing;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Metadata;

namespace Dalsavan.Infrastructure.Pricing;

/// <summary>
/// A game's offers and price history from the backend, for the chosen region.
/// </summary>
internal sealed class BackendPriceService(IBackendAccountService backend, IRegionSettingsStore regions)
    : IGamePriceService, IPriceHistoryService
{
    public async Task<IReadOnlyList<StoreOffer>> GetOffersAsync(Game game, CancellationToken cancellationToken = default)
    {
        var region = await regions.GetAsync(cancellationToken);
        return await backend.GetOffersAsync(game.Id, game.Title, SteamStoreClient.OwnedAppId(game), region.GlobalRegion, cancellationToken);
    }

    public async Task<PriceHistory> GetAsync(Game game, CancellationToken cancellationToken = default)
    {
        var region = await regions.GetAsync(cancellationToken);
        return await backend.GetPriceHistoryAsync(game.Title, SteamStoreClient.OwnedAppId(game), region.GlobalRegion, cancellationToken);
    }
}

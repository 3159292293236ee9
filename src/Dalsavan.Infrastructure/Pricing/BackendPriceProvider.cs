using Dalsavan.Application.Backend;
using Dalsavan.Application.Pricing;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Metadata;

namespace Dalsavan.Infrastructure.Pricing;

/// <summary>
/// Quotes every store offer the backend knows for a list of games, in one batch for the chosen region.
/// </summary>
internal sealed class BackendPriceProvider(IBackendAccountService backend, IRegionSettingsStore regions) : IPriceProvider
{
    public string Name => "Ofertas das lojas";

    public async Task<IReadOnlyList<PriceQuote>> GetQuotesAsync(IReadOnlyList<Game> games, CancellationToken cancellationToken = default)
    {
        if (games.Count == 0)
        {
            return [];
        }

        var region = await regions.GetAsync(cancellationToken);
        var lookups = games.Select(game => new BackendPriceLookup(game.Id, game.Title, SteamStoreClient.OwnedAppId(game))).ToArray();
        var offers = await backend.GetOffersBatchAsync(lookups, region.GlobalRegion, cancellationToken);
        return offers
            .SelectMany(entry => entry.Value.Select(offer => new PriceQuote(entry.Key, offer)))
            .ToArray();
    }
}

/*
 * Holds the price data passed around by pricing code and the contract for a batch price service.
 * Implementers must supply GetOffersAsync, while GetCachedOffersAsync returns an empty result
 * unless they override it.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

public sealed record CheapSharkDeal(string Title, int? SteamAppId, StoreOffer Offer);

public sealed record ItadSettings(string ApiKey);

public interface IBatchGamePriceService
{
    /// <summary>Resolve deals for multiple games.</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<StoreOffer>>> GetOffersAsync(
        IReadOnlyList<Game> games,
        CancellationToken cancellationToken = default);

    /// <summary>Instant disk cache only — no network (startup warm-up).</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<StoreOffer>>> GetCachedOffersAsync(
        IReadOnlyList<Game> games,
        CancellationToken cancellationToken = default)
    {
        // This default serves implementers that have no cache. Its keys compare ordinally, so keys
        // that differ only in case would count as distinct.
        IReadOnlyDictionary<string, IReadOnlyList<StoreOffer>> empty =
            new Dictionary<string, IReadOnlyList<StoreOffer>>(StringComparer.Ordinal);
        return Task.FromResult(empty);
    }
}

/*
 * Returns the list of store offers for a single game.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

public interface IGamePriceService
{
    Task<IReadOnlyList<StoreOffer>> GetOffersAsync(Game game, CancellationToken cancellationToken = default);
}

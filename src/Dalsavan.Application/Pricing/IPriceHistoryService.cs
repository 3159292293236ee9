/*
 * Returns the price history for one game.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

public interface IPriceHistoryService
{
    Task<PriceHistory> GetAsync(Game game, CancellationToken cancellationToken = default);
}

/*
 * A named price source that returns quotes for a batch of games in one call.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

public interface IPriceProvider
{
    string Name { get; }

    Task<IReadOnlyList<PriceQuote>> GetQuotesAsync(
        IReadOnlyList<Game> games,
        CancellationToken cancellationToken = default);
}

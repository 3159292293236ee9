/*
 * Resolves a link for a game's store offer; may return null.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

public interface IStoreLinkResolver
{
    Task<string?> ResolveAsync(
        Game game,
        StoreOffer offer,
        CancellationToken cancellationToken = default);
}

/*
 * Gets promotions for a list of games, optionally reporting progress through IProgress.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

public interface IPromotionService
{
    Task<PromotionResult> GetPromotionsAsync(
        IReadOnlyList<Game> games,
        IProgress<PromotionProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

using Dalsavan.Application.Pricing;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Pricing;

/// <summary>
/// Discounted offers for a list of games from every registered price provider. An offer whose
/// source is known counts as verified; one with no source (simulated, or from a feed that does not
/// say) is unverified. Where providers quote the same store for a game, the verified, then the
/// cheaper, offer is kept. A provider that fails is skipped.
/// </summary>
internal sealed class PromotionService(IEnumerable<IPriceProvider> providers) : IPromotionService
{
    public async Task<PromotionResult> GetPromotionsAsync(
        IReadOnlyList<Game> games,
        IProgress<PromotionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var byId = games.GroupBy(game => game.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var all = providers.ToArray();
        var quotes = new List<PriceQuote>();
        for (var index = 0; index < all.Length; index++)
        {
            progress?.Report(new PromotionProgress(index, all.Length, all[index].Name));
            try
            {
                quotes.AddRange(await all[index].GetQuotesAsync(games, cancellationToken));
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
            }
        }

        progress?.Report(new PromotionProgress(all.Length, all.Length, string.Empty));
        var deals = quotes
            .Where(quote => quote.Offer.IsDiscounted && byId.ContainsKey(quote.GameId))
            .GroupBy(quote => (quote.GameId, quote.Offer.StoreId))
            .Select(group => group.OrderBy(quote => quote.Offer.Source is null).ThenBy(quote => quote.Offer.Price).First())
            .ToArray();
        return new PromotionResult(
            deals.Where(quote => quote.Offer.Source is not null).Select(quote => new PromotionDeal(byId[quote.GameId], quote.Offer)).ToArray(),
            deals.Where(quote => quote.Offer.Source is null).Select(quote => new UnverifiedDeal(byId[quote.GameId], quote.Offer)).ToArray());
    }
}

/*
 * Builds simulated BRL price quotes by matching each requested game by title against the local
 * demo catalog, then emitting one quote per catalog offer tagged with the caller's game id. The
 * work is synchronous, and the list is wrapped in an already completed task.
 */
using Dalsavan.Application.Pricing;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Demo;

/// <summary>
/// Provider de demonstração: devolve ofertas simuladas a partir do catálogo local.
/// EA e Ubisoft ficam fora desta simulação.
/// </summary>
internal sealed class DemoPriceProvider : IPriceProvider
{
    public string Name => "Ofertas de demonstração";

    public Task<IReadOnlyList<PriceQuote>> GetQuotesAsync(
        IReadOnlyList<Game> games,
        CancellationToken cancellationToken = default)
    {
        var quotes = new List<PriceQuote>();
        // Read once, so every quote in a call measures EndsAt from the same base time.
        var now = DateTimeOffset.UtcNow;

        foreach (var game in games)
        {
            // Matched by title, not id; a null result means the game is outside the demo data and
            // yields no quotes.
            var demo = DemoCatalog.FindByTitle(game.Title);
            if (demo is null) continue;

            foreach (var offer in demo.Offers)
            {
                var isEaOrUbisoft = offer.StoreId is "ea" or "ubisoft";
                if (isEaOrUbisoft) continue;

                // An offer with DaysLeft of zero or less gets no end date; with DaysLeft 3, the
                // quote ends three days after now.
                quotes.Add(new PriceQuote(
                    GameId: game.Id,
                    Offer: new StoreOffer(
                        StoreId: offer.StoreId,
                        Price: offer.Price,
                        OriginalPrice: offer.OriginalPrice,
                        Currency: "BRL",
                        Url: StoreSearchUrl(offer.StoreId, demo.Metadata.Title),
                        EndsAt: offer.DaysLeft > 0 ? now.AddDays(offer.DaysLeft) : null)));
            }
        }

        return Task.FromResult<IReadOnlyList<PriceQuote>>(quotes);
    }

    /// <summary>
    /// Escapes the title so spaces and symbols survive in the query string; an unknown store id
    /// falls back to a general web search for the title plus the word game.
    /// </summary>
    private static string StoreSearchUrl(string storeId, string title)
    {
        var encoded = Uri.EscapeDataString(title);
        return storeId switch
        {
            "steam"     => $"https://store.steampowered.com/search/?term={encoded}",
            "epic"      => $"https://store.epicgames.com/en-US/browse?q={encoded}",
            "gog"       => $"https://www.gog.com/en/games?query={encoded}",
            "amazon"    => $"https://gaming.amazon.com/search?query={encoded}",
            "ea"        => "https://www.ea.com/games",
            "ubisoft"   => $"https://store.ubisoft.com/us/search?q={encoded}",
            _           => $"https://www.google.com/search?q={encoded}+game"
        };
    }
}

using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Pricing;

/// <summary>
/// Point on the price drop timeline.
/// </summary>
public sealed record PriceHistoryPoint(
    DateTimeOffset Timestamp,
    decimal Price,
    decimal Regular,         // original/regular price at the time of the drop
    string ShopName,
    string Currency
);

/// <summary>
/// Price history snapshot for a game, surfacing:
/// - <b>Historical Low</b>: the lowest price observed for this app.
/// - <b>Year Low</b>: the lowest in the last 365 days.
/// - <b>Points</b>: the chart timeline for the UI to plot the drop arc.
/// </summary>
public sealed record PriceHistory(
    string Region,         // "JP", "US", etc.
    string Currency,
    decimal? HistoricalLow,
    DateTimeOffset? HistoricalLowAt,
    string? HistoricalLowShop,
    decimal? YearLow,
    DateTimeOffset? YearLowAt,
    IReadOnlyList<PriceHistoryPoint> Points
);

/// <summary>
/// Price quote for a game: the chosen store offer for that game.
/// </summary>
public sealed record PriceQuote(string GameId, StoreOffer Offer);

/// <summary>
/// Confirmed promotion. Its fields match UnverifiedDeal, but it is a separate type, so the two
/// halves of PromotionResult cannot be mixed up at compile time.
/// </summary>
public sealed record PromotionDeal(Game Game, StoreOffer Offer);

/// <summary>
/// Promotion not yet confirmed. It has the same shape as PromotionDeal but is kept distinct, so it
/// can only go in the Unverified list.
/// </summary>
public sealed record UnverifiedDeal(Game Game, StoreOffer Offer);

/// <summary>
/// Current promotions split into a verified half and an unverified half,
/// optionally marked as served from cache.
/// </summary>
public sealed record PromotionResult(
    IReadOnlyList<PromotionDeal> Verified,
    IReadOnlyList<UnverifiedDeal> Unverified,
    bool IsFromCache = false,
    DateTimeOffset? CachedAt = null
);

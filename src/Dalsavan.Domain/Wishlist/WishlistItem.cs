/*
 * A wishlisted game with an optional target price, which defaults to BRL, and the price, target
 * and time of the last notification.
 */
namespace Dalsavan.Domain.Wishlist;

public sealed class WishlistItem
{
    public required string GameId { get; init; }
    public required string Title { get; init; }
    public decimal? TargetPrice { get; init; }
    public string TargetCurrency { get; init; } = "BRL";
    public int? SteamAppId { get; init; }
    public string? CoverUrl { get; init; }
    /// <summary>
    /// Defaults to the UTC time the item is built unless init sets it.
    /// </summary>
    public DateTimeOffset AddedAt { get; init; } = DateTimeOffset.UtcNow;
    public decimal? LastNotifiedPrice { get; init; }
    public decimal? LastNotifiedTarget { get; init; }
    public DateTimeOffset? LastNotifiedAt { get; init; }
    public DateTimeOffset? IgnoredAt { get; init; }
    public string? Note { get; init; }
}

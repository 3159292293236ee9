using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Wishlist;

namespace Dalsavan.Desktop.Services;

/// <summary>
/// Notifies once when a wishlist game's best offer reaches its target. The price and target of
/// the last notice are kept on the item, so the same pair is never announced twice; a lower price
/// or a new target is.
/// </summary>
public sealed class WishlistMonitorService
{
    private readonly IWishlistRepository _repository;
    private readonly INotificationService _notifications;

    public WishlistMonitorService(IWishlistRepository repository, INotificationService notifications)
    {
        _repository = repository;
        _notifications = notifications;
    }

    /// <summary>
    /// Called after prices are refreshed with each item and its best offer; returns the items it
    /// notified, as saved.
    /// </summary>
    public async Task<IReadOnlyList<WishlistItem>> CheckAsync(
        IEnumerable<(WishlistItem Item, StoreOffer? Offer)> entries,
        CancellationToken cancellationToken = default)
    {
        var notified = new List<WishlistItem>();
        foreach (var (item, offer) in entries)
        {
            if (item.TargetPrice is not { } target || offer is null
                || !string.Equals(offer.Currency, item.TargetCurrency, StringComparison.OrdinalIgnoreCase)
                || offer.Price > target
                || (item.LastNotifiedPrice == offer.Price && item.LastNotifiedTarget == target))
            {
                continue;
            }

            var l = LocalizationService.Instance;
            // A notice that could not be shown is not recorded, so the next refresh tries again.
            try
            {
                await _notifications.ShowAsync(
                    l.Get("Wishlist.AlertTitle"),
                    l.Format("Wishlist.AlertMessage", item.Title, DisplayFormat.Money(offer.Price, offer.Currency), offer.StoreName ?? ProviderVisuals.FriendlyName(offer.StoreId)));
            }
            catch
            {
                continue;
            }

            var saved = Copy(item, target, item.TargetCurrency, offer.Price, target, DateTimeOffset.UtcNow);
            await _repository.AddAsync(saved, cancellationToken);
            notified.Add(saved);
        }

        return notified;
    }

    /// <summary>
    /// WishlistItem is init-only; this rebuilds it with a new target and notice record.
    /// </summary>
    internal static WishlistItem Copy(WishlistItem item, decimal? targetPrice, string targetCurrency, decimal? lastPrice, decimal? lastTarget, DateTimeOffset? lastAt) => new()
    {
        GameId = item.GameId,
        Title = item.Title,
        TargetPrice = targetPrice,
        TargetCurrency = targetCurrency,
        SteamAppId = item.SteamAppId,
        CoverUrl = item.CoverUrl,
        AddedAt = item.AddedAt,
        LastNotifiedPrice = lastPrice,
        LastNotifiedTarget = lastTarget,
        LastNotifiedAt = lastAt,
        IgnoredAt = item.IgnoredAt,
        Note = item.Note
    };
}

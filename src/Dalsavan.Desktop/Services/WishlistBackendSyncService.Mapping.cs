using Dalsavan.Application.Backend;
using Dalsavan.Domain.Wishlist;

namespace Dalsavan.Desktop.Services;

public sealed partial class WishlistBackendSyncService
{
    /// <summary>
    /// The backend keeps the target as whole cents, the reverse of the conversion SyncAllAsync
    /// applies to remote items.
    /// </summary>
    internal static BackendWishlistItem ToBackend(WishlistItem item) => new(
        item.GameId,
        item.Title,
        null,
        item.SteamAppId,
        item.TargetPrice is { } target ? (int)Math.Round(target * 100m, MidpointRounding.AwayFromZero) : null,
        item.TargetCurrency,
        item.IgnoredAt is not null,
        item.CoverUrl);
}

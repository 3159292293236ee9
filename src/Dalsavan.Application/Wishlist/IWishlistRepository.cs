/*
 * Declares storage for WishlistItem records: listing all items or the ignored ones, checking
 * membership, adding, and removing or restoring by string game id.
 */
using Dalsavan.Domain.Wishlist;

namespace Dalsavan.Application.Wishlist;

/// <summary>
/// Stores the wishlist items.
/// </summary>
public interface IWishlistRepository
{
    Task<IReadOnlyList<WishlistItem>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WishlistItem>> GetIgnoredAsync(CancellationToken cancellationToken = default);

    Task<bool> ContainsAsync(string gameId, CancellationToken cancellationToken = default);

    Task AddAsync(WishlistItem item, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove and restore take only the string game id, so callers address stored items by id
    /// rather than by WishlistItem.
    /// </summary>
    Task RemoveAsync(string gameId, CancellationToken cancellationToken = default);

    Task RestoreAsync(string gameId, CancellationToken cancellationToken = default);
}

/*
 * Declares calls that take a SteamApiSettings value and return owned games as SteamOwnedGame
 * records and the wishlist as plain integers.
 */
namespace Dalsavan.Application.Steam;

public interface ISteamWebApiClient
{
    Task<IReadOnlyList<SteamOwnedGame>> GetOwnedGamesAsync(SteamApiSettings settings, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<int>> GetWishlistAsync(SteamApiSettings settings, CancellationToken cancellationToken = default);
}

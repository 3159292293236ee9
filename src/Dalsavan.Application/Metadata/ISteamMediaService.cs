/*
 * Fetches Steam media for a given catalog game.
 */
namespace Dalsavan.Application.Metadata;

public interface ISteamMediaService
{
    Task<SteamMedia> GetAsync(Domain.Catalog.Game game, CancellationToken cancellationToken = default);
}

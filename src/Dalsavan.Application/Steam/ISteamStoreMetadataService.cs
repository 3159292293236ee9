/*
 * Declares store-metadata lookup by integer app id and a title search whose nullable result may
 * carry no id.
 */
namespace Dalsavan.Application.Steam;

public interface ISteamStoreMetadataService
{
    Task<SteamStoreMetadata> GetAsync(int appId, CancellationToken cancellationToken = default);

    Task<int?> FindSteamAppIdAsync(string title, CancellationToken cancellationToken = default);
}

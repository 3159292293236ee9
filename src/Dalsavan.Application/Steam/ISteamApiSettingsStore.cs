/*
 * Declares async loading and saving of SteamApiSettings, plus a synchronous call returning a Steam
 * ID string.
 */
namespace Dalsavan.Application.Steam;

public interface ISteamApiSettingsStore
{
    Task<SteamApiSettings> GetAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(SteamApiSettings settings, CancellationToken cancellationToken = default);

    string DiscoverSteamId();
}

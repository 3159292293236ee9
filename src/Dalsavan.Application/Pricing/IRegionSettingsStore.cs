/*
 * Async get and save of RegionSettings, plus a synchronous DetectRegion that returns a string.
 */
namespace Dalsavan.Application.Pricing;

public interface IRegionSettingsStore
{
    Task<RegionSettings> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(RegionSettings settings, CancellationToken cancellationToken = default);
    string DetectRegion();
}

/*
 * Async get, save and clear of ItadSettings; GetAsync returns a non-nullable value.
 */
namespace Dalsavan.Application.Pricing;

public interface IItadSettingsStore
{
    Task<ItadSettings> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ItadSettings settings, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

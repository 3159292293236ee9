/*
 * Async get, save and clear of IgdbCredentials; GetAsync returns a non-nullable value.
 */
namespace Dalsavan.Application.Metadata;

public interface IIgdbSettingsStore
{
    Task<IgdbCredentials> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(IgdbCredentials credentials, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

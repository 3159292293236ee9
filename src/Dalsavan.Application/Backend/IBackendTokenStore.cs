/*
 * Async get, save and clear of one backend token; GetAsync may return null.
 */
namespace Dalsavan.Application.Backend;

public interface IBackendTokenStore
{
    Task<string?> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(string token, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

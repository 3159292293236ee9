/*
 * Async load, save and clear of one LibrarySnapshot; LoadAsync may return null.
 */
namespace Dalsavan.Application.Library;

public interface ILibraryCache
{
    Task<LibrarySnapshot?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LibrarySnapshot snapshot, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

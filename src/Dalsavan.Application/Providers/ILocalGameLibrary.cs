/*
 * Local library contract: read entries or provider games, add by executable path, update, remove
 * by id and launch. Each change reports a ProviderActionResult.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Providers;

public interface ILocalGameLibrary
{
    Task<IReadOnlyList<LocalGameEntry>> GetEntriesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProviderGame>> GetGamesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Only the executable path is required; title and arguments are optional here.
    /// </summary>
    Task<ProviderActionResult> AddAsync(
        string executablePath,
        string? title = null,
        string? arguments = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike AddAsync, UpdateAsync requires a title.
    /// </summary>
    Task<ProviderActionResult> UpdateAsync(
        string id,
        string title,
        string executablePath,
        string? arguments = null,
        CancellationToken cancellationToken = default);

    Task<ProviderActionResult> RemoveAsync(string id, CancellationToken cancellationToken = default);

    Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default);
}

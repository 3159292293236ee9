/*
 * IGDB contract: credential validation, metadata by title and optional year, catalog search, and
 * release listings by window, whole or paged.
 */
namespace Dalsavan.Application.Metadata;

public interface IIgdbMetadataService
{
    Task<IgdbValidationResult> ValidateAsync(IgdbCredentials credentials, CancellationToken cancellationToken = default);
    Task<Domain.Catalog.GameMetadata> GetAsync(string title, int? releaseYear, CancellationToken cancellationToken = default);
    /// <summary>
    /// limit is 20 when the caller omits it.
    /// </summary>
    Task<IReadOnlyList<CatalogGameSummary>> SearchCatalogAsync(string query, int limit = 20, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReleaseGameSummary>> GetReleasesAsync(string window, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReleaseGameSummary>> GetReleasesPageAsync(string window, int offset, int limit, CancellationToken cancellationToken = default);
}

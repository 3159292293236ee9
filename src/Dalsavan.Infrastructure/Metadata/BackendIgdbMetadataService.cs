/*
 * Serves IGDB game metadata, catalog search and release lists by handing each call to the backend
 * account service instead of contacting IGDB itself. Credential validation never reaches the
 * backend and always reports failure with a fixed message, and only GetAsync changes what the
 * backend returns.
 */
using Dalsavan.Application.Backend;
using Dalsavan.Application.Metadata;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Metadata;

/// <summary>
/// IGDB reached through the companion backend, which holds the IGDB credentials.
/// </summary>
internal sealed class BackendIgdbMetadataService(IBackendAccountService backend) : IIgdbMetadataService
{
    /// <summary>
    /// The credentials live on the backend, so there is nothing on this device to test.
    /// </summary>
    public Task<IgdbValidationResult> ValidateAsync(IgdbCredentials credentials, CancellationToken cancellationToken = default) =>
        Task.FromResult(new IgdbValidationResult(false, "As credenciais do IGDB ficam no backend do Dalsavan."));

    public async Task<GameMetadata> GetAsync(string title, int? releaseYear, CancellationToken cancellationToken = default)
    {
        var metadata = await backend.GetIgdbMetadataAsync(title, releaseYear, cancellationToken);
        // The with expression yields a copy of the backend's metadata whose MetadataSource is set
        // to IGDB, whatever source the backend reported.
        return metadata with { MetadataSource = "IGDB" };
    }

    /// <summary>
    /// Query, limit and token pass through unchanged, and the default limit of 20 applies only when
    /// the caller omits it.
    /// </summary>
    public Task<IReadOnlyList<CatalogGameSummary>> SearchCatalogAsync(string query, int limit = 20, CancellationToken cancellationToken = default) =>
        backend.SearchIgdbAsync(query, limit, cancellationToken);

    public Task<IReadOnlyList<ReleaseGameSummary>> GetReleasesAsync(string window, CancellationToken cancellationToken = default) =>
        backend.GetIgdbReleasesAsync(window, cancellationToken);

    public Task<IReadOnlyList<ReleaseGameSummary>> GetReleasesPageAsync(string window, int offset, int limit, CancellationToken cancellationToken = default) =>
        backend.GetIgdbReleasesPageAsync(window, offset, limit, cancellationToken);
}

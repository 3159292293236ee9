/*
 * Featured slides for a locale, optionally with a forced refresh, plus popularity scores keyed by
 * integer game id for a list of ids.
 */
namespace Dalsavan.Application.Featured;

public interface IFeaturedService
{
    Task<IReadOnlyList<FeaturedSlide>> GetSlidesAsync(string locale, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FeaturedSlide>> GetSlidesAsync(string locale, bool forceRefresh, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<int, double>> GetPopularityAsync(IReadOnlyList<int> gameIds, CancellationToken cancellationToken = default);
}

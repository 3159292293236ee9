/*
 * Fetches a list of CheapShark deals; takes no filters.
 */
namespace Dalsavan.Application.Pricing;

public interface ICheapSharkDealsService
{
    Task<IReadOnlyList<CheapSharkDeal>> GetDealsAsync(CancellationToken cancellationToken = default);
}

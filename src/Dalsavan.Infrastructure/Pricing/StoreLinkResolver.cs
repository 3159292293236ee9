using Dalsavan.Application.Affiliates;
using Dalsavan.Application.Pricing;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Affiliates;

namespace Dalsavan.Infrastructure.Pricing;

/// <summary>
/// The link to open for an offer: the shop's own page (DirectUrl, else Url) with the store's
/// affiliate program applied. Null when the offer carries no absolute link.
/// </summary>
internal sealed class StoreLinkResolver(IAffiliateService affiliates) : IStoreLinkResolver
{
    public async Task<string?> ResolveAsync(Game game, StoreOffer offer, CancellationToken cancellationToken = default)
    {
        var url = new[] { offer.DirectUrl, offer.Url }.FirstOrDefault(link => Uri.IsWellFormedUriString(link, UriKind.Absolute));
        if (url is null)
        {
            return null;
        }

        var program = await affiliates.GetAsync(offer.StoreId, cancellationToken);
        return AffiliateLinkBuilder.Apply(url, program);
    }
}

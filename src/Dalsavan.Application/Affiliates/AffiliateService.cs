namespace Dalsavan.Application.Affiliates;

/// <summary>An active, disclosed affiliate program for one store.</summary>
public sealed record AffiliateProgram(
    string StoreId,
    string Mode,
    string ParameterName,
    string ParameterValue,
    string UrlTemplate,
    string DisclosurePt,
    string DisclosureEn);

/// <summary>
/// Looks up the affiliate program used to build store links for one store.
/// </summary>
public interface IAffiliateService
{
    /// <summary>The active program for a store, or null when none is configured.</summary>
    Task<AffiliateProgram?> GetAsync(string storeId, CancellationToken cancellationToken = default);
}

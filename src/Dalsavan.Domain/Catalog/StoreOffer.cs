namespace Dalsavan.Domain.Catalog;

/// <summary>
/// One store carrying the <i>same</i> Game, normalised into a shape every
/// frontend can render without re-deriving currency, discount or deadline
/// rules. `IsDemo` lets a weekend free play sit beside a core copy and stay
/// distinguishable; `IsHistoricalLow` lets each store's own record label ride
/// in instead of the board re-deriving one from its noisier price trail.
/// </summary>
public sealed record StoreOffer(
    string StoreId,
    decimal Price,
    decimal OriginalPrice,
    string Currency,
    string? Url = null,
    DateTimeOffset? EndsAt = null,
    bool IsDemo = false,
    bool IsHistoricalLow = false,
    string? Region = null,
    // Nullable by design: rows predating this field (and any
    // provider path that never learns it) must not be forced into a value
    // just to have a constructor field.
    string? Source = null,
    // The shop's own display name for this offer. Two storefronts can share a
    // `StoreId` on purpose — GreenManGaming's open catalogue carries both a
    // `game_store` and a `download_store` offer tagged 'greenmangaming' — and
    // keying a location chip off `StoreId` alone made the pair indistinguishable.
    // Additive and nullable so every existing construction site and the device
    // library cache round-trip are untouched.
    string? StoreName = null,
    // The offer's OWN checkout/"Buy from" URL as the storefront wrote it — a
    // real https product page. Distinct from `Url`; the store link opens this
    // one first and falls back to `Url`. Null when the feed gave an id with no URL.
    string? DirectUrl = null,
    // How `DirectUrl` was produced: `Observed` (the feed carried it) or
    // `Derived` (reconstructed from the StoreId). Nullable like `Source`.
    string? LinkSource = null)
{
    /// <summary>
    /// A discount needs a positive list price above the sale price, so a zero or missing
    /// OriginalPrice, or a Price at or above it, never reports a discount and keeps DiscountPercent
    /// from dividing by zero.
    /// </summary>
    public bool IsDiscounted => OriginalPrice > Price && OriginalPrice > 0m;

    /// <summary>
    /// Percent off list, rounded half away from zero: 19.99 from 39.99 is about 50.01 and gives 50,
    /// while 7.50 from 10.00 is exactly 25. A non-discounted offer is always 0, and a Price at or
    /// below zero can give 100 or more.
    /// </summary>
    public int DiscountPercent => IsDiscounted
        ? (int)Math.Round((1 - (Price / OriginalPrice)) * 100m, MidpointRounding.AwayFromZero)
        : 0;
}

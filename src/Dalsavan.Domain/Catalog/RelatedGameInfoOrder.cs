namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Sorts a game's resolved related-content (`GameMetadata.Related`) into the one
/// order every client renders it in (Flutter library detail, web detail cards,
/// API consumers): runtime before tool before addon, so a game that ships a
/// soundtrack actually plays the game first instead of burying it in a list
/// ordered by set population.
///
/// Pure and shared rather than re-derived per frontend (the v1.3.2
/// apps-render-only rule: an order the tray column and the Library screen
/// should agree on means nothing if each computes its own). `ForDisplay` is
/// idempotent over its own output — `OrderBy` is stable, so a second pass
/// leaves an already-sorted list untouched — the property the web's
/// remembered-last-sort pass depends on to be safe to apply unconditionally.
///
/// Within one category kind, <b>by release date</b> (newest first), then A→Z.
/// The release date is the publisher's own schema.org `datePublished` via
/// `RelatedGameInfo.ReleaseDate`, normalised onto the same license-tier
/// round-trip as the game body (PlaystationStoreJsonLd emits `datePublished`
/// too, so PS games are date-sorted). Provenance stays licence-safe by
/// construction (RESPONSIBILITIES 9.3.2, §9.6.7): this compares only the
/// related `applications` already resolved inside an upstream-owned body,
/// never fans out across operators. Titles are compared with
/// `StringComparer.CurrentCultureIgnoreCase`.
/// </summary>
public static class RelatedGameInfoOrder
{
    /// <summary>
    /// Order related content for display: runtime, tool, addon — each kind
    /// newest release first, unknown dates last, then A→Z. See <see cref="RelatedGameInfoOrder"/>.
    /// </summary>
    public static IReadOnlyList<RelatedGameInfo> ForDisplay(IEnumerable<RelatedGameInfo> content) =>
        [.. content
            .OrderBy(static game => game.ContentCategory.Order())
            .ThenByDescending(static game => game.ReleaseDate)
            .ThenBy(static game => game.Title, StringComparer.CurrentCultureIgnoreCase)];
}

namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Sorts a game's related content into the one order the game details page
/// renders it in: runtime before tool before addon, so a game that ships a
/// soundtrack actually plays the game first instead of burying it in a list
/// ordered by set population.
///
/// `ForDisplay` is idempotent over its own output — `OrderBy` is stable, so a
/// second pass leaves an already-sorted list untouched.
///
/// Within one category kind, <b>by release date</b> (newest first), then A→Z.
/// Titles are compared with `StringComparer.CurrentCultureIgnoreCase`.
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

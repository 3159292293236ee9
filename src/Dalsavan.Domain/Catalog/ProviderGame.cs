namespace Dalsavan.Domain.Catalog;

/// <summary>
/// A game the client has discovered on a launcher it already talks to —
/// Steam's library today; GOG, Epic and Playnite later — normalised into a
/// shape rich enough to paint a library card without the client holding the
/// launcher's own model. That is why it carries store URLs and playtime
/// rather than being a bare launch target.
///
/// It is deliberately <b>not</b> the Catalog — it isn't sellable and often
/// not even present in the provider's own store list — and deliberately not
/// <see cref="CrossStoreReleaseRow"/> either, because that one is about where
/// a game is <i>sold</i>, and this is about what is on the device. The
/// <c>StoreCatalog</c> tether is how an install resolves back to the
/// <i>same</i> <see cref="Game"/> the Deals board sells: slug first, release
/// year as the disambiguator when two titles share a slug (§RESPONSIBILITIES
/// 9.4, "make the library usable again"), and a best-effort fallback when the
/// provider observed nothing usable.
/// </summary>
public sealed record ProviderGame(
    string ProviderId,
    string ProviderGameId,
    string Title,
    int? ReleaseYear = null,
    bool Installed = false,
    string? InstallPath = null,
    TimeSpan? Playtime = null,
    DateTimeOffset? LastPlayed = null,
    string? LaunchTarget = null,
    bool IsDemo = false,
    string? CoverUrl = null,
    string? HeroUrl = null,
    // A typed carrier for what the client enriched onto an Installed
    // row that only arrives after the observation — Steam's
    // appWebsiteUrl is the store URL the device already holds (§RESPONSIBILITIES
    // 9.4), folded in by Steam's descriptor rather than re-scraped. Kept off
    // the provider adapters' call sites (different arity by construction) and
    // nullable so every other launcher's null is untouched.
    GameMetadata? Metadata = null,
    // True when this row is an in-game add-on (DLC, expansion, soundtrack,
    // bonus-content pack) rather than a full game — the client marks one
    // when its launcher knows the kind (Steam `DLC`, one row per app id:
    // an expansion and its soundtrack share `parent` but are two rows)
    // and leaves the default `false` otherwise. This is an additive,
    // defaulted carrier, so an unspecified value can only ever be "this
    // row is a game" — the hard rule that nothing is suppressed: an
    // erroneous extra game row costs far less than an erroneous hidden
    // one, and an unclassified add-on falls back to exactly the previous
    // behaviour (a row among the rest), never to invisibility. The client
    // renders an add-on row as a collapsed, clearly-labelled entry under
    // its ParentProviderGameId parent and leaves it out of the cross-store
    // catch (a launcher observation is not a sellable game). The storefront
    // composite path never sets this — today no storefront can classify an
    // extension, an accepted undercount.
    bool IsAddon = false,
    // For a row the client marked IsAddon: the launcher's game id (Steam's
    // `parent`) of the BASE-game row the add-on is bundled under. Null when
    // `parent` named nothing — the add-on then stays a deliberate top-level
    // row rather than being dropped (the hard rule: an uncertain parent link
    // is never a reason to vanish an item). Only meaningful when IsAddon is
    // set; the client leaves it null otherwise.
    string? ParentProviderGameId = null);

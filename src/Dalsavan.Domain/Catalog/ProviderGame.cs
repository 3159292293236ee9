namespace Dalsavan.Domain.Catalog;

/// <summary>
/// A game the client has discovered on a launcher it already talks to —
/// Steam, Epic, GOG, Amazon or a game added by hand — normalised into a
/// shape rich enough to paint a library card without the client holding the
/// launcher's own model. That is why it carries artwork URLs and playtime
/// rather than being a bare launch target.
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
    // Metadata the launcher already holds for this row (GOG's library
    // records carry it); null for every launcher that has none.
    GameMetadata? Metadata = null,
    // True when this row is an in-game add-on (DLC, expansion, soundtrack,
    // bonus-content pack) rather than a full game — the client marks one
    // when its launcher knows the kind (GOG, Epic and Amazon report it)
    // and leaves the default `false` otherwise. This is an additive,
    // defaulted carrier, so an unspecified value can only ever be "this
    // row is a game" — the hard rule that nothing is suppressed: an
    // erroneous extra game row costs far less than an erroneous hidden
    // one, and an unclassified add-on falls back to exactly the previous
    // behaviour (a row among the rest), never to invisibility. The library
    // keeps add-on rows apart, as OwnedAddon entries, and leaves them out of
    // the cross-store merge (a launcher observation is not a sellable game).
    bool IsAddon = false,
    // For a row the client marked IsAddon: the launcher's game id of the
    // BASE-game row the add-on is bundled under. Null when the launcher
    // named no parent — the add-on then stays a deliberate top-level
    // row rather than being dropped (the hard rule: an uncertain parent link
    // is never a reason to vanish an item). Only meaningful when IsAddon is
    // set; the client leaves it null otherwise.
    string? ParentProviderGameId = null);

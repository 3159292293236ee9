namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Ownership state for a game across the platform providers.
/// </summary>
public sealed record GameOwnership(
    string ProviderId,
    string ProviderGameId,
    bool IsInstalled,
    string? InstallPath = null,
    TimeSpan Playtime = default,
    DateTimeOffset? LastPlayed = null,
    string? LaunchTarget = null,
    bool IsDemo = false);

/// <summary>
/// DLC / add-on ownership for a provider.
/// </summary>
public sealed record OwnedAddon(
    string ProviderId,
    string ProviderAddonId,
    string Title,
    string? ParentProviderGameId = null,
    bool IsInstalled = false);

/// <summary>
/// Related game summary surfaced from IGDB or another provider.
/// </summary>
public sealed record RelatedGameInfo(
    int IgdbId,
    string Title,
    string? CoverUrl,
    DateOnly? ReleaseDate,
    string? GameType)
{
    /// <summary>
    /// Derived from ReleaseDate alone, so it is null whenever the date is unknown. A date of
    /// 2019-03-01 gives 2019.
    /// </summary>
    public int? ReleaseYear => ReleaseDate?.Year;

    /// <summary>
    /// Derived from GameType: runtime, tool or addon, the order related content is shown in.
    /// </summary>
    public ContentCategory ContentCategory => ContentCategoryExtensions.FromGameType(GameType);
}

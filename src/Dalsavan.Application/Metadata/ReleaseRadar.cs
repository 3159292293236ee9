namespace Dalsavan.Application.Metadata;


public sealed record IgdbValidationResult(bool Success, string Message);

/// <summary>
/// ReleaseDate and Rating may be null when unknown.
/// </summary>
public sealed record ReleaseGameSummary(int IgdbId, string Title, DateOnly? ReleaseDate, string? CoverUrl, IReadOnlyList<string> Platforms, double? Rating);

/// <summary>
/// Configuration settings for filtering game release radar.
/// </summary>
public sealed record ReleaseFilterSettings(bool Enabled = true, int MinHypes = 5, int MinFollows = 20, bool RequireCover = true, int Limit = 30)
{
    /// <summary>
    /// Shared instance built from the constructor defaults: enabled, 5 hypes, 20 follows, cover
    /// required, limit 30.
    /// </summary>
    public static ReleaseFilterSettings Default { get; } = new();
}

/// <summary>
/// One catalog search result; ReleaseDate may be null when unknown.
/// </summary>
public sealed record CatalogGameSummary(int IgdbId, string Title, DateOnly? ReleaseDate, string? CoverUrl, IReadOnlyList<string> Platforms);

/// <summary>
/// A game's description in Language, taken from Source (e.g. "Steam"); Text is null when none was found.
/// </summary>
public sealed record LocalizedDescription(string? Text, string? Language, string? Source);

/// <summary>
/// Screenshot URLs and trailers of a game's Steam app.
/// </summary>
public sealed record SteamMedia(IReadOnlyList<string> Screenshots, IReadOnlyList<Domain.Catalog.GameVideoInfo> Videos);

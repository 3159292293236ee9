/*
 * Holds one game's descriptive metadata as an immutable record whose values are set through an
 * object initializer. Only Title must be supplied. Every list property starts as an empty list, so
 * a caller that leaves one out can still enumerate it. MetadataSource falls back to "Demo" when no
 * source is given.
 */
namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Metadata describing a single hostable game.
/// </summary>
public sealed record GameMetadata
{
    /// <summary>
    /// The empty lists are assigned before any object initializer values, so a list set in the
    /// initializer replaces the empty default, while a list left out stays empty rather than null.
    /// </summary>
    public GameMetadata()
    {
        Themes = [];
        GameModes = [];
        PlayerPerspectives = [];
        Websites = [];
        Languages = [];
        AgeRatings = [];
        MultiplayerModes = [];
        ExternalGames = [];
        Videos = [];
        Dlcs = [];
        Expansions = [];
        StandaloneExpansions = [];
        SimilarGames = [];
        AdditionalContent = [];
        Genres = [];
        Platforms = [];
        Screenshots = [];
    }

    public required string Title { get; init; }

    public int? ReleaseYear { get; init; }

    public DateOnly? ReleaseDate { get; init; }

    public string? Summary { get; init; }

    public string? Storyline { get; init; }

    public string? GameStatus { get; init; }

    public string? GameType { get; init; }

    /// <summary>
    /// Record equality compares these list properties with their default equality, which is by
    /// reference, so two records holding lists with equal contents are still unequal.
    /// </summary>
    public IReadOnlyList<string> Themes { get; init; }

    public IReadOnlyList<string> GameModes { get; init; }

    public IReadOnlyList<string> PlayerPerspectives { get; init; }

    public IReadOnlyList<GameWebsiteInfo> Websites { get; init; }

    public IReadOnlyList<GameLanguageSupportInfo> Languages { get; init; }

    public IReadOnlyList<GameAgeRatingInfo> AgeRatings { get; init; }

    public IReadOnlyList<GameMultiplayerModeInfo> MultiplayerModes { get; init; }

    public IReadOnlyList<ExternalGameInfo> ExternalGames { get; init; }

    public IReadOnlyList<GameVideoInfo> Videos { get; init; }

    public IReadOnlyList<RelatedGameInfo> Dlcs { get; init; }

    public IReadOnlyList<RelatedGameInfo> Expansions { get; init; }

    public IReadOnlyList<RelatedGameInfo> StandaloneExpansions { get; init; }

    public IReadOnlyList<RelatedGameInfo> SimilarGames { get; init; }

    public IReadOnlyList<RelatedGameInfo> AdditionalContent { get; init; }

    /// <summary>
    /// Unlike the related-game lists, which start empty, a missing parent game is represented by
    /// null.
    /// </summary>
    public RelatedGameInfo? ParentGame { get; init; }

    public string? SummaryLanguage { get; init; }

    public string? SummarySource { get; init; }

    public string? Developer { get; init; }

    public string? Publisher { get; init; }

    public IReadOnlyList<string> Genres { get; init; }

    public IReadOnlyList<string> Platforms { get; init; }

    public string? CoverUrl { get; init; }

    public string? HeroUrl { get; init; }

    public IReadOnlyList<string> Screenshots { get; init; }

    public string? AccentColor { get; init; }

    public double? MetacriticScore { get; init; }

    public string? MetacriticUrl { get; init; }

    public double? CriticScore { get; init; }

    public string? CriticSource { get; init; }

    public string? CriticUrl { get; init; }

    /// <summary>
    /// A null hour count means no value was given, which differs from a value of zero.
    /// </summary>
    public double? HltbMainHours { get; init; }

    public double? HltbExtraHours { get; init; }

    public double? HltbCompletionistHours { get; init; }

    public string? HltbUrl { get; init; }

    public int? IgdbId { get; init; }

    /// <summary>
    /// This default applies only when the initializer does not set MetadataSource.
    /// </summary>
    public string MetadataSource { get; init; } = "Demo";
}

/*
 * Combines two GameMetadata snapshots into a new object field by field. The update wins wherever
 * it carries a value, and the base value is kept otherwise. Merge does all the work in one object
 * initializer and leaves both inputs as they were. Prefer supplies the rule for strings, where
 * null, empty or whitespace counts as absent. Nullable numbers and dates fall back only on null,
 * and lists fall back only when the update's list is empty.
 */
namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Small merge helper for metadata snapshots.
/// </summary>
public static class GameMetadataMerge
{
    /// <summary>
    /// Title and AccentColor always come from baseMetadata and ignore update. An empty update list
    /// or a blank update string counts as no data, so an update can never clear a value the base
    /// already has. Every list on update is read through Count, so none of them may be null. The
    /// preserveBaseArtwork flag reverses precedence for CoverUrl and HeroUrl only, and Screenshots
    /// still follow the update. With base cover "a" and update cover "b", false gives "b" and true
    /// gives "a"; true with a blank base cover still gives "b".
    /// </summary>
    public static GameMetadata Merge(GameMetadata baseMetadata, GameMetadata update, bool preserveBaseArtwork = false) =>
        new()
        {
            Title = baseMetadata.Title,
            ReleaseYear = update.ReleaseYear ?? baseMetadata.ReleaseYear,
            ReleaseDate = update.ReleaseDate ?? baseMetadata.ReleaseDate,
            Summary = Prefer(update.Summary, baseMetadata.Summary),
            Storyline = Prefer(update.Storyline, baseMetadata.Storyline),
            GameStatus = Prefer(update.GameStatus, baseMetadata.GameStatus),
            GameType = Prefer(update.GameType, baseMetadata.GameType),
            Themes = update.Themes.Count > 0 ? update.Themes : baseMetadata.Themes,
            GameModes = update.GameModes.Count > 0 ? update.GameModes : baseMetadata.GameModes,
            PlayerPerspectives = update.PlayerPerspectives.Count > 0 ? update.PlayerPerspectives : baseMetadata.PlayerPerspectives,
            Websites = update.Websites.Count > 0 ? update.Websites : baseMetadata.Websites,
            Languages = update.Languages.Count > 0 ? update.Languages : baseMetadata.Languages,
            AgeRatings = update.AgeRatings.Count > 0 ? update.AgeRatings : baseMetadata.AgeRatings,
            MultiplayerModes = update.MultiplayerModes.Count > 0 ? update.MultiplayerModes : baseMetadata.MultiplayerModes,
            ExternalGames = update.ExternalGames.Count > 0 ? update.ExternalGames : baseMetadata.ExternalGames,
            Videos = update.Videos.Count > 0 ? update.Videos : baseMetadata.Videos,
            Dlcs = update.Dlcs.Count > 0 ? update.Dlcs : baseMetadata.Dlcs,
            Expansions = update.Expansions.Count > 0 ? update.Expansions : baseMetadata.Expansions,
            StandaloneExpansions = update.StandaloneExpansions.Count > 0 ? update.StandaloneExpansions : baseMetadata.StandaloneExpansions,
            SimilarGames = update.SimilarGames.Count > 0 ? update.SimilarGames : baseMetadata.SimilarGames,
            AdditionalContent = update.AdditionalContent.Count > 0 ? update.AdditionalContent : baseMetadata.AdditionalContent,
            ParentGame = update.ParentGame ?? baseMetadata.ParentGame,
            SummaryLanguage = Prefer(update.SummaryLanguage, baseMetadata.SummaryLanguage),
            SummarySource = Prefer(update.SummarySource, baseMetadata.SummarySource),
            Developer = Prefer(update.Developer, baseMetadata.Developer),
            Publisher = Prefer(update.Publisher, baseMetadata.Publisher),
            Genres = update.Genres.Count > 0 ? update.Genres : baseMetadata.Genres,
            Platforms = update.Platforms.Count > 0 ? update.Platforms : baseMetadata.Platforms,
            CoverUrl = preserveBaseArtwork
                ? Prefer(baseMetadata.CoverUrl, update.CoverUrl)
                : Prefer(update.CoverUrl, baseMetadata.CoverUrl),
            HeroUrl = preserveBaseArtwork
                ? Prefer(baseMetadata.HeroUrl, update.HeroUrl)
                : Prefer(update.HeroUrl, baseMetadata.HeroUrl),
            Screenshots = update.Screenshots.Count > 0 ? update.Screenshots : baseMetadata.Screenshots,
            AccentColor = baseMetadata.AccentColor,
            MetacriticScore = update.MetacriticScore ?? baseMetadata.MetacriticScore,
            MetacriticUrl = Prefer(update.MetacriticUrl, baseMetadata.MetacriticUrl),
            CriticScore = update.CriticScore ?? baseMetadata.CriticScore,
            CriticSource = Prefer(update.CriticSource, baseMetadata.CriticSource),
            CriticUrl = Prefer(update.CriticUrl, baseMetadata.CriticUrl),
            HltbMainHours = update.HltbMainHours ?? baseMetadata.HltbMainHours,
            HltbExtraHours = update.HltbExtraHours ?? baseMetadata.HltbExtraHours,
            HltbCompletionistHours = update.HltbCompletionistHours ?? baseMetadata.HltbCompletionistHours,
            HltbUrl = Prefer(update.HltbUrl, baseMetadata.HltbUrl),
            IgdbId = update.IgdbId ?? baseMetadata.IgdbId,
            MetadataSource = string.IsNullOrWhiteSpace(update.MetadataSource)
                ? baseMetadata.MetadataSource
                : update.MetadataSource
        };

    /// <summary>
    /// Returns fallback when value is null, empty or whitespace, so Prefer("  ", "x") yields "x".
    /// The fallback itself is returned unchecked and may be blank or null.
    /// </summary>
    private static string? Prefer(string? value, string? fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
}

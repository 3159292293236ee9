namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Represents a website of a game.
/// </summary>
/// <param name="Type">The kind of website.</param>
/// <param name="Url">Homepage/website URL of the game.</param>
/// <param name="Trusted">Whether this URL is trusted.</param>
public sealed record GameWebsiteInfo(string Type, string Url, bool Trusted);

/// <summary>
/// Represents the language support information of a game.
/// </summary>
/// <param name="Language">The ISO code or name of the game language.</param>
/// <param name="SupportTypes">The types of support the game offers for the
/// language.</param>
public sealed record GameLanguageSupportInfo(
    string Language, IReadOnlyList<string> SupportTypes
);

/// <summary>
/// Represents an age rating of a game.
/// </summary>
/// <param name="Organization">The rating organization, like PEGI and
/// ESRB.</param>
/// <param name="Rating">The age rating.</param>
/// <param name="CoverUrl">The image of the rating.</param>
public sealed record GameAgeRatingInfo(
    string Organization, string Rating, string CoverUrl
);

/// <summary>
/// Represents the multiplayer mode information of a game.
/// </summary>
/// <param name="CampaignCoop">Whether the game has a co-op campaign.</param>
/// <param name="DropIn">Whether players can join a match already in progress.
/// </param>
/// <param name="LanCoop">Whether co-op can be played over LAN.</param>
/// <param name="OfflineCoop">Whether co-op can be played offline.</param>
/// <param name="OfflineCoopMax">How many players on the same device can join
/// offline co-op at most.</param>
/// <param name="OfflineMax">How many players on the same device can join an
/// offline game at most.</param>
/// <param name="OnlineCoop">Whether co-op can be played online.
/// </param>
/// <param name="OnlineCoopMax">How many players can join online co-op at most.
/// </param>
/// <param name="OnlineMax">How many players can join an online game at most.
/// </param>
/// <param name="SplitScreen">Whether the game has a split-screen mode.</param>
/// <param name="SplitScreenOnline">Whether the game has an online split-screen
/// mode.</param>
public sealed record GameMultiplayerModeInfo(
    bool CampaignCoop,
    bool DropIn,
    bool LanCoop,
    bool OfflineCoop,
    int? OfflineCoopMax,
    int? OfflineMax,
    bool OnlineCoop,
    int? OnlineCoopMax,
    int? OnlineMax,
    bool SplitScreen,
    bool SplitScreenOnline
);

/// <summary>
/// Represents the information of a game on another source.
/// </summary>
/// <param name="SourceId">The id of the other source.</param>
/// <param name="Name">The name of the game on the other source.</param>
/// <param name="Uid">The unique id for the game on the other source.</param>
/// <param name="Url">The detail page link for the game on the other source.
/// </param>
public sealed record ExternalGameInfo(
    int? SourceId, string Name, string Uid, string Url
);

/// <summary>
/// Represents a video of a game hosted on another site.
/// </summary>
/// <param name="Title">The title of the video.</param>
/// <param name="Url">The link of the video.</param>
/// <param name="ThumbnailUrl">The cover of the video.</param>
/// <param name="Source">The source site of the video.</param>
public sealed record GameVideoInfo(
    string Title, string Url, string ThumbnailUrl, string Source
);

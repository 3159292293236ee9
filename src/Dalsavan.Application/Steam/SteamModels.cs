/*
 * Immutable shapes for Steam Web API settings, owned games and store metadata, plus an exception
 * that carries only a message.
 */
namespace Dalsavan.Application.Steam;

public sealed record SteamApiSettings(string ApiKey, string SteamId);

public sealed record SteamOwnedGame(
    int AppId,
    string Name,
    TimeSpan Playtime,
    DateTimeOffset? LastPlayed);

public sealed class SteamWebApiException : Exception
{
    public SteamWebApiException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// The three flags default to false, so callers may omit them.
/// </summary>
public sealed record SteamStoreMetadata(
    int AppId,
    string Name,
    string CoverUrl,
    string Summary,
    bool IsFree = false,
    bool IsComingSoon = false,
    bool IsEarlyAccess = false);

/*
 * Immutable positional records carrying backend data: sync results, privacy settings, library and
 * active games, diagnostic receipts and game notes, each compared by value across all its fields.
 */
namespace Dalsavan.Application.Backend;

public sealed record BackendSteamSyncResult(
    bool Success,
    int Games,
    string Message);

public sealed record BackendPrivacy(
    bool LibrarySyncEnabled,
    bool SuggestionsOptOut,
    string PolicyVersion);

public sealed record BackendLibraryGame(
    string ExternalId,
    string Title,
    int? PlaytimeMinutes,
    DateTimeOffset? LastPlayedAt,
    string? IconHash,
    string? CoverUrl);

/// <summary>
/// Source is "desktop" unless a caller passes another value; StoreId, ExternalId and SteamAppId are
/// nullable, so only GameKey and Title are required identifiers.
/// </summary>
public sealed record BackendActiveGame(
    string GameKey,
    string Title,
    string? StoreId,
    string? ExternalId,
    string? CoverUrl,
    int? SteamAppId,
    DateTimeOffset StartedAt,
    string Source = "desktop");

public sealed record BackendDiagnosticReceipt(
    Guid Id,
    DateTimeOffset CreatedAt);

public sealed record BackendGameNote(
    string Id,
    string GameKey,
    string Title,
    string Content,
    string Kind,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/*
 * Immutable records that carry backend account data, sign-in links, companion pairing codes,
 * devices and wishlist entries; being records, they compare by value.
 */
namespace Dalsavan.Application.Backend;

/// <summary>
/// IsOffline is false unless set, and Identities holds the outside accounts linked to this one.
/// </summary>
public sealed record BackendAccount(Guid AccountId, string DisplayName, bool IsGuest, IReadOnlyList<BackendIdentity> Identities, bool IsOffline = false);

/// <summary>
/// The authorization URL goes with the time at which it expires.
/// </summary>
public sealed record BackendSteamLink(string AuthorizationUrl, DateTimeOffset ExpiresAt);

public sealed record BackendGoogleLink(string AuthorizationUrl, DateTimeOffset ExpiresAt);

public sealed record BackendCompanionPairing(string Code, DateTimeOffset ExpiresAt);

public sealed record BackendDevice(Guid Id, string Name, DateTimeOffset CreatedAt, DateTimeOffset LastSeenAt, bool IsCurrent);

/// <summary>
/// Only GameKey, Title and IsIgnored are required; every other field may be null.
/// </summary>
public sealed record BackendWishlistItem(string GameKey, string Title, string? StoreId, int? SteamAppId, int? TargetPriceCents, string? Currency, bool IsIgnored, string? CoverUrl);

/// <summary>
/// An outside account linked to the backend account; Provider is e.g. "steam" or "google".
/// </summary>
public sealed record BackendIdentity(string Provider, string ExternalId, string? DisplayName);

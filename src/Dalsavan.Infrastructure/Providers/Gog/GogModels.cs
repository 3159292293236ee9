using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Providers.Gog;

/// <summary>
/// A GOG sign-in: the account id and the bearer token for its API calls, with the refresh token
/// and expiry the token endpoint returned.
/// </summary>
internal sealed record GogCredentials(string UserId, string AccessToken, string? RefreshToken = null, DateTimeOffset? ExpiresAt = null);

internal sealed record GogUser(string Id, string Username);

internal sealed record GogGameRecord(string Id, GameMetadata Metadata, bool IsDlc);

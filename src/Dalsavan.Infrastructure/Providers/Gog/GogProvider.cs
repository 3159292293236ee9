using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Providers.Gog;

/// <summary>
/// The GOG library read through GogApiClient with the saved sign-in; DLC comes as add-ons. GOG
/// games are not installed or launched from here, so those answer "not supported".
/// </summary>
internal sealed class GogProvider(GogApiClient client) : GameProviderBase
{
    private string? _accountName;

    public override ProviderInfo Info => new(
        StoreIds.Gog, "GOG", "#86328A", IsDemo: false,
        IsConnected: File.Exists(AppDataPaths.GogCredentials),
        ProviderCapabilities.Library | ProviderCapabilities.ManageAccount,
        _accountName);

    public override async Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(CancellationToken cancellationToken = default)
    {
        var credentials = await GogCredentialStore.LoadAsync(cancellationToken);
        if (credentials is null)
            return [];

        // An expired token is renewed with the refresh token before the library is read.
        if (credentials.ExpiresAt <= DateTimeOffset.UtcNow && credentials.RefreshToken is { } refreshToken)
        {
            var (renewed, _) = await GogAccountConnector.RequestTokenAsync(
                $"grant_type=refresh_token&refresh_token={Uri.EscapeDataString(refreshToken)}", cancellationToken);
            if (renewed is not null)
            {
                await GogCredentialStore.SaveAsync(renewed, cancellationToken);
                credentials = renewed;
            }
        }

        _accountName = (await client.GetUserAsync(credentials, cancellationToken))?.Username ?? _accountName;
        var records = await client.GetLibraryAsync(credentials, cancellationToken);
        return records.Select(record => new ProviderGame(
            StoreIds.Gog, record.Id, record.Metadata.Title, record.Metadata.ReleaseYear,
            CoverUrl: record.Metadata.CoverUrl, HeroUrl: record.Metadata.HeroUrl,
            Metadata: record.Metadata, IsAddon: record.IsDlc)).ToArray();
    }
}

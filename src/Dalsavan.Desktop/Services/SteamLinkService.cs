using Dalsavan.Application.Backend;
using Dalsavan.Application.Shell;
using Dalsavan.Desktop.Localization;

namespace Dalsavan.Desktop.Services;

/// <summary>
/// Links the backend account to Steam: the backend hands out an authorization page, the user
/// signs in there, and once the account shows its Steam identity the backend syncs the library.
/// </summary>
public sealed class SteamLinkService
{
    // No redirect: the desktop polls the account, and the backend's own page confirms the link.
    private const string RedirectUri = "";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private readonly IBackendAccountService _backend;
    private readonly IExternalLinkService _links;

    public SteamLinkService(IBackendAccountService backend, IExternalLinkService links)
    {
        _backend = backend;
        _links = links;
    }

    /// <summary>
    /// Returns the sync result once the account is linked, a failed one when the authorization page
    /// could not be opened, or null when the link expired first.
    /// </summary>
    public async Task<BackendSteamSyncResult?> LinkAsync(CancellationToken cancellationToken = default)
    {
        var link = await _backend.StartSteamLinkAsync(RedirectUri, cancellationToken);
        if (!await _links.OpenAsync(link.AuthorizationUrl, cancellationToken))
        {
            return new BackendSteamSyncResult(false, 0, LocalizationService.Instance.Format("Settings.SteamLinkNotOpened", link.AuthorizationUrl));
        }

        while (DateTimeOffset.UtcNow < link.ExpiresAt)
        {
            var account = await _backend.GetAccountAsync(cancellationToken);
            if (account.Identities.Any(identity => string.Equals(identity.Provider, "steam", StringComparison.OrdinalIgnoreCase)))
            {
                return await _backend.SyncSteamAsync(cancellationToken);
            }

            await Task.Delay(PollInterval, cancellationToken);
        }

        return null;
    }
}

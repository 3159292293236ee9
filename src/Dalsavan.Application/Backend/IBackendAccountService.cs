/*
 * Client contract for the backend: account and guest session, sign-in links and pairing, wishlist,
 * Steam data, IGDB lookups, offers and price history, privacy, library and active-game publishing,
 * diagnostics and per-game notes.
 */
namespace Dalsavan.Application.Backend;

public interface IBackendAccountService
{
    Task<BackendAccount> GetAccountAsync(CancellationToken cancellationToken = default);
    Task<BackendAccount> EnsureGuestAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns only a Task, so no value comes back to the caller.
    /// </summary>
    Task ExchangeDeviceCodeAsync(string code, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both link starts take a redirect URI supplied by the caller.
    /// </summary>
    Task<BackendSteamLink> StartSteamLinkAsync(string redirectUri, CancellationToken cancellationToken = default);
    Task<BackendGoogleLink> StartGoogleLinkAsync(string redirectUri, CancellationToken cancellationToken = default);
    Task<BackendCompanionPairing> StartCompanionPairingAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BackendDevice>> GetDevicesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BackendWishlistItem>> GetWishlistAsync(CancellationToken cancellationToken = default);
    Task PutWishlistItemAsync(BackendWishlistItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// Items are put as whole BackendWishlistItem values but deleted by game key alone.
    /// </summary>
    Task DeleteWishlistItemAsync(string gameKey, CancellationToken cancellationToken = default);
    Task<BackendSteamSyncResult> SyncSteamAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Steam.SteamOwnedGame>> GetSteamGamesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<int>> GetSteamWishlistAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// These four IGDB calls match IIgdbMetadataService in parameters and return types, except that
    /// SearchIgdbAsync gives limit no default.
    /// </summary>
    Task<Domain.Catalog.GameMetadata> GetIgdbMetadataAsync(string title, int? releaseYear, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Metadata.CatalogGameSummary>> SearchIgdbAsync(string query, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Metadata.ReleaseGameSummary>> GetIgdbReleasesAsync(string window, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<Metadata.ReleaseGameSummary>> GetIgdbReleasesPageAsync(string window, int offset, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// gameId may be null; title and country are required, and the Steam app id is optional.
    /// </summary>
    Task<IReadOnlyList<Domain.Catalog.StoreOffer>> GetOffersAsync(string? gameId, string title, int? steamAppId, string country, CancellationToken cancellationToken = default);
    /// <summary>
    /// Each BackendPriceLookup carries its own Key beside the title and optional Steam app id; the
    /// result maps string keys to offer lists.
    /// </summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<Domain.Catalog.StoreOffer>>> GetOffersBatchAsync(
        IReadOnlyList<BackendPriceLookup> games, string country, CancellationToken cancellationToken = default);
    Task<Pricing.PriceHistory> GetPriceHistoryAsync(string title, int? steamAppId, string country, CancellationToken cancellationToken = default);
    Task<BackendPrivacy> GetPrivacyAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Both privacy setters take a policyVersion along with the flag and return a BackendPrivacy.
    /// </summary>
    Task<BackendPrivacy> SetLibrarySyncAsync(bool enabled, string policyVersion, CancellationToken cancellationToken = default);
    Task<BackendPrivacy> SetSuggestionsAsync(bool optOut, string policyVersion, CancellationToken cancellationToken = default);
    Task SyncLibraryAsync(string storeId, IReadOnlyList<BackendLibraryGame> games, CancellationToken cancellationToken = default);
    /// <summary>
    /// Publishing takes a BackendActiveGame, while clearing takes no game argument.
    /// </summary>
    Task PublishActiveGameAsync(BackendActiveGame game, CancellationToken cancellationToken = default);
    Task ClearActiveGameAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The diagnostic file is passed as raw bytes with its name, together with description, app
    /// version and platform.
    /// </summary>
    Task<BackendDiagnosticReceipt> SendDiagnosticsAsync(string description, string appVersion, string platform, string fileName, byte[] content, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BackendGameNote>> GetGameNotesAsync(string gameKey, CancellationToken cancellationToken = default);
    /// <summary>
    /// Accepts a null id; the other fields are required strings, and a BackendGameNote is returned.
    /// </summary>
    Task<BackendGameNote> SaveGameNoteAsync(string? id, string gameKey, string title, string content, string kind, CancellationToken cancellationToken = default);
    Task DeleteGameNoteAsync(string id, CancellationToken cancellationToken = default);
    Task DeleteLibraryAsync(CancellationToken cancellationToken = default);
}

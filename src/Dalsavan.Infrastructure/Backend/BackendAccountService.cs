/*
 * Turns each account, library, wishlist, price, metadata, privacy, notes and presence operation
 * into one HTTP call to the backend through a single generic sender. That sender puts the bearer
 * token on every signed request, serializes the body as JSON and reads the reply back. It also
 * converts transport failures and error statuses into the program's two backend exceptions. Token
 * lookup goes through the shared token store. A gate makes sure that concurrent first calls with
 * no stored token create only one guest account. Several list routes wrap their results in an
 * items envelope, which the methods unwrap before returning.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Steam;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Backend;

/// <summary>
/// The companion backend's client: every member is one call of its v1 route, signed with the
/// device token. With no token stored, a guest account is created first and its token saved.
/// </summary>
internal sealed class BackendAccountService(IBackendTokenStore tokenStore) : IBackendAccountService
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so the PascalCase records
    /// below bind to the backend's JSON fields, such as items and message.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The trailing slash on the base address keeps relative routes like v1/account under the
    /// resolved path; without it the last path segment would be replaced. The 15-second timeout
    /// surfaces as a TaskCanceledException, which SendAsync reports as the backend not answering.
    /// </summary>
    private readonly HttpClient _client = new()
    {
        BaseAddress = new Uri(BackendApiUrl.Resolve() + "/"),
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// A one-slot async gate that only guest creation in GetTokenAsync holds.
    /// </summary>
    private readonly SemaphoreSlim _guestGate = new(1, 1);

    public Task<BackendAccount> GetAccountAsync(CancellationToken cancellationToken = default) =>
        SendAsync<BackendAccount>(HttpMethod.Get, "v1/account", null, cancellationToken);

    /// <summary>
    /// When GetTokenAsync just created a guest, its account is returned without a second request.
    /// Otherwise the account is fetched with the stored token.
    /// </summary>
    public async Task<BackendAccount> EnsureGuestAsync(CancellationToken cancellationToken = default) =>
        (await GetTokenAsync(cancellationToken)).Created ?? await GetAccountAsync(cancellationToken);

    public Task ExchangeDeviceCodeAsync(string code, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "v1/device/code", new { code }, cancellationToken);

    public Task<BackendSteamLink> StartSteamLinkAsync(string redirectUri, CancellationToken cancellationToken = default) =>
        SendAsync<BackendSteamLink>(HttpMethod.Post, "v1/steam/link", new { redirectUri }, cancellationToken);

    public Task<BackendGoogleLink> StartGoogleLinkAsync(string redirectUri, CancellationToken cancellationToken = default) =>
        SendAsync<BackendGoogleLink>(HttpMethod.Post, "v1/google/link", new { redirectUri }, cancellationToken);

    public Task<BackendCompanionPairing> StartCompanionPairingAsync(CancellationToken cancellationToken = default) =>
        SendAsync<BackendCompanionPairing>(HttpMethod.Post, "v1/companion/pairing", null, cancellationToken);

    public async Task<IReadOnlyList<BackendDevice>> GetDevicesAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<BackendDevice>>(HttpMethod.Get, "v1/devices", null, cancellationToken)).Items;

    public async Task<IReadOnlyList<BackendWishlistItem>> GetWishlistAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<BackendWishlistItem>>(HttpMethod.Get, "v1/wishlist", null, cancellationToken)).Items;

    /// <summary>
    /// The game key is escaped so that spaces or slashes stay inside a single path segment.
    /// </summary>
    public Task PutWishlistItemAsync(BackendWishlistItem item, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Put, $"v1/wishlist/{Uri.EscapeDataString(item.GameKey)}", item, cancellationToken);

    public Task DeleteWishlistItemAsync(string gameKey, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"v1/wishlist/{Uri.EscapeDataString(gameKey)}", null, cancellationToken);

    public Task<BackendSteamSyncResult> SyncSteamAsync(CancellationToken cancellationToken = default) =>
        SendAsync<BackendSteamSyncResult>(HttpMethod.Post, "v1/steam/sync", null, cancellationToken);

    /// <summary>
    /// Rows with no playtime become a zero TimeSpan, and minutes are converted, so 90 becomes 1 h
    /// 30 min.
    /// </summary>
    public async Task<IReadOnlyList<SteamOwnedGame>> GetSteamGamesAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<SteamGameRow>>(HttpMethod.Get, "v1/steam/games", null, cancellationToken)).Items
            .Select(game => new SteamOwnedGame(game.AppId, game.Name, TimeSpan.FromMinutes(game.PlaytimeMinutes ?? 0), game.LastPlayed))
            .ToList();

    public async Task<IReadOnlyList<int>> GetSteamWishlistAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<int>>(HttpMethod.Get, "v1/steam/wishlist", null, cancellationToken)).Items;

    /// <summary>
    /// Query drops null parameters, so a missing release year leaves only the title in the query
    /// string.
    /// </summary>
    public Task<GameMetadata> GetIgdbMetadataAsync(string title, int? releaseYear, CancellationToken cancellationToken = default) =>
        SendAsync<GameMetadata>(HttpMethod.Get, Query("v1/igdb/metadata", ("title", title), ("releaseYear", releaseYear)), null, cancellationToken);

    public async Task<IReadOnlyList<CatalogGameSummary>> SearchIgdbAsync(string query, int limit, CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<CatalogGameSummary>>(HttpMethod.Get, Query("v1/igdb/search", ("query", query), ("limit", limit)), null, cancellationToken)).Items;

    public async Task<IReadOnlyList<ReleaseGameSummary>> GetIgdbReleasesAsync(string window, CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<ReleaseGameSummary>>(HttpMethod.Get, Query("v1/igdb/releases", ("window", window)), null, cancellationToken)).Items;

    public async Task<IReadOnlyList<ReleaseGameSummary>> GetIgdbReleasesPageAsync(string window, int offset, int limit, CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<ReleaseGameSummary>>(HttpMethod.Get,
            Query("v1/igdb/releases", ("window", window), ("offset", offset), ("limit", limit)), null, cancellationToken)).Items;

    public async Task<IReadOnlyList<StoreOffer>> GetOffersAsync(string? gameId, string title, int? steamAppId, string country, CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<StoreOffer>>(HttpMethod.Get,
            Query("v1/offers", ("gameId", gameId), ("title", title), ("steamAppId", steamAppId), ("country", country)), null, cancellationToken)).Items;

    /// <summary>
    /// The backend's dictionary is returned as it is, with the keys the backend chose.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<StoreOffer>>> GetOffersBatchAsync(
        IReadOnlyList<BackendPriceLookup> games, string country, CancellationToken cancellationToken = default) =>
        (await SendAsync<OffersBatch>(HttpMethod.Post, "v1/offers/batch", new { country, games }, cancellationToken)).Offers;

    public Task<PriceHistory> GetPriceHistoryAsync(string title, int? steamAppId, string country, CancellationToken cancellationToken = default) =>
        SendAsync<PriceHistory>(HttpMethod.Get,
            Query("v1/prices/history", ("title", title), ("steamAppId", steamAppId), ("country", country)), null, cancellationToken);

    public Task<BackendPrivacy> GetPrivacyAsync(CancellationToken cancellationToken = default) =>
        SendAsync<BackendPrivacy>(HttpMethod.Get, "v1/privacy", null, cancellationToken);

    public Task<BackendPrivacy> SetLibrarySyncAsync(bool enabled, string policyVersion, CancellationToken cancellationToken = default) =>
        SendAsync<BackendPrivacy>(HttpMethod.Put, "v1/privacy/library-sync", new { enabled, policyVersion }, cancellationToken);

    public Task<BackendPrivacy> SetSuggestionsAsync(bool optOut, string policyVersion, CancellationToken cancellationToken = default) =>
        SendAsync<BackendPrivacy>(HttpMethod.Put, "v1/privacy/suggestions", new { optOut, policyVersion }, cancellationToken);

    public Task SyncLibraryAsync(string storeId, IReadOnlyList<BackendLibraryGame> games, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Put, $"v1/library/{Uri.EscapeDataString(storeId)}", new { games }, cancellationToken);

    public Task PublishActiveGameAsync(BackendActiveGame game, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Put, "v1/presence/active-game", game, cancellationToken);

    public Task ClearActiveGameAsync(CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Delete, "v1/presence/active-game", null, cancellationToken);

    public Task<BackendDiagnosticReceipt> SendDiagnosticsAsync(string description, string appVersion, string platform, string fileName, byte[] content, CancellationToken cancellationToken = default) =>
        SendAsync<BackendDiagnosticReceipt>(HttpMethod.Post, "v1/diagnostics",
            new { description, appVersion, platform, fileName, content }, cancellationToken);

    public async Task<IReadOnlyList<BackendGameNote>> GetGameNotesAsync(string gameKey, CancellationToken cancellationToken = default) =>
        (await SendAsync<Listing<BackendGameNote>>(HttpMethod.Get, Query("v1/notes", ("gameKey", gameKey)), null, cancellationToken)).Items;

    /// <summary>
    /// A null id creates a note with POST on the collection route; any other id replaces that note
    /// with PUT. The body is the same in both cases.
    /// </summary>
    public Task<BackendGameNote> SaveGameNoteAsync(string? id, string gameKey, string title, string content, string kind, CancellationToken cancellationToken = default) =>
        SendAsync<BackendGameNote>(id is null ? HttpMethod.Post : HttpMethod.Put,
            id is null ? "v1/notes" : $"v1/notes/{Uri.EscapeDataString(id)}",
            new { gameKey, title, content, kind }, cancellationToken);

    public Task DeleteGameNoteAsync(string id, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"v1/notes/{Uri.EscapeDataString(id)}", null, cancellationToken);

    public Task DeleteLibraryAsync(CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Delete, "v1/library", null, cancellationToken);

    /// <summary>
    /// The stored token, or a new guest account's (Created) when none is stored; the gate keeps
    /// calls that start together from creating two guests.
    /// </summary>
    private async Task<(string Token, BackendAccount? Created)> GetTokenAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate once a token has been saved.
        if (await tokenStore.GetAsync(cancellationToken) is { } token)
        {
            return (token, null);
        }

        await _guestGate.WaitAsync(cancellationToken);
        try
        {
            // Checked again inside the gate, because a call that held the gate before this one may
            // already have created and saved the guest token.
            if (await tokenStore.GetAsync(cancellationToken) is { } saved)
            {
                return (saved, null);
            }

            // Sent unsigned because no token exists yet. A signed send would call GetTokenAsync
            // again, and that call would wait on the gate this call already holds.
            var guest = await SendAsync<GuestSession>(HttpMethod.Post, "v1/account/guest",
                new { deviceName = Environment.MachineName }, cancellationToken, signed: false);
            // The token is saved before the gate is released, so waiting calls find it on their
            // second check instead of creating another guest.
            await tokenStore.SaveAsync(guest.Token, cancellationToken);
            return (guest.Token, guest.Account);
        }
        finally
        {
            // Released in finally, so a failed guest creation leaves the gate open and a later
            // call can try again.
            _guestGate.Release();
        }
    }

    /// <summary>
    /// Sends one request and reads its JSON answer (default for 204). An unreachable backend or a
    /// timeout raises BackendUnavailableException; a non-success status raises BackendApiException
    /// with the backend's message.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken, bool signed = true)
    {
        using var request = new HttpRequestMessage(method, route);
        if (signed)
        {
            // Every signed request goes through GetTokenAsync, so whichever signed call runs first
            // creates the guest account when no token is stored. Token lookup sits outside the try
            // below, so guest-creation failures arrive already converted by that inner SendAsync.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (await GetTokenAsync(cancellationToken)).Token);
        }

        if (body is not null)
        {
            // Calls with a null body send no content at all, not a JSON null.
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        try
        {
            using var response = await _client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read as text first, so a body that is not JSON can still be
                // tried and ignored.
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                string? message = null;
                try
                {
                    // An empty, non-JSON or message-less body leaves the message null. For
                    // example, an HTML 502 page turns into the fallback text carrying HTTP 502.
                    message = JsonSerializer.Deserialize<ErrorBody>(text, JsonOptions)?.Message;
                }
                catch (JsonException)
                {
                }

                throw new BackendApiException(message ?? $"O servidor recusou o pedido (HTTP {(int)response.StatusCode}).");
            }

            // A 204 yields default(T), which is null for records and an empty JsonElement. Callers
            // that return a plain Task discard it anyway.
            return response.StatusCode == HttpStatusCode.NoContent
                ? default!
                : (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken))!;
        }
        catch (HttpRequestException ex)
        {
            throw new BackendUnavailableException($"Servidor do Dalsavan indisponível: {ex.Message}");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new BackendUnavailableException("O servidor do Dalsavan não respondeu a tempo.");
        }
    }

    /// <summary>
    /// Parameters with a null value are skipped and the rest are escaped using invariant
    /// formatting. For example, title Hollow Knight with a null releaseYear gives
    /// v1/igdb/metadata?title=Hollow%20Knight. When every value is null, the route ends in a bare
    /// question mark.
    /// </summary>
    private static string Query(string route, params (string Name, object? Value)[] parameters) =>
        route + "?" + string.Join("&", parameters
            .Where(parameter => parameter.Value is not null)
            .Select(parameter => $"{parameter.Name}={Uri.EscapeDataString(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture)!)}"));

    /// <summary>
    /// Envelope for list replies that arrive as an object with an items array.
    /// </summary>
    private sealed record Listing<T>(IReadOnlyList<T> Items);

    /// <summary>
    /// Reply of the unsigned guest route: the new token together with the created account.
    /// </summary>
    private sealed record GuestSession(string Token, BackendAccount Account);

    /// <summary>
    /// Wire shape of a Steam game row; it is mapped to SteamOwnedGame in GetSteamGamesAsync.
    /// </summary>
    private sealed record SteamGameRow(int AppId, string Name, int? PlaytimeMinutes, DateTimeOffset? LastPlayed);

    private sealed record OffersBatch(Dictionary<string, IReadOnlyList<StoreOffer>> Offers);

    private sealed record ErrorBody(string? Message);
}

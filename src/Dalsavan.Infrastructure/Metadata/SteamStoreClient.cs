using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Steam;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Metadata;

/// <summary>
/// The Steam store's public API at DALSAVAN_STEAM_STORE_URL (default https://store.steampowered.com):
/// app details, title search, media and localized descriptions. A game's app id comes from its Steam
/// ownership, else from a search whose result title normalizes to the game's.
/// </summary>
internal sealed class SteamStoreClient(IRegionSettingsStore regions)
    : ISteamStoreMetadataService, ISteamMediaService, ILocalizedDescriptionService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    // Steam's names for the languages the program asks for; anything else is read in English.
    private static readonly Dictionary<string, string> SteamLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pt-BR"] = "brazilian",
        ["en"] = "english",
    };

    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("DALSAVAN_STEAM_STORE_URL") is { Length: > 0 } url ? url : "https://store.steampowered.com").TrimEnd('/');

    public async Task<SteamStoreMetadata> GetAsync(int appId, CancellationToken cancellationToken = default)
    {
        var app = await GetAppAsync(appId, "brazilian", cancellationToken)
            ?? throw new SteamWebApiException($"A loja Steam não tem o app {appId}.");
        return new SteamStoreMetadata(
            appId,
            app.Name ?? string.Empty,
            app.HeaderImage ?? string.Empty,
            Text(app.ShortDescription) ?? string.Empty,
            app.IsFree,
            app.ReleaseDate?.ComingSoon == true,
            // Steam lists early access as genre 70.
            app.Genres?.Any(genre => genre.Id == "70") == true);
    }

    public async Task<int?> FindSteamAppIdAsync(string title, CancellationToken cancellationToken = default)
    {
        var country = (await regions.GetAsync(cancellationToken)).Resolve(StoreIds.Steam);
        var result = await _client.GetFromJsonAsync<SearchResult>(
            $"{BaseUrl}/api/storesearch/?term={Uri.EscapeDataString(title)}&l=english&cc={country}", JsonOptions, cancellationToken);
        var wanted = GameIdentity.NormalizeTitle(title);
        return result?.Items?.FirstOrDefault(item => item.Type == "app" && GameIdentity.NormalizeTitle(item.Name ?? string.Empty) == wanted)?.Id;
    }

    public async Task<SteamMedia> GetAsync(Game game, CancellationToken cancellationToken = default)
    {
        var appId = await ResolveAppIdAsync(game, cancellationToken);
        var app = appId is null ? null : await GetAppAsync(appId.Value, "english", cancellationToken);
        var screenshots = app?.Screenshots?.Select(shot => shot.PathFull).OfType<string>().ToArray() ?? [];
        var videos = app?.Movies?
            .Select(movie => new GameVideoInfo(movie.Name ?? string.Empty, movie.Mp4?.Max ?? movie.Webm?.Max ?? movie.HlsH264 ?? string.Empty, movie.Thumbnail ?? string.Empty, "Steam"))
            .Where(video => video.Url.Length > 0)
            .ToArray() ?? [];
        return new SteamMedia(screenshots, videos);
    }

    public async Task<LocalizedDescription> GetAsync(Game game, string targetLanguage, CancellationToken cancellationToken = default)
    {
        var appId = await ResolveAppIdAsync(game, cancellationToken);
        if (appId is null)
        {
            return new LocalizedDescription(null, null, null);
        }

        var steamLanguage = SteamLanguages.GetValueOrDefault(targetLanguage, "english");
        var english = Text((await GetAppAsync(appId.Value, "english", cancellationToken))?.ShortDescription);
        if (steamLanguage == "english" || english is null)
        {
            return new LocalizedDescription(english, english is null ? null : "en", english is null ? null : "Steam");
        }

        // Steam answers in English when the page has no text in the language asked for.
        var localized = Text((await GetAppAsync(appId.Value, steamLanguage, cancellationToken))?.ShortDescription);
        return localized is null || localized == english
            ? new LocalizedDescription(english, "en", "Steam")
            : new LocalizedDescription(localized, targetLanguage, "Steam");
    }

    /// <summary>The app id of the game's Steam ownership, if it has one.</summary>
    internal static int? OwnedAppId(Game game) =>
        game.Ownerships
            .Where(ownership => ownership.ProviderId == StoreIds.Steam)
            .Select(ownership => int.TryParse(ownership.ProviderGameId, out var appId) ? appId : (int?)null)
            .FirstOrDefault(appId => appId is not null);

    private async Task<int?> ResolveAppIdAsync(Game game, CancellationToken cancellationToken) =>
        OwnedAppId(game) ?? await FindSteamAppIdAsync(game.Title, cancellationToken);

    private async Task<AppData?> GetAppAsync(int appId, string language, CancellationToken cancellationToken)
    {
        var result = await _client.GetFromJsonAsync<Dictionary<string, AppEnvelope>>(
            $"{BaseUrl}/api/appdetails?appids={appId}&l={language}", JsonOptions, cancellationToken);
        return result?.GetValueOrDefault(appId.ToString()) is { Success: true } envelope ? envelope.Data : null;
    }

    private static string? Text(string? html) =>
        string.IsNullOrWhiteSpace(html) ? null : WebUtility.HtmlDecode(html).Trim();

    private sealed record SearchResult(IReadOnlyList<SearchItem>? Items);

    private sealed record SearchItem(string? Type, string? Name, int Id);

    private sealed record AppEnvelope(bool Success, AppData? Data);

    private sealed record AppData(
        string? Name,
        bool IsFree,
        string? ShortDescription,
        string? HeaderImage,
        ReleaseDateData? ReleaseDate,
        IReadOnlyList<GenreData>? Genres,
        IReadOnlyList<ScreenshotData>? Screenshots,
        IReadOnlyList<MovieData>? Movies);

    private sealed record ReleaseDateData(bool ComingSoon);

    private sealed record GenreData(string? Id);

    private sealed record ScreenshotData(string? PathFull);

    private sealed record MovieData(string? Name, string? Thumbnail, VideoFormats? Mp4, VideoFormats? Webm, string? HlsH264);

    private sealed record VideoFormats(string? Max);
}

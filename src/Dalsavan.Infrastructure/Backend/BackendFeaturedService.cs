/*
 * Fetches featured slides per locale and game popularity scores from the backend API, and caches
 * both. Slides pass through three tiers: an in-memory copy for one locale, then a JSON file on
 * disk, then the HTTP endpoint. A fresh HTTP result is written back to both caches. Popularity
 * lookups turn the requested IDs into a sorted key and cache the scores per key for an hour,
 * guarded by a lock. Failures inside the HTTP and file steps fall back to stale data or an empty
 * result instead of propagating.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Featured;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Backend;

internal sealed class BackendFeaturedService : IFeaturedService
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching, for both the API
    /// payloads and the on-disk cache file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Ages are measured against UtcNow, so slides are reused for up to 30 minutes and popularity
    /// entries for up to 60.
    /// </summary>
    private static readonly TimeSpan SlideTtl = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan PopularityTtl = TimeSpan.FromMinutes(60);

    private readonly IBackendTokenStore tokenStore;
    private readonly HttpClient _client;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Holds slides for only one locale; a request for another locale misses here and later
    /// replaces it through SetMemory.
    /// </summary>
    private IReadOnlyList<FeaturedSlide>? _memorySlides;
    private DateTimeOffset _memorySlidesAt;
    private string? _memoryLocale;

    private readonly object _popularityLock = new();
    /// <summary>
    /// Keyed by the comma-joined sorted ID list, so the same IDs in any order or with duplicates
    /// share one entry; entries are overwritten but never removed.
    /// </summary>
    private readonly Dictionary<
        string,
        (
            DateTimeOffset At,
            IReadOnlyDictionary<int, double> Scores
        )
    > _popularity = new(StringComparer.Ordinal);

    public BackendFeaturedService(IBackendTokenStore tokenStore)
    {
        this.tokenStore = tokenStore;
        // The trailing slash makes relative paths such as "v1/featured" append to the resolved
        // base path instead of replacing its last segment.
        _client = new HttpClient
        {
            BaseAddress = new Uri(BackendApiUrl.Resolve() + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public Task<IReadOnlyList<FeaturedSlide>> GetSlidesAsync(
        string locale,
        CancellationToken cancellationToken = default)
        => GetSlidesAsync(locale, false, cancellationToken);

    public async Task<IReadOnlyList<FeaturedSlide>> GetSlidesAsync(
        string locale,
        bool forceRefresh,
        CancellationToken cancellationToken = default)
    {
        // Null or blank becomes pt-BR, and trimming lets " en-US " share cache entries with
        // "en-US"; later comparisons also ignore case.
        var normalizedLocale = string.IsNullOrWhiteSpace(locale)
            ? "pt-BR"
            : locale.Trim();

        if (!forceRefresh &&
            _memorySlides is not null &&
            string.Equals(
                _memoryLocale,
                normalizedLocale,
                StringComparison.OrdinalIgnoreCase) &&
            DateTimeOffset.UtcNow - _memorySlidesAt < SlideTtl)
            return _memorySlides;

        // The file is read even when forceRefresh is set, so a failed request can still return its
        // slides.
        var cached = await ReadFileCacheAsync(
            normalizedLocale,
            cancellationToken);

        if (!forceRefresh &&
            cached is not null &&
            DateTimeOffset.UtcNow - cached.SavedAt < SlideTtl)
        {
            SetMemory(cached.Slides, normalizedLocale);
            return cached.Slides;
        }

        try
        {
            using var response = await _client.GetAsync(
                $"v1/featured?locale={Uri.EscapeDataString(normalizedLocale)}",
                cancellationToken);

            // Returns the file copy even if expired, or empty if there is none, and leaves the
            // memory cache untouched.
            if (!response.IsSuccessStatusCode)
                return cached?.Slides ?? [];

            var payload = await response.Content
                .ReadFromJsonAsync<SlidesResponse>(
                    JsonOptions,
                    cancellationToken);

            // A payload with no slides is cached as an empty list, so that empty result is served
            // until the TTL runs out.
            var slides = payload?.Slides
                ?? Array.Empty<FeaturedSlide>();

            SetMemory(slides, normalizedLocale);

            await WriteFileCacheAsync(
                new CacheFile(
                    DateTimeOffset.UtcNow,
                    normalizedLocale,
                    slides),
                cancellationToken);

            return slides;
        }
        catch
        {
            // Also catches JSON errors and cancellation, answering with stale file data or an
            // empty list.
            return cached?.Slides ?? [];
        }
    }

    public async Task<IReadOnlyDictionary<int, double>> GetPopularityAsync(
        IReadOnlyList<int> gameIds,
        CancellationToken cancellationToken = default)
    {
        // For example [7, 3, 7, -1] becomes [3, 7] with key "3,7"; because Take follows Order,
        // only the 500 smallest IDs are kept.
        var ids = gameIds
            .Where(id => id > 0)
            .Distinct()
            .Order()
            .Take(500)
            .ToArray();

        if (ids.Length == 0)
            return
                new Dictionary<int, double>();

        var key = string.Join(",", ids);

        // The lock covers only dictionary access, not the HTTP call, so two concurrent misses for
        // one key can both fetch and the later write wins.
        lock (_popularityLock)
        {
            if (_popularity.TryGetValue(
                    key,
                    out var cached) &&
                DateTimeOffset.UtcNow - cached.At <
                PopularityTtl)
            {
                return cached.Scores;
            }
        }

        var token = await tokenStore
            .GetAsync(cancellationToken);

        // Without a token the backend is not called and nothing is cached, so a later call with a
        // token fetches normally.
        if (string.IsNullOrWhiteSpace(token))
            return
                new Dictionary<int, double>();

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"v1/catalog/popularity?ids={Uri.EscapeDataString(key)}");

            request.Headers.Authorization =
                new AuthenticationHeaderValue(
                    "Bearer",
                    token);

            using var response =
                await _client.SendAsync(
                    request,
                    cancellationToken);

            // An unauthorized or failed response is not cached, so the next call for the same key
            // tries again.
            if (response.StatusCode ==
                HttpStatusCode.Unauthorized)
                return new Dictionary<int, double>();

            if (!response.IsSuccessStatusCode)
                return new Dictionary<int, double>();

            var payload = await response.Content
                .ReadFromJsonAsync<PopularityResponse>(
                    JsonOptions,
                    cancellationToken);

            var scores = payload?.Scores
                ?? new Dictionary<int, double>();

            lock (_popularityLock)
            {
                _popularity[key] =
                    (
                        DateTimeOffset.UtcNow,
                        scores
                    );
            }

            return scores;
        }
        catch
        {
            return new Dictionary<int, double>();
        }
    }

    /// <summary>
    /// The timestamp is taken at storage time, so slides loaded from a nearly expired file still
    /// get a full 30-minute window in memory.
    /// </summary>
    private void SetMemory(
        IReadOnlyList<FeaturedSlide> slides,
        string locale)
    {
        _memorySlides = slides;
        _memoryLocale = locale;
        _memorySlidesAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// One file serves all locales; a file saved for another locale, missing, or unreadable is
    /// reported as null.
    /// </summary>
    private static async Task<CacheFile?> ReadFileCacheAsync(
        string locale,
        CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(AppDataPaths.FeaturedCache))
                return null;

            await using var stream = File.OpenRead(
                AppDataPaths.FeaturedCache);

            var cached = await JsonSerializer.DeserializeAsync<CacheFile>(
                stream,
                JsonOptions,
                cancellationToken);

            return cached is not null &&
                string.Equals(
                    cached.Locale,
                    locale,
                    StringComparison.OrdinalIgnoreCase)
                    ? cached
                    : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task WriteFileCacheAsync(
        CacheFile cache,
        CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(
                AppDataPaths.CacheRoot);

            // Serializing to a temporary file and then moving it over the target means a partly
            // written file never sits at the cache path.
            var tempPath =
                AppDataPaths.FeaturedCache + ".tmp";

            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(
                    stream,
                    cache,
                    JsonOptions,
                    cancellationToken);
            }

            File.Move(
                tempPath,
                AppDataPaths.FeaturedCache,
                true);
        }
        catch
        {
            // Cache de runtime é best-effort.
        }
    }

    private sealed record SlidesResponse(
        IReadOnlyList<FeaturedSlide> Slides);

    private sealed record PopularityResponse(
        Dictionary<int, double> Scores);

    /// <summary>
    /// SavedAt is checked against SlideTtl, and Locale must match the request before the slides are
    /// reused.
    /// </summary>
    private sealed record CacheFile(
        DateTimeOffset SavedAt,
        string Locale,
        IReadOnlyList<FeaturedSlide> Slides);
}

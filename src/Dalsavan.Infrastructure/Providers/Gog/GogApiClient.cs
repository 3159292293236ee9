/*
 * Loads a GOG account's owned releases and turns each into a game record with metadata.
 * GetLibraryAsync first pages through the galaxy-library release list, keeping only entries whose
 * platform is gog. It then fetches details for up to six releases at a time from GamesDB, falling
 * back to the products API when GamesDB fails or gives nothing usable. The results are
 * deduplicated by Id and sorted by title. GetUserAsync reads the account's username on its own.
 * Every request goes through one static HttpClient and carries the caller's bearer token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Providers.Gog;

internal sealed class GogApiClient
{
    /// <summary>
    /// Created once per process and shared by all calls, so connections are reused instead of a new
    /// client being built per request.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();

    public async Task<IReadOnlyList<GogGameRecord>> GetLibraryAsync(GogCredentials credentials, CancellationToken cancellationToken = default)
    {
        // A non-success page response throws here, which aborts the whole library load before any
        // detail request is made.
        IReadOnlyList<GogLibraryEntry> releases = await GetLibraryEntriesAsync(credentials, cancellationToken);
        // Records are added in completion order, not listing order, so only the final sort gives a
        // stable order.
        List<GogGameRecord> results = new(releases.Count);
        // Caps concurrent detail lookups at six; each lookup may make two HTTP calls (GamesDB then
        // fallback) while holding one slot.
        SemaphoreSlim gate = new(6, 6);

        try
        {
            await Task.WhenAll(releases.Select(async entry =>
            {
                // Awaited before the try so Release runs only after a slot was actually taken; a
                // cancelled wait throws without releasing.
                await gate.WaitAsync(cancellationToken);
                try
                {
                    GogGameRecord? record = await GetGameAsync(entry, credentials, cancellationToken);
                    // List<T> is not thread-safe and many lambdas complete concurrently, so
                    // additions are serialized on the list itself.
                    if (record is not null)
                        lock (results) results.Add(record);
                }
                finally
                {
                    gate.Release();
                }
            }));

            // Keeps the first record per Id using ordinal comparison; which duplicate survives
            // depends on completion order. The survivors are then sorted by title using the
            // current culture, ignoring case.
            return results
                .GroupBy(record => record.Id, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(record => record.Metadata.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        finally
        {
            // Safe to dispose here because WhenAll has finished every lambda, whether it succeeded
            // or threw.
            gate.Dispose();
        }
    }

    /// <summary>
    /// Any failure, including cancellation or malformed JSON, returns null rather than throwing.
    /// </summary>
    public async Task<GogUser?> GetUserAsync(GogCredentials credentials, CancellationToken cancellationToken = default)
    {
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, $"https://users.gog.com/users/{Uri.EscapeDataString(credentials.UserId)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
            request.Headers.UserAgent.ParseAdd("Dalsavan/0.1");
            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            // If username is present but not a string or null, GetString throws, and the catch
            // turns that into a null result.
            string? username = document.RootElement.TryGetProperty("username", out JsonElement value) ? value.GetString() : null;
            // Falls back to the caller's UserId when the response has no string id.
            string id = GetString(document.RootElement, "id") ?? credentials.UserId;
            // A blank or missing username means no user, even on a 200 response.
            return string.IsNullOrWhiteSpace(username) ? null : new GogUser(id, username);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows next_page_token until it is absent or blank and collects the entries from every page
    /// into a single list.
    /// </summary>
    private static async Task<IReadOnlyList<GogLibraryEntry>> GetLibraryEntriesAsync(GogCredentials credentials, CancellationToken cancellationToken)
    {
        List<GogLibraryEntry> entries = [];
        string? nextPage = null;

        do
        {
            // Rebuilt on each pass so the page token is appended to the bare URL and never stacked
            // onto a previous one.
            string endpoint = $"https://galaxy-library.gog.com/users/{Uri.EscapeDataString(credentials.UserId)}/releases";
            if (!string.IsNullOrWhiteSpace(nextPage))
                endpoint += $"?page_token={Uri.EscapeDataString(nextPage)}";

            using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
            request.Headers.UserAgent.ParseAdd("Dalsavan/0.1");
            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"A GOG respondeu HTTP {(int)response.StatusCode} ao carregar a biblioteca.");

            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            JsonElement root = document.RootElement;

            // A page without an items array adds nothing, but paging still continues if it carries
            // a next token.
            if (root.TryGetProperty("items", out JsonElement items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement releaseElement in items.EnumerateArray())
                {
                    string? externalId = releaseElement.TryGetProperty("external_id", out JsonElement idElement) ? idElement.GetString() : null;
                    string? platformId = releaseElement.TryGetProperty("platform_id", out JsonElement platformElement) ? platformElement.GetString() : null;
                    string? certificate = releaseElement.TryGetProperty("certificate", out JsonElement certificateElement) ? certificateElement.GetString() : null;
                    // Releases from other platforms and entries without an id are dropped; the
                    // platform match ignores case.
                    if (!string.IsNullOrWhiteSpace(externalId) &&
                        string.Equals(platformId, "gog", StringComparison.OrdinalIgnoreCase))
                    {
                        entries.Add(new GogLibraryEntry(externalId, certificate));
                    }
                }
            }

            // A missing, null or blank token ends the do-while after the current page.
            nextPage = root.TryGetProperty("next_page_token", out JsonElement nextElement) ? nextElement.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(nextPage));

        return entries;
    }

    /// <summary>
    /// Tries GamesDB first; the products endpoint is used when GamesDB returns non-success, an
    /// unusable payload, or throws.
    /// </summary>
    private static async Task<GogGameRecord?> GetGameAsync(GogLibraryEntry entry, GogCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            string endpoint = $"https://gamesdb.gog.com/platforms/gog/external_releases/{Uri.EscapeDataString(entry.ExternalId)}";
            using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
            request.Headers.UserAgent.ParseAdd("Dalsavan/0.1");
            // The library certificate from the listing is forwarded only when one was supplied.
            if (!string.IsNullOrWhiteSpace(entry.Certificate))
                request.Headers.TryAddWithoutValidation("X-GOG-Library-Cert", entry.Certificate);

            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
                GogGameRecord? record = ParseGamesDb(entry.ExternalId, document.RootElement);
                if (record is not null) return record;
            }
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
        }

        return await GetProductFallbackAsync(entry.ExternalId, credentials, cancellationToken);
    }

    private static GogGameRecord? ParseGamesDb(string id, JsonElement root)
    {
        string? type = GetString(root, "type");
        // Computed before the filter below, which also lets "game" and "mod" through as non-DLC.
        bool isDlc = type is "dlc" or "addon" or "expansion" or "pack";
        // A null or unrecognized type rejects the record here, and GetGameAsync then tries the
        // fallback endpoint.
        if (type is not ("game" or "mod" or "dlc" or "addon" or "expansion" or "pack"))
            return null;

        // Details may sit in a nested game object; when there is none, the root itself is read as
        // the game.
        JsonElement game = root.TryGetProperty("game", out JsonElement embedded) && embedded.ValueKind == JsonValueKind.Object
            ? embedded
            : root;
        // Only an explicit JSON false hides the release; a missing flag keeps it.
        if (game.TryGetProperty("visible_in_library", out JsonElement visible) && visible.ValueKind == JsonValueKind.False)
            return null;

        // The release-level title wins over the game-level one; a blank result rejects the record.
        string? title = Localized(root, "title") ?? Localized(game, "title");
        if (string.IsNullOrWhiteSpace(title)) return null;

        DateOnly? releaseDate = ParseDate(GetString(root, "first_release_date"));
        string? summary = Localized(root, "summary");
        IReadOnlyList<string> developers = ReadNames(game, "developers");
        IReadOnlyList<string> publishers = ReadNames(game, "publishers");
        IReadOnlyList<string> genres = ReadLocalizedNames(game, "genres");
        IReadOnlyList<string> platforms = ReadPlatforms(root);

        // The vertical cover is preferred; the plain cover is used only when the vertical one is
        // missing.
        string? cover = ImageUrl(game, "vertical_cover") ?? ImageUrl(game, "cover");
        string? hero = ImageUrl(game, "background");

        // Multiple developers or publishers are joined with ", ", so ["A","B"] becomes "A, B"; an
        // empty list gives null.
        return new GogGameRecord(id, new GameMetadata
        {
            Title = title.Trim(),
            ReleaseYear = releaseDate?.Year,
            ReleaseDate = releaseDate,
            Summary = summary,
            Developer = developers.Count == 0 ? null : string.Join(", ", developers),
            Publisher = publishers.Count == 0 ? null : string.Join(", ", publishers),
            Genres = genres,
            Platforms = platforms,
            CoverUrl = cover,
            HeroUrl = hero,
            MetadataSource = "GOG GamesDB"
        }, isDlc);
    }

    private static async Task<GogGameRecord?> GetProductFallbackAsync(string id, GogCredentials credentials, CancellationToken cancellationToken)
    {
        try
        {
            // Asks for the en-US locale and expands the description so the summary fields are
            // present.
            string endpoint = $"https://api.gog.com/products/{Uri.EscapeDataString(id)}?locale=en-US&expand=description";
            using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
            request.Headers.UserAgent.ParseAdd("Dalsavan/0.1");
            using HttpResponseMessage response = await HttpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            JsonElement root = document.RootElement;
            string? title = GetString(root, "title");
            string? gogType = GetString(root, "game_type");
            // Unlike the GamesDB parser, the type match here ignores case, so "DLC" also counts as
            // DLC.
            bool isDlc = gogType?.Equals("dlc", StringComparison.OrdinalIgnoreCase) == true ||
                         gogType?.Equals("addon", StringComparison.OrdinalIgnoreCase) == true ||
                         gogType?.Equals("expansion", StringComparison.OrdinalIgnoreCase) == true ||
                         gogType?.Equals("pack", StringComparison.OrdinalIgnoreCase) == true;
            // Only titled releases of game type or a DLC-like type are kept; anything else returns
            // null.
            if (string.IsNullOrWhiteSpace(title) ||
                (!isDlc && !string.Equals(gogType, "game", StringComparison.OrdinalIgnoreCase))) return null;

            DateOnly? releaseDate = ParseDate(GetString(root, "release_date"));
            // A missing images property leaves a default element, which GetString treats as a
            // non-object and reads as null.
            JsonElement images = root.TryGetProperty("images", out JsonElement value) ? value : default;
            // The background is tried first for the cover, so cover and hero are the same URL
            // whenever a background exists.
            string? cover = NormalizeImage(GetString(images, "background")) ?? NormalizeImage(GetString(images, "logo"));
            string? hero = NormalizeImage(GetString(images, "background"));
            string? summary = null;
            // The full description is preferred over the lead text.
            if (root.TryGetProperty("description", out JsonElement description))
                summary = GetString(description, "full") ?? GetString(description, "lead");

            return new GogGameRecord(id, new GameMetadata
            {
                Title = title.Trim(),
                ReleaseYear = releaseDate?.Year,
                ReleaseDate = releaseDate,
                Summary = summary,
                CoverUrl = cover,
                HeroUrl = hero,
                Platforms = ReadCompatibility(root),
                MetadataSource = "GOG Produtos"
            }, isDlc);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Collects non-blank string "name" values from an array of objects, e.g.
    /// [{"name":"X"},{"name":""}] gives ["X"].
    /// </summary>
    private static IReadOnlyList<string> ReadNames(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object) return [];
        if (!element.TryGetProperty(property, out JsonElement array) || array.ValueKind != JsonValueKind.Array) return [];
        return array.EnumerateArray().Select(item => GetString(item, "name")).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name!).ToArray();
    }

    /// <summary>
    /// Same as ReadNames, but each name may be a plain string or a per-locale object resolved by
    /// Localized.
    /// </summary>
    private static IReadOnlyList<string> ReadLocalizedNames(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object) return [];
        if (!element.TryGetProperty(property, out JsonElement array) || array.ValueKind != JsonValueKind.Array) return [];
        return array.EnumerateArray().Select(item => Localized(item, "name")).Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name!).ToArray();
    }

    /// <summary>
    /// Reads operating system names from supported_operating_systems; a missing array or non-object
    /// root gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ReadPlatforms(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object) return [];
        if (!root.TryGetProperty("supported_operating_systems", out JsonElement platforms) || platforms.ValueKind != JsonValueKind.Array)
            return [];

        return platforms.EnumerateArray().Select(item => GetString(item, "name"))
            .Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name!).ToArray();
    }

    /// <summary>
    /// Maps boolean flags to display names in the fixed order Windows, macOS, Linux; only a JSON
    /// true counts.
    /// </summary>
    private static IReadOnlyList<string> ReadCompatibility(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("content_system_compatibility", out JsonElement compatibility))
            return [];

        List<string> values = [];
        if (compatibility.TryGetProperty("windows", out JsonElement windows) && windows.ValueKind == JsonValueKind.True)
            values.Add("Windows");
        if (compatibility.TryGetProperty("osx", out JsonElement osx) && osx.ValueKind == JsonValueKind.True)
            values.Add("macOS");
        if (compatibility.TryGetProperty("linux", out JsonElement linux) && linux.ValueKind == JsonValueKind.True)
            values.Add("Linux");
        return values;
    }

    /// <summary>
    /// Accepts a plain string or a locale map; for a map it tries en-US, then "*", then the first
    /// non-blank value. So {"pt-BR":"Jogo","en-US":"Game"} yields "Game".
    /// </summary>
    private static string? Localized(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out JsonElement value)) return null;
        if (value.ValueKind == JsonValueKind.String) return value.GetString();
        if (value.ValueKind != JsonValueKind.Object) return null;

        return GetString(value, "en-US") ?? GetString(value, "*") ??
               value.EnumerateObject().Select(entry => entry.Value.GetString()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Expands a url_format template by removing "{formatter}" and setting "{ext}" to jpg, so
    /// "a{formatter}.{ext}" becomes "a.jpg".
    /// </summary>
    private static string? ImageUrl(JsonElement game, string property)
    {
        if (game.ValueKind != JsonValueKind.Object ||
            !game.TryGetProperty(property, out JsonElement image) ||
            image.ValueKind != JsonValueKind.Object ||
            !image.TryGetProperty("url_format", out JsonElement urlFormat))
            return null;

        string? url = urlFormat.GetString();
        if (string.IsNullOrWhiteSpace(url)) return null;
        return NormalizeImage(url.Replace("{formatter}", string.Empty, StringComparison.Ordinal).Replace("{ext}", "jpg", StringComparison.Ordinal));
    }

    /// <summary>
    /// Protocol-relative URLs starting with "//" get an https: prefix; other URLs pass through
    /// unchanged.
    /// </summary>
    private static string? NormalizeImage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        return url.StartsWith("//", StringComparison.Ordinal) ? $"https:{url}" : url;
    }

    /// <summary>
    /// Parses only the first ten characters as yyyy-MM-dd, so a timestamp with a time suffix
    /// becomes its date part. Shorter or non-matching values give null.
    /// </summary>
    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length < 10) return null;
        return DateOnly.TryParseExact(value[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateOnly date) ? date : null;
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is missing, or its value is not
    /// a string; a numeric id therefore reads as null.
    /// </summary>
    private static string? GetString(JsonElement element, string property)
    {
        return element.ValueKind == JsonValueKind.Object &&
               element.TryGetProperty(property, out JsonElement value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Each request may run up to four minutes before timing out, and the client sends a default
    /// user agent on every request.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        HttpClient client = new(new GogHostRedirectHandler()) { Timeout = TimeSpan.FromMinutes(4) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Dalsavan/0.1");
        return client;
    }

    /// <summary>
    /// Pairs a release id with the optional library certificate that GetGameAsync sends to GamesDB.
    /// </summary>
    private sealed record GogLibraryEntry(string ExternalId, string? Certificate);
}

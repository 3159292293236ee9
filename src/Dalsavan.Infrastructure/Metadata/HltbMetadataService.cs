using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalsavan.Application.Metadata;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Metadata;

/// <summary>
/// HowLongToBeat's search API at DALSAVAN_HLTB_URL (default https://howlongtobeat.com). Only an
/// entry whose title normalizes to the searched one counts, the release year breaking ties.
/// </summary>
internal sealed class HltbMetadataService : IHltbMetadataService
{
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string BaseUrl =>
        (Environment.GetEnvironmentVariable("DALSAVAN_HLTB_URL") is { Length: > 0 } url ? url : "https://howlongtobeat.com").TrimEnd('/');

    public async Task<HltbTimes?> GetAsync(string title, int? releaseYear, CancellationToken cancellationToken = default)
    {
        var baseUrl = BaseUrl;
        SearchResponse? response;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/search")
            {
                Content = JsonContent.Create(new
                {
                    searchType = "games",
                    searchTerms = title.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                    searchPage = 1,
                    size = 20,
                }),
            };
            request.Headers.Referrer = new Uri(baseUrl + "/");
            using var reply = await _client.SendAsync(request, cancellationToken);
            if (!reply.IsSuccessStatusCode)
            {
                throw new HltbApiException($"O HowLongToBeat respondeu com erro ({(int)reply.StatusCode}).");
            }

            response = await reply.Content.ReadFromJsonAsync<SearchResponse>(cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
            || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            throw new HltbApiException("Não foi possível consultar o HowLongToBeat: " + exception.Message);
        }

        var wanted = GameIdentity.NormalizeTitle(title);
        var match = (response?.Data ?? [])
            .Where(entry => GameIdentity.NormalizeTitle(entry.Name ?? string.Empty) == wanted)
            .OrderByDescending(entry => entry.ReleaseYear == releaseYear)
            .FirstOrDefault();
        return match is null
            ? null
            : new HltbTimes(match.Id, match.Name!, match.ReleaseYear is > 0 ? match.ReleaseYear : null,
                Hours(match.Main), Hours(match.Extra), Hours(match.Completionist), $"{baseUrl}/game/{match.Id}");
    }

    // HowLongToBeat gives seconds and 0 for an unknown time.
    private static double? Hours(int seconds) => seconds > 0 ? Math.Round(seconds / 3600d, 1) : null;

    private sealed record SearchResponse([property: JsonPropertyName("data")] IReadOnlyList<Entry>? Data);

    private sealed record Entry(
        [property: JsonPropertyName("game_id")] int Id,
        [property: JsonPropertyName("game_name")] string? Name,
        [property: JsonPropertyName("release_world")] int? ReleaseYear,
        [property: JsonPropertyName("comp_main")] int Main,
        [property: JsonPropertyName("comp_plus")] int Extra,
        [property: JsonPropertyName("comp_100")] int Completionist);
}

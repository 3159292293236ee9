// Stands in for HowLongToBeat's search API (https://howlongtobeat.com/api/search), under /hltb.
// Entries come from the "hltb" section of data.json; times are in seconds as the real API gives them.
using System.Text.Json.Nodes;

namespace Dalsavan.Stubs;

internal static class HltbRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
        app.MapPost("/hltb/api/search", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var terms = body?["searchTerms"]?.AsArray().Select(term => term!.GetValue<string>().ToLowerInvariant()).ToArray() ?? [];
            var games = data.Seed["hltb"]!["games"]!.AsArray()
                .Where(game => terms.All(term => game!["game_name"]!.GetValue<string>().ToLowerInvariant().Contains(term)))
                .Select(game => game!.DeepClone())
                .ToArray();
            return Results.Json(new JsonObject { ["count"] = games.Length, ["data"] = new JsonArray(games) });
        });
    }
}

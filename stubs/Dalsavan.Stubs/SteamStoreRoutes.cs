// Stands in for the Steam store's public API (https://store.steampowered.com/api/…), under
// /steam-store: title search and app details with screenshots, trailers and the short description in
// the language asked for (English when the app has none in it). Apps come from the "steamStore"
// section of data.json; media links point back at this server.
using System.Text.Json.Nodes;

namespace Dalsavan.Stubs;

internal static class SteamStoreRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
        JsonArray Apps() => data.Seed["steamStore"]!["apps"]!.AsArray();

        app.MapGet("/steam-store/api/storesearch", (HttpRequest request, string? term) =>
        {
            var words = (term ?? string.Empty).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var items = Apps()
                .Where(entry => words.Length > 0 && words.All(word => entry!["name"]!.GetValue<string>().ToLowerInvariant().Contains(word)))
                .Select(entry => (JsonNode)new JsonObject
                {
                    ["type"] = "app",
                    ["name"] = entry!["name"]!.GetValue<string>(),
                    ["id"] = entry["appid"]!.GetValue<int>(),
                    ["tiny_image"] = Media(request, entry, "capsule.jpg"),
                })
                .ToArray();
            // Items carry only type, name, id and tiny_image, while the real store search also
            // returns fields such as price, platforms and metascore.
            return Results.Json(new JsonObject { ["total"] = items.Length, ["items"] = new JsonArray(items) });
        });

        app.MapGet("/steam-store/api/appdetails", (HttpRequest request, string appids, string? l) =>
        {
            var answer = new JsonObject();
            foreach (var id in appids.Split(','))
            {
                var entry = Apps().FirstOrDefault(candidate => candidate!["appid"]!.GetValue<int>().ToString() == id);
                answer[id] = entry is null
                    ? new JsonObject { ["success"] = false }
                    : new JsonObject { ["success"] = true, ["data"] = Details(request, entry, l ?? "english") };
            }

            return Results.Json(answer);
        });
    }

    private static JsonObject Details(HttpRequest request, JsonNode entry, string language)
    {
        var descriptions = entry["descriptions"]!.AsObject();
        var description = (descriptions[language] ?? descriptions["english"])!.GetValue<string>();
        var index = 0;
        // The data object holds a small subset of what the real appdetails returns, which also
        // includes fields such as detailed_description, platforms and, for paid apps,
        // price_overview.
        return new JsonObject
        {
            ["type"] = "game",
            ["name"] = entry["name"]!.GetValue<string>(),
            ["steam_appid"] = entry["appid"]!.GetValue<int>(),
            ["is_free"] = entry["isFree"]?.GetValue<bool>() ?? false,
            ["short_description"] = description,
            ["header_image"] = Media(request, entry, "header.jpg"),
            ["genres"] = entry["genres"]!.DeepClone(),
            ["release_date"] = new JsonObject
            {
                ["coming_soon"] = entry["comingSoon"]?.GetValue<bool>() ?? false,
                ["date"] = entry["releaseDate"]!.GetValue<string>(),
            },
            ["screenshots"] = new JsonArray(entry["screenshots"]!.AsArray().Select(file => (JsonNode)new JsonObject
            {
                ["id"] = index++,
                ["path_thumbnail"] = Media(request, entry, "thumb_" + file!.GetValue<string>()),
                ["path_full"] = Media(request, entry, file.GetValue<string>()),
            }).ToArray()),
            ["movies"] = new JsonArray(entry["movies"]!.AsArray().Select(movie => (JsonNode)new JsonObject
            {
                ["id"] = movie!["id"]!.GetValue<int>(),
                ["name"] = movie["name"]!.GetValue<string>(),
                ["thumbnail"] = Media(request, entry, $"movie_{movie["id"]}.jpg"),
                ["mp4"] = new JsonObject
                {
                    ["480"] = Media(request, entry, $"movie480_{movie["id"]}.mp4"),
                    ["max"] = Media(request, entry, $"movie_max_{movie["id"]}.mp4"),
                },
            }).ToArray()),
        };
    }

    private static string Media(HttpRequest request, JsonNode entry, string file) =>
        $"{request.Scheme}://{request.Host}/steam-store/media/{entry["appid"]}/{file}";
}

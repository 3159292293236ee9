// Stands in for GOG's web hosts (auth.gog.com, users.gog.com, galaxy-library.gog.com,
// gamesdb.gog.com, api.gog.com) under /gog/<host>/…, as GogApiClient and the GOG sign-in call
// them. The owned games and account come from the "gog" section of data.json; issued tokens are
// kept in gog-tokens.json in the data folder.
using System.Text.Json.Nodes;

namespace Dalsavan.Stubs;

/// <summary>
/// Map reads the gog seed once and registers five GET handlers that share gog-tokens.json under
/// data.Gate. The token handler mints new access and refresh GUIDs for a non-empty code not in
/// refusedCodes, or for a known refresh token, and adds them to the file without removing older
/// ones. Each other handler maps the bearer token to its user through that file, so a token must be
/// obtained first; releases also needs that user to equal the path id. A missing game, or its
/// gamesdb or product flag set false, gives 404. With pageSize 2 and 5 games, page_token 4 returns
/// one item and no next token.
/// </summary>
internal static class GogRoutes
{
    public static void Map(WebApplication app, StubData data)
    {
        var gog = data.Seed["gog"]!.AsObject();
        var user = gog["user"]!.AsObject();
        var userId = (string)user["id"]!;
        var games = gog["games"]!.AsArray().Select(game => game!.AsObject()).ToArray();
        var tokensPath = Path.Combine(data.DataDir, "gog-tokens.json");

        JsonObject LoadTokens() => File.Exists(tokensPath)
            ? JsonNode.Parse(File.ReadAllText(tokensPath))!.AsObject()
            : new JsonObject { ["access"] = new JsonObject(), ["refresh"] = new JsonObject() };

        // The user the bearer token was issued to, or null.
        string? Caller(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            lock (data.Gate) return (string?)LoadTokens()["access"]![header[7..].Trim()];
        }

        JsonObject? Find(string id) => games.FirstOrDefault(game => (string)game["id"]! == id);
        bool Flag(JsonObject game, string name, bool fallback) => game[name]?.GetValue<bool>() ?? fallback;
        JsonArray Names(JsonObject game, string property, Func<string, JsonNode> shape) =>
            new((game[property]?.AsArray() ?? []).Select(value => (JsonNode?)new JsonObject { ["name"] = shape((string)value!) }).ToArray());

        app.MapGet("/gog/auth.gog.com/token", (HttpRequest request) =>
        {
            var query = request.Query;
            lock (data.Gate)
            {
                var tokens = LoadTokens();
                string? owner = null;
                if (query["grant_type"] == "authorization_code")
                {
                    var code = query["code"].ToString();
                    var refused = gog["refusedCodes"]!.AsArray().Any(value => (string)value! == code);
                    owner = code.Length == 0 || refused ? null : userId;
                }
                else if (query["grant_type"] == "refresh_token")
                {
                    owner = (string?)tokens["refresh"]![query["refresh_token"].ToString()];
                }

                if (owner is null)
                    return Results.Json(new { error = "invalid_grant", error_description = "The authorization code or refresh token is not valid." }, statusCode: 400);

                var access = Guid.NewGuid().ToString("N");
                var refresh = Guid.NewGuid().ToString("N");
                tokens["access"]![access] = owner;
                tokens["refresh"]![refresh] = owner;
                File.WriteAllText(tokensPath, tokens.ToJsonString());
                return Results.Json(new { expires_in = 3600, scope = "", token_type = "bearer", access_token = access, user_id = owner, refresh_token = refresh, session_id = Guid.NewGuid().ToString("N") });
            }
        });

        app.MapGet("/gog/users.gog.com/users/{id}", (string id, HttpRequest request) =>
            Caller(request) is null ? Results.Unauthorized()
            : id != userId ? Results.NotFound()
            : Results.Json(new { id = userId, username = (string?)user["username"] }));

        // The owned releases, a page at a time; next_page_token is the offset of the next page.
        app.MapGet("/gog/galaxy-library.gog.com/users/{id}/releases", (string id, string? page_token, HttpRequest request) =>
        {
            if (Caller(request) != id) return Results.Unauthorized();
            var pageSize = gog["pageSize"]!.GetValue<int>();
            var offset = int.TryParse(page_token, out var value) ? value : 0;
            var items = games.Skip(offset).Take(pageSize).Select(game => new
            {
                external_id = (string)game["id"]!,
                platform_id = "gog",
                certificate = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{id}:{game["id"]}")),
            });
            return offset + pageSize < games.Length
                ? Results.Json(new { items, next_page_token = (offset + pageSize).ToString() })
                : Results.Json(new { items });
        });

        // GamesDB answers in two shapes: a "nested" game keeps its game data under "game" with
        // localized titles, a flat one keeps everything at the top level as plain strings.
        app.MapGet("/gog/gamesdb.gog.com/platforms/gog/external_releases/{id}", (string id, HttpRequest request) =>
        {
            if (Caller(request) is null) return Results.Unauthorized();
            if (Find(id) is not { } game || !Flag(game, "gamesdb", true)) return Results.NotFound();
            var nested = (string?)game["shape"] == "nested";
            var title = (string)game["title"]!;
            var gameData = new JsonObject
            {
                ["visible_in_library"] = !Flag(game, "hidden", false),
                ["developers"] = Names(game, "developers", name => name),
                ["genres"] = Names(game, "genres", name => nested ? new JsonObject { ["en-US"] = name } : name),
                ["vertical_cover"] = new JsonObject { ["url_format"] = $"//images.gog.com/{id}_cover{{formatter}}.{{ext}}" },
            };
            var record = new JsonObject
            {
                ["type"] = (string?)game["type"],
                ["title"] = nested ? new JsonObject { ["en-US"] = title } : title,
                ["first_release_date"] = (string?)game["released"],
                ["supported_operating_systems"] = Names(game, "os", name => name),
            };
            if (nested)
                record["game"] = gameData;
            else
                foreach (var (key, node) in gameData.ToArray()) { gameData.Remove(key); record[key] = node; }
            return Results.Text(record.ToJsonString(), "application/json");
        });

        app.MapGet("/gog/api.gog.com/products/{id}", (string id, HttpRequest request) =>
        {
            if (Caller(request) is null) return Results.Unauthorized();
            if (Find(id) is not { } game || !Flag(game, "product", true)) return Results.NotFound();
            var os = game["os"]?.AsArray().Select(value => (string)value!).ToArray() ?? [];
            return Results.Json(new
            {
                id = long.Parse(id),
                title = (string?)game["title"],
                game_type = (string?)game["type"],
                release_date = (string?)game["released"],
                images = new { background = $"//images.gog.com/{id}_bg.jpg", logo = $"//images.gog.com/{id}_logo.jpg" },
                content_system_compatibility = new { windows = os.Contains("Windows"), osx = os.Contains("macOS"), linux = os.Contains("Linux") },
            });
        });
    }
}

// Stand-in for Dalsavan's companion backend (routes under /v1): guest accounts and device tokens,
// linked Steam and Google identities, wishlist, game notes, privacy, library sync, presence,
// devices and companion pairing, diagnostics upload, featured slides, affiliate programs,
// popularity, offers, price history and IGDB metadata, search and release lists. Its starting data
// is the "backend" section of data.json; accounts and all that calls store are kept in memory and
// in backend-state.json in the data folder, uploaded diagnostics in its "diagnostics" folder.
// /media/… serves one small image for every cover, banner and screenshot, so no image leaves this
// machine.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Dalsavan.Stubs;

internal static class BackendRoutes
{
    private static readonly byte[] Pixel =
        Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGOw8soGAAGxAPALpDzJAAAAAElFTkSuQmCC");

    private sealed record Call(HttpRequest Request, JsonObject Account, JsonObject Device, string Token, JsonObject Body);

    private sealed record Point(DateTimeOffset At, decimal Price, decimal Regular, string Shop);

    public static void Map(WebApplication app, StubData data)
    {
        var seed = data.Seed["backend"]!.AsObject();
        var games = seed["games"]!.AsArray().Select(g => g!.AsObject()).ToList();
        var statePath = Path.Combine(data.DataDir, "backend-state.json");
        var state = File.Exists(statePath)
            ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject()
            : new JsonObject { ["accounts"] = new JsonObject(), ["devices"] = new JsonObject(), ["links"] = new JsonObject(), ["pairings"] = new JsonObject() };
        var accounts = state["accounts"]!.AsObject();
        var devices = state["devices"]!.AsObject();
        var links = state["links"]!.AsObject();
        var pairings = state["pairings"]!.AsObject();
        void Save() => File.WriteAllText(statePath, state.ToJsonString());

        // Every account route: the bearer token names a device, the device its account; the state is
        // saved after each call.
        void Route(string method, string pattern, Func<Call, IResult> handle) =>
            app.MapMethods(pattern, [method], async (HttpRequest request) =>
            {
                var body = await ReadBodyAsync(request);
                var header = request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : "";
                lock (data.Gate)
                {
                    if (devices[token] is not JsonObject device)
                        return Error(401, "Token de dispositivo inválido ou ausente.");
                    device["lastSeenAt"] = Now();
                    var result = handle(new Call(request, accounts[(string)device["accountId"]!]!.AsObject(), device, token, body));
                    Save();
                    return result;
                }
            });

        JsonObject? Find(string? title, int? steamAppId) =>
            games.FirstOrDefault(g => steamAppId is not null && (int?)g["steamAppId"] == steamAppId)
            ?? games.FirstOrDefault(g => Norm((string?)g["title"]) == Norm(title));
        JsonObject? ById(int id) => games.FirstOrDefault(g => (int?)g["igdbId"] == id);

        JsonObject Summary(HttpRequest r, JsonObject g, bool rating) => new()
        {
            ["igdbId"] = C(g["igdbId"]),
            ["title"] = C(g["title"]),
            ["releaseDate"] = Released(g)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["coverUrl"] = Media(r, (int)g["igdbId"]!, "cover"),
            ["platforms"] = C(g["meta"]!["platforms"]),
            ["rating"] = rating ? C(g["rating"]) : null,
        };

        JsonObject Related(HttpRequest r, int id, JsonNode? title, DateOnly? date, string type) => new()
        {
            ["igdbId"] = id,
            ["title"] = C(title),
            ["coverUrl"] = Media(r, id, "cover"),
            ["releaseDate"] = date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["gameType"] = type,
        };

        JsonObject Metadata(HttpRequest r, JsonObject g)
        {
            var id = (int)g["igdbId"]!;
            var released = Released(g);
            var m = g["meta"]!.DeepClone().AsObject();
            m["title"] = C(g["title"]);
            m["igdbId"] = id;
            m["releaseDate"] = released?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            m["releaseYear"] = released?.Year;
            m["gameType"] = "main_game";
            m["coverUrl"] = Media(r, id, "cover");
            m["heroUrl"] = Media(r, id, "hero");
            m["screenshots"] = Array(Enumerable.Range(1, (int?)g["screenshots"] ?? 0).Select(i => (JsonNode)Media(r, id, $"shot-{i}")));
            m["videos"] = Array(List(g["videos"]).Select(v => new JsonObject
            {
                ["title"] = C(v![0]),
                ["url"] = $"https://www.youtube.com/watch?v={v[1]}",
                ["thumbnailUrl"] = Media(r, id, $"video-{v[1]}"),
                ["source"] = "YouTube",
            }));
            m["similarGames"] = Array(List(g["similar"]).Select(s => ById((int)s!)).OfType<JsonObject>()
                .Select(s => Related(r, (int)s["igdbId"]!, s["title"], Released(s), "main_game")));
            m["dlcs"] = Array(List(g["dlcs"]).Select(d => Related(r, (int)d![0]!, d[1], DateOnly.Parse((string)d[2]!, CultureInfo.InvariantCulture), "dlc")));
            if (g["steamAppId"] is JsonNode appId)
            {
                m["externalGames"] = Array([new JsonObject
                {
                    ["sourceId"] = 1, ["name"] = C(g["title"]), ["uid"] = appId.ToString(), ["url"] = StoreUrl("steam", g),
                }]);
            }

            m["accentColor"] = C(g["accent"]);
            m["criticScore"] = C(g["rating"]);
            m["criticSource"] = "IGDB";
            m["summaryLanguage"] = "pt-BR";
            m["summarySource"] = "IGDB";
            m["metadataSource"] = "IGDB";
            return m;
        }

        string StoreUrl(string storeId, JsonObject g) =>
            ((string?)seed["stores"]![storeId]?[1] ?? "")
                .Replace("{steamAppId}", g["steamAppId"]?.ToString())
                .Replace("{slug}", string.Join('-', new string(((string)g["title"]!).ToLowerInvariant()
                    .Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries)));

        List<Point> History(JsonObject? g, string country) =>
            List(g?["history"]?[country])
                .Select(p => new Point(DateTimeOffset.Parse((string)p![0]!, CultureInfo.InvariantCulture), (decimal)p[1]!, (decimal)p[2]!, (string)p[3]!))
                .OrderBy(p => p.At).ToList();

        JsonArray Offers(JsonObject? g, string country)
        {
            var low = History(g, country).MinBy(p => p.Price)?.Price;
            return Array(List(g?["offers"]?[country]).Select(o => new JsonObject
            {
                ["storeId"] = C(o![0]),
                ["price"] = C(o[1]),
                ["originalPrice"] = C(o[2]),
                ["currency"] = C(seed["currencies"]![country]),
                ["url"] = StoreUrl((string)o[0]!, g!),
                ["endsAt"] = o.AsArray().Count > 3 ? Today().AddDays((int)o[3]! + 1).ToString("O") : null,
                ["isDemo"] = false,
                ["isHistoricalLow"] = low is not null && (decimal)o[1]! <= low,
                ["region"] = country,
                ["source"] = "dalsavan",
                ["storeName"] = C(seed["stores"]![(string)o[0]!]?[0]),
            }));
        }

        JsonObject? SteamIdentity(JsonObject account) =>
            account["identities"]!.AsArray().FirstOrDefault(i => (string?)i!["provider"] == "steam")?.AsObject();

        JsonObject Notes(Call c) => c.Account["notes"]!.AsObject();

        IResult SaveNote(Call c, string id, JsonNode? createdAt)
        {
            var now = Now();
            var note = new JsonObject
            {
                ["id"] = id,
                ["gameKey"] = C(c.Body["gameKey"]),
                ["title"] = C(c.Body["title"]),
                ["content"] = C(c.Body["content"]),
                ["kind"] = C(c.Body["kind"]),
                ["createdAt"] = C(createdAt) ?? now,
                ["updatedAt"] = now,
            };
            Notes(c)[id] = note;
            return Results.Json(note.DeepClone());
        }

        IResult SetPrivacy(Call c, string field, JsonNode? value)
        {
            var privacy = c.Account["privacy"]!;
            privacy[field] = (bool?)value ?? false;
            privacy["policyVersion"] = C(c.Body["policyVersion"]) ?? C(seed["policyVersion"]);
            return Results.Json(privacy.DeepClone());
        }

        app.MapGet("/media/{**path}", () => Results.File(Pixel, "image/png"));
        app.MapGet("/v1/health", () => Results.Json(new JsonObject { ["status"] = "ok", ["time"] = Now() }));
        app.MapGet("/v1/affiliates", () => Results.Json(new JsonObject { ["programs"] = C(seed["affiliates"]) }));

        // Slides whose window holds today, in the requested locale (then its language, then pt-BR).
        app.MapGet("/v1/featured", (HttpRequest r) =>
        {
            var locale = ((string?)r.Query["locale"])?.Trim() ?? "pt-BR";
            var slides = new JsonArray();
            foreach (var s in List(seed["featured"]))
            {
                var startsAt = Today().AddDays((int)s!["days"]![0]!);
                var endsAt = Today().AddDays((int)s["days"]![1]! + 1);
                if (DateTimeOffset.UtcNow < startsAt || DateTimeOffset.UtcNow >= endsAt) continue;
                var text = s["text"]!.AsObject();
                var t = text.FirstOrDefault(p => p.Key.Equals(locale, StringComparison.OrdinalIgnoreCase)).Value
                    ?? text.FirstOrDefault(p => p.Key.Split('-')[0].Equals(locale.Split('-')[0], StringComparison.OrdinalIgnoreCase)).Value
                    ?? text["pt-BR"]!;
                var game = s["igdbId"] is JsonNode id ? ById((int)id) : null;
                var art = game is null ? $"{BaseUrl(r)}/media/featured/{s["id"]}.png" : null;
                slides.Add(new JsonObject
                {
                    ["id"] = C(s["id"]),
                    ["kind"] = C(s["kind"]),
                    ["title"] = C(t[0]),
                    ["subtitle"] = C(t[1]),
                    ["bannerUrl"] = art ?? Media(r, (int)game!["igdbId"]!, "hero"),
                    ["coverUrl"] = art ?? Media(r, (int)game!["igdbId"]!, "cover"),
                    ["accentColor"] = C(game?["accent"]) ?? "#35506B",
                    ["ctaLabel"] = string.IsNullOrEmpty((string?)t[2]) ? null : C(t[2]),
                    ["ctaUrl"] = C(s["cta"]),
                    ["gameIgdbId"] = C(s["igdbId"]),
                    ["gameTitle"] = C(game?["title"]),
                    ["startsAt"] = startsAt.ToString("O"),
                    ["endsAt"] = endsAt.ToString("O"),
                });
            }

            return Results.Json(new JsonObject { ["slides"] = slides });
        });

        app.MapPost("/v1/account/guest", async (HttpRequest request) =>
        {
            var body = await ReadBodyAsync(request);
            lock (data.Gate)
            {
                var id = Guid.NewGuid().ToString();
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                accounts[id] = new JsonObject
                {
                    ["accountId"] = id, ["displayName"] = "Convidado", ["isGuest"] = true, ["identities"] = new JsonArray(),
                    ["wishlist"] = new JsonObject(), ["notes"] = new JsonObject(), ["libraries"] = new JsonObject(),
                    ["privacy"] = new JsonObject
                    {
                        ["librarySyncEnabled"] = false, ["suggestionsOptOut"] = false, ["policyVersion"] = C(seed["policyVersion"]),
                    },
                };
                devices[token] = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["accountId"] = id, ["name"] = C(body["deviceName"]) ?? "Dispositivo",
                    ["createdAt"] = Now(), ["lastSeenAt"] = Now(),
                };
                Save();
                return Results.Json(new JsonObject { ["token"] = token, ["account"] = AccountView(accounts[id]!) });
            }
        });
        Route("GET", "/v1/account", c => Results.Json(AccountView(c.Account)));

        // A pairing code moves the calling device into the account that asked for the code.
        Route("POST", "/v1/companion/pairing", c =>
        {
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            var expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O");
            pairings[code] = new JsonObject { ["accountId"] = C(c.Account["accountId"]), ["expiresAt"] = expiresAt };
            return Results.Json(new JsonObject { ["code"] = code, ["expiresAt"] = expiresAt });
        });
        Route("POST", "/v1/device/code", c =>
        {
            var code = (string?)c.Body["code"] ?? "";
            if (pairings[code] is not JsonObject pairing || Expired(pairing))
                return Error(400, "Código inválido ou expirado.");
            pairings.Remove(code);
            c.Device["accountId"] = C(pairing["accountId"]);
            return Results.NoContent();
        });
        Route("GET", "/v1/devices", c => Items(devices
            .Where(d => (string?)d.Value!["accountId"] == (string?)c.Account["accountId"])
            .Select(d => new JsonObject
            {
                ["id"] = C(d.Value!["id"]), ["name"] = C(d.Value["name"]), ["createdAt"] = C(d.Value["createdAt"]),
                ["lastSeenAt"] = C(d.Value["lastSeenAt"]), ["isCurrent"] = d.Key == c.Token,
            })));

        // Linking: the start call returns an authorization page on this server; opening it links
        // the data file's identity of that provider to the account, then returns to redirectUri.
        foreach (var provider in new[] { "steam", "google" })
        {
            Route("POST", $"/v1/{provider}/link", c =>
            {
                var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                var expiresAt = DateTimeOffset.UtcNow.AddMinutes(10).ToString("O");
                links[key] = new JsonObject
                {
                    ["accountId"] = C(c.Account["accountId"]), ["redirectUri"] = C(c.Body["redirectUri"]), ["expiresAt"] = expiresAt,
                };
                return Results.Json(new JsonObject
                {
                    ["authorizationUrl"] = $"{BaseUrl(c.Request)}/v1/{provider}/link/authorize?state={key}", ["expiresAt"] = expiresAt,
                });
            });
            app.MapGet($"/v1/{provider}/link/authorize", (HttpRequest r) =>
            {
                lock (data.Gate)
                {
                    var key = (string?)r.Query["state"] ?? "";
                    if (links[key] is not JsonObject link || Expired(link))
                        return Error(400, "Pedido de vínculo inválido ou expirado.");
                    links.Remove(key);
                    var account = accounts[(string)link["accountId"]!]!.AsObject();
                    var identity = seed["identities"]![provider]!;
                    var identities = account["identities"]!.AsArray();
                    foreach (var old in identities.Where(i => (string?)i!["provider"] == provider).ToList())
                        identities.Remove(old);
                    identities.Add(new JsonObject { ["provider"] = provider, ["externalId"] = C(identity[0]), ["displayName"] = C(identity[1]) });
                    account["isGuest"] = false;
                    account["displayName"] = C(identity[1]);
                    Save();
                    var redirect = (string?)link["redirectUri"];
                    return string.IsNullOrWhiteSpace(redirect)
                        ? Results.Content($"<html><body>Conta {char.ToUpperInvariant(provider[0])}{provider[1..]} vinculada ao Dalsavan.</body></html>", "text/html")
                        : Results.Redirect(redirect);
                }
            });
        }

        Route("GET", "/v1/wishlist", c => Items(c.Account["wishlist"]!.AsObject().Select(w => w.Value!.DeepClone())));
        Route("PUT", "/v1/wishlist/{gameKey}", c =>
        {
            var key = RouteValue(c, "gameKey");
            c.Body["gameKey"] = key;
            c.Account["wishlist"]![key] = c.Body;
            return Results.NoContent();
        });
        Route("DELETE", "/v1/wishlist/{gameKey}", c =>
        {
            c.Account["wishlist"]!.AsObject().Remove(RouteValue(c, "gameKey"));
            return Results.NoContent();
        });

        // Steam: owned games (data entries with "steam": [minutes, last played]) and wishlist
        // (entries with "steamWishlist"), once a Steam identity is linked.
        Route("POST", "/v1/steam/sync", c =>
        {
            if (SteamIdentity(c.Account) is null) return Error(409, "Conta Steam não vinculada.");
            var count = games.Count(g => g["steam"] is not null);
            c.Account["steamSyncedAt"] = Now();
            return Results.Json(new JsonObject { ["success"] = true, ["games"] = count, ["message"] = $"{count} jogos sincronizados." });
        });
        Route("GET", "/v1/steam/games", c => SteamIdentity(c.Account) is null
            ? Error(409, "Conta Steam não vinculada.")
            : Items(games.Where(g => g["steam"] is not null).Select(g => new JsonObject
            {
                ["appId"] = C(g["steamAppId"]), ["name"] = C(g["title"]),
                ["playtimeMinutes"] = C(g["steam"]![0]), ["lastPlayed"] = C(g["steam"]![1]),
            })));
        Route("GET", "/v1/steam/wishlist", c => SteamIdentity(c.Account) is null
            ? Error(409, "Conta Steam não vinculada.")
            : Items(games.Where(g => g["steamWishlist"] is not null).Select(g => C(g["steamAppId"]))));

        Route("GET", "/v1/catalog/popularity", c =>
        {
            var ids = ((string?)c.Request.Query["ids"] ?? "").Split(',').Select(s => int.TryParse(s, out var i) ? i : 0).ToHashSet();
            var scores = new JsonObject();
            foreach (var g in games.Where(g => ids.Contains((int)g["igdbId"]!)))
                scores[g["igdbId"]!.ToString()] = C(g["popularity"]);
            return Results.Json(new JsonObject { ["scores"] = scores });
        });

        Route("GET", "/v1/igdb/metadata", c =>
        {
            var title = (string?)c.Request.Query["title"];
            var year = int.TryParse(c.Request.Query["releaseYear"], out var y) ? y : (int?)null;
            var game = games.Where(g => Norm((string?)g["title"]) == Norm(title))
                .OrderBy(g => year is not null && Released(g)?.Year != year).FirstOrDefault();
            return game is null ? Error(404, $"Jogo não encontrado: {title}") : Results.Json(Metadata(c.Request, game));
        });
        Route("GET", "/v1/igdb/search", c =>
        {
            var query = Norm(c.Request.Query["query"]);
            var limit = int.TryParse(c.Request.Query["limit"], out var l) ? l : 20;
            return Items(games.Where(g => Norm((string?)g["title"]).Contains(query)).Take(limit).Select(g => Summary(c.Request, g, false)));
        });

        // "recent": released up to today, newest first; "upcoming": after today, soonest first.
        Route("GET", "/v1/igdb/releases", c =>
        {
            var window = (string?)c.Request.Query["window"];
            var offset = int.TryParse(c.Request.Query["offset"], out var o) ? o : 0;
            var limit = int.TryParse(c.Request.Query["limit"], out var l) ? l : 50;
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            var dated = games.Where(g => Released(g) is not null);
            var list = window switch
            {
                "recent" => dated.Where(g => Released(g) <= today).OrderByDescending(Released),
                "upcoming" => dated.Where(g => Released(g) > today).OrderBy(Released),
                _ => null,
            };
            return list is null
                ? Error(400, $"Janela de lançamentos desconhecida: {window}")
                : Items(list.Skip(offset).Take(limit).Select(g => Summary(c.Request, g, true)));
        });

        Route("GET", "/v1/offers", c => Results.Json(new JsonObject
        {
            ["items"] = Offers(Find(c.Request.Query["title"], int.TryParse(c.Request.Query["steamAppId"], out var id) ? id : null), Country(c.Request.Query["country"])),
        }));
        Route("POST", "/v1/offers/batch", c =>
        {
            var country = Country((string?)c.Body["country"]);
            var offers = new JsonObject();
            foreach (var q in List(c.Body["games"]))
                offers[(string)q!["key"]!] = Offers(Find((string?)q["title"], (int?)q["steamAppId"]), country);
            return Results.Json(new JsonObject { ["offers"] = offers });
        });
        Route("GET", "/v1/prices/history", c =>
        {
            var country = Country(c.Request.Query["country"]);
            var game = Find(c.Request.Query["title"], int.TryParse(c.Request.Query["steamAppId"], out var id) ? id : null);
            var points = History(game, country);
            var currency = (string?)seed["currencies"]![country] ?? "BRL";
            var low = points.MinBy(p => p.Price);
            var yearLow = points.Where(p => p.At > DateTimeOffset.UtcNow.AddYears(-1)).MinBy(p => p.Price);
            return Results.Json(new JsonObject
            {
                ["region"] = country, ["currency"] = currency,
                ["historicalLow"] = low?.Price, ["historicalLowAt"] = low?.At.ToString("O"), ["historicalLowShop"] = low?.Shop,
                ["yearLow"] = yearLow?.Price, ["yearLowAt"] = yearLow?.At.ToString("O"),
                ["points"] = Array(points.Select(p => new JsonObject
                {
                    ["timestamp"] = p.At.ToString("O"), ["price"] = p.Price, ["regular"] = p.Regular, ["shopName"] = p.Shop, ["currency"] = currency,
                })),
            });
        });

        Route("GET", "/v1/privacy", c => Results.Json(c.Account["privacy"]!.DeepClone()));
        Route("PUT", "/v1/privacy/library-sync", c => SetPrivacy(c, "librarySyncEnabled", c.Body["enabled"]));
        Route("PUT", "/v1/privacy/suggestions", c => SetPrivacy(c, "suggestionsOptOut", c.Body["optOut"]));
        Route("PUT", "/v1/library/{storeId}", c =>
        {
            c.Account["libraries"]![RouteValue(c, "storeId")] = C(c.Body["games"]) ?? new JsonArray();
            return Results.NoContent();
        });
        Route("DELETE", "/v1/library", c =>
        {
            c.Account["libraries"] = new JsonObject();
            return Results.NoContent();
        });

        Route("GET", "/v1/presence/active-game", c =>
            c.Account["activeGame"] is JsonNode game ? Results.Json(game.DeepClone()) : Results.NoContent());
        Route("PUT", "/v1/presence/active-game", c =>
        {
            c.Account["activeGame"] = c.Body;
            return Results.NoContent();
        });
        Route("DELETE", "/v1/presence/active-game", c =>
        {
            c.Account.Remove("activeGame");
            return Results.NoContent();
        });

        // The uploaded file is written as <id>-<file name>, its description beside it as <id>.json.
        Route("POST", "/v1/diagnostics", c =>
        {
            var id = Guid.NewGuid().ToString();
            var dir = Directory.CreateDirectory(Path.Combine(data.DataDir, "diagnostics")).FullName;
            var fileName = Path.GetFileName((string?)c.Body["fileName"] ?? "diagnostics.zip");
            File.WriteAllBytes(Path.Combine(dir, $"{id}-{fileName}"), Convert.FromBase64String((string?)c.Body["content"] ?? ""));
            c.Body.Remove("content");
            c.Body["id"] = id;
            c.Body["accountId"] = C(c.Account["accountId"]);
            c.Body["createdAt"] = Now();
            File.WriteAllText(Path.Combine(dir, $"{id}.json"), c.Body.ToJsonString());
            return Results.Json(new JsonObject { ["id"] = id, ["createdAt"] = C(c.Body["createdAt"]) });
        });

        Route("GET", "/v1/notes", c => Items(Notes(c).Select(n => n.Value!)
            .Where(n => (string?)n["gameKey"] == (string?)c.Request.Query["gameKey"])
            .OrderByDescending(n => (string?)n["updatedAt"]).Select(n => n.DeepClone())));
        Route("POST", "/v1/notes", c => SaveNote(c, Guid.NewGuid().ToString("N"), null));
        Route("PUT", "/v1/notes/{id}", c => Notes(c)[RouteValue(c, "id")] is JsonObject old
            ? SaveNote(c, RouteValue(c, "id"), old["createdAt"])
            : Error(404, "Nota não encontrada."));
        Route("DELETE", "/v1/notes/{id}", c => Notes(c).Remove(RouteValue(c, "id"))
            ? Results.NoContent()
            : Error(404, "Nota não encontrada."));
    }

    private static async Task<JsonObject> ReadBodyAsync(HttpRequest request) =>
        request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject() : new JsonObject();

    private static JsonObject AccountView(JsonNode account) => new()
    {
        ["accountId"] = C(account["accountId"]),
        ["displayName"] = C(account["displayName"]),
        ["isGuest"] = C(account["isGuest"]),
        ["identities"] = C(account["identities"]),
    };

    private static IResult Error(int status, string message) =>
        Results.Json(new JsonObject { ["message"] = message }, statusCode: status);

    private static IResult Items(IEnumerable<JsonNode?> items) => Results.Json(new JsonObject { ["items"] = Array(items) });

    private static JsonArray Array(IEnumerable<JsonNode?> items) => new(items.ToArray());

    private static IEnumerable<JsonNode?> List(JsonNode? node) => node as JsonArray ?? [];

    private static JsonNode? C(JsonNode? node) => node?.DeepClone();

    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    private static DateTimeOffset Today() => new(DateTime.UtcNow.Date, TimeSpan.Zero);

    private static bool Expired(JsonNode entry) =>
        DateTimeOffset.Parse((string)entry["expiresAt"]!, CultureInfo.InvariantCulture) < DateTimeOffset.UtcNow;

    private static string Country(string? country) => string.IsNullOrWhiteSpace(country) ? "BR" : country.Trim().ToUpperInvariant();

    private static string RouteValue(Call c, string name) => Uri.UnescapeDataString((string)c.Request.RouteValues[name]!);

    private static string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    private static string Media(HttpRequest r, int igdbId, string name) => $"{BaseUrl(r)}/media/{igdbId}/{name}.png";

    // Titles compare by letters and digits only, so "The Witcher 3 Wild Hunt" finds "The Witcher 3: Wild Hunt".
    private static string Norm(string? title) => new((title ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    // A data entry has a fixed "released" date or "releaseInDays" counted from today.
    private static DateOnly? Released(JsonNode g) =>
        g["released"] is JsonNode date ? DateOnly.Parse((string)date!, CultureInfo.InvariantCulture)
        : g["releaseInDays"] is JsonNode days ? DateOnly.FromDateTime(DateTime.UtcNow).AddDays((int)days) : null;
}

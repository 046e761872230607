// Stand-in for the launcher's backend: entitlement, game start, game packages, gift-tools data,
// Roblox sessions and the LIVE routes. Every gate answers from the account's state: without Pro,
// games, tools and LIVE are refused as the launcher's own messages expect.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using static FenneRen.Backend.Envelope;

namespace FenneRen.Backend;

static class GameApi
{
    private const string ProRequired = "Pro is required to start games and connect to LIVE.";
    // The launcher turns this exact text on a 403 from a LIVE route into its Pro prompt.
    private const string LiveProRequired = "Pro membership required";

    private sealed class RobloxSession
    {
        public string Code { get; init; } = "";
        public Account Account { get; init; } = null!;
        public long GameId { get; init; }
        public DateTimeOffset ExpiresAt { get; init; }
        public string Status { get; set; } = "pending";
        public Dictionary<string, string> Events { get; } = [];
    }

    public static void Map(WebApplication app, Store store)
    {
        var roblox = new Dictionary<string, RobloxSession>(StringComparer.OrdinalIgnoreCase);

        Route(app, store, "POST", "/api/launcher/authorize_play", call => new { allowed = Store.IsPro(call.Auth().Account) });
        Route(app, store, "POST", "/api/launcher/authorize_setup", call => new { allowed = Store.IsPro(call.Auth().Account) });
        Route(app, store, "POST", "/api/launcher/start_game", call =>
        {
            var game = EntitledGame(call, store, out var account);
            return new
            {
                launch_token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                expires_at = Store.Time(Store.Now.AddMinutes(10)),
                entitlement_expires_at = Store.Time(account.PeriodEnd),
                game = GameInfo(store, game, call.Origin),
            };
        });
        Route(app, store, "POST", "/api/launcher/setup_preview", call => Tools(store, call));
        Route(app, store, "POST", "/api/launcher/prepare_game_tools/package_metadata", call => Tools(store, call));
        app.MapGet("/packages/{slug}/{version}/game.bgpkg", (string slug, string version) =>
            store.Packages.TryGetValue(slug, out var package) && package.Version == version
                ? Results.Bytes(package.Bytes, "application/octet-stream")
                : Fail(404, "No such package."));

        Route(app, store, "POST", "/api/launcher/roblox/session", call =>
        {
            var game = EntitledGame(call, store, out var account);
            if (!IsRoblox(game))
                throw new Refusal(400, "This game is not a Roblox game.");
            foreach (var old in roblox.Values.Where(s => s.Account == account && s.GameId == call.Long("game_id")))
                old.Status = "closed";
            var code = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6));
            var session = roblox[code] = new RobloxSession { Code = code, Account = account, GameId = call.Long("game_id"), ExpiresAt = Store.Now.AddMinutes(15) };
            return new
            {
                code, roblox_url = Text(game, "roblox_url"), roblox_place_id = Text(game, "roblox_place_id"),
                expires_at = Store.Time(session.ExpiresAt), launch_data = code,
            };
        });
        Route(app, store, "POST", "/api/launcher/roblox/session/status", call =>
        {
            var account = call.Auth().Account;
            if (!roblox.TryGetValue(call.Str("code"), out var session) || session.Account != account)
                throw new Refusal(404, "Unknown connection code.");
            var status = session.Status == "pending" && session.ExpiresAt <= Store.Now ? "expired" : session.Status;
            return new { status, connected = status == "connected" };
        });
        Route(app, store, "POST", "/api/launcher/roblox/event", call =>
        {
            var account = call.Auth().Account;
            var gameId = call.Long("game_id");
            var effect = call.Get("event");
            if (gameId <= 0)
                throw new Refusal(400, "game_id required");
            if (effect.ValueKind != JsonValueKind.Object || !effect.TryGetProperty("event_id", out var id)
                || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()))
                throw new Refusal(400, "invalid event_id");
            var raw = effect.GetRawText();
            if (raw.Length > 16 * 1024)
                throw new Refusal(413, "roblox event payload too large");
            if (!Store.IsPro(account))
                throw new Refusal(403, ProRequired);
            var session = roblox.Values.LastOrDefault(s => s.Account == account && s.GameId == gameId && s.Status != "closed")
                ?? throw new Refusal(409, "No Roblox session is open for this game.");
            session.Events.TryAdd(id.GetString()!, raw);
            return new { accepted = 1 };
        });

        // Stand-in for the Roblox place (the Roblox client and its place are not here): the place enters
        // the connection code, which turns its session "connected", and reads the effects sent to it.
        Route(app, store, "POST", "/api/roblox/place/connect", call =>
        {
            if (!roblox.TryGetValue(call.Str("code"), out var session) || session.Status == "closed"
                || session.Status == "pending" && session.ExpiresAt <= Store.Now)
                throw new Refusal(404, "Unknown or expired connection code.");
            session.Status = "connected";
            return new { game_id = session.GameId, effects = session.Events.Values.Select(e => JsonNode.Parse(e)).ToList() };
        });

        // LIVE: data/live.json says which handles are live (handle -> room id) and where the LIVE
        // service and relay listen; it is read on each call. Empty addresses mean no LIVE here.
        Route(app, store, "POST", "/api/launcher/tiktok/live_status", call =>
        {
            LiveGate(call);
            var rooms = Live(store)["rooms"]?.AsObject();
            var handle = call.Str("handle").TrimStart('@').ToLowerInvariant();
            var room = rooms?.FirstOrDefault(r => r.Key.TrimStart('@').ToLowerInvariant() == handle).Value?.ToString() ?? "";
            return new { is_live = room.Length > 0, room_id = room };
        });
        Route(app, store, "POST", "/api/launcher/tiktok/connect", call =>
        {
            LiveGate(call);
            var live = Live(store);
            var roomId = call.Str("room_id");
            if (live["rooms"]?.AsObject().Any(r => r.Value?.ToString() == roomId) != true)
                throw new Refusal(404, "This LIVE room is not live.");
            if (Text(live, "ws_url").Length == 0)
                throw new Refusal(503, "No LIVE service is set up on this machine.");
            return new
            {
                enter_frame = (string?)null, heartbeat_frame = (string?)null, payload_b64 = "",
                cookie = "session=" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                room_id = roomId, provider = Text(live, "provider"), ws_url = Text(live, "ws_url"), sign_user_agent = "",
            };
        });
        Route(app, store, "POST", "/api/launcher/tiktok/relay_token", call =>
        {
            LiveGate(call);
            var wsBase = Text(Live(store), "relay_ws_base");
            if (wsBase.Length == 0)
                throw new Refusal(503, "No LIVE relay is set up on this machine.");
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            return new { token, ws_base = wsBase, unique_id = call.Str("unique_id") };
        });
    }

    private static string Text(JsonObject node, string name) => node[name]?.ToString() ?? "";

    private static bool IsRoblox(JsonObject game)
        => Text(game, "runtime_type") == "roblox" || Text(game, "roblox_url").Length > 0 || Text(game, "roblox_place_id").Length > 0;

    private static JsonObject Live(Store store) => JsonNode.Parse(File.ReadAllText(store.DataPath("live.json")))!.AsObject();

    private static void LiveGate(Call call)
    {
        if (!Store.IsPro(call.Auth().Account))
            throw new Refusal(403, LiveProRequired);
    }

    /// <summary>The game the call names; without Pro only an external (referral) game is given.</summary>
    private static JsonObject EntitledGame(Call call, Store store, out Account account)
    {
        account = call.Auth().Account;
        var game = store.FindGame(call.Long("game_id")) ?? throw new Refusal(404, "Game not found.");
        var external = Text(game, "runtime_type") == "external" || Text(game, "external_url").Length > 0;
        return external || Store.IsPro(account) ? game : throw new Refusal(403, ProRequired);
    }

    /// <summary>LauncherStartGameInfo: the catalogue entry with its package's address, hash and key.</summary>
    private static object GameInfo(Store store, JsonObject game, string origin)
    {
        store.Packages.TryGetValue(Text(game, "slug"), out var package);
        return new
        {
            id = (int)game["id"]!, slug = Text(game, "slug"), title = Text(game, "title"), title_en = Text(game, "title_en"),
            download_url = Text(game, "download_url"), external_url = Text(game, "external_url"),
            package_url = package is null ? "" : $"{origin}/packages/{package.Slug}/{package.Version}/game.bgpkg",
            package_version = package?.Version ?? Text(game, "package_version"), package_sha256 = package?.Sha256 ?? "",
            package_size = package?.Bytes.LongLength ?? 0, package_key = package?.KeyBase64 ?? "", package_entry = package?.Entry ?? "",
            runtime_type = Text(game, "runtime_type"), roblox_place_id = Text(game, "roblox_place_id"), roblox_url = Text(game, "roblox_url"),
        };
    }

    /// <summary>
    /// Gift-tools data: the game's gift_effects.json, gift_effect_mapping.json and locales/*.json
    /// from its folder in data/packages (empty when the folder has none).
    /// </summary>
    private static object Tools(Store store, Call call)
    {
        var game = EntitledGame(call, store, out var account);
        var folder = store.DataPath("packages", Text(game, "slug"));
        string Read(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : "";
        var locales = Directory.Exists(Path.Combine(folder, "locales"))
            ? Directory.GetFiles(Path.Combine(folder, "locales"), "*.json").ToDictionary(f => "locales/" + Path.GetFileName(f), File.ReadAllText)
            : [];
        return new
        {
            game = GameInfo(store, game, call.Origin), entitlement_expires_at = Store.Time(account.PeriodEnd),
            gift_effects_json = Read("gift_effects.json"), gift_effect_mapping_json = Read("gift_effect_mapping.json"),
            setup_locales = locales,
        };
    }
}

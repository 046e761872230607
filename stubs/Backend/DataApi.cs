// Stand-in for the launcher's backend: version file, tutorial, gift catalogue, cloud gift mappings,
// effect art, the gift feed, feedback with attachment uploads, and what the launcher reports
// (event audit, funnel events, live room, diagnostics, logs), stored as it is sent.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static FenneRen.Backend.Envelope;

namespace FenneRen.Backend;

static class DataApi
{
    private const int QuotaFiles = 8;
    private const long QuotaBytes = 1L << 30;
    private static readonly string[] VisualExtensions = [".mp4", ".webm", ".png", ".jpg", ".jpeg"];

    // Serialized with snake_case names (Envelope.Json), as the launcher's models read them.
    private sealed record Mapping(string GameSlug, int SchemaVersion, string SchemaId, string MappingJson, string Checksum, string UpdatedAt);

    private sealed record GiftEvent(long Id, string GiftName, long Coins, long RepeatCount, string IconUrl, string Source);

    private sealed class Feedback
    {
        public long Id { get; init; }
        public string Target { get; init; } = "";
        public string GameName { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Message { get; init; } = "";
        public string Status { get; set; } = "new";
        public int PublicRevision { get; set; }
        public int SeenRevision { get; set; }
        public string PublicReply { get; set; } = "";
        public string CreatedAt { get; init; } = "";
        public string PublicUpdatedAt { get; set; } = "";
        public int? RewardDays { get; set; }
        public string RewardStatus { get; set; } = "";
        internal Account Account = null!;
        internal string RequestId = "", Version = "";
        internal readonly HashSet<string> Reserved = [];
    }

    private sealed class Upload
    {
        public string Id = "", Path = "";
        public Feedback Feedback = null!;
        public string Filename = "";
        public long Size, Offset;
    }

    public static void Map(WebApplication app, Store store)
    {
        var mappings = new Dictionary<(int, string), Mapping>();
        var giftFeed = new Dictionary<int, List<GiftEvent>>();
        var feedback = new List<Feedback>();
        var uploads = new Dictionary<string, Upload>();
        var allowanceUsed = new List<(Account Account, DateTimeOffset At, long Bytes)>();
        var reports = new Dictionary<string, List<JsonElement>>();
        void Keep(string kind, JsonElement item) => (reports.TryGetValue(kind, out var list) ? list : reports[kind] = []).Add(item);

        Route(app, store, "GET", "/api/launcher/version", _ => ReadData(store, "version.json"));
        // The launcher packages version.json's download_url names, from the data folder's downloads/.
        app.MapGet("/downloads/{name}", (string name) =>
            Regex.IsMatch(name, @"\A[\w.-]+\z") && File.Exists(store.DataPath("downloads", name))
                ? Results.File(store.DataPath("downloads", name), "application/octet-stream")
                : Fail(404, "No such download."));
        Route(app, store, "GET", "/api/launcher/tutorial", call =>
        {
            var language = call.Query("language");
            var path = store.DataPath("tutorial", language + ".json");
            return Regex.IsMatch(language, @"\A[a-zA-Z-]{2,16}\z") && File.Exists(path)
                ? ReadData(store, "tutorial", language + ".json")
                : throw new Refusal(404, "No tutorial in this language.");
        });
        Route(app, store, "GET", "/api/gifts", _ => ReadData(store, "gifts.json"));
        app.MapGet("/data/gifts.json", () => Results.File(store.DataPath("gifts.json"), "application/json"));
        // One region here: every gift of the catalogue.
        app.MapGet("/data/gifts_by_region.json", () => Results.Json(new JsonObject { ["global"] = ReadData(store, "gifts.json") }, Json));

        Route(app, store, "GET", "/api/launcher/gift-mapping", call =>
        {
            var account = call.Auth().Account;
            var slug = call.Query("game_slug");
            if (slug.Length == 0)
                throw new Refusal(400, "game_slug required");
            // null data: nothing saved in the cloud for this game yet.
            return mappings.GetValueOrDefault((account.Id, slug.ToLowerInvariant()));
        });
        Route(app, store, "PUT", "/api/launcher/gift-mapping", call =>
        {
            var account = call.Auth().Account;
            var slug = call.Str("game_slug");
            var json = call.Raw("mapping_json");
            if (slug.Length == 0 || json.Length == 0)
                throw new Refusal(400, "game_slug and mapping_json required");
            if (call.Body.GetRawText().Length > 900 * 1024 || Encoding.UTF8.GetByteCount(json) > 768 * 1024)
                throw new Refusal(413, "Gift mapping is too large.");
            try { JsonDocument.Parse(json).Dispose(); }
            catch (JsonException) { throw new Refusal(400, "mapping_json is not valid JSON."); }
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json))), call.Str("checksum"), StringComparison.OrdinalIgnoreCase))
                throw new Refusal(400, "Gift mapping checksum mismatch.");
            var saved = new Mapping(slug, (int)call.Long("schema_version"), call.Str("schema_id"), json, call.Str("checksum"), Store.Time(Store.Now));
            mappings[(account.Id, slug.ToLowerInvariant())] = saved;
            return new { updated_at = saved.UpdatedAt };
        });

        Route(app, store, "POST", "/api/launcher/effect-art", call =>
        {
            call.Auth();
            byte[] image;
            try { image = Convert.FromBase64String(call.Str("image_b64")); }
            catch (FormatException) { throw new Refusal(400, "The image is not valid base64."); }
            if (image.Length > 5 * 1024 * 1024)
                throw new Refusal(413, "Image must be at most 5 MB.");
            var extension = image switch
            {
                [0x47, 0x49, 0x46, 0x38, ..] => "gif",
                [0x89, 0x50, 0x4E, 0x47, ..] => "png",
                [0xFF, 0xD8, 0xFF, ..] => "jpg",
                _ => throw new Refusal(400, "Only GIF, PNG and JPG images can be uploaded."),
            };
            var name = Convert.ToHexStringLower(SHA256.HashData(image)) + "." + extension;
            File.WriteAllBytes(store.StatePath("art", name), image);
            return new { path = "/api/overlay/art/" + name };
        });
        app.MapGet("/api/overlay/art/{name}", (string name) =>
        {
            var path = Path.Combine(store.StateDir, "art", name);
            return Regex.IsMatch(name, @"\A[a-f0-9]{64}\.(gif|png|jpg)\z") && File.Exists(path)
                ? Results.File(path, name.EndsWith(".jpg") ? "image/jpeg" : "image/" + name[^3..])
                : Results.NotFound();
        });

        // The account's gift feed, shared by its devices; source names the device that sent it.
        Route(app, store, "POST", "/api/launcher/gift-feed", call =>
        {
            var session = call.Auth();
            if (call.Str("gift_name").Length == 0)
                throw new Refusal(400, "gift_name required");
            var list = giftFeed.TryGetValue(session.Account.Id, out var held) ? held : giftFeed[session.Account.Id] = [];
            var gift = new GiftEvent(store.NextId(), call.Str("gift_name"), Math.Max(0, call.Long("coins")),
                Math.Max(1, call.Long("repeat_count")), call.Str("icon_url"), session.Device);
            list.Add(gift);
            if (list.Count > 500)
                list.RemoveAt(0);
            return new { id = gift.Id };
        });
        Route(app, store, "GET", "/api/launcher/gift-feed", call =>
        {
            var account = call.Auth().Account;
            long.TryParse(call.Query("since"), out var since);
            var limit = int.TryParse(call.Query("limit"), out var n) ? Math.Clamp(n, 1, 100) : 40;
            var events = giftFeed.GetValueOrDefault(account.Id, []).Where(e => e.Id > since).Take(limit).ToList();
            return new { events, latest_id = events.Count > 0 ? events[^1].Id : since };
        });

        Route(app, store, "POST", "/api/launcher/feedback", call =>
        {
            var account = call.Auth().Account;
            var requestId = call.Str("request_id");
            var target = call.Str("target");
            if (requestId.Length == 0 || target is not ("launcher" or "game") || call.Str("kind").Length == 0
                || call.Str("message").Length is 0 or > 10_000)
                throw new Refusal(400, "Invalid feedback: request_id, target (launcher or game), kind and a message of up to 10000 characters are needed.");
            // A retried submission (same request_id) gets the same receipt.
            var item = feedback.FirstOrDefault(f => f.Account == account && f.RequestId == requestId);
            if (item is null)
            {
                var game = target == "game" ? store.FindGame(call.Long("game_id")) ?? throw new Refusal(404, "Game not found.") : null;
                feedback.Add(item = new Feedback
                {
                    Id = store.NextId(), Account = account, RequestId = requestId, Version = call.Str("version"), Target = target,
                    GameName = game?["title"]?.ToString() ?? "", Kind = call.Str("kind"), Message = call.Str("message"),
                    CreatedAt = Store.Time(Store.Now),
                });
            }
            return new { id = item.Id };
        });
        Route(app, store, "POST", "/api/launcher/feedback/mine", call =>
        {
            var account = call.Auth().Account;
            var before = call.Long("before_id");
            var mine = feedback.Where(f => f.Account == account).OrderByDescending(f => f.Id).ToList();
            var page = mine.Where(f => before <= 0 || f.Id < before).Take(20).ToList();
            var more = page.Count > 0 && mine.Any(f => f.Id < page[^1].Id);
            return new { items = page, unread_count = mine.Count(f => f.PublicRevision > f.SeenRevision), next_before_id = more ? page[^1].Id : (long?)null };
        });
        Route(app, store, "POST", "/api/launcher/feedback/seen", call =>
        {
            var account = call.Auth().Account;
            var item = feedback.FirstOrDefault(f => f.Account == account && f.Id == call.Long("id")) ?? throw new Refusal(404, "Feedback not found.");
            item.SeenRevision = (int)Math.Clamp(call.Long("revision"), item.SeenRevision, item.PublicRevision);
            return new { };
        });
        foreach (var action in new[] { "quota", "check", "reserve" })
            Route(app, store, "POST", "/api/launcher/feedback/upload/" + action, call =>
            {
                var account = call.Auth().Account;
                var item = action == "reserve"
                    ? feedback.FirstOrDefault(f => f.Account == account && f.Id == call.Long("feedback_id")) ?? throw new Refusal(404, "Feedback not found.")
                    : null;
                // Videos and images use the 24-hour allowance; logs do not.
                var files = call.Get("files").ValueKind == JsonValueKind.Array
                    ? call.Get("files").EnumerateArray()
                        .Select(f => (Id: f.GetProperty("id").ToString(), Name: f.GetProperty("filename").ToString(), Size: f.GetProperty("size").GetInt64()))
                        .Where(f => VisualExtensions.Contains(Path.GetExtension(f.Name).ToLowerInvariant()) && item?.Reserved.Contains(f.Id) != true)
                        .ToList()
                    : [];
                var recent = allowanceUsed.Where(u => u.Account == account && u.At > Store.Now.AddDays(-1)).OrderBy(u => u.At).ToList();
                bool Fits(int skip) => recent.Count - skip + files.Count <= QuotaFiles && recent.Skip(skip).Sum(u => u.Bytes) + files.Sum(f => f.Size) <= QuotaBytes;
                var allowed = Fits(0);
                // When the selection does not fit: the time enough earlier uploads leave the window.
                var readyAt = allowed ? "" : Enumerable.Range(1, recent.Count).Where(Fits).Select(skip => Store.Time(recent[skip - 1].At.AddDays(1))).FirstOrDefault() ?? "";
                if (allowed && item is not null)
                    foreach (var file in files)
                    {
                        item.Reserved.Add(file.Id);
                        recent.Add((account, Store.Now, file.Size));
                        allowanceUsed.Add((account, Store.Now, file.Size));
                    }
                return new
                {
                    used = recent.Count, remaining = Math.Max(0, QuotaFiles - recent.Count), limit = QuotaFiles,
                    bytes_remaining = Math.Max(0, QuotaBytes - recent.Sum(u => u.Bytes)),
                    next_restore_at = recent.Count > 0 ? Store.Time(recent[0].At.AddDays(1)) : "", ready_at = readyAt, allowed,
                };
            });
        Route(app, store, "POST", "/api/launcher/feedback/upload/init", call =>
        {
            var account = call.Auth().Account;
            var item = feedback.FirstOrDefault(f => f.Account == account && f.Id == call.Long("feedback_id")) ?? throw new Refusal(404, "Feedback not found.");
            var id = call.Str("upload_id");
            var name = Path.GetFileName(call.Str("filename"));
            var size = call.Long("size");
            var visual = VisualExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());
            var maximum = Path.GetExtension(name).ToLowerInvariant() is ".mp4" or ".webm" ? 500L << 20 : 100L << 20;
            if (id.Length == 0 || name.Length == 0 || size <= 0 || size > maximum)
                throw new Refusal(400, "Invalid upload: videos may be up to 500 MB, other files up to 100 MB (size limit).");
            if (visual && !item.Reserved.Contains(id))
                throw new Refusal(403, "This attachment has no reserved upload allowance (limit).");
            if (uploads.TryGetValue(id, out var upload))
            {
                if (upload.Feedback != item || upload.Filename != name || upload.Size != size)
                    throw new Refusal(409, "Upload mismatch: this upload id belongs to another file.");
            }
            else
            {
                uploads[id] = upload = new Upload { Id = id, Feedback = item, Filename = name, Size = size, Path = store.StatePath("feedback", item.Id.ToString(), Guid.NewGuid().ToString("N") + "_" + name) };
                File.WriteAllBytes(upload.Path, []);
            }
            return UploadState(upload);
        });
        Route(app, store, "POST", "/api/launcher/feedback/upload/chunk", call =>
        {
            var account = call.Auth().Account;
            if (!uploads.TryGetValue(call.Str("upload_id"), out var upload) || upload.Feedback.Account != account)
                throw new Refusal(404, "Upload not found.");
            var offset = call.Long("offset");
            // A chunk already received (a retry after a lost reply) is acknowledged with the held offset.
            if (offset < upload.Offset)
                return UploadState(upload);
            if (offset > upload.Offset)
                throw new Refusal(409, "Upload offset mismatch.");
            byte[] data;
            try { data = Convert.FromBase64String(call.Str("data_b64")); }
            catch (FormatException) { throw new Refusal(400, "Invalid chunk data."); }
            if (data.Length == 0 || data.Length > 4 << 20 || offset + data.Length > upload.Size)
                throw new Refusal(400, "Invalid chunk: empty, over 4 MiB, or past the declared size (size mismatch).");
            using (var file = new FileStream(upload.Path, FileMode.Append))
                file.Write(data);
            upload.Offset += data.Length;
            return UploadState(upload);
        });

        Route(app, store, "POST", "/api/launcher/event-audit", call =>
        {
            call.Auth();
            if (call.Get("rows").ValueKind != JsonValueKind.Array)
                throw new Refusal(400, "rows required");
            var seen = reports.GetValueOrDefault("event-audit", []).Select(r => r.GetProperty("record_id").ToString()).ToHashSet();
            var rows = call.Get("rows").EnumerateArray().Where(r => r.TryGetProperty("record_id", out var id) && seen.Add(id.ToString())).ToList();
            rows.ForEach(r => Keep("event-audit", r));
            return new { accepted = rows.Count };
        });
        Route(app, store, "POST", "/api/funnel/event", call =>
        {
            if (call.Str("event_type").Length == 0)
                throw new Refusal(400, "event_type required");
            Keep("funnel", call.Body);
            return new { };
        });
        Route(app, store, "POST", "/api/launcher/live-room", call =>
        {
            call.Auth();
            Keep("live-room", call.Body);
            return new { };
        });
        Route(app, store, "POST", "/api/launcher/diagnostics", call =>
        {
            call.Auth();
            if (call.Str("message").Length == 0)
                throw new Refusal(400, "message required");
            Keep("diagnostics", call.Body);
            return new { };
        });
        Route(app, store, "POST", "/logs", call =>
        {
            call.Auth();
            if (call.Get("entries").ValueKind != JsonValueKind.Array)
                throw new Refusal(400, "entries required");
            foreach (var entry in call.Get("entries").EnumerateArray())
                Keep("logs", entry);
            return new { accepted = call.Get("entries").GetArrayLength() };
        });
    }

    private static JsonNode ReadData(Store store, params string[] path) => JsonNode.Parse(File.ReadAllText(store.DataPath(path)))!;

    private static object UploadState(Upload upload) => new { id = upload.Id, offset = upload.Offset, complete = upload.Offset == upload.Size };
}

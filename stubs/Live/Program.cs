// Stand-in for the live platform's push websocket and for the relay, which can't be had (see README
// "Stand-ins"). A person or a test feeds it events over HTTP; it sends each one to the launcher's open
// connections as those services would: on /webcast as a binary PushFrame (gzip WebcastResponse holding
// one Message, built with the launcher's own generated classes), on /relay as the relay's JSON text frame.
// Gifts go through the launcher's TikTokGiftSimulator, so repeated gifts of one viewer form a combo
// (rising repeatCount under one groupId, an end frame after 3 s idle).
//
// Start: dotnet run --project stubs/Live -- --rooms stubs/Backend/data/live.json [--port 8003 | --urls URL]
// The rooms file ({"rooms":{"<handle>":"<room id>"}}, the backend stand-in's live.json) says who is live;
// it is read on each call.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelbeFen;
using Google.Protobuf;
using TikTokLive;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null)
    builder.WebHost.UseUrls("http://localhost:" + (builder.Configuration["port"] ?? "8003"));
var roomsFile = builder.Configuration["rooms"] ?? "";
var app = builder.Build();
app.UseWebSockets();
var peers = new ConcurrentDictionary<Peer, byte>();
var simulators = new ConcurrentDictionary<string, TikTokGiftSimulator>();
var likeTotals = new ConcurrentDictionary<string, long>();
long nextId = 7_000_000_000_000_000_000, heartbeats = 0, acks = 0;

string Normalise(string? handle) => (handle ?? "").Trim().TrimStart('@').ToLowerInvariant();

string? RoomOf(string handle)
{
    if (!File.Exists(roomsFile)) return null;
    var rooms = JsonNode.Parse(File.ReadAllText(roomsFile))?["rooms"]?.AsObject();
    var room = rooms?.FirstOrDefault(r => Normalise(r.Key) == Normalise(handle)).Value?.ToString();
    return string.IsNullOrEmpty(room) ? null : room;
}

// The push websocket. ?room_id=N limits a connection to that room; without it, it gets every room.
app.Map("/webcast", async (HttpContext http) =>
{
    if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var peer = new Peer(await http.WebSockets.AcceptWebSocketAsync(), http.Request.Query["room_id"].ToString(), "");
    peers[peer] = 0;
    // The first frame: an empty response that names the heartbeat interval.
    await peer.SendAsync(Push(new WebcastResponse { Cursor = "0", HeartbeatDuration = 10000, Now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }), WebSocketMessageType.Binary);
    await peer.ReceiveAsync(bytes =>
    {
        var frame = PushFrame.Parser.ParseFrom(bytes);
        if (frame.PayloadType == "hb") { Interlocked.Increment(ref heartbeats); _ = peer.SendAsync(new PushFrame { PayloadType = "hb" }.ToByteArray(), WebSocketMessageType.Binary); }
        if (frame.PayloadType == "ack") Interlocked.Increment(ref acks);
    });
    peers.TryRemove(peer, out _);
    return Results.Empty;
});

// The relay: ?uniqueId=<handle>&token=<token>. It confirms with roomInfo, or says streamEnd when the
// handle is not live, and pings every 30 s.
app.Map("/relay", async (HttpContext http) =>
{
    if (!http.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    var handle = Normalise(http.Request.Query["uniqueId"]);
    if (http.Request.Query["token"].ToString().Length == 0 || handle.Length == 0) return Results.Unauthorized();
    var peer = new Peer(await http.WebSockets.AcceptWebSocketAsync(), "", handle);
    var room = RoomOf(handle);
    await peer.SendAsync(Encoding.UTF8.GetBytes(room is null ? """{"type":"streamEnd"}""" : JsonSerializer.Serialize(new { type = "roomInfo", roomId = room })), WebSocketMessageType.Text);
    if (room is null) { await peer.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "not live", default); return Results.Empty; }
    peers[peer] = 0;
    using var pings = new Timer(_ => _ = peer.SendAsync("""{"type":"ping"}"""u8.ToArray(), WebSocketMessageType.Text), null, 30000, 30000);
    await peer.ReceiveAsync(_ => { });
    peers.TryRemove(peer, out _);
    return Results.Empty;
});

// Feeds one event: {"handle", "type": chat|like|gift|social|member, "user":{"id","name","unique_id","avatar"},
// "comment", "count", "action", "viewer_count", "gift_id", "gift_name", "diamond_count", "combo"}.
app.MapPost("/event", async (HttpContext http) =>
{
    JsonObject body;
    try { body = (await JsonNode.ParseAsync(http.Request.Body))!.AsObject(); }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException) { return Results.BadRequest("JSON object expected"); }
    var handle = Normalise(body["handle"]?.ToString());
    if (RoomOf(handle) is not { } room) return Results.NotFound("@" + handle + " is not live in the rooms file");
    var u = body["user"] as JsonObject;
    var user = new { id = u?["id"]?.ToString() ?? "1001", name = u?["name"]?.ToString() ?? "Viewer", uniqueId = u?["unique_id"]?.ToString() ?? "viewer", avatar = u?["avatar"]?.ToString() ?? "" };
    int Int(string name, int fallback) => body[name] is { } n && int.TryParse(n.ToString(), out var v) ? v : fallback;
    var type = body["type"]?.ToString() ?? "";
    var frames = new List<string>();
    switch (type)
    {
        case "chat": frames.Add(Relay(type, room, new { user, comment = body["comment"]?.ToString() ?? "" })); break;
        case "like":
            var count = Int("count", 1);
            frames.Add(Relay(type, room, new { user, likeCount = count, totalLikeCount = likeTotals.AddOrUpdate(room, count, (_, t) => t + count) }));
            break;
        case "social": frames.Add(Relay(type, room, new { user, action = Int("action", 1) })); break;
        case "member": frames.Add(Relay(type, room, new { user, viewerCount = Int("viewer_count", 1) })); break;
        case "gift":
            var simulator = simulators.GetOrAdd(room, _ => new TikTokGiftSimulator());
            var sender = new TikTokGiftSimulator.Sender(user.id, user.name, user.uniqueId, user.avatar);
            var gift = new TikTokGiftSimulator.Gift(Int("gift_id", 5655), body["gift_name"]?.ToString() ?? "Rose", Int("diamond_count", 1), body["combo"]?.GetValue<bool>() ?? true);
            try { lock (simulator) frames.AddRange(simulator.Click(sender, gift, Environment.TickCount64, Int("count", 1))); }
            catch (ArgumentOutOfRangeException) { return Results.BadRequest("count must be 1..100"); }
            // The open combo ends once it has been idle for the simulator's window.
            _ = Task.Delay(TimeSpan.FromMilliseconds(TikTokGiftSimulator.IdleMilliseconds + 100)).ContinueWith(async _ =>
            {
                IReadOnlyList<string> ended;
                lock (simulator) ended = simulator.Flush(Environment.TickCount64);
                foreach (var frame in ended) await Send(room, handle, frame);
            });
            break;
        default: return Results.BadRequest("type must be chat, like, gift, social or member");
    }
    var reached = 0;
    foreach (var frame in frames) reached = await Send(room, handle, frame);
    return Results.Json(new { room_id = room, frames = frames.Count, connections = reached });
});

app.MapGet("/status", () => Results.Json(new
{
    webcast = peers.Keys.Count(p => p.Handle.Length == 0), relay = peers.Keys.Count(p => p.Handle.Length > 0),
    heartbeats = Interlocked.Read(ref heartbeats), acks = Interlocked.Read(ref acks),
}));

app.Run();

string Relay(string type, string room, object data) => JsonSerializer.Serialize(new { type, id = Interlocked.Increment(ref nextId), roomId = room, data });

// Sends a relay JSON frame to the handle's relay connections, and as a webcast frame to the room's push
// connections; answers how many connections it reached.
async Task<int> Send(string room, string handle, string relayFrame)
{
    var node = JsonNode.Parse(relayFrame)!.AsObject();
    node["roomId"] = room;
    var push = Push(new WebcastResponse { Messages = { Webcast(node) }, NeedAck = true, InternalExt = "ext:" + node["id"], Now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
    var reached = 0;
    foreach (var peer in peers.Keys)
    {
        if (peer.Handle.Length > 0 ? peer.Handle != handle : peer.Room.Length > 0 && peer.Room != room) continue;
        await (peer.Handle.Length > 0 ? peer.SendAsync(Encoding.UTF8.GetBytes(node.ToJsonString()), WebSocketMessageType.Text) : peer.SendAsync(push, WebSocketMessageType.Binary));
        reached++;
    }
    return reached;
}

// The relay frame as the webcast Message the push server would carry.
static Message Webcast(JsonObject frame)
{
    var data = frame["data"]!.AsObject();
    var u = data["user"]!.AsObject();
    var user = new User { Nickname = u["name"]!.ToString(), DisplayId = u["uniqueId"]!.ToString(), Id = ulong.TryParse(u["id"]!.ToString(), out var id) ? id : 0 };
    if (u["avatar"]?.ToString() is { Length: > 0 } avatar) user.AvatarThumb = new AvatarImage { UrlList = { avatar } };
    long Long(string name) => data[name] is { } n && long.TryParse(n.ToString(), out var v) ? v : 0;
    IMessage payload = frame["type"]!.ToString() switch
    {
        "chat" => new WebcastChatMessage { User = user, Content = data["comment"]!.ToString() },
        "like" => new WebcastLikeMessage { User = user, Count = Long("likeCount"), Total = Long("totalLikeCount") },
        "social" => new WebcastSocialMessage { User = user, Action = Long("action") },
        "member" => new WebcastMemberMessage { User = user, MemberCount = Long("viewerCount") },
        _ => new WebcastGiftMessage
        {
            User = user, GiftId = Long("giftId"), RepeatCount = Long("repeatCount"), GroupId = Long("groupId"),
            RepeatEnd = data["repeatEnd"]?.GetValue<bool>() == true ? 1 : 0,
            Gift = new GiftStruct { Id = Long("giftId"), Name = data["giftName"]!.ToString(), DiamondCount = (int)Long("diamondCount"), Type = (int)Long("giftType") },
        },
    };
    return new Message { Method = payload.Descriptor.Name, Payload = payload.ToByteString(), MsgId = (long)frame["id"]! };
}

static byte[] Push(WebcastResponse response)
{
    using var zipped = new MemoryStream();
    using (var gzip = new GZipStream(zipped, CompressionLevel.Fastest)) response.WriteTo(gzip);
    return new PushFrame { LogId = (ulong)Random.Shared.NextInt64(1, long.MaxValue), PayloadType = "msg", PayloadEncoding = "pb", Headers = { new Header { Key = "compress_type", Value = "gzip" } }, Payload = ByteString.CopyFrom(zipped.ToArray()) }.ToByteArray();
}

/// <summary>One launcher connection: a push socket (Room, "" for all rooms) or a relay socket (Handle).</summary>
sealed record Peer(WebSocket Socket, string Room, string Handle)
{
    readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(byte[] bytes, WebSocketMessageType type)
    {
        await _send.WaitAsync();
        try { if (Socket.State == WebSocketState.Open) await Socket.SendAsync(bytes, type, true, default); }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }

    /// <summary>Reads whole messages until the launcher closes the connection.</summary>
    public async Task ReceiveAsync(Action<byte[]> onMessage)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        try
        {
            while (Socket.State == WebSocketState.Open)
            {
                var result = await Socket.ReceiveAsync(buffer, default);
                if (result.MessageType == WebSocketMessageType.Close) { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); break; }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                try { onMessage(message.ToArray()); } catch (InvalidProtocolBufferException) { }
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }
}

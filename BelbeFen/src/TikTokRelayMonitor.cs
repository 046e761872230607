using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BelbeFen;

/// <summary>
/// The relay transport: the fallback live connection through the relay whose address and token
/// the backend's tiktok/relay_token gives. The relay sends one JSON text frame per event (see
/// RelayEvent), a {"type":"roomInfo","roomId":..} once it is attached to the live room, which
/// confirms the connection, a {"type":"streamEnd"} when it serves an ended session, and pings.
/// </summary>
internal sealed class TikTokRelayMonitor : IAsyncDisposable, IDisposable
{
    internal enum StartResult { Connected, NotLive, Failed }

    internal sealed record RelayCredentials(string Token, string WsBase, string UniqueId);

    /// <summary>
    /// One relay event: {type, id, roomId?, data:{user:{id,name,uniqueId,avatar}, ...}}. Gift
    /// frames carry the shape TikTokGiftSimulator writes (giftId, giftName, diamondCount,
    /// giftType, groupId, repeatCount, repeatEnd); chat carries comment, like likeCount and
    /// totalLikeCount, social action (1 follow, 3 share), member viewerCount.
    /// </summary>
    internal sealed record RelayEvent
    {
        public string Type { get; init; } = "";
        public long MsgId { get; init; }
        public string UserId { get; init; } = "";
        public string Nickname { get; init; } = "";
        public string UniqueId { get; init; } = "";
        public string AvatarUrl { get; init; } = "";
        public string Comment { get; init; } = "";
        public int LikeCount { get; init; }
        public long TotalLikes { get; init; }
        public int SocialAction { get; init; }
        public int ViewerCount { get; init; }
        public string RoomId { get; init; } = "";
        public long GiftId { get; init; }
        public string GiftName { get; init; } = "";
        public int DiamondCount { get; init; }
        public int GiftType { get; init; }
        public long GroupId { get; init; }
        public int RepeatCount { get; init; }
        /// <summary>1 when the combo has ended; the frame's bool true.</summary>
        public int RepeatEnd { get; init; }
        /// <summary>The frame as received.</summary>
        public string RawJson { get; init; } = "";
    }

    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    readonly Func<string, CancellationToken, Task<string>>? _resolveRoom;
    readonly Func<string, CancellationToken, Task<RelayCredentials?>> _credentials;
    readonly string _uniqueId = "";
    readonly Action<string, bool>? _diagnostic;
    readonly Action<string, object?>? _transportEvent;
    readonly CancellationTokenSource _cts = new();
    readonly TaskCompletionSource<bool> _confirmed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    ClientWebSocket? _socket;
    Task? _receive;

    internal TikTokRelayMonitor(
        Func<string, CancellationToken, Task<string>> resolveRoom,
        Func<string, CancellationToken, Task<RelayCredentials?>> credentials,
        Action<RelayEvent> onEvent,
        Action<string, bool> diagnostic,
        Action<string, object?> transportEvent)
        : this("", credentials, transportEvent)
    {
        _resolveRoom = resolveRoom;
        _diagnostic = diagnostic;
        OnEvent = onEvent;
    }

    internal TikTokRelayMonitor(string uniqueId, Func<string, CancellationToken, Task<RelayCredentials?>> credentials, Action<string, object?> funnel)
    {
        _uniqueId = uniqueId;
        _credentials = credentials;
        _transportEvent = funnel;
    }

    /// <summary>Receives each event, on the receiving thread.</summary>
    internal Action<RelayEvent>? OnEvent { get; set; }

    internal bool IsConnected => _socket?.State == WebSocketState.Open && _confirmed.Task.Status == TaskStatus.RanToCompletion && _confirmed.Task.Result;

    /// <summary>Set when the relay says it serves an ended session.</summary>
    internal bool SessionDead { get; private set; }

    /// <summary>UTC time of the last frame of any kind, pings included.</summary>
    internal DateTime LastTransportActivity { get; private set; } = DateTime.UtcNow;

    /// <summary>The room the relay reported; null until it has.</summary>
    internal string? AttachedRoomId { get; private set; }

    /// <summary>Resolves the handle's room (none: NotLive), fetches credentials for it and connects.</summary>
    internal async Task<StartResult> StartAsync(string handle, CancellationToken cancellationToken)
    {
        var room = _resolveRoom is null ? null : await _resolveRoom(handle, cancellationToken);
        if (room is null)
        {
            Report(false, "not_live");
            return StartResult.NotLive;
        }
        return await OpenAsync(await _credentials(room, cancellationToken), cancellationToken) ? StartResult.Connected : StartResult.Failed;
    }

    internal async Task<bool> ConnectAsync(CancellationToken cancellationToken)
        => await OpenAsync(await _credentials(_uniqueId, cancellationToken), cancellationToken);

    async Task<bool> OpenAsync(RelayCredentials? credentials, CancellationToken cancellationToken)
    {
        if (credentials is null || string.IsNullOrEmpty(credentials.Token)
            || !Uri.TryCreate(credentials.WsBase + (credentials.WsBase.Contains("?") ? "&" : "?") + "uniqueId=" + Uri.EscapeDataString(WebcastFrames.NormaliseHandle(credentials.UniqueId))
                + "&token=" + Uri.EscapeDataString(credentials.Token), UriKind.Absolute, out var uri))
        {
            Report(false, "no_credentials");
            return false;
        }
        var socket = new ClientWebSocket();
        _socket = socket;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        try
        {
            linked.CancelAfter(ConnectTimeout);
            await socket.ConnectAsync(uri, linked.Token);
            LastTransportActivity = DateTime.UtcNow;
            _receive = WebcastFrames.ReadMessagesAsync(socket, OnMessage, _diagnostic, _cts.Token)
                .ContinueWith(_ => _confirmed.TrySetResult(false), TaskScheduler.Default);
            var first = await Task.WhenAny(_confirmed.Task, Task.Delay(Timeout.Infinite, linked.Token));
            var connected = first == _confirmed.Task && _confirmed.Task.Result;
            Report(connected, connected ? "" : SessionDead ? "session_ended" : "not_confirmed");
            return connected;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException && !cancellationToken.IsCancellationRequested)
        {
            _diagnostic?.Invoke("[Relay] Could not connect: " + ex.Message, true);
            Report(false, "connect_failed");
            return false;
        }
    }

    void OnMessage(WebSocketMessageType type, byte[] bytes)
    {
        LastTransportActivity = DateTime.UtcNow;
        if (type != WebSocketMessageType.Text || Parse(Encoding.UTF8.GetString(bytes)) is not { } ev) return;
        switch (ev.Type)
        {
            case "roomInfo":
                if (WebcastFrames.IsValidRoomId(ev.RoomId)) AttachedRoomId = ev.RoomId;
                _confirmed.TrySetResult(true);
                return;
            case "streamEnd":
                SessionDead = true;
                _confirmed.TrySetResult(false);
                _diagnostic?.Invoke("[Relay] The relay reports the stream has ended.", false);
                return;
            case "ping":
                return;
        }
        OnEvent?.Invoke(ev);
    }

    void Report(bool success, string reason)
        => _transportEvent?.Invoke("launcher_tiktok_phase", new { path = "tiktools_relay", action = "connect", success, reason });

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await WebcastFrames.CloseAsync(_socket);
        Dispose();
        if (_receive is not null) await _receive.ContinueWith(_ => { }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _socket?.Abort();
        _socket?.Dispose();
    }

    /// <summary>Null for text that is not a JSON object with a type.</summary>
    internal static RelayEvent? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "type") is not { Length: > 0 } type) return null;
            var data = Child(root, "data");
            var user = data is { } d ? Child(d, "user") : null;
            return new RelayEvent
            {
                Type = type,
                MsgId = Number(root, "id"),
                RoomId = Text(root, "roomId") ?? (data is { } r ? Text(r, "roomId") : null) ?? "",
                Comment = data is { } c ? Text(c, "comment") ?? "" : "",
                LikeCount = data is { } l1 ? (int)Number(l1, "likeCount") : 0,
                TotalLikes = data is { } l2 ? Number(l2, "totalLikeCount") : 0,
                SocialAction = data is { } s ? (int)Number(s, "action") : 0,
                ViewerCount = data is { } v ? (int)Number(v, "viewerCount") : 0,
                RawJson = json,
                UserId = user is { } u1 ? Text(u1, "id") ?? "" : "",
                Nickname = user is { } u2 ? Text(u2, "name") ?? "" : "",
                UniqueId = user is { } u3 ? Text(u3, "uniqueId") ?? "" : "",
                AvatarUrl = user is { } u4 ? Text(u4, "avatar") ?? "" : "",
                GiftId = data is { } d1 ? Number(d1, "giftId") : 0,
                GiftName = data is { } d2 ? Text(d2, "giftName") ?? "" : "",
                DiamondCount = data is { } d3 ? (int)Number(d3, "diamondCount") : 0,
                GiftType = data is { } d4 ? (int)Number(d4, "giftType") : 0,
                GroupId = data is { } d5 ? Number(d5, "groupId") : 0,
                RepeatCount = data is { } d6 ? (int)Number(d6, "repeatCount") : 0,
                RepeatEnd = data is { } d7 ? (int)Number(d7, "repeatEnd") : 0,
            };
        }
        catch (JsonException) { return null; }
    }

    static JsonElement? Child(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;

    static string? Text(JsonElement parent, string name)
        => !parent.TryGetProperty(name, out var value) ? null
            : value.ValueKind == JsonValueKind.String ? value.GetString()
            : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null;

    /// <summary>Numbers as numbers or numeric strings; true counts as 1.</summary>
    static long Number(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.True) return 1;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : 0;
    }
}

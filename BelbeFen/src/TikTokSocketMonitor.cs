/*
 * Connects to one live room's push websocket and passes its binary frames on. StartAsync resolves
 * a handle to a room and ConnectAsync takes a numeric id; both go through SignAndOpenAsync, which
 * signs the room, connects, starts the receive loop, sends the enter frame and starts the
 * heartbeat loop. OnMessage runs on the receive loop. It completes the first-frame signal, adopts
 * the server's heartbeat interval and queues acknowledgements. The receive loop, the heartbeat
 * loop and every send share _cts, and disposal cancels it; _sendLock keeps frames from
 * interleaving.
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using Google.Protobuf;
using TikTokLive;

namespace BelbeFen;

/// <summary>
/// The direct live connection: opens the push websocket that the backend's signing names, sends
/// its enter frame, keeps it alive with heartbeats, acknowledges the responses that ask for it,
/// and hands every binary frame on. It reports Connected only once a first frame has arrived.
/// </summary>
internal sealed class TikTokSocketMonitor : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// NotLive also results whenever the monitor was built without a resolver, since StartAsync
    /// then has no room.
    /// </summary>
    internal enum StartResult { Connected, NotLive, Failed }

    /// <summary>
    /// The backend's signing of one room: a signed fetch response (used for the address when the
    /// URL is empty), the cookie, the push URL, the user agent and the frames to send.
    /// </summary>
    internal sealed record SignedConnect(byte[] Payload, string Cookie, string WsUrl, string UserAgent, byte[]? EnterFrame, byte[]? HeartbeatFrame);

    /// <summary>
    /// Both waits use the same linked token, cancelled 15 s after connecting starts, so the connect
    /// and the first frame together must fit in 15 s.
    /// </summary>
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used until a response carries a positive HeartbeatDuration.
    /// </summary>
    const int DefaultHeartbeatMilliseconds = 10000;

    readonly Func<string, CancellationToken, Task<string>>? _resolveRoom;
    readonly Func<string, CancellationToken, Task<SignedConnect>> _sign;
    readonly Action<string, bool>? _diagnostic;
    readonly Action<string, object?>? _transportEvent;
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The enter frame, the heartbeat loop and acknowledgements sent from the receive loop can
    /// overlap, so sends are serialised.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Set true by the first binary frame, or false when the receive loop ends first; only the
    /// first setting counts. Continuations run asynchronously, so the waiting connect does not
    /// resume on the receive thread.
    /// </summary>
    readonly TaskCompletionSource<bool> _firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
    ClientWebSocket? _socket;
    Task? _receive, _heartbeat;
    /// <summary>
    /// Written from the receive thread and read before each heartbeat delay, so a new interval
    /// applies from the next beat.
    /// </summary>
    int _heartbeatMilliseconds = DefaultHeartbeatMilliseconds;

    /// <summary>
    /// Chains to the two-argument constructor, then adds the resolver, diagnostics and frame sink.
    /// </summary>
    internal TikTokSocketMonitor(
        Func<string, CancellationToken, Task<string>> resolveRoom,
        Func<string, CancellationToken, Task<SignedConnect>> sign,
        Action<byte[]> onFrame,
        Action<string, bool> diagnostic,
        Action<string, object?> transportEvent)
        : this(sign, transportEvent)
    {
        _resolveRoom = resolveRoom;
        _diagnostic = diagnostic;
        OnRawFrame = onFrame;
    }

    /// <summary>
    /// Without a resolver StartAsync always returns NotLive, and no diagnostics are written;
    /// OnRawFrame can still be set through the property.
    /// </summary>
    internal TikTokSocketMonitor(Func<string, CancellationToken, Task<SignedConnect>> sign, Action<string, object?> funnel)
    {
        _sign = sign;
        _transportEvent = funnel;
    }

    /// <summary>Receives each binary frame, on the receiving thread.</summary>
    internal Action<byte[]>? OnRawFrame { get; set; }

    /// <summary>The room this connection was signed for; null until known.</summary>
    internal string? RoomId { get; private set; }

    /// <summary>
    /// Result is read only after RanToCompletion is checked, so it never blocks.
    /// </summary>
    internal bool IsConnected => _socket?.State == WebSocketState.Open && _firstFrame.Task.Status == TaskStatus.RanToCompletion && _firstFrame.Task.Result;

    /// <summary>Resolves the handle's room (none: NotLive), has it signed and connects.</summary>
    internal async Task<StartResult> StartAsync(string handle, CancellationToken cancellationToken)
    {
        var room = _resolveRoom is null ? null : await _resolveRoom(handle, cancellationToken);
        if (room is null)
        {
            Report(false, "not_live");
            return StartResult.NotLive;
        }
        return await SignAndOpenAsync(room, cancellationToken) ? StartResult.Connected : StartResult.Failed;
    }

    internal Task<bool> ConnectAsync(long roomId, CancellationToken cancellationToken)
        => SignAndOpenAsync(roomId.ToString(CultureInfo.InvariantCulture), cancellationToken);

    async Task<bool> SignAndOpenAsync(string room, CancellationToken cancellationToken)
    {
        // Set before signing, so it holds the room even when signing or connecting fails.
        RoomId = room;
        var signed = await _sign(room, cancellationToken);
        if (signed is null || Address(signed) is not { } uri)
        {
            Report(false, "sign_failed");
            return false;
        }
        var socket = new ClientWebSocket();
        // Stored before connecting so that SendAsync and Dispose reach this socket.
        _socket = socket;
        if (!string.IsNullOrEmpty(signed.Cookie)) socket.Options.SetRequestHeader("Cookie", signed.Cookie);
        if (!string.IsNullOrEmpty(signed.UserAgent)) socket.Options.SetRequestHeader("User-Agent", signed.UserAgent);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        try
        {
            linked.CancelAfter(ConnectTimeout);
            await socket.ConnectAsync(uri, linked.Token);
            // The loop runs on _cts only, not the caller's token, so it outlives this call. When
            // it ends, the first-frame signal is set false; this has no effect if a frame already
            // arrived.
            _receive = WebcastFrames.ReadMessagesAsync(socket, OnMessage, _diagnostic, _cts.Token)
                .ContinueWith(_ => _firstFrame.TrySetResult(false), TaskScheduler.Default);
            if (signed.EnterFrame is { Length: > 0 } enter) await SendAsync(enter);
            // Without a signed heartbeat, a bare PushFrame with payload type "hb" is sent.
            _heartbeat = HeartbeatAsync(signed.HeartbeatFrame is { Length: > 0 } beat ? beat : new PushFrame { PayloadType = "hb" }.ToByteArray());
            // WhenAny does not throw when the delay is cancelled, so a timeout or cancellation
            // here yields false with "no_frame".
            var first = await Task.WhenAny(_firstFrame.Task, Task.Delay(FirstFrameTimeout, linked.Token));
            var connected = first == _firstFrame.Task && _firstFrame.Task.Result;
            Report(connected, connected ? "" : "no_frame");
            return connected;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException && !cancellationToken.IsCancellationRequested)
        {
            // Reached when connecting fails or times out; if the caller's own token was cancelled,
            // the exception propagates instead.
            _diagnostic?.Invoke("[Socket] Could not connect: " + ex.Message, true);
            Report(false, "connect_failed");
            return false;
        }
    }

    /// <summary>
    /// The signed URL; without one, the push server and route parameters of the signed fetch
    /// response, with its cursor and internal_ext.
    /// </summary>
    static Uri? Address(SignedConnect signed)
    {
        // A non-empty WsUrl takes priority; if it is not a valid absolute URI the result is null,
        // with no fallback to the payload.
        if (!string.IsNullOrEmpty(signed.WsUrl)) return Uri.TryCreate(signed.WsUrl, UriKind.Absolute, out var url) ? url : null;
        if (signed.Payload is not { Length: > 0 }) return null;
        WebcastResponse fetch;
        try { fetch = WebcastResponse.Parser.ParseFrom(signed.Payload); }
        catch (InvalidProtocolBufferException) { return null; }
        var query = fetch.RouteParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))
            .Append("cursor=" + Uri.EscapeDataString(fetch.Cursor)).Append("internal_ext=" + Uri.EscapeDataString(fetch.InternalExt));
        // Parameters join with "&" when the push server already has a query, otherwise with "?".
        return Uri.TryCreate(fetch.PushServer + (fetch.PushServer.Contains("?") ? "&" : "?") + string.Join("&", query), UriKind.Absolute, out var built) ? built : null;
    }

    void OnMessage(WebSocketMessageType type, byte[] bytes)
    {
        // Text messages are ignored: they neither count as a first frame nor reach OnRawFrame.
        if (type != WebSocketMessageType.Binary) return;
        // Any binary message counts, even one that fails to parse below.
        _firstFrame.TrySetResult(true);
        try
        {
            var frame = PushFrame.Parser.ParseFrom(bytes);
            if (frame.PayloadType == "msg" && frame.Payload.Length > 0)
            {
                var response = WebcastResponse.Parser.ParseFrom(WebcastFrames.Payload(frame));
                // The duration is used as milliseconds and clamped to int.MaxValue; zero or less
                // keeps the current interval.
                if (response.HeartbeatDuration > 0) _heartbeatMilliseconds = (int)Math.Min(int.MaxValue, response.HeartbeatDuration);
                // An acknowledgement echoes the frame's log id and carries the response's internal_ext.
                if (response.NeedAck)
                    _ = SendAsync(new PushFrame { LogId = frame.LogId, PayloadType = "ack", Payload = ByteString.CopyFrom(Encoding.UTF8.GetBytes(response.InternalExt)) }.ToByteArray());
            }
        }
        catch (Exception ex) when (ex is InvalidProtocolBufferException or InvalidDataException)
        {
            // Logged as not an error; an oversized gzip payload from WebcastFrames.Payload also
            // lands here.
            _diagnostic?.Invoke("[Socket] Unreadable frame: " + ex.Message, false);
        }
        // Every binary message is forwarded, parsed or not.
        OnRawFrame?.Invoke(bytes);
    }

    /// <summary>
    /// Waits before each send, so the first heartbeat goes out one interval after start;
    /// cancellation from the delay or from SendAsync's lock wait ends the loop quietly.
    /// </summary>
    async Task HeartbeatAsync(byte[] frame)
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(_heartbeatMilliseconds, _cts.Token);
                await SendAsync(frame);
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task SendAsync(byte[] frame)
    {
        // Before any connect there is no socket, and nothing is sent.
        if (_socket is not { } socket) return;
        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            // Frames for a socket that is no longer open are dropped without notice.
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, _cts.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException)
        {
            // Failures are logged and not rethrown, so the heartbeat loop keeps running.
            _diagnostic?.Invoke("[Socket] Send failed: " + ex.Message, true);
        }
        finally { _sendLock.Release(); }
    }

    void Report(bool success, string reason)
        => _transportEvent?.Invoke("launcher_tiktok_phase", new { path = "direct", action = "connect", success, reason });

    /// <summary>
    /// Cancels first, sends a close frame for up to 2 s, then aborts and disposes the socket. It
    /// waits for both loops last.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await WebcastFrames.CloseAsync(_socket);
        Dispose();
        // The empty continuation absorbs faults and cancellation, so disposal never throws from a
        // loop's outcome.
        foreach (var task in new[] { _receive, _heartbeat })
            if (task is not null) await task.ContinueWith(_ => { }, TaskScheduler.Default);
    }

    /// <summary>
    /// Aborts without a close frame.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _socket?.Abort();
        _socket?.Dispose();
    }
}

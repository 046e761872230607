/*
 * Relays event frames from a launcher's named pipe to local HTTP clients, either as a server-sent
 * event stream or by polling. Events that need the game to act are also kept on disk until a
 * client acknowledges them. Main hands the parsed port and game id to BridgeService. RunAsync
 * reads the session file and reloads unfinished deliveries and receipts from a per-account folder.
 * It then runs three loops: the pipe client (handshake, frame reading, pongs, event acks), a
 * sender that writes stored execution receipts to the launcher every 500 ms, and the HTTP listener
 * on 127.0.0.1. Pipe frames are a 4-byte little-endian length followed by UTF-8 JSON.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace FenneRen.Bridge;

// ─── Entry point ─────────────────────────────────────────────────────────────
internal class Program
{
    /// <summary>
    /// Ctrl+C sets e.Cancel so the process is not killed outright; Stop cancels the shared token,
    /// the HTTP loop ends, RunAsync returns and the using block disposes the bridge.
    /// </summary>
    private static async Task Main(string[] args)
    {
        var (httpPort, gameId) = ParseArgs(args);
        Console.WriteLine($"[Bridge] Starting — HTTP port {httpPort}, game_id {gameId}");
        using var bridge = new BridgeService(httpPort, gameId);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; bridge.Stop(); };
        await bridge.RunAsync();
    }

    /// <summary>
    /// Takes flag/value pairs, so the loop stops one short of the end and a trailing flag with no
    /// value is ignored. Unparsable values keep the defaults 18888 and 0; for example "--port 9000
    /// --game-id 7" gives (9000, 7).
    /// </summary>
    private static (int HttpPort, int GameId) ParseArgs(string[] args)
    {
        int port = 18888, gameId = 0;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port" && int.TryParse(args[i + 1], out int p)) port = p;
            if (args[i] == "--game-id" && int.TryParse(args[i + 1], out int g)) gameId = g;
        }
        return (port, gameId);
    }
}

// ─── Bridge service ──────────────────────────────────────────────────────────
internal sealed class BridgeService : IDisposable
{
    /// <summary>
    /// Set only after a handshake is accepted, so SendExecutions writes receipts only to a pipe the
    /// launcher has admitted; it is not cleared on disconnect, which is why SendExecutions checks
    /// IsConnected.
    /// </summary>
    private NamedPipeClientStream? _activePipe;
    /// <summary>
    /// Lets one whole frame be written at a time, so pongs, event acks and receipt resends from
    /// different tasks never interleave their bytes on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _pipeWrites = new(1, 1);
    /// <summary>
    /// Maps event_id to a serialized game_execution receipt; /execution and start-up recovery fill
    /// it, and a game_execution_ack from the launcher removes the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _executionOutbox = new();
    /// <summary>
    /// Every 500 ms, writes every receipt in the outbox to the connected pipe. A receipt is sent
    /// again on each pass until the launcher acks it, so the launcher can see the same receipt
    /// several times. Errors other than cancellation are swallowed and the loop goes on; ToArray
    /// takes a snapshot, so entries added or removed meanwhile do not disturb the loop.
    /// </summary>
    private async Task SendExecutions(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(500, ct);
                var pipe = _activePipe;
                if (pipe is null || !pipe.IsConnected) continue;
                foreach (var receipt in _executionOutbox.ToArray())
                    await WriteFrameAsync(pipe, receipt.Value, ct);
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }
    /// <summary>
    /// Looked up in the current user's temp folder by LoadSession.
    /// </summary>
    private const string SessionFileName = "interact_game_session.tmp";
    /// <summary>
    /// Passed to ConnectAsync; when it runs out, a TimeoutException reaches the pipe loop's general
    /// catch and the loop retries after 3 s.
    /// </summary>
    private const int ConnectTimeout = 5_000; // ms
    /// <summary>
    /// Hashes the id, so any event_id maps to a fixed 64-character hex file name with no path
    /// characters. Callers add .json, .json.seq, .ack, .receipt or .tmp.
    /// </summary>
    private string DeliveryPath(string id)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        return Path.Combine(_deliveryDir, Convert.ToHexString(digest));
    }
    /// <summary>
    /// The folder name is the first 24 hex characters of the scope's SHA-256, so each scope keeps
    /// its own files. This runs before any loop starts and fills the tables without a lock.
    /// </summary>
    private void InitializeDelivery(string secret)
    {
        _deliveryDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrameVik", "BridgeDelivery",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)))[..24]);
        Directory.CreateDirectory(_deliveryDir);
        // Stored receipts go straight back into the outbox, so they are resent after a restart. A
        // receipt file that is not valid JSON makes Parse throw, and RunAsync ends before any loop
        // starts.
        foreach (var file in Directory.EnumerateFiles(_deliveryDir, "*.receipt"))
        {
            var receipt = File.ReadAllText(file);
            using var document = JsonDocument.Parse(receipt);
            if (TryGetString(document.RootElement, "event_id") is { } eventId)
                _executionOutbox[eventId] = receipt;
        }
        // Sort key is the number in the side file named after the .json file plus ".seq", or 0
        // when it is absent. Ties are broken by creation time, then by ordinal file name. A .seq
        // that is not a number makes long.Parse throw.
        var entries = Directory.EnumerateFiles(_deliveryDir, "*.json")
                 .Select(file => new { File = file, Order = File.Exists(file + ".seq") ? long.Parse(File.ReadAllText(file + ".seq"), System.Globalization.CultureInfo.InvariantCulture) : 0L })
                 .OrderBy(entry => entry.Order)
                 .ThenBy(entry => File.GetCreationTimeUtc(entry.File))
                 .ThenBy(entry => entry.File, StringComparer.Ordinal)
                 .ToArray();
        // Entries without a sequence file get negative orders so they replay first, in sorted order.
        long legacyOrder = -entries.Length;
        // Example: A has no .seq, B has 5, C has 7. That gives three entries and legacyOrder -3,
        // so A gets -3, B keeps 5 and C keeps 7. _nextDeliveryOrder ends at 7, so the next new
        // event gets 8.
        foreach (var entry in entries)
        {
            var json = File.ReadAllText(entry.File);
            using var document = JsonDocument.Parse(json);
            if (TryGetString(document.RootElement, "event_id") is { } eventId)
            {
                _pendingGame[eventId] = json;
                // A .seq holding 0 or a negative number is treated like an absent one.
                _deliveryOrder[eventId] = entry.Order <= 0 ? legacyOrder++ : entry.Order;
                // Keeps new orders above every recovered one, so fresh events replay after the
                // recovered events.
                _nextDeliveryOrder = Math.Max(_nextDeliveryOrder, entry.Order);
            }
        }
    }
    /// <summary>
    /// Cancelled by Stop and shared by all loops, so one call ends them all.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// The open SSE streams. _subscriberLock also guards _pendingGame and _deliveryOrder in
    /// DistributeEvent and the HTTP handlers.
    /// </summary>
    private readonly List<SseSubscriber> _subscribers = new();
    private readonly object _subscriberLock = new();

    // Buffer for Poll-based adapters
    private readonly ConcurrentQueue<string> _pollBuffer = new();
    /// <summary>
    /// DistributeEvent drops the oldest entries once the buffer holds more than this.
    /// </summary>
    private const int MaxPollBuffer = 500;

    // Replay buffer so SSE subscribers that connect after events have already
    // arrived (e.g. a browser reloading on the results page) can still receive
    // and process those events.
    private readonly List<string> _recentEvents = new();
    /// <summary>
    /// Only the newest 50 are kept. _recentLock is always taken inside _subscriberLock, in both
    /// DistributeEvent and HandleSse.
    /// </summary>
    private const int MaxRecentEvents = 50;
    private readonly object _recentLock = new();
    /// <summary>
    /// event_id to event JSON, carrying its receipt token, for stored events not yet acked through
    /// /ack; each has a .json file on disk.
    /// </summary>
    private readonly Dictionary<string, string> _pendingGame = new();
    /// <summary>
    /// Every key of _pendingGame has an entry here; PendingReplay indexes it directly.
    /// </summary>
    private readonly Dictionary<string, long> _deliveryOrder = new();
    /// <summary>
    /// The last order handed out; DistributeEvent increments it before use.
    /// </summary>
    private long _nextDeliveryOrder;
    /// <summary>
    /// Empty until InitializeDelivery runs.
    /// </summary>
    private string _deliveryDir = "";

    private readonly int _httpPort;
    /// <summary>
    /// Goes into the handshake and into the fallback pipe name fenneren_{id}.
    /// </summary>
    private readonly int _gameId;

    public BridgeService(int httpPort, int gameId)
    {
        _httpPort = httpPort;
        _gameId   = gameId;
    }

    /// <summary>
    /// Session loading and delivery recovery must finish before the loops start, because the loops
    /// read the tables InitializeDelivery fills without a lock. A missing or bad session file
    /// throws out to Main. The task completes only when the HTTP loop ends.
    /// </summary>
    public async Task RunAsync()
    {
        var (pipeName, secret, deliveryScope) = LoadSession();
        InitializeDelivery(deliveryScope);
        Console.WriteLine($"[Bridge] Recovering {_pendingGame.Count} unacknowledged events for this account/game.");

        Console.WriteLine($"[Bridge] Pipe: {pipeName}");

        // Start the pipe client loop in the background, then the HTTP server
        _ = Task.Run(() => PipeClientLoopAsync(pipeName, secret, _cts.Token));
        _ = Task.Run(() => SendExecutions(_cts.Token));
        await HttpServerLoopAsync(_cts.Token);
    }

    /// <summary>
    /// After Dispose, Cancel can throw ObjectDisposedException; the catch lets Stop be called
    /// again, for example by Ctrl+C.
    /// </summary>
    public void Stop()
    {
        try { _cts.Cancel(); }
        catch { /* already disposed or cancelling */ }
    }

    // ── Session loading ──────────────────────────────────────────────────────

    private (string PipeName, string Secret, string DeliveryScope) LoadSession()
    {
        var sessionPath = Path.Combine(Path.GetTempPath(), SessionFileName);
        if (!File.Exists(sessionPath))
            throw new FileNotFoundException("Session file not found. Is the launcher running?", sessionPath);

        // Trimmed first, so a trailing newline does not break the 64-character legacy check.
        var content = File.ReadAllText(sessionPath, Encoding.UTF8).Trim();
        if (string.IsNullOrEmpty(content))
            throw new InvalidOperationException("Session file is empty.");

        // New format: JSON
        if (content.StartsWith("{"))
        {
            // pipe_name falls back to fenneren_{gameId} and secret is required. Without
            // account_hash the secret itself becomes the delivery scope, so the delivery folder is
            // then keyed by the secret.
            using var doc = JsonDocument.Parse(content);
            var pipe   = TryGetString(doc.RootElement, "pipe_name")
                         ?? $"fenneren_{_gameId}";
            var secret = TryGetString(doc.RootElement, "secret") ?? string.Empty;
            if (string.IsNullOrEmpty(secret))
                throw new InvalidOperationException("Session file missing 'secret'.");
            var scope = TryGetString(doc.RootElement, "account_hash") ?? secret;
            return (pipe, secret, scope);
        }

        // Legacy format: bare secret string (64 chars)
        if (content.Length == 64)
        {
            // The bare 64-character text is both secret and delivery scope; non-JSON content of
            // any other length is refused below.
            return ($"fenneren_{_gameId}", content, content);
        }

        throw new InvalidOperationException("Unrecognised session file format.");
    }

    /// <summary>
    /// Returns a value only for string properties; a number, null or absent key gives null. It
    /// throws if el is not a JSON object, because TryGetProperty requires one.
    /// </summary>
    private static string? TryGetString(JsonElement el, string key)
    {
        return el.TryGetProperty(key, out var val) && val.ValueKind == JsonValueKind.String
            ? val.GetString()
            : null;
    }
    /// <summary>
    /// True for JSON true, or for a string that bool.TryParse reads as true, case-insensitively.
    /// For example "True" gives true, while "1", false or absent give false.
    /// </summary>
    private static bool IsTrue(JsonElement el) =>
        el.ValueKind == JsonValueKind.True ||
        (el.ValueKind is JsonValueKind.False) is false &&
        el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var parsed) && parsed;

    // ── Named pipe client loop ───────────────────────────────────────────────

    private async Task PipeClientLoopAsync(string pipeName, string secret, CancellationToken ct)
    {
        // Reconnect loop. A handshake the launcher closes or rejects waits 1 s, any exception
        // waits 3 s, and cancellation ends the loop.
        while (!ct.IsCancellationRequested)
        {
            Console.WriteLine("[Bridge] Connecting to launcher pipe…");
            try
            {
                using var pipe = new NamedPipeClientStream(
                    ".", pipeName,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous);

                // Asynchronous options let the read loop and the other tasks' writes run at the
                // same time on this pipe.
                await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
                Console.WriteLine("[Bridge] Pipe connected. Sending handshake…");

                // ── Handshake ────────────────────────────────────────────────
                var handshakeJson = JsonSerializer.Serialize(new { type = "handshake", game_id = _gameId, secret, version = "1.1", connection_kind = "Bridge" });
                // The handshake must be the first frame; the launcher's reply to it is read next,
                // before any other frame.
                await WriteFrameAsync(pipe, handshakeJson, ct).ConfigureAwait(false);

                // Read one response frame for the handshake ack
                var ackJson = await ReadFrameAsync(pipe, ct).ConfigureAwait(false);
                // Null means the pipe ended before a header, or the reply claimed more than 1 MiB.
                if (ackJson is null)
                {
                    Console.WriteLine("[Bridge] Pipe closed during handshake.");
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                    continue;
                }

                // Invalid JSON here throws into the general catch, which waits 3 s.
                using var ackDoc = JsonDocument.Parse(ackJson);
                // An absent or non-true success field counts as a rejection.
                if (!ackDoc.RootElement.TryGetProperty("success", out var successEl)
                    || !IsTrue(successEl))
                {
                    var ackMsg = ackDoc.RootElement.TryGetProperty("message", out var msgEl)
                        && msgEl.ValueKind == JsonValueKind.String
                        ? msgEl.GetString() ?? string.Empty : string.Empty;
                    Console.WriteLine(string.IsNullOrEmpty(ackMsg)
                        ? "[Bridge] Handshake rejected by launcher."
                        : $"[Bridge] Handshake rejected by launcher: {ackMsg}");
                    await Task.Delay(1000, ct).ConfigureAwait(false);
                    continue;
                }

                _activePipe = pipe;
                Console.WriteLine("[Bridge] Connected. Forwarding events to HTTP clients…");

                // ── Read loop ────────────────────────────────────────────────
                while (!ct.IsCancellationRequested)
                {
                    // A null frame leaves the read loop and disposes the pipe; the outer loop then
                    // reconnects at once with no delay.
                    var frameJson = await ReadFrameAsync(pipe, ct).ConfigureAwait(false);
                    if (frameJson is null) break; // pipe closed

                    using var frameDoc = JsonDocument.Parse(frameJson);
                    var msgType = TryGetString(frameDoc.RootElement, "type") ?? string.Empty;

                    // File.Delete does nothing when the file is already gone, so a repeated ack
                    // for the same id is harmless. Removing the outbox entry stops SendExecutions
                    // from resending the receipt.
                    if (msgType == "game_execution_ack")
                    {
                        if (TryGetString(frameDoc.RootElement, "event_id") is { } ackedId)
                        {
                            lock (_pendingGame)
                            { File.Delete(DeliveryPath(ackedId) + ".receipt"); _executionOutbox.TryRemove(ackedId, out _); }
                        }
                        continue;
                    }

                    // ── Pong ────────────────────────────────────────────────────
                    if (msgType == "ping")
                    {
                        // Answers the launcher's ping on the same pipe; the write waits its turn
                        // on _pipeWrites.
                        await WriteFrameAsync(pipe,
                            "{\"type\":\"pong\"}", ct).ConfigureAwait(false);
                        continue;
                    }

                    // ── Event frame ─────────────────────────────────────────────
                    if (msgType == "event")
                    {
                        // Stores and broadcasts before event_received is sent, so a stored kind is
                        // already on disk when the launcher learns it arrived. Frames of any other
                        // type are ignored.
                        DistributeEvent(frameJson);

                        // Sent for every non-blank event_id, including a duplicate that
                        // DistributeEvent skipped.
                        if (TryGetString(frameDoc.RootElement, "event_id") is { } eventId && !string.IsNullOrWhiteSpace(eventId))
                        {
                            var ack = JsonSerializer.Serialize(new { type = "event_received", event_id = eventId });
                            await WriteFrameAsync(pipe, ack, ct).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Console.WriteLine($"[Bridge] Pipe error: {ex.Message}. Reconnecting in 3s…");
                await Task.Delay(3000, ct).ConfigureAwait(false);
            }
        }
    }

    // ── Distribute an incoming event to all connected HTTP clients ───────────

    private void DistributeEvent(string json)
    {
        // Each arrival gets a fresh random token of 48 hex characters. The stored copy and what
        // clients receive carry the same token, and /execution and /ack must present it.
        var pendingEvent = JsonNode.Parse(json)!.AsObject();
        pendingEvent["execution_receipt_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        json = pendingEvent.ToJsonString();
        using var doc = JsonDocument.Parse(json);
        // An event without event_id is never stored, but is still broadcast.
        var eventId = TryGetString(doc.RootElement, "event_id") ?? "";
        lock (_subscriberLock)
        {
            // Store events that require local game execution until the local
            // game adapter confirms processing via POST /ack.
            var eventType = TryGetString(doc.RootElement, "event") ?? "";
            // Only these four kinds wait on disk for the game; all other events are broadcast
            // only.
            if (eventId.Length > 0 && (eventType == "gift" || eventType == "preset_effect" || eventType == "command" || eventType == "game_event"))
            {
                var path = DeliveryPath(eventId);
                // An id already acked (.ack exists) or still pending returns before the broadcast.
                // SSE, replay and poll clients therefore never see it twice, and the pending copy
                // keeps its first token.
                if (File.Exists(path + ".ack") || _pendingGame.ContainsKey(eventId)) return;
                // The body is written to .tmp, its order to the .json.seq side file, and only then
                // moved to .json, so any .json found at start-up holds a complete body. For
                // example the eighth event writes "8" to its .seq.
                File.WriteAllText(path + ".tmp", json);
                var order = ++_nextDeliveryOrder;
                File.WriteAllText(path + ".json.seq", order.ToString(System.Globalization.CultureInfo.InvariantCulture));
                File.Move(path + ".tmp", path + ".json", overwrite: true);
                _pendingGame[eventId] = json;
                _deliveryOrder[eventId] = order;
            }

            // The replay list keeps the 50 newest events of every kind.
            lock (_recentLock)
            {
                _recentEvents.Add(json);
                while (_recentEvents.Count > MaxRecentEvents)
                    _recentEvents.RemoveAt(0);
            }
            // Enqueued while _subscriberLock is held, the same lock HandleSse uses to register and
            // take its replay, so a new stream gets each event exactly once.
            foreach (var sub in _subscribers.ToArray())
                sub.Enqueue(json);
        }

        // Also add to poll buffer
        _pollBuffer.Enqueue(json);
        // Outside the lock; the oldest entries are dequeued until at most 500 remain.
        while (_pollBuffer.Count > MaxPollBuffer && _pollBuffer.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Called under _subscriberLock; pending events come out by delivery order, e.g. orders -3, 5,
    /// 8 in that order.
    /// </summary>
    private string[] PendingReplay() => _pendingGame
        .OrderBy(entry => _deliveryOrder[entry.Key])
        .Select(entry => entry.Value)
        .ToArray();

    // ── HTTP server loop ──────────────────────────────────────────────────────

    private async Task HttpServerLoopAsync(CancellationToken ct)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{_httpPort}/");
        listener.Start();
        Console.WriteLine($"[Bridge] HTTP listening on http://127.0.0.1:{_httpPort}/");

        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext? ctx;
            try
            {
                // WaitAsync makes the wait cancellable; any other accept error is skipped and the
                // loop accepts again.
                ctx = await listener.GetContextAsync()
                    .WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch { continue; }

            // The token goes to Task.Run too, so a request accepted after shutdown never starts.
            _ = Task.Run(() => HandleHttpRequest(ctx!, ct), ct);
        }

        listener.Stop();
    }

    /// <summary>
    /// Routes on the path alone. /execution and /ack accept only POST, other methods get 405.
    /// /events and /poll check the Origin, /health does not.
    /// </summary>
    private async Task HandleHttpRequest(HttpListenerContext ctx, CancellationToken ct)
    {
        var reqPath = ctx.Request.Url?.AbsolutePath ?? "/";

        switch (reqPath)
        {
            case "/events":
                if (!IsLocalOrigin(ctx))
                { ctx.Response.StatusCode = 403; ctx.Response.Close(); break; }
                await HandleSse(ctx, ct);
                break;

            // The game adapter reports the outcome of a pending preset_effect or game_event. A
            // known status and the matching token in the X-DrameVik-Receipt header are required;
            // otherwise the reply is 409. The event stays pending; only /ack removes it.
            case "/execution" when ctx.Request.HttpMethod == "POST":
            {
                var origin = ctx.Request.Headers["Origin"] ?? "";
                // Same rule as IsLocalOrigin: no Origin, "null" or a loopback URL passes, anything
                // else gets 403.
                if (origin.Length > 0 && origin != "null" && (!Uri.TryCreate(origin, UriKind.Absolute, out var a) || !a.IsLoopback))
                { ctx.Response.StatusCode = 403; ctx.Response.Close(); break; }
                var eventId = ctx.Request.QueryString["event_id"] ?? "";
                var status = ctx.Request.QueryString["status"] ?? "";
                var token = ctx.Request.Headers["X-DrameVik-Receipt"] ?? "";
                bool accepted = false;
                lock (_subscriberLock)
                {
                    if (_pendingGame.TryGetValue(eventId, out var pending)
                        && (status is "executed" or "failed" or "rejected" or "accepted" or "skipped"))
                    {
                        using var doc = JsonDocument.Parse(pending);
                        var expected = TryGetString(doc.RootElement, "execution_receipt_token") ?? "";
                        var eventType = TryGetString(doc.RootElement, "event") ?? "";
                        // For example a gift event, or a token that differs by one character,
                        // leaves accepted false and answers 409.
                        if (expected.Length > 0 && token == expected && eventType is "preset_effect" or "game_event")
                        {
                            accepted = true;
                            var receipt = JsonSerializer.Serialize(new { type = "game_execution", event_id = eventId, status, detail = "Game adapter reported outcome" });
                            var receiptPath = DeliveryPath(eventId) + ".receipt";
                            File.WriteAllText(receiptPath + ".tmp", receipt);
                            // Written to .tmp and moved over the old file, so a later report for
                            // the same event replaces both the receipt file and the outbox entry
                            // whole.
                            File.Move(receiptPath + ".tmp", receiptPath, overwrite: true);
                            _executionOutbox[eventId] = receipt;
                        }
                    }
                }
                ctx.Response.StatusCode = accepted ? 204 : 409;
                ctx.Response.Close();
                break;
            }

            // A matching token ends the event's delivery.
            case "/ack" when ctx.Request.HttpMethod == "POST":
            {
                var origin = ctx.Request.Headers["Origin"] ?? "";
                if (origin.Length > 0 && origin != "null" &&
                    (!Uri.TryCreate(origin, UriKind.Absolute, out var o) || !o.IsLoopback))
                { ctx.Response.StatusCode = 403; ctx.Response.Close(); break; }
                var eventId = ctx.Request.QueryString["event_id"] ?? "";
                // The receipt token comes in the query, so a page's POST needs no CORS preflight.
                var token = ctx.Request.QueryString["execution_receipt_token"] ?? "";
                lock (_subscriberLock)
                {
                    if (_pendingGame.TryGetValue(eventId, out var pending)
                        && JsonNode.Parse(pending)?["execution_receipt_token"]?.GetValue<string>() is { Length: > 0 } expected && token == expected)
                    {
                        // The .json is renamed to .ack and then emptied. An .ack file is what
                        // makes DistributeEvent refuse the same event_id later, even after a
                        // restart.
                        File.Move(DeliveryPath(eventId) + ".json", DeliveryPath(eventId) + ".ack", overwrite: true);
                        _pendingGame.Remove(eventId);
                        _deliveryOrder.Remove(eventId);
                        try { File.WriteAllText(DeliveryPath(eventId) + ".ack", ""); } catch { }
                    }
                }
                // Always 204, whether or not the token matched.
                ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
                break;
            }

            // These paths reach here only for non-POST methods, since the POST cases above come
            // first.
            case "/execution":
            case "/ack":
                ctx.Response.StatusCode = 405;
                ctx.Response.Close();
                break;

            case "/poll":
                if (!IsLocalOrigin(ctx))
                { ctx.Response.StatusCode = 403; ctx.Response.Close(); break; }
                await HandlePoll(ctx, ct);
                break;

            // Answers from any origin.
            case "/health":
                await HandleHealth(ctx, ct);
                break;

            default:
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                break;
        }
    }

    private static bool IsLocalOrigin(HttpListenerContext ctx)
    {
        var origin = ctx.Request.Headers["Origin"] ?? "";
        return origin.Length == 0 || origin == "null" ||
               (Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback);
    }

    /// <summary>
    /// Each write may take at most 10 s. A timeout, cancellation or write error aborts the response
    /// and rethrows, which ends HandleSse's loop.
    /// </summary>
    private static async Task WriteSse(StreamWriter writer, HttpListenerContext ctx, string text, CancellationToken token)
    {
        try
        {
            await writer.WriteAsync(text).WaitAsync(TimeSpan.FromSeconds(10), token).ConfigureAwait(false);
        }
        catch
        {
            ctx.Response.Abort();
            throw;
        }
    }

    // ── SSE endpoint ─────────────────────────────────────────────────────────

    private async Task HandleSse(HttpListenerContext ctx, CancellationToken ct)
    {
        // Chunked with no caching, so each event reaches the client as soon as it is written.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "text/event-stream; charset=utf-8";
        ctx.Response.Headers["Cache-Control"]              = "no-cache";
        ctx.Response.Headers["X-Accel-Buffering"]          = "no";
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.SendChunked = true;

        // Registration and the replay snapshot happen in the lock DistributeEvent holds. An event
        // is then either in the snapshot or queued for this subscriber, never both, and none
        // arriving later is missed.
        var subscriber = new SseSubscriber();
        string[] replay;
        lock (_subscriberLock)
        {
            _subscribers.Add(subscriber);
            // receipts=1 replays every still-pending stored event in delivery order, however old;
            // otherwise the newest 50 events of any kind.
            if (ctx.Request.QueryString["receipts"] == "1")
                replay = PendingReplay();
            else lock (_recentLock) replay = _recentEvents.ToArray();
        }

        try
        {
            await using var writer = new StreamWriter(ctx.Response.OutputStream, Encoding.UTF8);
            writer.AutoFlush = true;
            writer.NewLine = "\n";

            // Stops on shutdown or when the subscriber's own Cancelled token fires.
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, subscriber.Cancelled);
            var token = combined.Token;

            foreach (var ev in replay)
            {
                await WriteSse(writer, ctx, "data: " + ev + "\n\n", token).ConfigureAwait(false);
            }

            // Checks the queue every 100 ms and drains all of it each pass.
            int idleTicks = 0;
            while (!token.IsCancellationRequested)
            {
                bool sentSomething = false;

                while (subscriber.TryDequeue(out var ev))
                {
                    // A null entry ends draining for this pass only.
                    if (ev is null) break;
                    await WriteSse(writer, ctx, "data: " + ev + "\n\n", token).ConfigureAwait(false);
                    sentSomething = true;
                }

                if (sentSomething)
                {
                    idleTicks = 0;
                }
                else
                {
                    idleTicks++;
                    // Keep-alive comment every ~20 s to prevent proxy timeout
                    if (idleTicks >= 200) // 200 × 100 ms = 20 s
                    {
                        await WriteSse(writer, ctx, ": keep-alive\n\n", token).ConfigureAwait(false);
                        idleTicks = 0;
                    }
                }

                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            // Unregistered under the lock so DistributeEvent stops enqueueing to it; the catch
            // above swallows every exception, cancellation included.
            subscriber.Cancel();
            lock (_subscriberLock)
            {
                _subscribers.Remove(subscriber);
            }
            subscriber.Dispose();
            ctx.Response.Close();
        }
    }

    // ── Poll endpoint ─────────────────────────────────────────────────────────

    private async Task HandlePoll(HttpListenerContext ctx, CancellationToken ct)
    {
        // Drains the whole shared buffer, so events go to whichever poller asks first and two
        // pollers split them.
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";

        var events = new List<string>();
        while (_pollBuffer.TryDequeue(out var ev) && ev is not null)
            events.Add(ev);

        // The entries are JSON objects, so joining them gives a valid array; an empty buffer gives
        // "[]".
        var response = "[" + string.Join(",", events) + "]";
        var bytes    = Encoding.UTF8.GetBytes(response);
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes.AsMemory(), ct).ConfigureAwait(false);
        ctx.Response.Close();
    }

    // ── Health endpoint ───────────────────────────────────────────────────────

    private async Task HandleHealth(HttpListenerContext ctx, CancellationToken ct)
    {
        ctx.Response.StatusCode  = 200;
        ctx.Response.ContentType = "application/json";
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        byte[] bytes;
        lock (_subscriberLock)
        {
            // Counts are read under the lock so they match one moment.
            bytes = JsonSerializer.SerializeToUtf8Bytes(new { status = "ok", pending_events = _pendingGame.Count, sse_subscribers = _subscribers.Count, receipt_version = 1 });
        }
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes.AsMemory(), ct).ConfigureAwait(false);
        ctx.Response.Close();
    }

    // ── Binary 4-byte LE framing helpers ─────────────────────────────────────

    private async Task WriteFrameAsync(Stream stream, string json, CancellationToken ct)
    {
        // Example: a 300-byte body (0x12C) gets the header 2C 01 00 00. Header and body go in one
        // buffer so a single write is made under the semaphore.
        var body   = Encoding.UTF8.GetBytes(json);
        var header = new byte[4];
        uint len   = (uint)body.Length;
        header[0]  = (byte)(len & 0xFF);
        header[1]  = (byte)((len >> 8) & 0xFF);
        header[2]  = (byte)((len >> 16) & 0xFF);
        header[3]  = (byte)((len >> 24) & 0xFF);

        var frame = new byte[4 + body.Length];
        header.CopyTo(frame, 0);
        body.CopyTo(frame, 4);

        await _pipeWrites.WaitAsync(ct);
        try
        {
            await stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally { _pipeWrites.Release(); }
    }

    /// <summary>
    /// Returns null on EOF before a header, on a length above 1,048,576 bytes, or on EOF inside the
    /// body; the oversized body is not read, and the pipe loop treats the null like a closed pipe.
    /// EOF inside the header throws EndOfStreamException.
    /// </summary>
    private static async Task<string?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactlyOrEofAsync(stream, header, 4, ct).ConfigureAwait(false))
            return null;

        // Little-endian, e.g. bytes 2C 01 00 00 give 300.
        uint length = (uint)(header[0] | (header[1] << 8) | (header[2] << 16) | (header[3] << 24));
        if (length > 1024 * 1024) return null;

        var body  = new byte[length];
        int total = 0;
        while (total < length)
        {
            int read = await stream.ReadAsync(body.AsMemory(total, (int)length - total), ct).ConfigureAwait(false);
            if (read == 0) return null;
            total += read;
        }

        return Encoding.UTF8.GetString(body);
    }

    /// <summary>
    /// False only when the stream ends before the first byte; ending part-way through throws.
    /// </summary>
    private static async Task<bool> ReadExactlyOrEofAsync(Stream stream, byte[] buffer, int count, CancellationToken ct)
    {
        var total = 0;
        while (total < count)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, count - total), ct).ConfigureAwait(false);
            if (read == 0)
            {
                if (total != 0) throw new EndOfStreamException();
                return false;
            }
            total += read;
        }
        return true;
    }

    // ── IDisposable ───────────────────────────────────────────────────────────

    public void Dispose()
    {
        // Loops still running see the cancelled token.
        Stop();
        _cts.Dispose();
    }
}

using System.IO.Compression;
using System.Net.WebSockets;
using TikTokLive;

namespace BelbeFen;

/// <summary>
/// Rules shared by the live transports: the seen-message filter, the unpacking of a push frame's
/// payload, and the forms a room id and a handle must take.
/// </summary>
internal static class WebcastFrames
{
    /// <summary>Decompressed payloads larger than this are refused.</summary>
    const int MaxPayloadBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Remembers the last <c>capacity</c> message ids, oldest forgotten first. An id of 0 carries
    /// no identity and is always new.
    /// </summary>
    internal sealed class MessageDeduplicator(int capacity)
    {
        readonly HashSet<long> _seen = [];
        readonly Queue<long> _order = new();

        internal bool IsNew(long msgId)
        {
            if (msgId == 0) return true;
            lock (_seen)
            {
                if (!_seen.Add(msgId)) return false;
                _order.Enqueue(msgId);
                while (_order.Count > capacity) _seen.Remove(_order.Dequeue());
                return true;
            }
        }
    }

    /// <summary>
    /// The WebcastResponse bytes a push frame carries: gunzipped when a compress_type header or
    /// the payload encoding says gzip, or the bytes start with the gzip magic; else as sent.
    /// </summary>
    internal static byte[] Payload(PushFrame frame)
    {
        var bytes = frame.Payload.ToByteArray();
        bool gzip = frame.Headers.Any(h => h.Key == "compress_type" && h.Value == "gzip")
            || string.Equals(frame.PayloadEncoding, "gzip", StringComparison.OrdinalIgnoreCase)
            || bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b;
        if (!gzip) return bytes;
        using var input = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
        using var output = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (output.Length + read > MaxPayloadBytes) throw new InvalidDataException("Webcast payload too large");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>A room id is a positive 64-bit number written in digits only.</summary>
    internal static bool IsValidRoomId(string? roomId)
        => !string.IsNullOrEmpty(roomId) && roomId.All(c => c is >= '0' and <= '9') && long.TryParse(roomId, out var id) && id > 0;

    /// <summary>The handle as the platform keys it: trimmed, without a leading @, lower-case.</summary>
    internal static string NormaliseHandle(string? handle)
        => (handle ?? "").Trim().TrimStart('@').ToLowerInvariant();

    /// <summary>Sends an open socket's close frame, waiting at most 2 s; a socket already gone is left as it is.</summary>
    internal static async Task CloseAsync(ClientWebSocket? socket)
    {
        if (socket is not { State: WebSocketState.Open }) return;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException) { }
    }

    /// <summary>
    /// Reads whole messages off a websocket until it closes, fails or is cancelled, and hands each
    /// on with its type. The task never faults.
    /// </summary>
    internal static async Task ReadMessagesAsync(ClientWebSocket socket, Action<WebSocketMessageType, byte[]> onMessage, Action<string, bool>? diagnostic, CancellationToken cancellationToken)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var bytes = message.ToArray();
                message.SetLength(0);
                onMessage(result.MessageType, bytes);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException)
        {
            if (!cancellationToken.IsCancellationRequested) diagnostic?.Invoke("[Live] Connection lost: " + ex.Message, true);
        }
    }
}

using System.Text;

namespace FenneRen.Middleware;

/// <summary>
/// One game connection on the pipe: a game process, or the bridge on behalf of a browser game.
/// Engine stays "unknown" until the handshake is accepted.
/// </summary>
public sealed class GameSession
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writes = new(1, 1);

    internal GameSession(Stream stream) => _stream = stream;

    public string Engine { get; internal set; } = "unknown";
    public string SdkVersion { get; internal set; } = string.Empty;
    public int GameId { get; internal set; }
    public SessionState State { get; internal set; } = SessionState.Unauthenticated;

    /// <summary>
    /// Writes one frame: a 4-byte little-endian length, then the UTF-8 JSON. Broadcasts, acks and
    /// pings can race, so writes are serialised.
    /// </summary>
    internal async Task SendAsync(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[4 + body.Length];
        BitConverter.GetBytes((uint)body.Length).CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        await _writes.WaitAsync().ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
            await _stream.FlushAsync().ConfigureAwait(false);
        }
        finally { _writes.Release(); }
    }
}

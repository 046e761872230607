using System.IO.Pipes;
using System.Text;
using FenneRen.Middleware.Protocol;

namespace FenneRen.Middleware;

/// <summary>
/// The launcher's named pipe. Each client's first frame must be a handshake with the session
/// secret; it gets exactly one handshake_ack back before anything else, and a refused client is
/// closed. One instance always waits, so the bridge, native games and reconnects all get in.
/// </summary>
public sealed class PipeServer : IDisposable
{
    private const int MaxFrameLength = 1024 * 1024;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(15);

    private readonly string _pipeName;
    private readonly string _secret;
    private readonly MessageDispatcher _dispatcher;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Stream> _pipes = new();

    public PipeServer(string pipeName, string secret, MessageDispatcher dispatcher)
    {
        _pipeName = pipeName;
        _secret = secret;
        _dispatcher = dispatcher;
    }

    public void Start() => Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                lock (_pipes) _pipes.Add(pipe);
                // Disposing the waiting instance is what ends this wait on Dispose.
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                _ = Task.Run(() => ServeAsync(pipe));
            }
            catch
            {
                if (pipe != null) Close(pipe);
                if (!_cts.IsCancellationRequested) await Task.Delay(1000).ConfigureAwait(false);
            }
        }
    }

    private async Task ServeAsync(Stream pipe)
    {
        var session = new GameSession(pipe);
        try
        {
            var hello = InboundMessage.Parse(await ReadFrameAsync(pipe).ConfigureAwait(false) ?? string.Empty);
            var accepted = hello?.Type == MsgType.Handshake && hello.Secret == _secret;
            await session.SendAsync(OutboundMessage.HandshakeAck(accepted, accepted ? "Connected" : "Invalid secret")).ConfigureAwait(false);
            if (!accepted) return;
            session.Engine = hello!.Engine;
            session.SdkVersion = hello.SdkVersion;
            session.GameId = hello.GameId;
            await _dispatcher.RegisterAsync(session).ConfigureAwait(false);
            _ = PingAsync(session);
            while (await ReadFrameAsync(pipe).ConfigureAwait(false) is { } json)
            {
                if (InboundMessage.Parse(json) is { } message)
                    await _dispatcher.HandleAsync(session, message).ConfigureAwait(false);
            }
        }
        catch { }
        finally
        {
            Close(pipe);
            _dispatcher.Unregister(session);
        }
    }

    private static async Task PingAsync(GameSession session)
    {
        try
        {
            while (session.State == SessionState.Authenticated)
            {
                await Task.Delay(PingInterval).ConfigureAwait(false);
                if (session.State == SessionState.Authenticated)
                    await session.SendAsync(OutboundMessage.Ping()).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads one frame: a 4-byte little-endian length, then that much UTF-8 JSON. Returns null when
    /// the client has closed the pipe or announces more than 1 MiB.
    /// </summary>
    private static async Task<string?> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        if (!await ReadExactlyAsync(stream, header).ConfigureAwait(false)) return null;
        var length = BitConverter.ToUInt32(header, 0);
        if (length > MaxFrameLength) return null;
        var body = new byte[length];
        return await ReadExactlyAsync(stream, body).ConfigureAwait(false) ? Encoding.UTF8.GetString(body) : null;
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer)
    {
        for (var total = 0; total < buffer.Length;)
        {
            var read = await stream.ReadAsync(buffer, total, buffer.Length - total).ConfigureAwait(false);
            if (read == 0) return false;
            total += read;
        }
        return true;
    }

    private void Close(Stream pipe)
    {
        lock (_pipes) _pipes.Remove(pipe);
        try { pipe.Dispose(); } catch { }
    }

    /// <summary>
    /// Stops accepting and closes every connection; each open session is unregistered.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        Stream[] pipes;
        lock (_pipes) pipes = _pipes.ToArray();
        foreach (var pipe in pipes) Close(pipe);
    }
}

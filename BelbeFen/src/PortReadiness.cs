using System.Net.Sockets;

namespace BelbeFen;

/// <summary>
/// Waits until the local HTTP listener completes a TCP accept. A successful HTTP
/// response is stronger proof, but HttpListener can accept sockets before every
/// application handler is ready without serving a response immediately.
/// </summary>
internal static class PortReadiness
{
    /// <summary>
    /// Returns true only after a connect succeeds while the caller is still current and not
    /// cancelled. Timeout, cancellation or staleness return false, never an exception.
    /// </summary>
    public static async Task<bool> WaitAsync(
        int port,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Func<bool> isCurrent)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (cancellationToken.IsCancellationRequested || !isCurrent()) return false;
            try
            {
                using var probe = new TcpClient();
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each attempt is capped at 1.5 s, so one hung connect cannot consume the whole
                // timeout.
                attempt.CancelAfter(1500);
                await probe.ConnectAsync(System.Net.IPAddress.Loopback, port, attempt.Token);
                return !cancellationToken.IsCancellationRequested && isCurrent();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception exception) when (exception is SocketException or OperationCanceledException)
            {
            }

            // Retries every 250 ms. The deadline is checked only at the top of the loop, so the
            // last attempt can run up to 1.5 s past it.
            try { await Task.Delay(250, cancellationToken); }
            catch (OperationCanceledException) { return false; }
        }
        return false;
    }
}

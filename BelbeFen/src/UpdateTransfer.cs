/*
 * VersionRequest retries a string-returning request once after a transient failure. UpdateDownload
 * streams a package to a file, cancelling it when data stops arriving for 30 s. It then checks the
 * byte count against the expected size.
 */
using System.IO;
using System.Net;

namespace BelbeFen;

/// <summary>
/// The version check request: two attempts, each given 15 seconds, one second apart.
/// </summary>
internal static class VersionRequest
{
    private const int MaxAttempts = 2;
    private static readonly TimeSpan AttemptTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A transient failure on attempt 1 waits 1 s before attempt 2; attempt 2's failure, or any
    /// other exception type, propagates. WaitAsync stops the wait but does not stop the request
    /// itself.
    /// </summary>
    public static async Task<string> ReadAsync(Func<Task<string>> request)
    {
        for (var attempt = 1; ; attempt++)
        {
            using var timeout = new CancellationTokenSource(AttemptTimeout);
            try
            {
                return await request().WaitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (attempt < MaxAttempts && ex is HttpRequestException or OperationCanceledException or WebException)
            {
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }
    }
}

/// <summary>
/// Streams an update package to a file, reporting (received, total) with a last report at the
/// end; a download that receives nothing for 30 seconds is cancelled.
/// </summary>
internal static class UpdateDownload
{
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    public static async Task RunAsync(HttpClient http, Uri uri, string tempPath, long expectedSize,
        Action<long, long> onProgress, CancellationToken cancellationToken)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This window also covers waiting for the response headers.
        stall.CancelAfter(StallTimeout);
        using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // With no Content-Length the expected size is used, which may be 0.
        var total = response.Content.Headers.ContentLength ?? expectedSize;
        long received = 0;
        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, stall.Token).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, stall.Token).ConfigureAwait(false);
                received += read;
                // Re-armed after each chunk, so only a 30 s gap cancels the download, not a long
                // total time.
                stall.CancelAfter(StallTimeout);
                // The maximum keeps progress from passing 100%: with total 0 and 81920 bytes read,
                // (81920, 81920) is reported.
                onProgress(received, Math.Max(total, received));
            }
        }
        // Checked only for a positive expected size; a mismatch throws and leaves the file as
        // written.
        if (expectedSize > 0 && received != expectedSize)
            throw new InvalidDataException($"Downloaded {received} bytes, expected {expectedSize}.");
        // For example, a total of 1000 with 900 bytes received last reported (900, 1000); this
        // final (900, 900) call completes the bar.
        if (received != total)
            onProgress(received, received);
    }
}

/*
 * Fetches media bytes by URL and keeps each response as a JSON file under the root folder, named
 * by the SHA-256 hex of the URL. GetAsync returns a fresh cached copy without any request;
 * otherwise it sends a conditional GET, writes the result to disk through a temporary file, and
 * trims the folder. Server errors, and cancellations the caller did not request such as HttpClient
 * timeouts, fall back to the stale copy. At most four calls run at once.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelbeFen;

// Stores public media bytes on disk and revalidates them with
// ETag/Last-Modified.
internal sealed class PublicMediaCache
{
    private readonly string _root;
    private readonly HttpClient _http;
    /// <summary>
    /// Per-item cap of 16 MiB, checked against the cached copy, the Content-Length header and the
    /// bytes actually read.
    /// </summary>
    private const long MaxItemBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Limits concurrent GetAsync calls to four, and each slot is released in the outer finally.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(4);
    public PublicMediaCache(string root, HttpClient http)
    {
        _root = root;
        _http = http;
    }

    /// <summary>
    /// maxAge is measured from Checked, the last fetch or revalidation, not from Last-Modified.
    /// refresh skips the fresh-copy shortcut and sends no-cache so caches revalidate.
    /// </summary>
    public async Task<byte[]> GetAsync(
        string url,
        TimeSpan maxAge,
        bool refresh = false,
        CancellationToken cancellationToken = default)
    {
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)));
        string file = Path.Combine(_root, key + ".json");
        await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Entry? cached = null;
            try
            {
                // Files over 32 MiB are skipped unread. System.Text.Json stores byte[] as base64,
                // so a 16 MiB item grows to about 21.3 MiB on disk and still fits.
                if (File.Exists(file) && new FileInfo(file).Length <= 32 * 1024 * 1024)
                {
                    byte[] raw = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
                    cached = JsonSerializer.Deserialize<Entry>(raw);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Corrupt entries are ignored; a successful fetch below
                // replaces them.
            }
            // An entry with no bytes or over the cap counts as missing, so no conditional headers
            // are sent for it.
            if (cached?.Bytes is null || cached.Bytes.Length > MaxItemBytes) cached = null;
            // Example: with maxAge of 10 minutes and an entry checked 4 minutes ago, the disk copy
            // is returned and no request is made.
            if (!refresh && cached is not null && DateTimeOffset.UtcNow - cached.Checked < maxAge)
                return cached.Bytes;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (cached?.ETag is not null)
                    request.Headers.TryAddWithoutValidation("If-None-Match", cached.ETag);
                if (cached?.Modified != null)
                    request.Headers.IfModifiedSince = cached.Modified;
                if (refresh)
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using HttpResponseMessage response = await _http.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false);
                Entry entry;
                // A 304 counts only when a cached entry exists; without one,
                // EnsureSuccessStatusCode throws for it. Revalidation only moves Checked forward
                // and keeps the bytes and validators.
                if (response.StatusCode == System.Net.HttpStatusCode.NotModified && cached != null)
                {
                    entry = cached with { Checked = DateTimeOffset.UtcNow };
                }
                else
                {
                    response.EnsureSuccessStatusCode();
                    long? length = response.Content.Headers.ContentLength;
                    // The header check rejects early when the server declares a size; the read
                    // loop enforces the cap when the header is absent or wrong.
                    if (length > MaxItemBytes)
                        throw new InvalidDataException("Media exceeds cache size limit");
                    Stream stream = await response.Content
                        .ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    using (stream)
                    using (var buffer = new MemoryStream())
                    {
                        var chunk = new byte[64 * 1024];
                        int read;
                        while ((read = await stream.ReadAsync(chunk, cancellationToken)
                            .ConfigureAwait(false)) > 0)
                        {
                            if (buffer.Length + read > MaxItemBytes)
                                throw new InvalidDataException("Media exceeds cache size limit");
                            buffer.Write(chunk, 0, read);
                        }
                        entry = new Entry(
                            buffer.ToArray(),
                            response.Headers.ETag?.ToString(),
                            response.Content.Headers.LastModified,
                            DateTimeOffset.UtcNow);
                    }
                }
                try
                {
                    Directory.CreateDirectory(_root);
                    // The entry is written to a unique temporary file and then moved over the
                    // target, so a partly written file never takes the entry's name; the finally
                    // removes the temporary file if the write or the move failed.
                    string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        await File.WriteAllBytesAsync(
                            temporary,
                            JsonSerializer.SerializeToUtf8Bytes(entry),
                            cancellationToken).ConfigureAwait(false);
                        File.Move(temporary, file, true);
                    }
                    finally
                    {
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                    Trim();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return entry.Bytes;
            }
            catch (HttpRequestException ex)
                when (cached != null && (!ex.StatusCode.HasValue || (int)ex.StatusCode.Value >= 500))
            {
                return cached.Bytes;
            }
            catch (OperationCanceledException) when (cached != null && !cancellationToken.IsCancellationRequested)
            {
                return cached.Bytes;
            }
        }
        finally
        {
            _slots.Release();
        }
    }

    /// <summary>
    /// Walks files newest first by last write time and deletes each one once the running size total
    /// passes 256 MiB. Example: sizes 200, 50 and 10 MiB give totals 200, 250 and 260, so only the
    /// oldest is deleted. Temporary .tmp files do not match the pattern.
    /// </summary>
    private void Trim()
    {
        var files = new DirectoryInfo(_root).GetFiles("*.json")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToArray();
        long total = 0;
        foreach (FileInfo f in files)
        {
            total += f.Length;
            if (total > 256L * 1024 * 1024) f.Delete();
        }
    }

    /// <summary>
    /// The JSON shape kept on disk; Checked is when the bytes were last downloaded or confirmed by
    /// a 304.
    /// </summary>
    private sealed record Entry(
        byte[] Bytes,
        string? ETag,
        DateTimeOffset? Modified,
        DateTimeOffset Checked);
}

/*
 * Downloads a localized tutorial document from a launcher API, validates it strictly, and keeps a
 * copy on disk for each API origin and language. FetchAsync reads the response under a size cap
 * and passes it to Parse. It then compares the result's revision with the cached copy from
 * ReadCache, so an older server answer never replaces a newer cache. The cache path is fixed once
 * in the constructor from a SHA-256 hash of the API's scheme, host and port, plus the language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeFen;

internal sealed record TutorialStep(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body);

internal sealed record TutorialDocument(
    [property: JsonPropertyName("schema")] int Schema,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("steps")] TutorialStep[] Steps);

internal sealed class TutorialContentClient
{
    /// <summary>
    /// Size cap for both the cached file and the downloaded body: 512 * 1024 = 524,288 bytes.
    /// </summary>
    private const int MaxBytes = 512 * 1024;
    /// <summary>
    /// Shared client used when the constructor gets no HttpClient; each request through it times
    /// out after 10 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly string _cache;
    private readonly string _language;

    internal TutorialContentClient(
        string apiBase,
        string language,
        string cacheRoot = null,
        HttpClient http = null)
    {
        _language = language;
        _http = http ?? Http;
        var baseUri = new Uri(apiBase.TrimEnd('/') + "/");
        _endpoint = new Uri(baseUri, "api/launcher/tutorial?language=" + Uri.EscapeDataString(language));
        // Only scheme, host and port are hashed, so bases on one server with different paths share
        // a cache folder.
        var origin = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(baseUri.GetLeftPart(UriPartial.Authority))));
        _cache = Path.Combine(
            cacheRoot ?? Path.Combine(
                LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DrameVik",
                "tutorial"),
            origin,
            language + ".json");
    }

    internal static TutorialDocument Parse(string json, string language)
    {
        using var parsed = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
        var root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Invalid tutorial envelope.");
        // A root with "data" is treated as an envelope that must also carry "ok": true; otherwise
        // the root itself is the document.
        if (root.TryGetProperty("data", out var data))
        {
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                throw new InvalidDataException("Tutorial request failed.");
            root = data;
        }
        var document = JsonSerializer.Deserialize<TutorialDocument>(root);
        // The language must equal the requested one exactly, and there must be 1 to 20 steps.
        if (document is null || document.Schema != 1 || document.Revision < 1
            || document.Language != language || document.Steps is null
            || document.Steps.Length is < 1 or > 20)
            throw new InvalidDataException("Unsupported tutorial document.");
        var ids = new HashSet<string>();
        foreach (var step in document.Steps)
        {
            // Ids must be 1 to 48 characters of lowercase ASCII letters, digits or hyphens, unique
            // across steps: "intro-2" passes, "Intro" fails.
            if (step is null || string.IsNullOrWhiteSpace(step.Id) || step.Id.Length > 48
                || !step.Id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-')
                || !ids.Add(step.Id) || !ValidText(step.Title, 400) || !ValidText(step.Body, 16000))
                throw new InvalidDataException("Invalid tutorial step.");
        }
        return document;
    }

    /// <summary>
    /// Text must hold some non-whitespace, stay within max characters, and contain no control
    /// characters except newline, carriage return and tab.
    /// </summary>
    private static bool ValidText(string text, int max)
        => !string.IsNullOrWhiteSpace(text) && text.Length <= max
            && !text.Any(c => char.IsControl(c) && c is not '\n' and not '\r' and not '\t');

    /// <summary>
    /// Returns null when the file is missing, larger than MaxBytes, unreadable or rejected by
    /// Parse.
    /// </summary>
    internal TutorialDocument ReadCache()
    {
        try
        {
            return new FileInfo(_cache).Length <= MaxBytes
                ? Parse(File.ReadAllText(_cache), _language) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException) { return null; }
    }

    internal async Task<TutorialDocument> FetchAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint);
        request.Headers.CacheControl = new()
        {
            NoCache = true
        };
        using var response = await _http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A missing Content-Length makes this comparison false, leaving the limit to the read
        // loop.
        if (response.Content.Headers.ContentLength > MaxBytes)
            throw new InvalidDataException("Tutorial response too large.");
        using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[8 * 1024];
        int read;
        while ((read = await input.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // Checked before writing, so a body of exactly 524,288 bytes is accepted and one more
            // byte throws.
            if (buffer.Length + read > MaxBytes)
                throw new InvalidDataException("Tutorial response too large.");
            buffer.Write(chunk, 0, read);
        }
        var doc = Parse(Encoding.UTF8.GetString(buffer.ToArray()), _language);
        cancellationToken.ThrowIfCancellationRequested();
        // If the cache holds revision 5 and the server sends 4, the cache is returned and left
        // untouched; equal revisions are rewritten.
        var resident = ReadCache();
        if (resident != null && resident.Revision > doc.Revision)
            return resident;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cache));
            // Writing to a unique temp file and then moving it over the cache avoids leaving a
            // half-written cache file; the finally removes the temp file if the move never
            // happened.
            var temp = _cache + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The bare document form is written, which Parse accepts because it has no "data"
                // property.
                await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(doc), cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temp, _cache, true);
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return doc;
    }
}

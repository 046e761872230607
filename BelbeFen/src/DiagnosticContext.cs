using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BelbeFen;

/// <summary>
/// Helpers that make diagnostics safe to log and upload: stable hashed ids, redaction of secrets,
/// structured exception details, and the request id shared by the requests of one transport.
/// </summary>
internal sealed class DiagnosticContext
{
    private static readonly object Gate = new();
    private static DiagnosticContext? _current;

    public Guid RequestId { get; } = Guid.NewGuid();

    /// <summary>
    /// The context of the current transport; a new one, with a new request id, after ResetTransport.
    /// </summary>
    public static DiagnosticContext? Current
    {
        get { lock (Gate) return _current ??= new DiagnosticContext(); }
    }

    public static void ResetTransport()
    {
        lock (Gate) _current = null;
    }

    /// <summary>
    /// A stable id for a value: 32 lowercase hex digits of its SHA-256, safe in file names.
    /// </summary>
    public static string HashId(string value)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""));
        return Convert.ToHexString(hash).Substring(0, 32).ToLowerInvariant();
    }

    /// <summary>An id for a file that does not reveal its path: the hashed full path and the extension.</summary>
    public static string FileId(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        string full;
        try { full = Path.GetFullPath(path); } catch (Exception) { full = path; }
        return HashId(full.ToLowerInvariant()) + Path.GetExtension(path).ToLowerInvariant();
    }

    private static readonly Regex SecretField = new(
        @"(?i)(password|secret|token|authorization|cookie|launch_?data|connection.code|connect.code|api_?key)(""?\s*[=:]\s*""?)([^\s&"",;]+)",
        RegexOptions.Compiled);
    private static readonly Regex Bearer = new(@"(?i)\bbearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.Compiled);
    private static readonly Regex Jwt = new(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*", RegexOptions.Compiled);
    private static readonly Regex SecretKey = new(
        @"(?i)password|secret|token|authorization|cookie|launch_?data|connect(ion)?_?code|api_?key|hwid", RegexOptions.Compiled);

    /// <summary>Free text with credentials, bearer tokens and JWTs replaced by "[redacted]".</summary>
    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var result = Jwt.Replace(text, "[redacted]");
        result = Bearer.Replace(result, "Bearer [redacted]");
        return SecretField.Replace(result, m => m.Groups[1].Value + m.Groups[2].Value + "[redacted]");
    }

    /// <summary>
    /// A JSON copy of structured log data in which secret-named fields are dropped to "[redacted]"
    /// and every string is sanitized.
    /// </summary>
    public static object? SafeData(object? data)
    {
        if (data is null) return null;
        JsonNode? node;
        try { node = JsonSerializer.SerializeToNode(data); }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or JsonException)
        {
            return new { unserializable = data.GetType().Name };
        }
        return Clean(node);
    }

    private static JsonNode? Clean(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var key in obj.Select(p => p.Key).ToList())
                    obj[key] = SecretKey.IsMatch(key) ? JsonValue.Create("[redacted]") : Clean(obj[key]?.DeepClone());
                return obj;
            case JsonArray array:
                for (var i = 0; i < array.Count; i++)
                    array[i] = Clean(array[i]?.DeepClone());
                return array;
            case JsonValue value when value.TryGetValue<string>(out var text):
                return JsonValue.Create(Sanitize(text));
            default:
                return node;
        }
    }

    /// <summary>Type, sanitized message and stack, HRESULT and inner exceptions; null for none.</summary>
    public static object? ExceptionDetails(Exception? ex)
    {
        if (ex is null) return null;
        return new
        {
            type = ex.GetType().FullName,
            message = Sanitize(ex.Message),
            hresult = ex.HResult,
            stack = Sanitize(ex.StackTrace),
            inner = ex is AggregateException aggregate && aggregate.InnerExceptions.Count > 1
                ? aggregate.InnerExceptions.Select(ExceptionDetails).ToArray()
                : ExceptionDetails(ex.InnerException),
        };
    }

    /// <summary>
    /// The assembly or native library whose load failed somewhere in the exception chain, or null.
    /// </summary>
    public static string? RequestedDll(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            var name = e switch
            {
                FileNotFoundException f => f.FileName,
                FileLoadException f => f.FileName,
                BadImageFormatException b => b.FileName,
                DllNotFoundException d => Regex.Match(d.Message, "'([^']+)'") is { Success: true } m
                    ? m.Groups[1].Value
                    : d.Message.Split(' ').FirstOrDefault(),
                _ => null,
            };
            if (!string.IsNullOrWhiteSpace(name))
                return Path.GetFileName(name!.Split(',')[0].Trim());
        }
        return null;
    }
}

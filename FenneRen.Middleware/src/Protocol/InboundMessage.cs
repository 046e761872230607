/*
 * Turns raw text from a game connection into an immutable message object. Parse cuts the text down
 * to its outermost braces, parses it as JSON and requires a non-empty string "type". It then fills
 * each property from a key or a fallback alias, defaulting to an empty string or 0. Any exception
 * gives null, so callers only need a null check.
 */
using System.Text.Json;

namespace FenneRen.Middleware.Protocol;

/// <summary>
/// Parsed inbound message from a game connection.
/// </summary>
public sealed class InboundMessage
{
    public string Type { get; init; } = string.Empty;
    public string EventId { get; init; } = string.Empty;
    public int GameId { get; init; }
    public string Secret { get; init; } = string.Empty;
    public string SdkVersion { get; init; } = string.Empty;
    public string Engine { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Info { get; init; } = string.Empty;

    /// <summary>
    /// Parses a raw JSON string into an InboundMessage.
    /// Returns null if the message is not recognised.
    /// </summary>
    public static InboundMessage? Parse(string json)
    {
        try
        {
            json = NormalizeJsonObject(json);
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;

            var type = TryGetString(root, "type") ?? string.Empty;
            // A missing type, or a non-string one such as 5, gives null because TryGetString
            // returns null for anything but a JSON string.
            if (string.IsNullOrEmpty(type))
            {
                return null;
            }

            return new InboundMessage
            {
                Type = type,
                EventId = TryGetString(root, "event_id") ?? string.Empty,
                GameId = TryGetInt(root, "game_id"),
                Secret = TryGetString(root, "secret") ?? string.Empty,
                SdkVersion = TryGetString(root, "sdk_version") ?? TryGetString(root, "version") ?? string.Empty,
                Engine = TryGetString(root, "engine") ?? TryGetString(root, "connection_kind") ?? string.Empty,
                State = TryGetString(root, "state") ?? TryGetString(root, "status") ?? string.Empty,
                Info = TryGetString(root, "info") ?? TryGetString(root, "detail") ?? string.Empty,
            };
        }
        catch
        {
            // Malformed JSON throws during parsing and lands here as null rather than reaching the
            // caller.
            return null;
        }
    }

    private static string NormalizeJsonObject(string json)
    {
        json = json.Trim('\uFEFF', '\0', ' ', '\t', '\r', '\n');
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        // Covers text with no '{', and text like "}{" where the last '}' comes before the first
        // '{'.
        if (start < 0 || end < start)
        {
            return string.Empty;
        }

        return json.Substring(start, end - start + 1);
    }

    /// <summary>
    /// Only string-valued properties count; JSON null, numbers and booleans give null.
    /// </summary>
    private static string? TryGetString(System.Text.Json.JsonElement el, string key) =>
        el.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Accepts a JSON integer or a numeric string, so "game_id":"42" gives 42; 4.5, out-of-range
    /// numbers, other kinds and a missing key all give 0, so 0 cannot be told apart from absent.
    /// </summary>
    private static int TryGetInt(System.Text.Json.JsonElement el, string key)
    {
        if (el.TryGetProperty(key, out var v))
        {
            if (v.ValueKind == System.Text.Json.JsonValueKind.Number && v.TryGetInt32(out var n))
            {
                return n;
            }

            if (v.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(v.GetString(), out var p))
            {
                return p;
            }
        }

        return 0;
    }
}

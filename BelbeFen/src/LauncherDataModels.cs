/*
 * Record types describing data exchanged with a launcher backend: JSON-mapped shapes for
 * gift-mapping data, API responses and funnel-event uploads, plus plain result records and an
 * exception type.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// MappingJson is typed as a string, so the mapping arrives as JSON text that still needs parsing.
/// </summary>
internal record LauncherCloudGiftMappingData(
    [property: JsonPropertyName("game_slug")] string GameSlug,
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("schema_id")] string SchemaId,
    [property: JsonPropertyName("mapping_json")] string MappingJson,
    [property: JsonPropertyName("checksum")] string Checksum,
    [property: JsonPropertyName("updated_at")] string UpdatedAt);

/// <summary>
/// Data stays an unparsed JsonElement, so a caller can deserialize it into whatever type the
/// request expects.
/// </summary>
internal record NativeApiEnvelope(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("error")] string? Error);

internal record ApiReadResult<T>(T? Data, string? Error, int StatusCode);

/// <summary>
/// DevCode defaults to null, so callers may omit it.
/// </summary>
internal record LauncherCommandResult(bool Ok, string? Error, string? DevCode = null);

internal record LauncherFunnelEventUpload(
    [property: JsonPropertyName("event_type")] string EventType,
    [property: JsonPropertyName("session_key")] string SessionKey,
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("page_url")] string PageUrl,
    [property: JsonPropertyName("data")] object? Data);

internal sealed class LiveMembershipRequiredException : Exception;

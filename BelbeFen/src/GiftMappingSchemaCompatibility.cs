/*
 * Validates mapping JSON received with a row schema id and rewrites it to the current schema id
 * and SupportedSchemaVersion. A rejection returns a Result with Accepted false, no JSON and an
 * error message. An accepted input comes back as the original string when nothing needed
 * rewriting, and otherwise as compact re-serialized JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelbeFen;

/// <summary>Validates cloud gift mapping JSON and migrates it to the supported schema.</summary>
public static class GiftMappingSchemaCompatibility
{
    public const int SupportedSchemaVersion = 2;
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = false
    };

    public static Result NormalizeIncomingMappingJson(string? mappingJson, string? rowSchemaId, string? currentSchemaId)
    {
        if (string.IsNullOrWhiteSpace(currentSchemaId))
            return Reject("current schema id is missing", 0, rowSchemaId);
        if (string.IsNullOrWhiteSpace(mappingJson))
            return Reject("mapping json is empty", 0, rowSchemaId);

        JsonNode? parsed;
        try { parsed = JsonNode.Parse(mappingJson); }
        catch (JsonException e) { return Reject("mapping json invalid: " + e.Message, 0, rowSchemaId); }
        if (parsed is not JsonObject root)
            return Reject("mapping json root must be an object", 0, rowSchemaId);

        // A missing or unreadable version counts as 1, and the next line also maps zero or
        // negative values to 1.
        var schemaVersion = ReadInt(root["schema_version"], 1);
        if (schemaVersion <= 0) schemaVersion = 1;
        var mappingSchemaId = ReadString(root["schema_id"]);
        // An id embedded in the JSON wins over the row's id; with no embedded id and a row id of "
        // abc ", the effective id is "abc".
        var effectiveSchemaId = !string.IsNullOrWhiteSpace(mappingSchemaId) ? mappingSchemaId : (rowSchemaId ?? string.Empty).Trim();
        // Versions above SupportedSchemaVersion are rejected rather than downgraded, and the
        // reported id is the effective one.
        if (schemaVersion > SupportedSchemaVersion)
            return Reject($"cloud gift mapping schema version {schemaVersion} is newer than supported version {SupportedSchemaVersion}", schemaVersion, effectiveSchemaId);

        var mutated = false;
        // The comparison ignores case, so an effective id of "ABC" against a current id of "abc"
        // causes no rewrite.
        if (!string.Equals(effectiveSchemaId, currentSchemaId, StringComparison.OrdinalIgnoreCase))
        {
            root["schema_id"] = currentSchemaId;
            mutated = true;
        }
        if (schemaVersion != SupportedSchemaVersion)
        {
            root["schema_version"] = SupportedSchemaVersion;
            mutated = true;
        }
        else if (root["schema_version"] is null)
        {
            root["schema_version"] = SupportedSchemaVersion;
            mutated = true;
        }
        // JSON without its own schema_id always gets one written, even when the row id already
        // matched, so every accepted rewrite carries the id inside the JSON.
        if (string.IsNullOrWhiteSpace(mappingSchemaId))
        {
            root["schema_id"] = currentSchemaId;
            mutated = true;
        }

        var normalized = mutated ? root.ToJsonString(WriteOptions) : mappingJson;
        // SchemaVersion and SchemaId report the values read before migration, and SchemaIdMigrated
        // is true for any rewrite, including a version-only change.
        return new Result(true, normalized, mutated, schemaVersion, effectiveSchemaId, null);
    }

    private static Result Reject(string error, int schemaVersion, string? schemaId) =>
        new(false, null, false, schemaVersion, (schemaId ?? string.Empty).Trim(), error);

    /// <summary>
    /// Non-string values such as numbers yield an empty string and so count as a missing id.
    /// </summary>
    private static string ReadString(JsonNode? node) =>
        node?.GetValueKind() == JsonValueKind.String ? (node.GetValue<string>() ?? string.Empty).Trim() : string.Empty;

    /// <summary>
    /// Accepts JSON integers or numeric strings such as "2"; fractional or out-of-range numbers,
    /// other kinds and any exception all give the fallback.
    /// </summary>
    private static int ReadInt(JsonNode? node, int fallback)
    {
        if (node is null) return fallback;
        try
        {
            return node.GetValueKind() switch
            {
                JsonValueKind.Number when node.AsValue().TryGetValue(out int number) => number,
                JsonValueKind.String when int.TryParse(node.GetValue<string>(), out int parsed) => parsed,
                _ => fallback
            };
        }
        catch { return fallback; }
    }

    public sealed record Result(bool Accepted, string? MappingJson, bool SchemaIdMigrated, int SchemaVersion, string SchemaId, string? Error);
}

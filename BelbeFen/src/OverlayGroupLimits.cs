/*
 * Checks overlay settings against byte-size and display-group caps before they are synced. Each
 * check returns one of the fixed error messages, or null when the input is within limits.
 */
using System.Text;
using System.Text.Json;

namespace BelbeFen;

internal static class OverlayGroupLimits
{
    public const int MaxGroups = 8;
    /// <summary>
    /// Seven named groups plus the "all" profile make up the eight allowed.
    /// </summary>
    public const int MaxNamedGroups = MaxGroups - 1;
    public const int MaxNameLength = 40;
    /// <summary>
    /// These are 786,432 and 921,600 bytes respectively.
    /// </summary>
    public const int MaxMappingBytes = 768 * 1024;
    public const int MaxRequestBytes = 900 * 1024;
    public const string GroupError = "Each game supports up to 8 display groups, including All gifts. Delete a group before adding another.";
    public const string SizeError = "These settings are too large to sync. Reduce display groups or interactions and try again. Your cloud settings have not been replaced.";

    public static string? ValidateMapping(string json)
    {
        // Size is counted in UTF-8 bytes rather than characters, and it is checked before parsing.
        // Malformed JSON that passes this check makes JsonDocument.Parse throw a JsonException.
        if (Encoding.UTF8.GetByteCount(json) > MaxMappingBytes) return SizeError;
        using var document = JsonDocument.Parse(json);
        // The set means a "display_" key found both under "overlays" and under
        // "overlay_snapshot".profiles counts once. Because the comparison is ordinal, keys that
        // differ only in case count separately.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        void CountProfiles(JsonElement profiles)
        {
            if (profiles.ValueKind != JsonValueKind.Object) return;
            foreach (var property in profiles.EnumerateObject())
                if (property.Name.StartsWith("display_", StringComparison.Ordinal)) ids.Add(property.Name);
        }
        if (document.RootElement.ValueKind == JsonValueKind.Object)
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // "overlays" and the nested "profiles" are matched case-insensitively, but
                // "overlay_snapshot" must match exactly.
                if (property.Name.Equals("overlays", StringComparison.OrdinalIgnoreCase)) CountProfiles(property.Value);
                if (property.Name == "overlay_snapshot" && property.Value.ValueKind == JsonValueKind.Object)
                    foreach (var child in property.Value.EnumerateObject())
                        if (child.Name.Equals("profiles", StringComparison.OrdinalIgnoreCase)) CountProfiles(child.Value);
            }
        // The eighth distinct display_ name produces the error.
        return ids.Count > MaxNamedGroups ? GroupError : null;
    }

    /// <summary>
    /// Checks only the UTF-8 byte size of the whole request body, not its content.
    /// </summary>
    public static string? ValidateRequest(string body)
        => Encoding.UTF8.GetByteCount(body) > MaxRequestBytes ? SizeError : null;
}

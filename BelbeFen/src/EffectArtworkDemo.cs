using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelbeFen;

/// <summary>
/// Staging test content: effects without an overlay image get a demo image, so the overlay and
/// preset cards can be checked before a game ships its artwork. The demo image is a blank
/// placeholder, recognisable by IsDemo so it is never taken for official artwork.
/// </summary>
internal static class EffectArtworkDemo
{
    /// <summary>A 1x1 transparent PNG.</summary>
    private const string DemoImage =
        "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    internal static bool IsDemo(string? image) => string.Equals(image, DemoImage, StringComparison.Ordinal);

    /// <summary>
    /// With staging test content on, fills every blank overlay_image of the catalog with the demo
    /// image; otherwise, or for JSON that cannot be parsed, the catalog comes back unchanged.
    /// </summary>
    internal static string Apply(string catalog, string slug, bool enabled)
    {
        if (!enabled || string.IsNullOrWhiteSpace(slug)) return catalog;
        try
        {
            var root = JsonNode.Parse(catalog);
            if (root is not JsonObject rootObject || rootObject["effects"] is not JsonArray effects) return catalog;
            foreach (var node in effects)
            {
                if (node is JsonObject effect && string.IsNullOrWhiteSpace(effect["overlay_image"]?.GetValue<string>()))
                    effect["overlay_image"] = DemoImage;
            }
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            return catalog;
        }
    }
}

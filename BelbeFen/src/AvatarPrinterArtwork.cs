/*
 * Fills in missing overlay images for the "avatar-printer" effect catalog, using two embedded
 * JPEGs turned into data URIs and loaded at most once each.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelbeFen;

internal static class AvatarPrinterArtwork
{
    /// <summary>
    /// Lazy so each JPEG is read and encoded on first use only and then reused.
    /// </summary>
    private static readonly Lazy<string> Small = new(() => Read("small"));
    private static readonly Lazy<string> Large = new(() => Read("large"));

    private static string Read(string size)
    {
        using var stream = typeof(AvatarPrinterArtwork).Assembly.GetManifestResourceStream(
            "BelbeFen.AvatarPrinter." + size + ".jpg");
        // A missing resource gives an empty string, which Apply treats as "no image" and leaves
        // the effect unchanged.
        if (stream is null) return "";
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return "data:image/jpeg;base64," + Convert.ToBase64String(copy.ToArray());
    }

    internal static string Apply(string catalog, string slug)
    {
        // Catalogs for every other slug pass through untouched, compared without regard to case.
        if (!string.Equals(slug, "avatar-printer", StringComparison.OrdinalIgnoreCase)) return catalog;
        try
        {
            var root = JsonNode.Parse(catalog);
            // Anything other than an object with an "effects" array is returned unchanged.
            if (root is not JsonObject rootObject || rootObject["effects"] is not JsonArray effects) return catalog;
            foreach (var node in effects)
            {
                if (node is not JsonObject effect) continue;
                // An overlay that is already set is kept; only empty or absent ones are filled.
                if (!string.IsNullOrWhiteSpace(effect["overlay_image"]?.GetValue<string>())) continue;
                // The effect id picks the image: the three small-print ids get the small JPEG, the
                // three large-print ids the large one, and any other id, or a non-string id, gets
                // nothing.
                var image = (effect["id"] is JsonValue idValue && idValue.TryGetValue(out string? id) ? id : null) switch
                {
                    "print_small" or "print_comment" or "print_follow" => Small.Value,
                    "print_large_one" or "print_large_two" or "print_large_three" => Large.Value,
                    _ => null
                };
                if (!string.IsNullOrEmpty(image)) effect["overlay_image"] = image;
            }
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            // Malformed JSON returns the original text instead of failing.
            return catalog;
        }
    }
}

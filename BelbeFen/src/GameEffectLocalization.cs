using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelbeFen;

/// <summary>
/// Applies locale display text to effect records. Effect identifiers remain
/// language-neutral.
/// </summary>
static class GameEffectLocalization
{
	/// <summary>Merges locale labels into effect records by identifier.</summary>
	internal static string Apply(string catalogJson, string localeJson)
	{
		try
		{
			var catalog = JsonNode.Parse(catalogJson) as JsonObject;
			var locale = JsonNode.Parse(localeJson) as JsonObject;
			// A non-object root, a missing "effects" array or a non-object locale returns the
			// input unchanged.
			if (catalog?["effects"] is not JsonArray catalogEffects || locale == null) return catalogJson;
			foreach (var node in catalogEffects)
			{
				if (node is not JsonObject effect) continue;
				// Entries without a non-blank string id are left untouched.
				if (effect["id"] is not JsonValue value || !value.TryGetValue<string>(out var id)
					|| string.IsNullOrWhiteSpace(id)) continue;
				// Locale keys look like "effect.fire" and "effect_description.fire" for id "fire".
				CopyText(locale, "effect." + id, effect, "label");
				CopyText(locale, "effect_description." + id, effect, "description");
			}
			// Re-serialising may change the formatting even when no labels were copied.
			return catalog.ToJsonString();
		}
		// Malformed JSON leaves the catalog legible instead of empty.
		catch (JsonException) { return catalogJson; }
	}

	static void CopyText(JsonObject source, string key, JsonObject target, string property)
	{
		// Blank or non-string locale values keep the existing text rather than clearing it.
		if (source[key] is JsonValue text && text.TryGetValue<string>(out var value)
			&& !string.IsNullOrWhiteSpace(value)) target[property] = value;
	}
}

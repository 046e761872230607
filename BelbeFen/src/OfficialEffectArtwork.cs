/*
 * Rewrites an effects catalog, held as JSON text, so that known effects point at hosted artwork,
 * but only in staging mode. A fixed table maps a "slug/id" key to a relative asset path. Apply
 * walks the catalog's "effects" array, looks up each effect under the caller's slug, and writes a
 * full image address into that effect's "overlay_image" property. Staging being off, a blank slug,
 * text that is not valid JSON, or a root of the wrong shape each return the input string
 * unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelbeFen;

/// <summary>
/// The class holds no state except the read-only table below, which nothing here changes, so Apply
/// needs no setup before it is called.
/// </summary>
internal static class OfficialEffectArtwork
{
    /// <summary>
    /// Keys are slug, one slash, then id, compared with OrdinalIgnoreCase, so "Cozy-Pup/WAVE_HELLO"
    /// finds the "cozy-pup/wave_hello" entry. The value is the path appended to the base address,
    /// and its own casing is what reaches the output, not the caller's. To add artwork, add a pair
    /// here. The initializer uses indexer assignment, so a repeated key keeps the later value
    /// instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, string> Files = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cozy-pup/wave_hello"] = "cozy-pup/wave_hello.gif",
        ["cozy-pup/bark_twice"] = "cozy-pup/bark_twice.gif",
        ["cozy-pup/tiny_growl"] = "cozy-pup/tiny_growl.gif",
        ["cozy-pup/head_pet"] = "cozy-pup/head_pet.gif",
        ["cozy-pup/happy_pup"] = "cozy-pup/happy_pup.gif",
        ["avatar-clash/ac_spark"] = "avatar-clash/ac_spark.gif",
        ["avatar-clash/ac_shield"] = "avatar-clash/ac_shield.gif",
        ["avatar-clash/ac_regrowth"] = "avatar-clash/ac_regrowth.gif",
        ["avatar-clash/ac_chain_lightning"] = "avatar-clash/ac_chain_lightning.gif",
        ["avatar-clash/ac_firestorm"] = "avatar-clash/ac_firestorm.gif",
        ["avatar-clash/ac_blizzard"] = "avatar-clash/ac_blizzard.gif",
        ["avatar-clash/ac_guardian_legion"] = "avatar-clash/ac_guardian_legion.gif",
        ["avatar-clash/ac_cataclysm"] = "avatar-clash/ac_cataclysm.gif",
        ["plant-hammer/hammer_shield"] = "plant-hammer/hammer_shield.png",
        ["plant-hammer/hammer_vegetables"] = "plant-hammer/hammer_vegetables.png",
        ["plant-hammer/hammer_timed_shield"] = "plant-hammer/hammer_timed_shield.png",
        ["plant-hammer/hammer_tnt"] = "plant-hammer/hammer_tnt.png",
        ["plant-hammer/hammer_teleport"] = "plant-hammer/hammer_teleport.png",
        ["plant-hammer/hammer_helicopter"] = "plant-hammer/hammer_helicopter.png",
        ["plant-hammer/hammer_kick"] = "plant-hammer/hammer_kick.png",
        ["plant-hammer/hammer_native_008"] = "plant-hammer/hammer_native_008.png",
        ["plant-hammer/hammer_native_009"] = "plant-hammer/hammer_native_009.png",
        ["plant-hammer/hammer_native_010"] = "plant-hammer/hammer_native_010.png",
        ["plant-hammer/hammer_native_011"] = "plant-hammer/hammer_native_011.png",
        ["plant-hammer/hammer_native_012"] = "plant-hammer/hammer_native_012.png",
        ["plant-hammer/hammer_native_013"] = "plant-hammer/hammer_native_013.png",
        ["plant-hammer/hammer_native_014"] = "plant-hammer/hammer_native_014.png",
        ["plant-hammer/hammer_native_015"] = "plant-hammer/hammer_native_015.png",
        ["plant-hammer/hammer_native_016"] = "plant-hammer/hammer_native_016.png",
        ["plant-hammer/hammer_native_017"] = "plant-hammer/hammer_native_017.png",
        ["plant-hammer/hammer_native_018"] = "plant-hammer/hammer_native_018.png",
        ["plant-hammer/hammer_native_019"] = "plant-hammer/hammer_native_019.png",
        ["plant-hammer/hammer_native_020"] = "plant-hammer/hammer_native_020.png",
        ["plant-hammer/hammer_native_021"] = "plant-hammer/hammer_native_021.png",
        ["plant-hammer/hammer_native_022"] = "plant-hammer/hammer_native_022.png",
        ["plant-hammer/hammer_native_024"] = "plant-hammer/hammer_native_024.png",
        ["plant-hammer/hammer_native_026"] = "plant-hammer/hammer_native_026.png",
        ["plant-hammer/hammer_native_027"] = "plant-hammer/hammer_native_027.png",
        ["plant-hammer/hammer_native_028"] = "plant-hammer/hammer_native_028.png",
        ["plant-hammer/hammer_native_029"] = "plant-hammer/hammer_native_029.png",
        ["plant-hammer/hammer_native_030"] = "plant-hammer/hammer_native_030.png",
        ["plant-hammer/hammer_native_031"] = "plant-hammer/hammer_native_031.png",
        ["plant-hammer/hammer_native_032"] = "plant-hammer/hammer_native_032.png",
        ["plant-hammer/hammer_native_033"] = "plant-hammer/hammer_native_033.png",
        ["plant-hammer/hammer_native_034"] = "plant-hammer/hammer_native_034.png",
        ["plant-hammer/hammer_native_035"] = "plant-hammer/hammer_native_035.png",
        ["plant-hammer/hammer_native_036"] = "plant-hammer/hammer_native_036.png",
        ["plant-hammer/hammer_native_037"] = "plant-hammer/hammer_native_037.png",
        ["plant-hammer/hammer_native_038"] = "plant-hammer/hammer_native_038.png",
        ["plant-hammer/hammer_native_039"] = "plant-hammer/hammer_native_039.png",
        ["plant-hammer/hammer_native_040"] = "plant-hammer/hammer_native_040.png",
        ["plant-hammer/hammer_native_041"] = "plant-hammer/hammer_native_041.png",
        ["plant-hammer/hammer_native_042"] = "plant-hammer/hammer_native_042.png",
        ["plant-hammer/hammer_native_043"] = "plant-hammer/hammer_native_043.png",
        ["plant-hammer/hammer_native_044"] = "plant-hammer/hammer_native_044.png",
        ["plant-hammer/hammer_native_045"] = "plant-hammer/hammer_native_045.png",
        ["plant-hammer/hammer_native_046"] = "plant-hammer/hammer_native_046.png",
        ["plant-hammer/hammer_native_047"] = "plant-hammer/hammer_native_047.png",
        ["plant-hammer/hammer_native_048"] = "plant-hammer/hammer_native_048.png",
        ["plant-hammer/hammer_native_049"] = "plant-hammer/hammer_native_049.png",
        ["plant-hammer/hammer_native_050"] = "plant-hammer/hammer_native_050.png",
        ["plant-hammer/hammer_native_051"] = "plant-hammer/hammer_native_051.png",
        ["plant-hammer/hammer_native_052"] = "plant-hammer/hammer_native_052.png",
        ["plant-hammer/hammer_native_053"] = "plant-hammer/hammer_native_053.png",
        ["plant-hammer/hammer_native_054"] = "plant-hammer/hammer_native_054.png",
        ["plant-hammer/hammer_native_055"] = "plant-hammer/hammer_native_055.png",
        ["plant-hammer/hammer_native_056"] = "plant-hammer/hammer_native_056.png",
        ["plant-hammer/hammer_native_057"] = "plant-hammer/hammer_native_057.png",
        ["plant-hammer/hammer_native_058"] = "plant-hammer/hammer_native_058.png",
        ["plant-hammer/hammer_native_059"] = "plant-hammer/hammer_native_059.png",
        ["plant-hammer/hammer_native_060"] = "plant-hammer/hammer_native_060.png",
        ["plant-hammer/hammer_native_061"] = "plant-hammer/hammer_native_061.png",
        ["plant-hammer/hammer_native_062"] = "plant-hammer/hammer_native_062.png",
        ["plant-hammer/hammer_native_063"] = "plant-hammer/hammer_native_063.png",
        ["plant-hammer/hammer_native_064"] = "plant-hammer/hammer_native_064.png",
        ["plant-hammer/hammer_native_065"] = "plant-hammer/hammer_native_065.png",
        ["plant-hammer/hammer_native_066"] = "plant-hammer/hammer_native_066.png",
        ["plant-hammer/hammer_native_067"] = "plant-hammer/hammer_native_067.png",
        ["plant-hammer/hammer_native_068"] = "plant-hammer/hammer_native_068.png",
        ["plant-hammer/hammer_native_069"] = "plant-hammer/hammer_native_069.png",
        ["plant-hammer/hammer_native_070"] = "plant-hammer/hammer_native_070.png",
        ["plant-hammer/hammer_native_071"] = "plant-hammer/hammer_native_071.png",
        ["plant-hammer/hammer_native_072"] = "plant-hammer/hammer_native_072.png",
        ["plant-hammer/hammer_native_073"] = "plant-hammer/hammer_native_073.png",
        ["plant-hammer/hammer_native_074"] = "plant-hammer/hammer_native_074.png",
        ["plant-hammer/hammer_native_075"] = "plant-hammer/hammer_native_075.png",
        ["plant-hammer/hammer_native_076"] = "plant-hammer/hammer_native_076.png",
        ["plant-hammer/hammer_native_077"] = "plant-hammer/hammer_native_077.png",
        ["plant-hammer/hammer_native_078"] = "plant-hammer/hammer_native_078.png",
        ["plant-hammer/hammer_native_079"] = "plant-hammer/hammer_native_079.png",
        ["plant-hammer/hammer_native_080"] = "plant-hammer/hammer_native_080.png",
        ["plant-hammer/hammer_native_081"] = "plant-hammer/hammer_native_081.png",
        ["plant-hammer/hammer_native_082"] = "plant-hammer/hammer_native_082.png",
        ["plant-hammer/hammer_native_083"] = "plant-hammer/hammer_native_083.png",
        ["plant-hammer/hammer_native_084"] = "plant-hammer/hammer_native_084.png",
        ["plant-hammer/hammer_native_085"] = "plant-hammer/hammer_native_085.png",
        ["plant-hammer/hammer_native_086"] = "plant-hammer/hammer_native_086.png",
        ["plant-hammer/hammer_native_087"] = "plant-hammer/hammer_native_087.png",
        ["plant-hammer/hammer_native_088"] = "plant-hammer/hammer_native_088.png",
        ["plant-hammer/hammer_native_089"] = "plant-hammer/hammer_native_089.png",
        ["plant-hammer/hammer_native_090"] = "plant-hammer/hammer_native_090.png",
        ["plant-hammer/hammer_native_091"] = "plant-hammer/hammer_native_091.png",
        ["plant-hammer/hammer_native_092"] = "plant-hammer/hammer_native_092.png",
        ["plant-hammer/hammer_native_093"] = "plant-hammer/hammer_native_093.png",
        ["plant-hammer/hammer_native_094"] = "plant-hammer/hammer_native_094.png",
        ["plant-hammer/hammer_native_095"] = "plant-hammer/hammer_native_095.png",
        ["plant-hammer/hammer_native_096"] = "plant-hammer/hammer_native_096.png",
        ["plant-hammer/hammer_native_097"] = "plant-hammer/hammer_native_097.png",
        ["plant-hammer/hammer_native_098"] = "plant-hammer/hammer_native_098.png",
        ["plant-hammer/hammer_native_099"] = "plant-hammer/hammer_native_099.png",
        ["plant-hammer/hammer_native_100"] = "plant-hammer/hammer_native_100.png",
        ["plant-hammer/hammer_native_101"] = "plant-hammer/hammer_native_101.png",
        ["plant-hammer/hammer_native_102"] = "plant-hammer/hammer_native_102.png",
        ["plant-hammer/hammer_native_103"] = "plant-hammer/hammer_native_103.png",
        ["plant-hammer/hammer_native_104"] = "plant-hammer/hammer_native_104.png",
        ["plant-hammer/hammer_native_105"] = "plant-hammer/hammer_native_105.png",
        ["plant-hammer/hammer_native_106"] = "plant-hammer/hammer_native_106.png",
        ["boy-vs-girl/left_1"] = "boy-vs-girl/left_1.png",
        ["boy-vs-girl/left_2"] = "boy-vs-girl/left_2.png",
        ["boy-vs-girl/left_3"] = "boy-vs-girl/left_3.png",
        ["boy-vs-girl/right_1"] = "boy-vs-girl/right_1.png",
        ["boy-vs-girl/right_2"] = "boy-vs-girl/right_2.png",
        ["boy-vs-girl/right_3"] = "boy-vs-girl/right_3.png",
        ["tk-disco/disco_fireworks"] = "tk-disco/disco_fireworks.gif",
        ["tk-disco/disco_spotlight"] = "tk-disco/disco_spotlight.gif"
    };

    /// <summary>
    /// Returns either the very string it was given or newly serialized text. When staging is false,
    /// the slug is never read and no parsing happens. Example: slug "cozy-pup" and an effect
    /// {"id":"bark_twice"} build the key "cozy-pup/bark_twice", which maps to
    /// "cozy-pup/bark_twice.gif". That effect then gets overlay_image set to the base address
    /// followed by that path.
    /// </summary>
    internal static string Apply(string catalog, string slug, bool staging)
    {
        // A whitespace-only slug counts as blank, which stops keys such as " /bark_twice" from
        // ever being built.
        if (!staging || string.IsNullOrWhiteSpace(slug)) return catalog;
        try
        {
            // PropertyNameCaseInsensitive makes lookups on the parsed objects ignore case, so
            // "Effects" and "ID" are found as well as "effects" and "id".
            JsonNode? root = JsonNode.Parse(catalog, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
            // Returns the original text when the root is null or not an object, or when "effects"
            // is missing or is not an array.
            if (root is not JsonObject rootObject || rootObject["effects"] is not JsonArray effects) return catalog;
            // The loop only sets properties on the elements and never adds or removes elements, so
            // writing to the array while enumerating it does not change its length.
            foreach (JsonNode? effect in effects)
            {
                // Effects whose "id" is a number or another non-string value are skipped. Null
                // effects and effects without an id are skipped.
                string? id = effect?["id"] is JsonValue idValue && idValue.TryGetValue(out string? idText) ? idText : null;
                // The key is slug + "/" + id with no trimming, so an id of " bark_twice" misses.
                // The null-forgiving effect! is sound here, because a null effect yields a null id
                // and stops at the id check. The assignment replaces any overlay_image value the
                // effect already had.
                if (id != null && Files.TryGetValue($"{slug}/{id}", out string? asset)) effect!["overlay_image"] = $"https://testwww.dramevik.com/media/effect-art/20261111-v1/{asset}";
            }
            // Serializes the whole tree again in compact form, even when no effect matched.
            // Original indentation and spacing are not kept, so only the early exit and the
            // failure path give back the input text itself.
            return root.ToJsonString();
        }
        catch (JsonException) { return catalog; }
    }
}

/*
 * Builds per-game default display groups for the gift overlay and seeds them into a game's overlay
 * profile dictionary. ForGame turns a game slug into group definitions, each with a key, title,
 * colour and predicate over items. Seed applies those predicates to the game's items and writes
 * one "display_" profile per non-empty group. It then stamps the "all" profile with
 * DefaultGroupsVersion 1, so later calls leave the profiles unchanged.
 */
namespace BelbeFen;

internal static class OverlayGroupDefaults
{
    private const string Green = "#27E69B";
    private const string Red = "#FF5C73";
    private const string Blue = "#69B7FF";
    private const string Gold = "#FFD35C";

    private static Definition Group(string key, string title, string color, Func<GiftOverlayItem, bool> includes)
        => new(key, title, color, includes);

    /// <summary>
    /// Splits items by Polarity: only the exact value "negative" goes to the challenge group, and
    /// anything else, including null, goes to support. Every item therefore lands in exactly one of
    /// the two groups.
    /// </summary>
    private static Definition[] Pair(string help, string challenge)
        => [Group("support", help, Green, i => i.Polarity != "negative"), Group("challenge", challenge, Red, i => i.Polarity == "negative")];

    /// <summary>
    /// One group whose predicate accepts every item.
    /// </summary>
    private static Definition[] Single(string title, string color = Blue)
        => [Group("gifts", title, color, _ => true)];

    /// <summary>
    /// Case-insensitive prefix test on EffectId that is true if any prefix matches. With no
    /// prefixes it returns false.
    /// </summary>
    private static bool Starts(GiftOverlayItem item, params string[] prefixes)
        => prefixes.Any(p => item.EffectId.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The slug is lower-cased first, so "Uppy" and "uppy" match. Unknown slugs give an empty
    /// array, which Seed treats as nothing to add. In prefix-based splits, an item matching neither
    /// prefix (for example "center_x" in boy-vs-girl) appears in no group. The yellow faction takes
    /// both "ss4_blue_" and "ss4_yellow_" prefixes.
    /// </summary>
    internal static Definition[] ForGame(string slug) => slug.ToLowerInvariant() switch
    {
        "uppy" or "sky-jump" => Pair("Help", "Disrupt"),
        "daily-parkour" => Pair("Parkour boosts", "Parkour obstacles"),
        "peak-challenge" => Pair("Climbing support", "Climbing obstacles"),
        "building-defense" => Pair("Construction support", "Building attacks"),
        "breakout" => Pair("Escape support", "Enemies and obstacles"),
        "survive-the-horde" => Pair("Survival supplies", "Monsters and hazards"),
        "clockstorm-arena" => Pair("Time assistance", "Time hazards"),
        "protect-wheat" => Pair("Farm support", "Farm hazards"),
        "tnt-fill" => Pair("Construction and repairs", "Explosions and setbacks"),
        "plant-hammer" => Pair("Protection and recovery", "Attacks and disruption"),
        "road-redemption" => Pair("Rider support", "Road hazards"),
        "redgo" => Pair("Player boosts", "Survival hazards"),
        "boy-vs-girl" => [Group("girls", "Girls", "#FF80BB", i => Starts(i, "left_")), Group("boys", "Boys", Blue, i => Starts(i, "right_"))],
        "tower-thief" => [Group("girls", "Girls", "#FF80BB", i => Starts(i, "girls_")), Group("boys", "Boys", Blue, i => Starts(i, "boys_"))],
        "world-cup-tug-2026" => [Group("left", "Left team", Blue, i => Starts(i, "left_")), Group("right", "Right team", Red, i => Starts(i, "right_"))],
        "sudden-strike-4" => [Group("yellow", "Yellow faction", Gold, i => Starts(i, "ss4_blue_", "ss4_yellow_")), Group("red", "Red faction", Red, i => Starts(i, "ss4_red_"))],
        "avatar-clash" => Pair("Recovery and support", "Combat skills"),
        "base-wars" => [Group("reinforcements", "Reinforcements", Blue, i => !Starts(i, "heal", "rage", "meteor")), Group("skills", "Battlefield skills", Gold, i => Starts(i, "heal", "rage", "meteor"))],
        "tk-disco" => [Group("dance", "Dancer interactions", Blue, i => !Starts(i, "disco_fireworks", "disco_spotlight")), Group("stage", "Stage effects", Gold, i => Starts(i, "disco_fireworks", "disco_spotlight"))],
        "cozy-pup" => Single("Puppy interactions", Gold),
        "avatar-printer" => Single("Avatar printing"),
        "goal-rush" => Single("Lane boosts", Green),
        "desktop-effect-host" => Single("Desktop effects"),
        "domino-dash" => Single("Domino interactions"),
        "billiard-bash" => Single("Billiard interactions"),
        _ => [],
    };

    /// <summary>
    /// Returns a new case-insensitive dictionary built from existing, and existing itself is not
    /// modified.
    /// </summary>
    internal static Dictionary<string, GiftOverlayOptions> Seed(
        string slug,
        Dictionary<string, GiftOverlayOptions> existing,
        IReadOnlyList<GiftOverlayItem> items)
    {
        var profiles = new Dictionary<string, GiftOverlayOptions>(existing, StringComparer.OrdinalIgnoreCase);
        // A game with no "all" profile starts from GiftOverlayOptions.Default.
        var all = profiles.GetValueOrDefault("all", GiftOverlayOptions.Default);
        // Returns without stamping a version when there are no items, so a later call that has
        // items can still seed.
        if (all.DefaultGroupsVersion > 0 || items.Count == 0) return profiles;
        // When the user already has any display group, the profiles are only marked as seeded and
        // no defaults are added. This keeps user groups from being mixed with or overwritten by
        // defaults.
        if (profiles.Keys.Any(k => k.StartsWith("display_", StringComparison.Ordinal)))
        {
            profiles["all"] = all with { DefaultGroupsVersion = 1 };
            return profiles;
        }
        var defaults = ForGame(slug);
        // Unknown games are also left unstamped.
        if (defaults.Length == 0) return profiles;
        foreach (var group in defaults)
        {
            // Duplicate ids are removed. A group that matches nothing gets no profile, so a game
            // may receive fewer groups than ForGame defines.
            var ids = items.Where(group.Includes).Select(i => i.Id).Distinct().ToArray();
            if (ids.Length > 0) profiles["display_" + group.Key] = GiftOverlayOptions.Default with
            {
                Title = L.T(group.Title), Color = group.Color, ItemIds = ids, Arrangement = "row", DefaultGroupsVersion = 1
            };
        }
        // "all" is stamped even when no group matched any item. A null colour becomes white, and a
        // "legacy" arrangement becomes "grid".
        profiles["all"] = all with
        {
            DefaultGroupsVersion = 1,
            Color = all.Color ?? "#FFFFFF",
            Arrangement = all.Arrangement == "legacy" ? "grid" : all.Arrangement
        };
        return profiles;
    }

    internal sealed record Definition(string Key, string Title, string Color, Func<GiftOverlayItem, bool> Includes);
}

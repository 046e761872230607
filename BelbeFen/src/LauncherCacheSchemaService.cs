using System.IO;

namespace BelbeFen;

/// <summary>
/// The format ids of the launcher's cached documents, and the start-up clean-up of caches written
/// under an older id. A gift mapping document is the creator's own data: its id is checked and
/// migrated by GiftMappingSchemaCompatibility, never deleted here.
/// </summary>
internal static class LauncherCacheSchemaService
{
    private static readonly Dictionary<string, string> Ids = new(StringComparer.Ordinal)
    {
        ["gift_mapping_document"] = "gift_mapping_document_v" + GiftMappingSchemaCompatibility.SupportedSchemaVersion,
        ["gift_catalog"] = "gift_catalog_v1",
        ["active_game_config"] = "active_game_config_v1",
    };

    public static string SchemaId(string area) =>
        Ids.TryGetValue(area, out var id) ? id : throw new ArgumentException("Unknown cache area: " + area, nameof(area));

    /// <summary>Deletes gift catalog caches and materialized game configs of other schema ids.</summary>
    public static void ApplyStartupMigrations(Action<string> log)
    {
        var catalogs = Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRen");
        var current = "gift_catalog_" + SchemaId("gift_catalog") + ".json";
        if (Directory.Exists(catalogs))
            foreach (var file in Directory.GetFiles(catalogs, "gift_catalog_*.json"))
                if (!Path.GetFileName(file).Equals(current, StringComparison.OrdinalIgnoreCase))
                    Remove(file, () => File.Delete(file), log);
        var configs = Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Launcher", "active_game_config");
        if (Directory.Exists(configs))
            foreach (var dir in Directory.GetDirectories(configs))
                if (!Path.GetFileName(dir).Equals(SchemaId("active_game_config"), StringComparison.OrdinalIgnoreCase))
                    Remove(dir, () => LauncherDataPaths.DeleteTree(dir, configs), log);
    }

    private static void Remove(string path, Action delete, Action<string> log)
    {
        try
        {
            delete();
            log("[Cache] Removed cache of an older schema: " + Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("[Cache] Could not remove old cache " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }
}

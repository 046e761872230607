using System.IO;
using System.Reflection;
using System.Text.Json;

namespace BelbeFen;

/// <summary>
/// Where the launcher keeps its data, per environment ("production", "staging", "dev"), so a
/// reset of one environment leaves the other one alone. The environment is the "environment" of the
/// embedded game_config.json.
/// </summary>
internal static class LauncherDataPaths
{
    internal static string EnvironmentName { get; } = ReadEnvironmentName();

    /// <summary>Every per-user folder of this environment lies under this one.</summary>
    internal static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Environments", EnvironmentName);

    /// <summary>The environment's temporary folder, created when it is asked for.</summary>
    internal static string TemporaryRoot => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DrameVik-" + EnvironmentName)).FullName;

    /// <summary>
    /// Environment.GetFolderPath for this environment: the per-user application data folders map
    /// into RootDirectory, any other folder is the system's own.
    /// </summary>
    internal static string GetFolderPath(Environment.SpecialFolder folder) => folder switch
    {
        Environment.SpecialFolder.ApplicationData or Environment.SpecialFolder.LocalApplicationData
            => Path.Combine(RootDirectory, folder.ToString()),
        _ => Environment.GetFolderPath(folder),
    };

    /// <summary>
    /// Deletes the folder and everything in it, refusing any path outside allowedRoot.
    /// </summary>
    internal static void DeleteTree(string path, string allowedRoot)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetFullPath(allowedRoot).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Refusing to delete outside " + root);
        if (Directory.Exists(full))
            Directory.Delete(full, true);
    }

    private static string ReadEnvironmentName()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelbeFen.game_config.json");
            if (stream is not null)
            {
                using var doc = JsonDocument.Parse(stream);
                if (doc.RootElement.TryGetProperty("environment", out var env) &&
                    env.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(env.GetString()))
                    return env.GetString()!.Trim();
            }
        }
        catch (JsonException) { }
        // The same fallback as LauncherRuntimeService when no config is embedded.
        return "dev";
    }
}

using System.IO;

namespace BelbeFen;

/// <summary>
/// Paths of a game that runs on a shared runtime: safe joins inside the game folder, and the
/// {game_dir} and {runtime_root} placeholders of its launch config.
/// </summary>
internal static class SharedRuntimePaths
{
    /// <summary>root joined with a relative path; a path that leaves root is refused.</summary>
    public static string Child(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative ?? ""));
        if (Path.IsPathRooted(relative ?? "") || !full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Path leaves the game folder: " + relative);
        return full;
    }

    /// <summary>
    /// Replaces {game_dir} and {runtime_root}; a value that names the runtime when none is prepared
    /// is refused.
    /// </summary>
    public static string Expand(string value, string gameDir, string? runtimeRoot)
    {
        if (string.IsNullOrEmpty(value)) return value ?? "";
        var result = value.Replace("{game_dir}", Path.GetFullPath(gameDir));
        if (result.Contains("{runtime_root}"))
        {
            if (runtimeRoot is null)
                throw new InvalidOperationException("Shared runtime was not prepared.");
            result = result.Replace("{runtime_root}", Path.GetFullPath(runtimeRoot));
        }
        return result;
    }
}

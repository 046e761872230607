using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace BelbeFen;

/// <summary>
/// Installs a game's package as start_game describes it (package_url, package_version,
/// package_sha256, package_size, package_key, package_entry) and opens it through the native core.
/// The installed package is kept per game and version; one that is present and still matches the
/// hash is not downloaded again, and installing a version removes the game's other versions.
/// A package that fails its size, hash or key check is deleted and refused.
/// </summary>
internal static class GamePackageService
{
    private const string LaunchConfigFile = "launch_config.json";

    private static readonly HttpClient Http = new(new NetworkDiagnosticsHandler())
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };

    internal static string PackagesRoot => Path.Combine(
        LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Packages");

    public static bool HasPackageInfo(LauncherStartGameInfo game) => !string.IsNullOrWhiteSpace(game.PackageUrl);

    public static async Task<PreparedGamePackage> EnsureReadyAsync(
        LauncherStartGameInfo game,
        string apiBaseUrl,
        Action<string> reportStatus,
        CancellationToken cancellationToken,
        IProgress<PackageProgressUpdate>? progress,
        bool forceDownload)
    {
        if (string.IsNullOrWhiteSpace(game.PackageVersion) || string.IsNullOrWhiteSpace(game.PackageSha256) ||
            string.IsNullOrWhiteSpace(game.PackageKey))
            throw new InvalidDataException("The game's package information is incomplete.");
        var slug = string.IsNullOrWhiteSpace(game.Slug) ? "game_" + game.Id : game.Slug;
        var gameFolder = SharedRuntimePaths.Child(PackagesRoot, SafeName(slug));
        var versionFolder = SharedRuntimePaths.Child(gameFolder, SafeName(game.PackageVersion));
        var packagePath = Path.Combine(versionFolder, "game.bgpkg");

        if (!forceDownload && File.Exists(packagePath) &&
            (game.PackageSize <= 0 || new FileInfo(packagePath).Length == game.PackageSize) &&
            NativeMethods.VerifyFileSha256(packagePath, game.PackageSha256))
        {
            reportStatus($"[Package] {slug} v{game.PackageVersion} is installed");
        }
        else
        {
            reportStatus($"[Package] Downloading {slug} v{game.PackageVersion}");
            Directory.CreateDirectory(versionFolder);
            var tempPath = packagePath + ".download";
            var uri = new Uri(new Uri(apiBaseUrl.TrimEnd('/') + "/"), game.PackageUrl);
            var clock = Stopwatch.StartNew();
            try
            {
                await UpdateDownload.RunAsync(Http, uri, tempPath, game.PackageSize, (received, total) => progress?.Report(new PackageProgressUpdate(
                    "Downloading",
                    "Downloading game package...",
                    total > 0 ? (int)Math.Min(100, received * 100 / total) : null,
                    received,
                    total > 0 ? total : null,
                    received / Math.Max(0.001, clock.Elapsed.TotalSeconds))), cancellationToken).ConfigureAwait(false);
                progress?.Report(new PackageProgressUpdate("Verifying", "Checking game package...", 100, null, null, 0));
                if (!NativeMethods.VerifyFileSha256(tempPath, game.PackageSha256))
                    throw new InvalidDataException("The downloaded game package does not match its hash.");
                if (File.Exists(packagePath))
                    File.Delete(packagePath);
                File.Move(tempPath, packagePath);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            // The newly installed version replaces the others of this game; one still in use stays
            // until a later install.
            foreach (var other in Directory.GetDirectories(gameFolder))
            {
                try
                {
                    if (!string.Equals(Path.GetFullPath(other), versionFolder, StringComparison.OrdinalIgnoreCase))
                        Directory.Delete(other, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Logger.Warn("[Package] Old version not removed: " + ex.Message);
                }
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new PackageProgressUpdate("Installing", "Opening game package...", 100, null, null, 0));
        using var opened = JsonDocument.Parse(NativeMethods.DecryptBgpkgFiles(
            packagePath, game.PackageKey, game.PackageSha256, game.PackageEntry ?? "", slug, game.PackageVersion));
        var result = opened.RootElement;
        if (!result.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            File.Delete(packagePath);
            throw new InvalidDataException("The game package could not be opened: " +
                (result.TryGetProperty("error", out var error) ? error.GetString() : "unknown error"));
        }

        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in result.GetProperty("files").EnumerateObject())
            files[file.Name] = Convert.FromBase64String(file.Value.GetString() ?? "");
        if (!files.TryGetValue(LaunchConfigFile, out var configBytes))
            throw new InvalidDataException("The game package has no " + LaunchConfigFile + ".");
        var config = JsonSerializer.Deserialize<LaunchConfig>(configBytes)
            ?? throw new InvalidDataException("The game package's " + LaunchConfigFile + " is empty.");

        // A web game is served from memory; a native program needs its files on disk.
        if (config.Type != "native")
        {
            reportStatus($"[Package] {slug} v{game.PackageVersion} ready");
            return new PreparedGamePackage(config, files, null, slug, game.PackageVersion);
        }

        var root = Path.Combine(versionFolder, "files");
        if (Directory.Exists(root))
            Directory.Delete(root, true);
        using var extracted = JsonDocument.Parse(NativeMethods.ExtractBgpkgToDirectory(
            packagePath, game.PackageKey, game.PackageSha256, game.PackageEntry ?? "", slug, game.PackageVersion, root));
        if (extracted.RootElement.GetProperty("ok").ValueKind != JsonValueKind.True)
            throw new InvalidDataException("The game package could not be extracted.");
        reportStatus($"[Package] {slug} v{game.PackageVersion} ready");
        return new PreparedGamePackage(config, null, root, slug, game.PackageVersion);
    }

    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var name = new string(value.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return name is "" or "." or ".." ? "_" : name;
    }
}

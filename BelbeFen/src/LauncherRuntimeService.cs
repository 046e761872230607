/*
 * Supplies the launcher's game settings and a machine identifier. The constructor reads the game
 * config once from an embedded JSON resource, or falls back to built-in defaults, and Config
 * exposes the result. The API base URL is passed to GamePackageService for package preparation,
 * and the game id names the activation files that ClearLegacyAccessFiles deletes. GetHwid tries
 * the native identifier first, then the registry MachineGuid, and then a GUID kept in a file under
 * StorageDir.
 */
using System.Reflection;
using System.Text.Json;

namespace BelbeFen
{
    internal class LauncherRuntimeService
    {
        /// <summary>
        /// Case-insensitive matching lets the embedded JSON use any casing for GameConfig property
        /// names.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Shared folder for the fallback identifier file and the activation files removed by
        /// ClearLegacyAccessFiles.
        /// </summary>
        private static readonly string StorageDir = Path.Combine(
            LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenneRen");

        private static readonly string FallbackHwidPath = Path.Combine(StorageDir, "fallback_hwid.txt");

        private readonly GameConfig _config;

        public GameConfig Config => _config;

        public LauncherRuntimeService()
        {
            // Loaded once per instance, so Config never changes for the life of the service.
            _config = LoadGameConfig();
        }

        private static GameConfig LoadGameConfig()
        {
            try
            {
                // A missing resource yields a null stream, which skips straight to the defaults
                // below.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelbeFen.game_config.json");
                if (stream is not null)
                {
                    using var reader = new System.IO.StreamReader(stream);
                    var cfg = JsonSerializer.Deserialize<GameConfig>(reader.ReadToEnd(), Json);
                    if (cfg != null) return cfg;
                }
            }
            catch { }

            // Reached when the resource is missing, the JSON fails to parse, or it deserializes to
            // null (a literal "null").
            return new GameConfig(0, "Unknown Game", "http://localhost:8002", "http://127.0.0.1:4322", "dev");
        }

        /// <summary>Installs and opens the game's package (see GamePackageService).</summary>
        public Task<PreparedGamePackage> PrepareGamePackageAsync(
            LauncherStartGameInfo game, IProgress<PackageProgressUpdate> progress, CancellationToken cancellationToken)
            => GamePackageService.EnsureReadyAsync(game, _config.ApiBaseUrl, message => Logger.Info(message), cancellationToken, progress, false);

        /// <summary>
        /// Each source is tried in order, and any exception moves on to the next one, so the method
        /// always returns a non-empty string.
        /// </summary>
        public string GetHwid()
        {
            try
            {
                string hwid = NativeMethods.GetHwid();
                // A blank result or either sentinel string is rejected just like an exception
                // would be.
                if (!IsUnknownHwid(hwid))
                    return hwid;
            }
            catch
            {
            }

            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value becomes null through the ?. operators and goes to the
                // file fallback.
                var machineGuid = key?.GetValue("MachineGuid")?.ToString();
                return string.IsNullOrEmpty(machineGuid)
                    ? GetOrCreateFallbackHwid()
                    : machineGuid;
            }
            catch
            {
                return GetOrCreateFallbackHwid();
            }
        }

        private static bool IsUnknownHwid(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                   || value.Equals("UNKNOWN_HWID", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("UNKNOWN_HWID_ERROR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: if the file holds " 3f2504e0-4f89-11d3-9a0c-0305e82c3301\n", it is trimmed and
        /// parsed, and the method returns "FALLBACK_HWID_3f2504e04f8911d39a0c0305e82c3301".
        /// Unparsable content is overwritten with a new GUID. If writing fails, a fresh unsaved
        /// GUID is returned, so the value differs on each call.
        /// </summary>
        private static string GetOrCreateFallbackHwid()
        {
            try
            {
                Directory.CreateDirectory(StorageDir);
                if (File.Exists(FallbackHwidPath)
                    && Guid.TryParse(File.ReadAllText(FallbackHwidPath).Trim(), out var persisted))
                    return "FALLBACK_HWID_" + persisted.ToString("N");

                var generated = Guid.NewGuid().ToString("N");
                File.WriteAllText(FallbackHwidPath, generated);
                return "FALLBACK_HWID_" + generated;
            }
            catch
            {
                return "FALLBACK_HWID_" + Guid.NewGuid().ToString("N");
            }
        }

        public void ClearLegacyAccessFiles()
        {
            // With the default config (game id 0) these paths are activation_0.bin and
            // activation_0.json.
            TryDelete(Path.Combine(StorageDir, $"activation_{_config.GameId}.bin"));
            TryDelete(Path.Combine(StorageDir, $"activation_{_config.GameId}.json"));
        }

        /// <summary>
        /// Missing files and I/O errors are ignored, so cleanup never throws.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }
    }
}

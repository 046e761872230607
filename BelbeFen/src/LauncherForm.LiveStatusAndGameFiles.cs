/*
 * Shows the live-connection state on a status label and in the monitor log, routes log lines to
 * Logger and the on-screen feed, and reads and writes the active game's configuration files. Calls
 * from background threads are reposted to the UI thread with BeginInvoke before any control is
 * touched. Every file helper first picks the active launch config, falling back to the fallback
 * config. When _activePackageFiles is set, files live in that in-memory map under package path
 * candidates; otherwise they are resolved on disk under the package root or game folder. The
 * default gift mapping is read from a defaults snapshot beside the package when one exists and
 * kept in _activeDefaultGiftMappingJson for later parsing, while gift JSON parsing returns its
 * errors through out strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Concentus;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.Wave;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Returns early once the form or label is disposed, and reposts itself when called off the
        /// UI thread, so transport threads can call it directly. Setting the same state twice does
        /// nothing, so repeated reports neither refresh the room card nor log again.
        /// </summary>
        private void SetLiveConnectionStatus(LiveConnectionState state)
        {
            if (IsDisposed || _lblLiveConnectionStatus == null || _lblLiveConnectionStatus.IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetLiveConnectionStatus(state)));
                return;
            }
            if (_liveConnectionState == state) return;
            _liveConnectionState = state;
            // The new state is stored before the room card refreshes, so the card reads the new
            // state.
            RefreshRoomCard(true);
            // Each state maps to label text and a colour; any state not listed gets the grey idle
            // text.
            var (text, color) = state switch
            {
                LiveConnectionState.Waiting => (L.T("● Waiting for LIVE"), Color.FromArgb(150, 180, 235)),
                LiveConnectionState.Connecting => (L.T("● Connecting to LIVE... (usually takes 10-30 seconds)"), Color.FromArgb(255, 195, 70)),
                LiveConnectionState.Connected => (L.T("● Connected — waiting for live events"), Color.FromArgb(100, 205, 175)),
                LiveConnectionState.LiveReady => (L.T("● Live events received"), Color.FromArgb(75, 215, 135)),
                LiveConnectionState.Reconnecting => (L.T("● Reconnecting to LIVE..."), Color.FromArgb(255, 195, 70)),
                LiveConnectionState.Failed => (L.T("● Connection failed"), Color.FromArgb(255, 100, 105)),
                _ => (L.T("● Live monitor idle"), Color.FromArgb(145, 150, 165))
            };
            _lblLiveConnectionStatus.Text = text;
            _lblLiveConnectionStatus.ForeColor = color;
            // The label animates only in the three in-progress states.
            _lblLiveConnectionStatus.AnimationEnabled = state is LiveConnectionState.Waiting or LiveConnectionState.Connecting or LiveConnectionState.Reconnecting;

            // The log text follows the same states; the default case has no feed line and only
            // records the state in Logger.Info.
            var message = state switch
            {
                LiveConnectionState.Waiting => "[Live] Waiting for @" + _monitorHandle + " to go LIVE.",
                LiveConnectionState.Connecting => "[Live] Connecting to LIVE... (usually takes 10-30 seconds)",
                LiveConnectionState.Connected => "[Live] Connected — waiting for the first live event.",
                LiveConnectionState.LiveReady => "[Live] Live event received — gifts and chat are ready.",
                LiveConnectionState.Reconnecting => "[Live] Reconnecting to LIVE...",
                LiveConnectionState.Failed => "[Live] Connection failed.",
                _ => null
            };
            if (message == null) { Logger.Info($"[Live] status={state}"); return; }
            // alarming is passed as false, so even Failed, though shown in red, goes to
            // Logger.Info rather than Logger.Error.
            LogMessage(message, color: _lblLiveConnectionStatus.ForeColor, alarming: false);
        }

        /// <summary>
        /// Only a real event moves Connected to LiveReady. Simulated events, and events that arrive
        /// in any other state such as Reconnecting, leave the state unchanged.
        /// </summary>
        private void MarkLiveEventReady(bool simulation = false)
        {
            if (!simulation && _liveConnectionState == LiveConnectionState.Connected)
                SetLiveConnectionStatus(LiveConnectionState.LiveReady);
        }

        /// <summary>
        /// Promotes only from Connecting or Reconnecting. A transport report while Waiting, Failed
        /// or LiveReady is ignored, so LiveReady is never knocked back to Connected.
        /// </summary>
        private void MarkTransportConnected()
        {
            if (_liveConnectionState is LiveConnectionState.Connecting or LiveConnectionState.Reconnecting)
                SetLiveConnectionStatus(LiveConnectionState.Connected);
        }

        /// <summary>
        /// Errors are tagged as retryable; both kinds go only to the debug log, never to the feed.
        /// </summary>
        private static void LogLiveTransportDiagnostic(string message, bool isError)
            => Logger.Debug(isError ? message + " [retryable]" : message);

        /// <summary>
        /// Game output that starts with "[ERROR]", in any case, is shown in the feed in the error
        /// colour; any other output goes only to the debug log.
        /// </summary>
        private void LogGameRuntimeMessage(string message)
        {
            if (message.StartsWith("[ERROR]", StringComparison.OrdinalIgnoreCase))
            {
                LogMessage(message, ColorError);
                return;
            }
            Logger.Debug(message);
        }

        /// <summary>
        /// An explicit alarming value decides error versus info. Without one, the error colour or a
        /// case-sensitive "[ERROR]" prefix marks an error. Lines with showInUI false go to debug
        /// whatever their severity.
        /// </summary>
        private void LogMessage(string msg, Color? color = null, bool showInUI = true, bool? alarming = null)
        {
            bool isError = alarming ?? (color == ColorError || msg.StartsWith("[ERROR]"));
            if (!showInUI)
            {
                Logger.Debug(msg);
                return;
            }
            if (isError) Logger.Error(msg);
            else Logger.Info(msg);
            // A shown line also goes to the monitor feed, in its colour, on the UI thread.
            if (_rtbMonitorLog == null || _rtbMonitorLog.IsDisposed || !IsHandleCreated) return;
            // The handle check comes first because BeginInvoke needs a window handle. The queued
            // callback checks disposal again, since the box can be disposed before it runs.
            if (InvokeRequired) BeginInvoke(new Action(() => { if (!_rtbMonitorLog.IsDisposed) AppendLog(msg, color ?? ColorSystem); }));
            else AppendLog(msg, color ?? ColorSystem);
        }

        /// <summary>
        /// Speaks only if the account has TTS and this kind is enabled. Kinds other than Like,
        /// Gift, Follow and Join get an empty label and are dropped. The spoken text is the label
        /// plus detail, trimmed, so an empty detail leaves just the label. The policy gets the
        /// current tick count and may return null, in which case nothing is queued.
        /// </summary>
        private void MaybeSpeakLiveEvent(SpeechEvents kind, string user, string detail = "", string identity = "", int coins = 0)
        {
            if (!AccountHasTts() || !_ttsService.IsEventEnabled(kind)) return;
            var label = kind switch
            {
                SpeechEvents.Like => L.T("Like"), SpeechEvents.Gift => L.T("Gift"), SpeechEvents.Follow => L.T("Follow"),
                SpeechEvents.Join => L.T("Join"), _ => ""
            };
            if (label.Length == 0) return;
            var spoken = _speechPolicy.Prepare(kind, user, identity, (label + " " + detail).Trim(), coins, Environment.TickCount64);
            if (spoken != null) _ttsService.EnqueueEvent(kind, spoken);
        }

        private void MaybeSpeakChat(string user, string content, string identity = "")
        {
            if (!AccountHasTts() || !_ttsService.IsEventEnabled(SpeechEvents.Chat) || string.IsNullOrWhiteSpace(content)) return;
            // A blank user name is passed to the policy as "viewer", and chat always counts zero
            // coins.
            var speechUser = string.IsNullOrWhiteSpace(user) ? "viewer" : user.Trim();
            var spoken = _speechPolicy.Prepare(SpeechEvents.Chat, speechUser, identity, content, 0, Environment.TickCount64);
            if (spoken != null) _ttsService.EnqueueEvent(SpeechEvents.Chat, spoken);
        }
        
        /// <summary>
        /// ReadOnly is lifted only for the Clear call and is restored in finally, even if Clear
        /// throws.
        /// </summary>
        private void ClearMonitorLog()
        {
            if (_rtbMonitorLog == null || _rtbMonitorLog.IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ClearMonitorLog));
                return;
            }
            _rtbMonitorLog.ReadOnly = false;
            try { _rtbMonitorLog.Clear(); }
            finally { _rtbMonitorLog.ReadOnly = true; }
        }
        
        /// <summary>
        /// Each line is stamped with local time as HH:mm:ss. A zero-length selection at the end
        /// makes SelectionColor apply only to the appended text.
        /// </summary>
        private void AppendLog(string msg, Color color)
        {
            string logLine = $"[{DateTime.Now:HH:mm:ss}] {msg}\n";
            _rtbMonitorLog.SelectionStart = _rtbMonitorLog.TextLength;
            _rtbMonitorLog.SelectionLength = 0;
            _rtbMonitorLog.SelectionColor = color;
            _rtbMonitorLog.AppendText(logLine);
            _rtbMonitorLog.SelectionStart = _rtbMonitorLog.TextLength;
            _rtbMonitorLog.ScrollToCaret();

            if (_rtbMonitorLog.Lines.Length > 500)
            {
                int index = _rtbMonitorLog.GetFirstCharIndexFromLine(200);
                if (index > 0)
                {
                    _rtbMonitorLog.ReadOnly = false;
                    try
                    {
                        _rtbMonitorLog.SelectionStart = 0;
                        _rtbMonitorLog.SelectionLength = index;
                        _rtbMonitorLog.SelectedText = "";
                    }
                    finally { _rtbMonitorLog.ReadOnly = true; }
                    _rtbMonitorLog.SelectionStart = _rtbMonitorLog.TextLength;
                    _rtbMonitorLog.SelectionLength = 0;
                    _rtbMonitorLog.ScrollToCaret();
                }
            }
        }

        /// <summary>
        /// Inflates the whole payload in memory; malformed GZip data throws from the stream rather
        /// than returning anything.
        /// </summary>
        private static byte[] DecompressGZip(byte[] data)
        {
            using var ms = new MemoryStream(data);
            using var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress);
            using var output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }

        /// <summary>
        /// The schema id is looked up again on every read of this property.
        /// </summary>
        private static string CurrentGiftMappingSchemaId => LauncherCacheSchemaService.SchemaId("gift_mapping_document");

        /// <summary>
        /// Uses the trimmed label when it is set, otherwise the effect Id as is; a null effect
        /// gives "".
        /// </summary>
        private static string DefaultEffectLabel(GiftEffectDef? effect)
        {
            if (effect == null) return "";
            return string.IsNullOrWhiteSpace(effect.Label) ? effect.Id : effect.Label.Trim();
        }

        /// <summary>
        /// A custom label applies only if the map exists, the effect Id is not blank, an entry is
        /// found and its value is not blank; anything else falls back to the default label.
        /// </summary>
        private static string EffectLabel(IReadOnlyDictionary<string, string>? effectLabelOverrides, GiftEffectDef? effect)
        {
            if (effect == null) return "";
            return effectLabelOverrides != null
                && !string.IsNullOrWhiteSpace(effect.Id)
                && effectLabelOverrides.TryGetValue(effect.Id, out var custom)
                && !string.IsNullOrWhiteSpace(custom)
                ? custom.Trim()
                : DefaultEffectLabel(effect);
        }

        private static string QuantityEffectLabel(
            IReadOnlyDictionary<string, string>? overrides,
            GiftEffectDef effect,
            GiftPresetRule rule)
        {
            var label = EffectLabel(overrides, effect);
            // hasOverride is worked out on its own so the quantity display can tell a custom label
            // from a default one. An effect with no Quantity returns the plain label.
            var hasOverride = overrides != null
                && overrides.TryGetValue(effect.Id, out var custom)
                && !string.IsNullOrWhiteSpace(custom);
            return effect.Quantity?.DisplayLabel(label, rule.EffectQuantity, hasOverride) ?? label;
        }

        /// <summary>
        /// Drops entries with a blank key or value, trims both, and makes keys case-insensitive.
        /// Two keys that differ only by case or outer spaces make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> NormalizeEffectLabelOverrides(Dictionary<string, string>? effectLabelOverrides)
        {
            if (effectLabelOverrides == null || effectLabelOverrides.Count == 0)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            return effectLabelOverrides
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                .ToDictionary(kv => kv.Key.Trim(), kv => kv.Value.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Saved values replace defaults key by key. For example, default {fire: "Fire"} and saved
        /// {FIRE: "Blaze"} give {fire: "Blaze"}, because setting an existing key keeps the key's
        /// first spelling.
        /// </summary>
        private static Dictionary<string, string> MergeEffectLabelOverrides(
            Dictionary<string, string>? defaultOverrides,
            Dictionary<string, string>? savedOverrides)
        {
            var merged = NormalizeEffectLabelOverrides(defaultOverrides);
            foreach (var kv in NormalizeEffectLabelOverrides(savedOverrides))
                merged[kv.Key] = kv.Value;
            return merged;
        }

        /// <summary>
        /// The schema id is part of the file name, so a schema change reads a different cache file.
        /// </summary>
        private static string GiftCatalogCachePath()
            => Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRen",
                "gift_catalog_" + LauncherCacheSchemaService.SchemaId("gift_catalog") + ".json");

        private static string BundledGiftCatalogPath()
            => Path.Combine(AppContext.BaseDirectory, "data", "gifts.json");

        /// <summary>
        /// Returns null when there is no config. An in-memory package is copied out to a folder
        /// first. Otherwise the root is the package root or "game" next to the executable. A native
        /// game uses its working directory, else its exe's folder, else null; any other type uses
        /// WebFolder under the root.
        /// </summary>
        private string GetGameFolder()
        {
            var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            if (cfg == null) return null;
            if (_activePackageFiles != null)
                return MaterializePackageConfigFolder(cfg);

            var root = _activePackageRoot ?? Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "game");
            if (cfg.Type == "native")
            {
                if (!string.IsNullOrEmpty(cfg.NativeWorkingDir))
                    return Path.GetFullPath(Path.Combine(root, cfg.NativeWorkingDir));
                if (!string.IsNullOrEmpty(cfg.NativeExe))
                    return Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, cfg.NativeExe)));
                return null;
            }
            return Path.GetFullPath(Path.Combine(root, cfg.WebFolder));
        }

        /// <summary>
        /// Copies only the two gift config files out of the in-memory map into a per-user folder
        /// named by schema id. For each file the first candidate path found in the map wins; a file
        /// with no match is simply not written.
        /// </summary>
        private string MaterializePackageConfigFolder(LaunchConfig cfg)
        {
            if (_activePackageFiles == null) return null;
            var folder = Path.Combine(
                LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DrameVik",
                "Launcher",
                "active_game_config",
                LauncherCacheSchemaService.SchemaId("active_game_config"));
            Directory.CreateDirectory(folder);

            foreach (var requiredFile in new[] { "gift_effects.json", "gift_effect_mapping.json" })
            {
                foreach (var candidate in GetPackagePathCandidates(cfg, NormalizeGamePackagePath(requiredFile)))
                {
                    if (!_activePackageFiles.TryGetValue(candidate, out var bytes)) continue;
                    File.WriteAllBytes(Path.Combine(folder, requiredFile), bytes);
                    break;
                }
            }
            return folder;
        }

        /// <summary>
        /// In memory, the first candidate key present is decoded as UTF-8. On disk,
        /// GameConfigFileResolver looks in the game folder and package root. On false, text stays
        /// empty.
        /// </summary>
        private bool TryReadGameTextFile(string fileName, out string text)
        {
            text = string.Empty;
            var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            if (cfg == null) return false;
            var normalized = NormalizeGamePackagePath(fileName);
            if (_activePackageFiles != null)
            {
                foreach (var candidate in GetPackagePathCandidates(cfg, normalized))
                {
                    if (!_activePackageFiles.TryGetValue(candidate, out var bytes)) continue;
                    text = Encoding.UTF8.GetString(bytes);
                    return true;
                }
                return false;
            }
            var path = GameConfigFileResolver.FindExisting(
                GetGameFolder(),
                _activePackageRoot,
                fileName,
                GetPackagePathCandidates(cfg, normalized));
            if (path == null) return false;
            text = File.ReadAllText(path, Encoding.UTF8);
            return true;
        }

        private bool TryReadPackageDefaultGameTextFile(string fileName, out string text)
        {
            text = string.Empty;
            // Default snapshots exist only for an extracted package on disk, so an in-memory
            // package or a missing root returns false.
            if (_activePackageFiles != null || string.IsNullOrWhiteSpace(_activePackageRoot)) return false;
            var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            if (cfg == null) return false;

            var root = Path.GetFullPath(_activePackageRoot);
            // A trailing separator is added so the prefix test below cannot match a sibling
            // folder; root C:\g must not match C:\games\x.
            if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
                root += Path.DirectorySeparatorChar;

            var gameFolder = GetGameFolder();
            if (!string.IsNullOrWhiteSpace(gameFolder))
            {
                var activePath = Path.GetFullPath(Path.Combine(gameFolder, fileName));
                // Only files inside the package root have a mirror path under .dramevik-defaults.
                if (activePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // The file's path relative to the package root is repeated inside the snapshot
                    // folder.
                    var relativeToGame = Path.GetRelativePath(_activePackageRoot, activePath);
                    var snapshotPath = Path.Combine(_activePackageRoot, ".dramevik-defaults", relativeToGame);
                    if (File.Exists(snapshotPath))
                    {
                        text = File.ReadAllText(snapshotPath, Encoding.UTF8);
                        return true;
                    }
                }
            }

            // Falls back to trying each package path candidate inside the snapshot folder, turning
            // '/' into the platform separator.
            var normalized = NormalizeGamePackagePath(fileName);
            foreach (var candidate in GetPackagePathCandidates(cfg, normalized))
            {
                var snapshotPath = Path.Combine(_activePackageRoot, ".dramevik-defaults", candidate.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(snapshotPath)) continue;
                text = File.ReadAllText(snapshotPath, Encoding.UTF8);
                return true;
            }

            return false;
        }

        private bool TryReadDefaultGiftMappingTextFile(out string text)
        {
            // The package's default snapshot comes first; the current game file, which may hold
            // saved edits, is the fallback.
            if (TryReadPackageDefaultGameTextFile("gift_effect_mapping.json", out text))
                return true;

            return TryReadGameTextFile("gift_effect_mapping.json", out text);
        }

        private void CaptureActiveDefaultGiftMapping()
        {
            // Cleared first so a failed read does not leave the previous game's mapping in place.
            _activeDefaultGiftMappingJson = string.Empty;
            if (TryReadDefaultGiftMappingTextFile(out var text))
                _activeDefaultGiftMappingJson = text;
        }

        private bool TryReadActiveDefaultGiftMappingDocument(out GiftMappingFile mapping, out string error)
        {
            mapping = new GiftMappingFile();
            error = string.Empty;
            // Returns false with an empty error when nothing was captured, so callers can tell "no
            // default" from a parse failure, which sets error.
            if (string.IsNullOrWhiteSpace(_activeDefaultGiftMappingJson))
                return false;

            if (!TryDeserializeGiftJson<GiftMappingFile>(
                    _activeDefaultGiftMappingJson,
                    "gift_effect_mapping.json",
                    out var parsed,
                    out error))
                return false;

            mapping = NormalizeGiftMappingDocument(parsed);
            return true;
        }

        /// <summary>
        /// An in-memory write needs the map to be a mutable IDictionary. It reuses a candidate key
        /// already present, else adds the first candidate; First throws if there are none. On disk,
        /// the mapping file goes through GiftMappingStorage.Save and other files are written as
        /// UTF-8 without creating folders.
        /// </summary>
        private bool TryWriteGameTextFile(string fileName, string text)
        {
            var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            if (cfg == null) return false;
            var normalized = NormalizeGamePackagePath(fileName);
            if (_activePackageFiles != null)
            {
                if (_activePackageFiles is not IDictionary<string, byte[]> writableFiles) return false;
                var key = GetPackagePathCandidates(cfg, normalized).FirstOrDefault(writableFiles.ContainsKey)
                    ?? GetPackagePathCandidates(cfg, normalized).First();
                writableFiles[key] = Encoding.UTF8.GetBytes(text);
                return true;
            }
            var dir = GetGameFolder();
            if (dir == null) return false;
            var path = Path.Combine(dir, fileName);
            if (string.Equals(fileName, "gift_effect_mapping.json", StringComparison.OrdinalIgnoreCase))
                GiftMappingStorage.Save(path, text);
            else
                File.WriteAllText(path, text, Encoding.UTF8);
            return true;
        }
        /// <summary>
        /// Picks the key as TryWriteGameTextFile does. On disk, '/' is converted and parent folders
        /// are created before the write.
        /// </summary>
        private bool WriteGameBinaryFile(string fileName, byte[] bytes)
        {
            var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            if (cfg == null) return false;
            var normalized = NormalizeGamePackagePath(fileName);
            if (_activePackageFiles != null)
            {
                if (_activePackageFiles is not IDictionary<string, byte[]> writableFiles) return false;
                var candidates = GetPackagePathCandidates(cfg, normalized);
                var key = candidates.FirstOrDefault(writableFiles.ContainsKey) ?? candidates.First();
                writableFiles[key] = bytes;
                return true;
            }
            var dir = GetGameFolder();
            if (dir == null) return false;
            var path = Path.Combine(dir, fileName.Replace('/', Path.DirectorySeparatorChar));
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
            File.WriteAllBytes(path, bytes);
            return true;
        }

        private static string GetLocalGameSourceInfoPath()
            => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "local_game_source.json");

        /// <summary>
        /// Reads the info file beside the executable, preferring EffectDir over SourceGameDir. The
        /// folder must exist and hold gift_effects.json. The returned mapping path need not exist
        /// yet, and any exception becomes the error text.
        /// </summary>
        private bool TryGetLocalDefaultMappingPath(out string mapPath, out string error)
        {
            mapPath = "";
            error = "";
            try
            {
                var infoPath = GetLocalGameSourceInfoPath();
                if (!File.Exists(infoPath))
                {
                    error = "local_game_source.json was not found. Start this test launcher with Switch-LocalUnityGame.cmd first.";
                    return false;
                }

                var info = JsonSerializer.Deserialize<LocalGameSourceInfo>(File.ReadAllText(infoPath, Encoding.UTF8), _giftJson);
                var source = info?.EffectDir?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(source)) source = info?.SourceGameDir?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(source))
                {
                    error = "local_game_source.json does not contain an effect_dir.";
                    return false;
                }

                source = Path.GetFullPath(source);
                if (!Directory.Exists(source))
                {
                    error = "Source effect folder was not found: " + source;
                    return false;
                }

                if (!File.Exists(Path.Combine(source, "gift_effects.json")))
                {
                    error = "gift_effects.json was not found in source effect folder: " + source;
                    return false;
                }

                mapPath = Path.Combine(source, "gift_effect_mapping.json");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Mirrors the path logic of TryReadPackageDefaultGameTextFile but returns the snapshot
        /// path without checking that it exists, so it can serve as a save target. The fallback
        /// uses the first candidate, or the normalised name when there are none.
        /// </summary>
        private bool TryGetActivePackageDefaultMappingPath(out string mapPath, out string error)
        {
            mapPath = "";
            error = "";
            try
            {
                if (_activePackageFiles != null || string.IsNullOrWhiteSpace(_activePackageRoot))
                {
                    error = "No extracted package default snapshot is active for this game.";
                    return false;
                }

                var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
                if (cfg == null)
                {
                    error = "No active launch config is available.";
                    return false;
                }

                var root = Path.GetFullPath(_activePackageRoot);
                if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
                    root += Path.DirectorySeparatorChar;

                var gameFolder = GetGameFolder();
                if (!string.IsNullOrWhiteSpace(gameFolder))
                {
                    var activePath = Path.GetFullPath(Path.Combine(gameFolder, "gift_effect_mapping.json"));
                    if (activePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        var relativeToGame = Path.GetRelativePath(_activePackageRoot, activePath);
                        mapPath = Path.Combine(_activePackageRoot, ".dramevik-defaults", relativeToGame);
                        return true;
                    }
                }

                var normalized = NormalizeGamePackagePath("gift_effect_mapping.json");
                var relative = GetPackagePathCandidates(cfg, normalized).FirstOrDefault() ?? normalized;
                mapPath = Path.Combine(_activePackageRoot, ".dramevik-defaults", relative.Replace('/', Path.DirectorySeparatorChar));
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The local source folder wins and sets isSourceFile. If both lookups fail, the two error
        /// texts are joined.
        /// </summary>
        private bool TryGetDefaultMappingSaveTarget(out string mapPath, out string error, out bool isSourceFile)
        {
            if (TryGetLocalDefaultMappingPath(out mapPath, out error))
            {
                isSourceFile = true;
                return true;
            }

            var sourceError = error;
            if (TryGetActivePackageDefaultMappingPath(out mapPath, out error))
            {
                isSourceFile = false;
                return true;
            }

            isSourceFile = false;
            error = sourceError + "\n\nAlso could not resolve current package default snapshot: " + error;
            return false;
        }

        /// <summary>
        /// A failed delete is only logged as a warning; the caller carries on.
        /// </summary>
        private void DeletePersistedGiftMappingOverrideIfExists()
        {
            try
            {
                var path = GetGiftMappingOverridePath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Warn("[Presets] Could not delete local mapping override: " + ex.Message);
            }
        }

        /// <summary>
        /// The file is chosen per account and per game: the slug, else WebFolder, else "game_" plus
        /// a positive GameId, else the game name. For example, GameId 42 gives "game_42.json".
        /// </summary>
        private string GetGiftMappingOverridePath()
        {
            var config = _activeGameSlug;
            if (string.IsNullOrWhiteSpace(config)) config = _activeLaunchCfg?.WebFolder;
            if (string.IsNullOrWhiteSpace(config))
                config = _runtimeService.Config.GameId > 0 ? "game_" + _runtimeService.Config.GameId.ToString(CultureInfo.InvariantCulture) : _runtimeService.Config.GameName;
            var accountKey = GetActiveAccountKey();
            var fileName = MakeSafeFileName(config) + ".json";
            return Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRen", "gift_mappings", accountKey, fileName);
        }

        private static bool ContainsNullByte(string text)
            => text.IndexOf('\0') >= 0;

        private static string NullByteJsonMessage(string sourceName)
        {
            return sourceName switch
            {
                "saved gift mapping override" => "saved gift mapping override contains NUL bytes",
                "gift_effect_mapping.json" => "gift_effect_mapping.json contains NUL bytes",
                "gift_effects.json" => "gift_effects.json contains NUL bytes",
                _ => $"{sourceName} contains NUL bytes"
            };
        }

        /// <summary>
        /// Rejects NUL characters before parsing. A JSON null result counts as an error. Only
        /// JsonException is caught; any other exception reaches the caller.
        /// </summary>
        private static bool TryDeserializeGiftJson<T>(string json, string sourceName, out T value, out string error) where T : class
        {
            value = null;
            error = string.Empty;
            if (ContainsNullByte(json))
            {
                error = NullByteJsonMessage(sourceName) + " (0x00); the cached JSON is corrupt.";
                return false;
            }
            try
            {
                var parsed = JsonSerializer.Deserialize<T>(json, _giftJson);
                if (parsed == null)
                {
                    error = sourceName + " is empty or invalid JSON.";
                    return false;
                }
                value = parsed;
                return true;
            }
            catch (JsonException ex)
            {
                error = sourceName + " parse failed: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Renames the file with a UTC timestamp suffix, overwriting a quarantine from the same
        /// second. A missing file is a no-op, and failures are only logged as warnings.
        /// </summary>
        private void QuarantinePersistedGiftMappingOverride(string reason)
        {
            try
            {
                var path = GetGiftMappingOverridePath();
                if (!File.Exists(path)) return;
                var suffix = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                var corrupt = path + ".corrupt-" + suffix;
                File.Move(path, corrupt, overwrite: true);
                LogMessage("[Map] Corrupt saved gift mapping override quarantined: " + reason, color: ColorError);
            }
            catch (Exception ex)
            {
                Logger.Warn("[Map] Could not quarantine corrupt gift mapping override: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the active slug first, then the selected game's slug, both made file-safe, and
        /// otherwise returns GetActiveGameKey unchanged.
        /// </summary>
        private string GetActiveGameCloudSlug()
        {
            if (!string.IsNullOrWhiteSpace(_activeGameSlug))
                return MakeSafeFileName(_activeGameSlug);
            if (!string.IsNullOrWhiteSpace(_selectedGame?.Slug))
                return MakeSafeFileName(_selectedGame.Slug);
            return GetActiveGameKey();
        }

        /// <summary>
        /// Cloud gift mapping is available to any signed-in account.
        /// </summary>
        private bool AccountHasCloudGiftMapping() => HasSignedInAccount();

        private static string NormalizePresetText(string value)
            => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

        /// <summary>
        /// Null or blank values give ""; anything else is trimmed and lower-cased with invariant
        /// rules, for comparison.
        /// </summary>
        private static string NormalizePresetComparableText(string value)
            => NormalizePresetText(value).ToLowerInvariant();
    }
}

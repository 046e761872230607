/*
 * Manages three groups of launcher data, all keyed to the active account and game through the
 * shared config store. It cleans up the gift catalog, and handles per-game audio slots: override
 * files, volumes, a manifest copied into the game, and generated WAV previews used when no
 * override exists. It plays those slots through _localTriggerAudioService, keeping looping plays
 * in _launcherGameAudioAliases, which every reader and writer reaches only under
 * _launcherGameAudioGate. It also holds the gift overlay token and filter settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BelbeFen
{
    public partial class LauncherForm
    {
        /// <summary>
        /// Merges entries whose trimmed names match ignoring case, keeping one per group. It drops
        /// entries with blank names and sorts the result by price, then by name. The kept entry is
        /// changed in place: its name is trimmed, and a blank Image is filled from SrcUrl.
        /// </summary>
        private static List<GiftCatalogItem> NormalizeGiftCatalog(IEnumerable<GiftCatalogItem> gifts)
        {
            return gifts
                .Where(g => !string.IsNullOrWhiteSpace(g.Name))
                .GroupBy(g => g.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Coins of zero or less sort as int.MaxValue, so a priced entry wins over an
                    // unpriced one. For " Rose" at 0 coins and "rose" at 5 coins, the 5-coin entry
                    // is kept.
                    var cheapest = g
                        .OrderBy(x => x.Coins <= 0 ? int.MaxValue : x.Coins)
                        .First();

                    cheapest.Name = cheapest.Name.Trim();
                    if (string.IsNullOrWhiteSpace(cheapest.Image))
                        cheapest.Image = cheapest.SrcUrl;

                    return cheapest;
                })
                .OrderBy(g => g.Coins <= 0 ? int.MaxValue : g.Coins)
                .ThenBy(g => g.Name)
                .ToList();
        }

        private static List<GiftCatalogItem> TryLoadGiftCatalogForPresetOrdering()
        {
            // The cache path is tried before the bundled file.
            var paths = new[] { GiftCatalogCachePath(), BundledGiftCatalogPath() };

            foreach (var path in paths)
            {
                try
                {
                    if (!File.Exists(path))
                        continue;

                    var list = JsonSerializer.Deserialize<List<GiftCatalogItem>>(
                        File.ReadAllText(path, Encoding.UTF8),
                        _giftJson);

                    // A null or empty list counts as a miss, so an empty cache falls through to
                    // the bundled file.
                    if (list is not null && list.Count > 0)
                        return NormalizeGiftCatalog(list);
                }
                catch
                {
                }
            }

            // Reached when both files are missing, empty or unreadable; read and parse errors are
            // swallowed above.
            return new List<GiftCatalogItem>();
        }

        /// <summary>
        /// Keys embed the account and game keys, so each account and game pair keeps its own audio
        /// settings.
        /// </summary>
        private string GameAudioConfigKey(string name) => $"game_audio_{GetActiveAccountKey()}_{GetActiveGameKey()}_{name}";
        private string GameAudioSlotConfigKey(string slot) => GameAudioConfigKey("slot_" + MakeSafeFileName(slot));
        private string GameAudioSlotVolumeConfigKey(string slot) => GameAudioConfigKey("slot_volume_" + MakeSafeFileName(slot));

        private string GameAudioOverrideRoot()
        {
            return Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "audio_overrides", GetActiveGameKey());
        }

        private string GameAudioDefaultPreviewRoot()
        {
            return Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "audio_default_previews", GetActiveGameKey());
        }

        private IReadOnlyList<GameAudioSlotDefinition> GameAudioSlotDefinitionsForCurrentGame()
        {
            var slug = GetActiveGameCloudSlug().Trim().ToLowerInvariant();
            // Each known slug maps to 8 or 9 slots, exactly one of them "bgm" of kind "music". Any
            // other slug gives an empty list, which disables applying overrides and playing slots.
            return slug switch
            {
                "boy-vs-girl" or "rival-push-arena" => new[]
                {
                    new GameAudioSlotDefinition("bgm", "BGM", "music"),
                    new GameAudioSlotDefinition("push_small", "Push Small", "sfx"),
                    new GameAudioSlotDefinition("push_medium", "Push Medium", "sfx"),
                    new GameAudioSlotDefinition("push_big", "Push Big", "sfx"),
                    new GameAudioSlotDefinition("impact", "Impact", "sfx"),
                    new GameAudioSlotDefinition("score_left", "Score Left", "sfx"),
                    new GameAudioSlotDefinition("score_right", "Score Right", "sfx"),
                    new GameAudioSlotDefinition("win_round", "Win Round", "sfx"),
                },
                "goal-rush" => new[]
                {
                    new GameAudioSlotDefinition("bgm", "BGM", "music"),
                    new GameAudioSlotDefinition("runner_step", "Runner Step", "sfx"),
                    new GameAudioSlotDefinition("boost_small", "Boost Small", "sfx"),
                    new GameAudioSlotDefinition("boost_medium", "Boost Medium", "sfx"),
                    new GameAudioSlotDefinition("boost_big", "Boost Big", "sfx"),
                    new GameAudioSlotDefinition("goal", "Goal", "sfx"),
                    new GameAudioSlotDefinition("rank_up", "Rank Up", "sfx"),
                    new GameAudioSlotDefinition("match_start", "Match Start", "sfx"),
                },
                "world-cup-tug-2026" or "world-cup-tug" => new[]
                {
                    new GameAudioSlotDefinition("bgm", "BGM", "music"),
                    new GameAudioSlotDefinition("tug_small", "Tug Small", "sfx"),
                    new GameAudioSlotDefinition("tug_medium", "Tug Medium", "sfx"),
                    new GameAudioSlotDefinition("tug_big", "Tug Big", "sfx"),
                    new GameAudioSlotDefinition("crowd_small", "Crowd Small", "sfx"),
                    new GameAudioSlotDefinition("crowd_big", "Crowd Big", "sfx"),
                    new GameAudioSlotDefinition("score", "Score", "sfx"),
                    new GameAudioSlotDefinition("whistle", "Whistle", "sfx"),
                    new GameAudioSlotDefinition("win_round", "Win Round", "sfx"),
                },
                _ => Array.Empty<GameAudioSlotDefinition>(),
            };
        }

        private string GameAudioSlotPreviewPath(GameAudioSlotDefinition slot, GameAudioSlotOverride? current)
        {
            // An override wins; its stored path is returned without checking that the file exists.
            return current is not null
                ? GameAudioSlotStoredPath(current)
                : BuildGameAudioDefaultPreviewFile(slot);
        }

        private string BuildGameAudioDefaultPreviewFile(GameAudioSlotDefinition slot)
        {
            var slug = GetActiveGameCloudSlug().Trim().ToLowerInvariant();
            // The name holds the slug, slot id, kind and a fixed suffix, so each slot's preview is
            // built once and reused on later calls.
            var fileName = MakeSafeFileName($"{slug}_{slot.Id}_{slot.Kind}_default_preview_v1") + ".wav";
            var folder = GameAudioDefaultPreviewRoot();
            var destPath = Path.Combine(folder, fileName);

            // A file that already exists is returned as is and never rebuilt.
            if (File.Exists(destPath))
                return destPath;

            Directory.CreateDirectory(folder);

            const int sampleRate = 44_100;
            // Music previews last 3.2 seconds and effects last 1.15 seconds, at 44,100 samples per
            // second; Math.Max keeps at least one sample.
            var seconds = string.Equals(slot.Kind, "music", StringComparison.OrdinalIgnoreCase) ? 3.2 : 1.15;
            var samples = new float[Math.Max(1, (int)(sampleRate * seconds))];
            var theme = GameAudioPreviewTheme(slug);

            if (string.Equals(slot.Kind, "music", StringComparison.OrdinalIgnoreCase))
                RenderGameAudioMusicPreview(samples, sampleRate, theme);
            else
                RenderGameAudioSfxPreview(samples, sampleRate, slot.Id, theme);

            // The WAV is written to a temp file and then moved into place. This way a write that
            // fails midway never leaves a partial file at destPath, which the existence check
            // above would otherwise reuse.
            var tempPath = destPath + ".tmp";
            WritePcm16Wav(tempPath, samples, sampleRate);
            File.Move(tempPath, destPath, overwrite: true);
            return destPath;
        }

        private static (double StepMs, double[] Bass, double[] Lead, double Sting) GameAudioPreviewTheme(string slug)
        {
            // Each theme gives a step length in milliseconds, a bass cycle, a lead cycle and a
            // single sting frequency. "boy-vs-girl" and unknown slugs get the last theme.
            return slug switch
            {
                "goal-rush" => (
                    StepMs: 132,
                    Bass: new[] { 65.41, 82.41, 98.00, 110.00 },
                    Lead: new[] { 261.63, 329.63, 392.00, 523.25, 392.00, 329.63 },
                    Sting: 988),
                "world-cup-tug-2026" or "world-cup-tug" => (
                    StepMs: 150,
                    Bass: new[] { 73.42, 98.00, 123.47, 98.00 },
                    Lead: new[] { 293.66, 349.23, 392.00, 493.88, 392.00, 349.23 },
                    Sting: 880),
                _ => (
                    StepMs: 145,
                    Bass: new[] { 82.41, 98.00, 110.00, 98.00 },
                    Lead: new[] { 329.63, 392.00, 440.00, 523.25, 440.00, 392.00 },
                    Sting: 740),
            };
        }

        private static void RenderGameAudioMusicPreview(float[] samples, int sampleRate, (double StepMs, double[] Bass, double[] Lead, double Sting) theme)
        {
            // Steps cover the whole buffer, rounding up. For the 145 ms theme and 3.2 seconds:
            // 141,120 / 6,394.5 ≈ 22.07, so 23 steps.
            var stepSeconds = theme.StepMs / 1000.0;
            var steps = Math.Max(1, (int)Math.Ceiling(samples.Length / (sampleRate * stepSeconds)));

            for (var step = 0; step < steps; step++)
            {
                // Steps repeat in bars of 16; the checks below pick which layers sound on each
                // position.
                var slot = step % 16;
                var at = step * stepSeconds;
                if (slot is 0 or 8)
                    AddTone(samples, sampleRate, at, 0.18, 112, 0.42, "sine", pitchEnd: 44);

                if (slot is 4 or 12)
                    AddNoise(samples, sampleRate, at, 0.08, 0.075, unchecked(step * 37 + 11));

                if (slot % 2 == 0)
                    AddNoise(samples, sampleRate, at, 0.035, 0.035, unchecked(step * 53 + 7));

                if (slot % 4 == 0)
                    AddTone(samples, sampleRate, at, 0.18, theme.Bass[(step / 4) % theme.Bass.Length], 0.13, "saw");

                if (slot is 2 or 6 or 10 or 14)
                    AddTone(samples, sampleRate, at, 0.09, theme.Lead[(step / 2) % theme.Lead.Length], 0.08, "square");
            }
        }

        private static void RenderGameAudioSfxPreview(float[] samples, int sampleRate, string slotId, (double StepMs, double[] Bass, double[] Lead, double Sting) theme)
        {
            var key = slotId.Trim().ToLowerInvariant();
            // Intensity is picked from substrings of the slot id: "push_big" gives 3, "score_left"
            // gives 2, "push_small" and "impact" give 1.
            var intensity = key.Contains("big") || key.Contains("win") || key.Contains("goal") ? 3
                : key.Contains("medium") || key.Contains("score") || key.Contains("rank") || key.Contains("whistle") ? 2
                : 1;

            // Branches are tested in order, and each returns. Ids containing "step" get four short
            // noise bursts 0.18 seconds apart.
            if (key.Contains("step"))
            {
                for (var i = 0; i < 4; i++)
                    AddNoise(samples, sampleRate, 0.08 + i * 0.18, 0.06, 0.09, 100 + i);
                return;
            }

            if (key.Contains("whistle"))
            {
                // Two sine sweeps: one rising from 1400 to 1800 Hz, then one falling to 1250 Hz.
                AddTone(samples, sampleRate, 0.06, 0.34, 1400, 0.24, "sine", pitchEnd: 1800);
                AddTone(samples, sampleRate, 0.36, 0.18, 1800, 0.18, "sine", pitchEnd: 1250);
                return;
            }

            // Also catches "win_round" and "goal". Both get a four-tone rising run 0.085 seconds
            // apart plus a noise layer seeded by intensity.
            if (key.Contains("score") || key.Contains("goal") || key.Contains("win"))
            {
                double[] fanfare = { 523.25, 659.25, 783.99, 1046.50 };
                for (var i = 0; i < fanfare.Length; i++)
                    AddTone(samples, sampleRate, 0.07 + i * 0.085, 0.16, fanfare[i], 0.21, "triangle");
                AddNoise(samples, sampleRate, 0.14, 0.18, 0.1, 600 + intensity);
                return;
            }

            // Any other id gets layers that scale with intensity. At intensity 3 the saw is at 236
            // Hz, lasts 0.22 s and has volume 0.34; at intensity 1 it is at 152 Hz. Only intensity
            // 3 adds the theme's sting.
            AddTone(samples, sampleRate, 0.06, 0.13 + intensity * 0.03, 110 + intensity * 42, 0.16 + intensity * 0.06, "saw");
            AddNoise(samples, sampleRate, 0.06, 0.07 + intensity * 0.025, 0.08 + intensity * 0.025, 300 + intensity);
            AddTone(samples, sampleRate, 0.12, 0.09, 420 + intensity * 145, 0.08 + intensity * 0.035, "triangle");
            if (intensity >= 3)
                AddTone(samples, sampleRate, 0.2, 0.14, theme.Sting, 0.12, "square");
        }

        private static void AddTone(
            float[] samples,
            int sampleRate,
            double startSeconds,
            double durationSeconds,
            double frequency,
            double volume,
            string wave,
            double? pitchEnd = null)
        {
            // The start is clamped to zero and the end to the buffer length, so a tone that runs
            // past the buffer is cut short. A tone starting after the end writes nothing.
            var start = Math.Max(0, (int)(startSeconds * sampleRate));
            var length = Math.Max(1, (int)(durationSeconds * sampleRate));
            var end = Math.Min(samples.Length, start + length);

            for (var i = start; i < end; i++)
            {
                var localT = (i - start) / (double)sampleRate;
                var progress = Math.Clamp(localT / durationSeconds, 0.0, 1.0);
                // With pitchEnd set, the frequency glides exponentially: it equals frequency at
                // progress 0 and targetHz at progress 1.
                var frequencyNow = pitchEnd is { } targetHz
                    ? frequency * Math.Pow(targetHz / frequency, progress)
                    : frequency;
                var phase = localT * frequencyNow;
                // Square is the sign of the sine. Saw is the distance from the nearest whole
                // cycle, scaled to [-1, 1). Triangle folds the saw. Any other name gives a sine.
                var sample = wave switch
                {
                    "square" => Math.Sin(2.0 * Math.PI * phase) >= 0.0 ? 1.0 : -1.0,
                    "saw" => 2.0 * (phase - Math.Floor(phase + 0.5)),
                    "triangle" => 2.0 * Math.Abs(2.0 * (phase - Math.Floor(phase + 0.5))) - 1.0,
                    _ => Math.Sin(2.0 * Math.PI * phase),
                };
                // The fade reaches zero at the end of the tone.
                var release = Math.Pow(1.0 - progress, 1.7);
                // Tones are added onto what is already in the buffer, and the result is clamped,
                // so overlapping layers mix and then saturate.
                samples[i] = ClampAudioSample(samples[i] + (float)(sample * volume * release));
            }
        }

        private static void AddNoise(float[] samples, int sampleRate, double startSeconds, double durationSeconds, double volume, int seed)
        {
            var start = Math.Max(0, (int)(startSeconds * sampleRate));
            var length = Math.Max(1, (int)(durationSeconds * sampleRate));
            var end = Math.Min(samples.Length, start + length);
            // A fixed seed makes the same noise each time for a given seed.
            var random = new Random(seed);

            for (var i = start; i < end; i++)
            {
                // Progress here is measured against the unclipped length, so noise cut off at the
                // buffer end stops partway through its fade.
                var progress = (i - start) / (double)length;
                var envelope = Math.Pow(1.0 - progress, 2.2);
                var sample = (random.NextDouble() * 2.0 - 1.0) * volume * envelope;
                samples[i] = ClampAudioSample(samples[i] + (float)sample);
            }
        }

        private static float ClampAudioSample(float value)
            => Math.Clamp(value, -0.98f, 0.98f);

        private static void WritePcm16Wav(string path, float[] samples, int sampleRate)
        {
            using var stream = File.Create(path);
            using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: false);
            // checked makes an oversized buffer throw rather than write a wrapped size into the
            // header.
            var dataSize = checked(samples.Length * sizeof(short));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // This writes the RIFF header for one chunk: size 36 plus the data, a 16-byte fmt
            // chunk, PCM format 1, mono, the sample rate, a byte rate of rate×2, block align 2,
            // and 16 bits per sample.
            writer.Write(checked(36 + dataSize));
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(sampleRate);
            writer.Write(sampleRate * sizeof(short));
            writer.Write((short)sizeof(short));
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);

            foreach (var sample in samples)
                writer.Write((short)Math.Round(Math.Clamp(sample, -1f, 1f) * short.MaxValue));
        }

        private int LoadGameAudioSlotVolume(string slotId)
        {
            var config = LoadConfig();
            // A missing or non-integer value gives 100. Parsed values are clamped, so "150"
            // becomes 100 and "-5" becomes 0.
            return config.TryGetValue(GameAudioSlotVolumeConfigKey(slotId), out var raw) &&
                   int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                ? Math.Clamp(value, 0, 100)
                : 100;
        }

        private void SaveGameAudioSlotVolume(string slotId, int value)
        {
            SaveConfig(GameAudioSlotVolumeConfigKey(slotId), Math.Clamp(value, 0, 100).ToString(CultureInfo.InvariantCulture));
        }

        private Dictionary<string, int> LoadGameAudioSlotVolumes()
        {
            // Only slots defined for the current game are read. The map ignores case, matching how
            // slot ids are compared elsewhere.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in GameAudioSlotDefinitionsForCurrentGame())
                result[slot.Id] = LoadGameAudioSlotVolume(slot.Id);
            return result;
        }

        private Dictionary<string, GameAudioSlotOverride> LoadGameAudioSlotOverrides()
        {
            var config = LoadConfig();
            var result = new Dictionary<string, GameAudioSlotOverride>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in GameAudioSlotDefinitionsForCurrentGame())
            {
                // Slots with no saved entry, or a blank one, are skipped.
                if (!config.TryGetValue(GameAudioSlotConfigKey(slot.Id), out var raw) || string.IsNullOrWhiteSpace(raw))
                    continue;

                try
                {
                    var item = JsonSerializer.Deserialize<GameAudioSlotOverride>(raw, _giftJson);
                    // A saved entry needs both Slot and StoredFile. Slot and Kind are then
                    // replaced from the definition, and Url is rebuilt from StoredFile, so those
                    // stored values never reach callers.
                    if (item is null || string.IsNullOrWhiteSpace(item.Slot) || string.IsNullOrWhiteSpace(item.StoredFile))
                        continue;
                    item.Slot = slot.Id;
                    item.Kind = slot.Kind;
                    item.Url = GameAudioSlotUrl(item.StoredFile);
                    result[slot.Id] = item;
                }
                catch
                {
                }
            }
            return result;
        }

        private static string GameAudioSlotUrl(string storedFile)
            => "__audio_overrides__/" + NormalizeGamePackagePath(storedFile);

        private string GameAudioSlotStoredPath(GameAudioSlotOverride item)
            => Path.Combine(GameAudioOverrideRoot(), item.StoredFile);

        private bool IsSupportedGameAudioFile(string path)
        {
            return LocalAudioFileSupport.IsSupportedAudioFile(path);
        }

        private bool SaveGameAudioSlotOverride(GameAudioSlotDefinition slot, string sourcePath, out GameAudioSlotOverride? savedOverride, out string error)
        {
            // The out values are set first so every failure return leaves them null and a message.
            savedOverride = null;
            error = "";

            if (!File.Exists(sourcePath))
            {
                error = "Audio file not found.";
                return false;
            }

            if (!IsSupportedGameAudioFile(sourcePath))
            {
                error = "Choose an MP3, WAV, or OGG audio file.";
                return false;
            }

            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            // The copy's name joins the slot id, the current Unix milliseconds and the lowercase
            // source extension. Each save therefore gets a new file name, and the config entry is
            // pointed at the newest one.
            var storedFile = MakeSafeFileName(slot.Id) + "_" +
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + ext;
            var folder = GameAudioOverrideRoot();
            Directory.CreateDirectory(folder);
            File.Copy(sourcePath, Path.Combine(folder, storedFile), overwrite: true);

            var item = new GameAudioSlotOverride
            {
                Slot = slot.Id,
                Kind = slot.Kind,
                Name = Path.GetFileName(sourcePath),
                StoredFile = storedFile,
                Url = GameAudioSlotUrl(storedFile),
                UpdatedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            };
            // The config entry is written only after the copy succeeds; if File.Copy throws, no
            // config entry is saved.
            SaveConfig(GameAudioSlotConfigKey(slot.Id), JsonSerializer.Serialize(item, _giftJsonWrite));
            savedOverride = item;
            return true;
        }

        private void ClearGameAudioSlotOverride(string slotId)
        {
            var config = LoadConfig();
            // Only the override entry is removed; the slot's volume setting stays.
            config.Remove(GameAudioSlotConfigKey(slotId));
            WriteConfig(config);
        }

        private void ResetGameAudioOverrides()
        {
            var config = LoadConfig();
            // Both prefixes include the account and game keys, so only the active game's override
            // and volume entries are removed. The files on disk stay.
            var slotPrefix = GameAudioConfigKey("slot_");
            var slotVolumePrefix = GameAudioConfigKey("slot_volume_");
            var keys = config.Keys.Where(k =>
                    k.StartsWith(slotPrefix, StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith(slotVolumePrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            foreach (var key in keys)
                config.Remove(key);
            WriteConfig(config);
        }

        private GameAudioOverrideManifest BuildGameAudioOverrideManifest()
        {
            // Overall music and SFX volumes are fixed at 100; per-slot volumes come from config.
            return new GameAudioOverrideManifest
            {
                GameSlug = GetActiveGameCloudSlug(),
                UpdatedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                MusicVolume = 100,
                SfxVolume = 100,
                SlotVolumes = LoadGameAudioSlotVolumes(),
                Slots = LoadGameAudioSlotOverrides(),
            };
        }

        private bool ApplyGameAudioOverridesToActiveGame()
        {
            // Games with no slot definitions get no manifest.
            if (GameAudioSlotDefinitionsForCurrentGame().Count == 0)
                return false;

            var manifest = BuildGameAudioOverrideManifest();
            // wrote becomes true if the manifest or any audio file is written. Overrides whose
            // stored file is missing are skipped.
            var wrote = TryWriteGameTextFile("game_audio_overrides.json", JsonSerializer.Serialize(manifest, _giftJsonWrite));
            var root = GameAudioOverrideRoot();
            foreach (var item in manifest.Slots.Values)
            {
                var path = Path.Combine(root, item.StoredFile);
                if (File.Exists(path))
                    wrote |= WriteGameBinaryFile(item.Url, File.ReadAllBytes(path));
            }
            return wrote;
        }

        private void HandleLauncherGameAudioRequest(GameLauncherAudioRequest request)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                // Calls from other threads are marshalled to the UI thread and rerun there. Errors
                // from BeginInvoke are swallowed.
                try { BeginInvoke(new Action(() => HandleLauncherGameAudioRequest(request))); }
                catch { }
                return;
            }

            var action = request.NormalizedAction.Trim().ToLowerInvariant();
            var slot = request.Slot.Trim();
            // An empty slot is ignored, so this path never stops every slot at once.
            if (string.IsNullOrWhiteSpace(slot))
                return;

            if (action == "stop")
            {
                StopLauncherGameAudio(slot);
                return;
            }

            // Only "stop", "play" and "start" do anything; other actions are dropped.
            if (action != "play" && action != "start")
                return;

            PlayLauncherGameAudioSlot(slot, request.Loop);
        }

        private void PlayLauncherGameAudioSlot(string slotId, bool loop)
        {
            var slot = GameAudioSlotDefinitionsForCurrentGame()
                .FirstOrDefault(item => string.Equals(item.Id, slotId, StringComparison.OrdinalIgnoreCase));
            // Ids not defined for the current game are ignored.
            if (slot is null)
                return;

            // Music slots always loop. A looping play first stops that slot's earlier loop, so
            // each slot keeps at most one tracked loop.
            var shouldLoop = loop || string.Equals(slot.Kind, "music", StringComparison.OrdinalIgnoreCase);
            if (shouldLoop)
                StopLauncherGameAudio(slot.Id);

            string path;
            try
            {
                // The current override file is used when there is one; otherwise the generated
                // preview is built or reused. If preparing the file fails, it is logged and
                // nothing plays.
                _ = LoadGameAudioSlotOverrides().TryGetValue(slot.Id, out var currentOverride);
                path = GameAudioSlotPreviewPath(slot, currentOverride);
            }
            catch (Exception error)
            {
                Logger.Problem("audio_prepare_failed", "[GameAudioRuntime] Audio file preparation failed.", error, new { Slot = slot.Id }, true);
                return;
            }

            var alias = _localTriggerAudioService.Play(
                path,
                LoadGameAudioSlotVolume(slot.Id),
                null,
                completedAlias =>
                {
                    // The completion callback edits the shared alias map, so it takes the same
                    // lock. It removes every slot entry that points at the finished alias.
                    lock (_launcherGameAudioGate)
                    {
                        foreach (var key in _launcherGameAudioAliases
                                     .Where(pair => string.Equals(pair.Value, completedAlias, StringComparison.OrdinalIgnoreCase))
                                     .Select(pair => pair.Key)
                                     .ToList())
                        {
                            _launcherGameAudioAliases.Remove(key);
                        }
                    }
                },
                (message, diagnostics) =>
                    Logger.Warn("[GameAudioRuntime] " + message, new { Action = "runtime", Slot = slot.Id, Loop = shouldLoop, Diagnostics = diagnostics }),
                shouldLoop);

            // Only looping plays that return an alias are tracked. One-shot effects run untracked,
            // so they cannot be stopped or have their volume changed here.
            if (string.IsNullOrWhiteSpace(alias) || !shouldLoop)
                return;

            lock (_launcherGameAudioGate)
                _launcherGameAudioAliases[slot.Id] = alias;
        }

        private void StopLauncherGameAudio(string? slotId = null)
        {
            List<string> aliases;
            lock (_launcherGameAudioGate)
            {
                // A null or blank id stops every tracked loop; otherwise only the trimmed slot's
                // loop is stopped.
                if (string.IsNullOrWhiteSpace(slotId))
                {
                    aliases = _launcherGameAudioAliases.Values.ToList();
                    _launcherGameAudioAliases.Clear();
                }
                else
                {
                    var normalizedSlot = slotId.Trim();
                    aliases = _launcherGameAudioAliases.TryGetValue(normalizedSlot, out var alias)
                        ? new List<string> { alias }
                        : new List<string>();
                    _launcherGameAudioAliases.Remove(normalizedSlot);
                }
            }

            // Aliases are collected under the lock, but Stop is called after the lock is released.
            foreach (var alias in aliases)
                _localTriggerAudioService.Stop(alias);
        }

        private void ApplyLauncherGameAudioRuntimeVolumes()
        {
            Dictionary<string, string> snapshot;
            lock (_launcherGameAudioGate)
                snapshot = new Dictionary<string, string>(_launcherGameAudioAliases, StringComparer.OrdinalIgnoreCase);

            foreach (var pair in snapshot)
                _localTriggerAudioService.SetVolume(pair.Value, LoadGameAudioSlotVolume(pair.Key));
        }

        private void RefreshLauncherGameAudioRuntimeSlots()
        {
            List<string> slots;
            lock (_launcherGameAudioGate)
                slots = _launcherGameAudioAliases.Keys.ToList();

            // Each tracked loop is replayed. Play stops the old alias first, so the loop picks up
            // the slot's current file and volume.
            foreach (var slot in slots)
                PlayLauncherGameAudioSlot(slot, true);
        }

        /// <summary>
        /// Unlike the audio keys, the setting name comes before the game key here.
        /// </summary>
        private string GiftOverlayConfigKey(string name) => $"overlay_{GetActiveAccountKey()}_{name}_{GetActiveGameKey()}";
        private string GiftOverlayTokenConfigKey() => "overlay_token_" + GetActiveAccountKey() + "_" + GetActiveGameKey();

        private string GetOrCreateGiftOverlayToken()
        {
            var config = LoadConfig();
            var key = GiftOverlayTokenConfigKey();

            // A saved token is reused only if it is non-empty and holds just letters, digits, '-'
            // or '_'. Anything else is replaced.
            if (config.TryGetValue(key, out var token) &&
                !string.IsNullOrWhiteSpace(token) &&
                token.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_'))
            {
                return token;
            }

            // A new token is "ov_" followed by a GUID as 32 hex digits without dashes; it is saved
            // at once, so later calls return the same value.
            token = "ov_" + Guid.NewGuid().ToString("N");

            SaveConfig(key, token);

            return token;
        }

        private static string NormalizeGiftOverlayFilter(string? filter)
        {
            return GiftOverlayPresentation.Filter(filter);
        }

        private string GiftOverlayScopedConfigKey(string filter, string name)
        {
            // The filter is normalized first, so differently written forms of the same filter
            // share one key.
            return GiftOverlayConfigKey(NormalizeGiftOverlayFilter(filter) + "_" + name);
        }

        private string LoadGiftOverlayFilter()
        {
            var config = LoadConfig();

            // Without a saved value the filter defaults to "all"; a saved value is normalized on
            // the way out as well as on save.
            return config.TryGetValue(GiftOverlayConfigKey("filter"), out var value)
                ? NormalizeGiftOverlayFilter(value)
                : "all";
        }

        private void SaveGiftOverlayFilter(string filter)
        {
            SaveConfig(
                GiftOverlayConfigKey("filter"),
                NormalizeGiftOverlayFilter(filter));
        }
    }
}

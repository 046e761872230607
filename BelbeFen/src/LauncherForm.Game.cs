/*
 * Keeps a game's gift mapping in step between cloud account storage, a locally persisted override
 * and the game's default mapping file, and also provides link opening, play authorization and a
 * wait for a game server port. The two prepare methods set the shared active fields
 * (_activeLaunchCfg, _activePackageFiles, _activePackageRoot, _activeGameSlug,
 * _activeGameIsRoblox). They then capture the default mapping, run the cloud sync and apply the
 * persisted override, in that order, so the apply step sees whatever the sync saved. The sync
 * compares timestamps: a remote copy that is as new or newer is saved locally, and a newer local
 * copy is pushed to the cloud.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenneRen.Middleware;

namespace BelbeFen
{
    public partial class LauncherForm
    {
        /// <summary>
        /// Returns without changing anything when the account lacks cloud mapping, no game slug is
        /// active, the service reports an error, the payload is empty, the checksum does not match,
        /// or the schema or JSON is rejected. Cancellation is rethrown to the caller. Any other
        /// exception is only logged, so a sync problem never stops the launch.
        /// </summary>
        private async Task SyncCloudGiftMappingBeforeApplyAsync(CancellationToken cancellationToken)
        {
            if (!AccountHasCloudGiftMapping()) return;

            string gameSlug = GetActiveGameCloudSlug();
            if (string.IsNullOrWhiteSpace(gameSlug)) return;

            try
            {
                var (cloud, cloudError) = await _accountService.GetCloudGiftMappingAsync(gameSlug, _runtimeService.GetHwid());
                // Checked right after the await, so a cancelled launch stops before any local file
                // or config is written.
                cancellationToken.ThrowIfCancellationRequested();
                if (cloudError != null)
                {
                    LogMessage($"[Map] Cloud sync skipped: {cloudError}", ColorGift);
                    return;
                }
                if (cloud == null || string.IsNullOrWhiteSpace(cloud.MappingJson)) return;
                // A blank checksum skips verification. A present one must equal the SHA-256 of the
                // exact JSON text, in the same format that SaveCloudGiftMappingIfAllowedAsync
                // uploads.
                if (!string.IsNullOrWhiteSpace(cloud.Checksum)
                    && !NativeMethods.ConstantTimeEquals(Sha256Text(cloud.MappingJson), cloud.Checksum))
                {
                    LogMessage("[Map] Cloud gift mapping checksum mismatch; ignored.", ColorError);
                    return;
                }
                // The compatibility step may migrate an older schema id. When it returns migrated
                // JSON, that text is parsed below; when it returns null, the raw cloud JSON is
                // parsed instead.
                var schemaResult = GiftMappingSchemaCompatibility.NormalizeIncomingMappingJson(
                    cloud.MappingJson,
                    cloud.SchemaId,
                    CurrentGiftMappingSchemaId);
                if (!schemaResult.Accepted)
                {
                    // Rejections whose error mentions "newer" (in any case) get the generic
                    // message, and every other rejection logs the error text itself.
                    if ((schemaResult.Error ?? "").Contains("newer", StringComparison.OrdinalIgnoreCase))
                    {
                        LogMessage("[Map] Cloud gift mapping schema is newer or incompatible; ignored.", ColorError);
                    }
                    else
                    {
                        LogMessage("[Map] Cloud gift mapping ignored: " + schemaResult.Error, ColorError);
                    }
                    return;
                }
                if (schemaResult.SchemaIdMigrated)
                    Logger.Info("[Map] Cloud gift mapping schema accepted with local migration.", new { gameSlug, schemaResult.SchemaVersion, schemaResult.SchemaId });
                if (!TryDeserializeGiftJson(schemaResult.MappingJson ?? cloud.MappingJson, "cloud gift mapping", out GiftMappingFile remote, out string remoteError))
                {
                    LogMessage("[Map] Cloud gift mapping ignored: " + remoteError, ColorError);
                    return;
                }
                // A second guard: even after the schema step accepts the text, the normalized
                // document must carry the current schema id, or it is ignored.
                var normalizedRemote = NormalizeGiftMappingDocument(remote);
                if (!string.Equals(normalizedRemote.SchemaId, CurrentGiftMappingSchemaId, StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage("[Map] Cloud gift mapping schema is newer or incompatible; ignored.", ColorError);
                    return;
                }

                DateTime remoteUpdatedAt = ParseGiftMappingUpdatedAt(normalizedRemote);
                string localMappingPath = GetGiftMappingOverridePath();
                GiftMappingFile local = null;
                var localUpdatedAt = DateTime.MinValue;
                // If the local copy cannot be read, local stays null and its time stays at
                // DateTime.MinValue, so the remote copy wins.
                if (TryReadPersistedGiftMappingDocument(out GiftMappingFile localDocument, out string localReadError))
                {
                    local = localDocument;
                    localUpdatedAt = ParseGiftMappingUpdatedAt(local, localMappingPath);
                }

                // Ties go to the remote copy. For example, remote 10:00 and local 10:00 saves the
                // remote, while remote 10:00 and local 10:05 pushes the local copy up instead.
                if (local == null || remoteUpdatedAt >= localUpdatedAt)
                {
                    // The remote copy is saved in its normalized, re-serialized form rather than
                    // as the downloaded text. Its overlay collection and its single overlay are
                    // then written into config.
                    SavePersistedGiftMapping(System.Text.Json.JsonSerializer.Serialize(normalizedRemote, _giftJsonWrite));
                    ApplyGiftMappingOverlaysToConfig(normalizedRemote);
                    ApplyGiftMappingOverlayToConfig(normalizedRemote.Overlay);
                    Logger.Debug("[Map] Cloud gift mapping loaded.");
                    return;
                }

                // The local copy is newer, so it is uploaded in quiet mode and the result is
                // ignored. A failed upload still lets the launch go on, and only quota errors are
                // shown in quiet mode.
                string localJson = System.Text.Json.JsonSerializer.Serialize(local, _giftJsonWrite);
                await SaveCloudGiftMappingIfAllowedAsync(localJson, quiet: true);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogMessage("[Map] Cloud sync failed: " + ex.Message, ColorError);
                // Running out of disk space also gets a visible warning on top of the log line.
                if (ex is GiftMappingDiskFullException spaceError)
                    ShowMappingSpaceWarning(spaceError);
            }
        }

        /// <summary>
        /// Parses and normalizes the JSON, then fills gaps from config. The config overlay is used
        /// only when the document has none, and config overlays are added only under keys the
        /// document lacks, so document values win. The checksum is computed over the same canonical
        /// text that is sent, so the stored pair matches. Returns true only when the service
        /// reports success.
        /// </summary>
        private async Task<bool> SaveCloudGiftMappingIfAllowedAsync(string json, bool quiet = false)
        {
            if (!AccountHasCloudGiftMapping()) return false;
            try
            {
                var normalized = NormalizeGiftMappingDocument(System.Text.Json.JsonSerializer.Deserialize<GiftMappingFile>(json, _giftJson));
                if (TryReadGiftMappingOverlayFromConfig(out GiftMappingOverlayData localMapping))
                    normalized.Overlay ??= localMapping;
                foreach (var entry in ReadGiftMappingOverlaysFromConfig())
                    normalized.Overlays.TryAdd(entry.Key, entry.Value);
                if (string.IsNullOrWhiteSpace(normalized.OverlayToken))
                    normalized.OverlayToken = GetOrCreateGiftOverlayToken();
                string canonicalJson = System.Text.Json.JsonSerializer.Serialize(normalized, _giftJsonWrite);
                var (ok, error) = await _accountService.SaveCloudGiftMappingAsync(
                    GetActiveGameCloudSlug(),
                    normalized.SchemaVersion,
                    normalized.SchemaId,
                    canonicalJson,
                    Sha256Text(canonicalJson),
                    _runtimeService.GetHwid());
                if (!ok)
                {
                    // Quota failures are recognized only by exact equality with these localized
                    // texts. They are always logged and shown in a dialog, even in quiet mode,
                    // while other errors are silent when quiet.
                    bool quotaError = error == L.T("These settings are too large to sync. Reduce display groups or interactions and try again. Your cloud settings have not been replaced.")
                        || error == L.T("Each game supports up to 8 display groups, including All gifts. Delete a group before adding another.");
                    if (!quiet || quotaError)
                        LogMessage("[Map] Cloud save failed: " + error, ColorError);
                    if (quotaError)
                        LauncherDialog.Show(this, error, L.T("Display groups"));
                    return false;
                }
                if (!quiet)
                    Logger.Debug("[Map] Cloud gift mapping saved.");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including malformed input JSON, yields false and is logged only
                // when not quiet.
                if (!quiet)
                    LogMessage("[Map] Cloud save failed: " + ex.Message, ColorError);
                return false;
            }
        }

        /// <summary>
        /// Needs three texts: the saved override, gift_effects.json and the default mapping. If any
        /// of them is missing, it returns silently. On success it writes the merged result to
        /// gift_effect_mapping.json.
        /// </summary>
        private void ApplyPersistedGiftMappingOverride()
        {
            if (!TryReadPersistedGiftMapping(out string savedJson)) return;

            if (!TryReadGameTextFile("gift_effects.json", out string effectsJson)) return;
            if (!TryReadDefaultGiftMappingTextFile(out string defaultMappingJson)) return;

            try
            {
                if (!TryDeserializeGiftJson(effectsJson, "gift_effects.json", out GiftEffectsFile effects, out string effectsError))
                {
                    LogMessage($"[Map] Saved gift mapping override ignored: {effectsError}", ColorError);
                    return;
                }
                if (!TryDeserializeGiftJson(defaultMappingJson, "gift_effect_mapping.json", out GiftMappingFile defaultMapping, out string defaultError))
                {
                    LogMessage($"[Map] Saved gift mapping override ignored: {defaultError}", ColorError);
                    return;
                }
                if (!TryDeserializeGiftJson(savedJson, "saved gift mapping override", out GiftMappingFile savedMapping, out string savedError))
                {
                    // Only the saved override is handed to quarantine when it fails to parse. A
                    // broken game file just logs and leaves everything as it was.
                    QuarantinePersistedGiftMappingOverride(savedError);
                    LogMessage($"[Map] Saved gift mapping override ignored: {savedError}", ColorError);
                    return;
                }
                var merged = MergeGiftMappings(defaultMapping, savedMapping, effects);
                string json = System.Text.Json.JsonSerializer.Serialize(merged, _giftJsonWrite);
                // The debug line is written only when the write succeeds. A failed write is not
                // reported here.
                if (TryWriteGameTextFile("gift_effect_mapping.json", json))
                {
                    Logger.Debug("[Map] Loaded saved gift mapping overrides.");
                }
            }
            catch (Exception ex)
            {
                LogMessage("[Map] Saved gift mapping override ignored: " + ex.Message, ColorError);
            }
        }

        /// <summary>
        /// Normalizes both inputs and drops preset rules that do not fit the effects catalog. Both
        /// branches stamp schema 2, the current schema id and the current UTC time in round-trip
        /// format, and both rebuild Mappings from the final presets. Saved overlay values win when
        /// present, and Overlays is taken whole from the saved mapping only when it is non-empty.
        /// </summary>
        private static GiftMappingFile MergeGiftMappings(GiftMappingFile defaultMapping, GiftMappingFile savedMapping, GiftEffectsFile effects)
        {
            defaultMapping = NormalizeGiftMappingDocument(defaultMapping);
            savedMapping = NormalizeGiftMappingDocument(savedMapping);
            var defaultPresets = FilterValidPresetRules(defaultMapping.Presets, effects);
            var savedPresets = FilterValidPresetRules(savedMapping.Presets, effects);

            // Builds the lowest positive coin price per gift name, ignoring case. For example,
            // catalog entries "Rose" at 1 and "rose" at 5 give Rose → 1, and zero-price gifts are
            // left out. This is used only to order the merged presets.
            var giftCoinsByName = TryLoadGiftCatalogForPresetOrdering()
                .Where(static g => g.Coins > 0)
                .GroupBy(static g => g.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static g => g.Key, static g => g.Min(x => x.Coins), StringComparer.OrdinalIgnoreCase);
            // Effects with blank ids are skipped, and for duplicate ids (ignoring case) the first
            // one wins.
            var effectById = effects.Effects
                .Where(static e => !string.IsNullOrWhiteSpace(e.Id))
                .GroupBy(static e => e.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(static g => g.Key, static g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Customized mode: the user's saved presets are used exactly as filtered, and default
            // presets are not merged in.
            if (savedMapping.PresetsCustomized)
            {
                var exact = savedPresets.Select(NormalizePresetRule).ToList();
                EnsureUniquePresetRuleIds(exact);
                return new GiftMappingFile
                {
                    SchemaVersion = 2,
                    SchemaId = CurrentGiftMappingSchemaId,
                    UpdatedAt = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                    GameSlug = string.IsNullOrWhiteSpace(savedMapping.GameSlug) ? defaultMapping.GameSlug : savedMapping.GameSlug,
                    PresetsCustomized = true,
                    Presets = exact,
                    Mappings = RebuildGiftMappingsFromPresets(exact),
                    EffectLabelOverrides = MergeEffectLabelOverrides(defaultMapping.EffectLabelOverrides, savedMapping.EffectLabelOverrides),
                    Overlay = savedMapping.Overlay ?? defaultMapping.Overlay,
                    Overlays = savedMapping.Overlays.Count > 0 ? savedMapping.Overlays : defaultMapping.Overlays,
                    OverlayToken = string.IsNullOrWhiteSpace(savedMapping.OverlayToken) ? defaultMapping.OverlayToken : savedMapping.OverlayToken,
                    OverlaySnapshot = savedMapping.OverlaySnapshot ?? defaultMapping.OverlaySnapshot,
                };
            }

            // Default rules keyed by event key, ignoring case; a saved rule with the same key
            // replaces the default. Duplicate default event keys make ToDictionary throw, which
            // ApplyPersistedGiftMappingOverride catches and logs.
            var byEventKey = defaultPresets.ToDictionary(r => r.EventKey, r => r, StringComparer.OrdinalIgnoreCase);
            foreach (var rule in savedPresets)
                byEventKey[rule.EventKey] = rule;

            // A default rule is written back under its own event key when no current rule uses its
            // effect and no rule holds that key. Each reinstated effect is marked as used, so it is
            // added at most once.
            var usedEffectIds = byEventKey.Values.Select(r => r.EffectId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in defaultPresets)
            {
                if (usedEffectIds.Contains(rule.EffectId) || !byEventKey.TryAdd(rule.EventKey, rule))
                    continue;
                usedEffectIds.Add(rule.EffectId);
            }

            // Sorts the merged rules using the coin prices and effect lookup above, then makes
            // rule ids unique after sorting.
            var presets = OrderPresetRulesLikeCatalog(byEventKey.Values, giftCoinsByName, effectById);
            EnsureUniquePresetRuleIds(presets);
            return new GiftMappingFile
            {
                SchemaVersion = 2,
                SchemaId = CurrentGiftMappingSchemaId,
                UpdatedAt = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                GameSlug = string.IsNullOrWhiteSpace(savedMapping.GameSlug) ? defaultMapping.GameSlug : savedMapping.GameSlug,
                PresetsCustomized = false,
                Presets = presets,
                Mappings = RebuildGiftMappingsFromPresets(presets),
                EffectLabelOverrides = MergeEffectLabelOverrides(defaultMapping.EffectLabelOverrides, savedMapping.EffectLabelOverrides),
                Overlay = savedMapping.Overlay ?? defaultMapping.Overlay,
                Overlays = savedMapping.Overlays.Count > 0 ? savedMapping.Overlays : defaultMapping.Overlays,
                OverlayToken = string.IsNullOrWhiteSpace(savedMapping.OverlayToken) ? defaultMapping.OverlayToken : savedMapping.OverlayToken,
                OverlaySnapshot = savedMapping.OverlaySnapshot ?? defaultMapping.OverlaySnapshot,
            };
        }

        /// <summary>
        /// Trims the value, then replaces every character that is invalid in a file name, and every
        /// whitespace character, with '_'. A blank value becomes "game". For example, " My Game?"
        /// becomes "My_Game_" on Windows.
        /// </summary>
        private static string MakeSafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "game";
            var invalid = Path.GetInvalidFileNameChars();
            var chars = new System.Text.StringBuilder(value.Length);
            foreach (char ch in value.Trim())
                chars.Append(invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '_' : ch);
            return chars.ToString();
        }

        /// <summary>
        /// Yields the path inside the web folder first, then the bare file name. For example,
        /// WebFolder "./web/" gives "web/gift_effects.json", then "gift_effects.json". The "."
        /// folder set by the prepare methods normalizes to empty, so only the bare name is yielded.
        /// </summary>
        private static IEnumerable<string> GetPackagePathCandidates(LaunchConfig cfg, string normalizedFile)
        {
            string basePath = NormalizeGamePackagePath(cfg.WebFolder);
            if (!string.IsNullOrWhiteSpace(basePath))
                yield return basePath.TrimEnd('/') + "/" + normalizedFile;
            yield return normalizedFile;
        }

        /// <summary>
        /// Turns backslashes into slashes, trims whitespace, then strips every leading dot and
        /// slash. For example, ".\web" becomes "web", and "../x" becomes "x".
        /// </summary>
        private static string NormalizeGamePackagePath(string path)
        {
            return (path ?? string.Empty)
                .Replace('\\', '/')
                .Trim()
                .TrimStart('.')
                .TrimStart('/');
        }

        /// <summary>
        /// A flat 44x26 button whose background is the accent color at alpha 50 of 255, with the
        /// full accent color for text and border. The click handler calls onClick directly, with no
        /// exception handling.
        /// </summary>
        private Button CreateActionButton(string label, Color accent, Action onClick)
        {
            var button = new Button
            {
                Text = label,
                Size = new Size(44, 26),
                Margin = new Padding(2),
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 8f),
                Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(50, accent.R, accent.G, accent.B),
                ForeColor = accent,
                FlatAppearance = { BorderColor = accent, BorderSize = 1 },
            };
            button.Click += (_, _) => onClick();
            return button;
        }

        private string GetWebsiteBaseUrl()
        {
            if (Uri.TryCreate((_runtimeService.Config.WebsiteBaseUrl ?? string.Empty).Trim().TrimEnd('/'), UriKind.Absolute, out Uri configuredSite))
                return configuredSite.GetLeftPart(UriPartial.Authority).TrimEnd('/');

            if (Uri.TryCreate(_runtimeService.Config.ApiBaseUrl.TrimEnd('/'), UriKind.Absolute, out Uri apiUri))
            {
                if (apiUri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                    apiUri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
                {
                    return "http://127.0.0.1:4322";
                }
                return apiUri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
            }
            return "https://portal.example";
        }

        /// <summary>
        /// Forces exactly one leading slash, so "account" and "/account" both open the base URL
        /// followed by "/account".
        /// </summary>
        private void OpenWebsite(string path)
        {
            string cleanPath = "/" + path.TrimStart('/');
            string baseUrl = GetWebsiteBaseUrl();
            string url = baseUrl + cleanPath;
            OpenExternalUrl(url);
        }

        /// <summary>
        /// A blank URL shows a dialog and returns false. Only reminderType "checkout"
        /// (case-sensitive) with an absolute URL takes the checkout path and returns its result.
        /// Every other link returns true even when the shell launch fails, because OpenExternalUrl
        /// shows its own error dialog.
        /// </summary>
        private bool ConfirmAndOpenExternalUrl(string url, string title, string message, string confirmText, string reminderType)
        {
            string cleanUrl = (url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(cleanUrl))
            {
                LauncherDialog.Show(this, L.T("Link is not configured."), L.T("Open Link Failed"));
                return false;
            }

            if (reminderType == "checkout" && Uri.TryCreate(cleanUrl, UriKind.Absolute, out Uri checkoutUri))
                return OpenMembershipCheckoutLink(checkoutUri);

            OpenExternalUrl(cleanUrl);
            return true;
        }

        /// <summary>
        /// Tries the normal browser path first. If that fails, it logs only the host and returns
        /// the result of the in-app checkout fallback.
        /// </summary>
        private bool OpenMembershipCheckoutLink(Uri uri)
        {
            if (RecoveryLink.Open(uri))
                return true;
            Logger.Warn("[Purchase] Checkout browser unavailable", new { uri.Host });
            return RecoveryLink.ShowCheckout(this, uri);
        }

        /// <summary>
        /// UseShellExecute is needed so the OS default handler opens the URL; without it, the URL
        /// would be started as an executable. No scheme check is made here, and launch errors
        /// appear as a dialog.
        /// </summary>
        private void OpenExternalUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                LauncherDialog.Show(this, L.T("Link is not configured."), L.T("Open Link Failed"));
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                LauncherDialog.Show(this, ex.Message, L.T("Open Link Failed"));
            }
        }

        /// <summary>
        /// Returns an empty string for anything that is not an absolute URI.
        /// </summary>
        private static string ExternalUrlHost(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.Host : "";
        }

        /// <summary>
        /// Only absolute http or https URLs count, so relative paths and other schemes return
        /// false.
        /// </summary>
        private static bool HasExternalUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                && (uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsExternalGame(LauncherStartGameInfo game)
        {
            return string.Equals(game.RuntimeType, "external", StringComparison.OrdinalIgnoreCase)
                || HasExternalUrl(game.ExternalUrl);
        }

        /// <summary>
        /// Unlike the LauncherStartGameInfo overload, this one returns false for a null game
        /// instead of throwing.
        /// </summary>
        private static bool IsExternalGame(LauncherGameItem game)
        {
            return game != null
                && (string.Equals(game.RuntimeType, "external", StringComparison.OrdinalIgnoreCase)
                    || HasExternalUrl(game.ExternalUrl));
        }

        private static bool IsRobloxGame(LauncherStartGameInfo game)
        {
            return string.Equals(game.RuntimeType, "roblox", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(game.RobloxUrl)
                || !string.IsNullOrWhiteSpace(game.RobloxPlaceId);
        }

        /// <summary>
        /// Matches when the runtime type equals "roblox" (ignoring case) or either the URL or the
        /// place id field is non-blank, even if the runtime type names something else.
        /// </summary>
        private static bool IsRobloxGame(LauncherGameItem game)
        {
            return string.Equals(game.RuntimeType, "roblox", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(game.RobloxUrl)
                || !string.IsNullOrWhiteSpace(game.RobloxPlaceId);
        }

        /// <summary>
        /// Throws InvalidDataException unless both gift JSON texts are present. It builds an
        /// in-memory package with no root folder and WebFolder ".", so package paths resolve to
        /// bare file names.
        /// </summary>
        private async Task PrepareSettingsPreviewAsync(LauncherPrepareGameToolsData prepared, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(prepared.GiftEffectsJson) || string.IsNullOrWhiteSpace(prepared.GiftEffectMappingJson))
                throw new InvalidDataException("Setup configuration unavailable");

            _activeLaunchCfg = new LaunchConfig
            {
                Enabled = false,
                Type = "preview",
                WebFolder = ".",
                BridgeExe = "",
            };
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["gift_effects.json"] = System.Text.Encoding.UTF8.GetBytes(prepared.GiftEffectsJson),
                ["gift_effect_mapping.json"] = System.Text.Encoding.UTF8.GetBytes(prepared.GiftEffectMappingJson),
            };
            if (prepared.SetupLocales != null)
            {
                foreach (KeyValuePair<string, string> locale in prepared.SetupLocales)
                {
                    // The \A and \z anchors make the pattern match the whole key.
                    // "locales/pt-BR.json" is accepted, while "locales/../x.json" and
                    // "locales/en.json.bak" are dropped.
                    if (System.Text.RegularExpressions.Regex.IsMatch(locale.Key, @"\Alocales/[a-zA-Z-]+\.json\z"))
                        files[locale.Key] = System.Text.Encoding.UTF8.GetBytes(locale.Value);
                }
            }
            _activePackageFiles = files;
            _activePackageRoot = null;
            _activeGameSlug = prepared.Game.Slug;
            _activeGameIsRoblox = IsRobloxGame(prepared.Game);
            // Capture runs before the sync and override steps, because the override step rewrites
            // gift_effect_mapping.json in the active package.
            CaptureActiveDefaultGiftMapping();
            await SyncCloudGiftMappingBeforeApplyAsync(token);
            ApplyPersistedGiftMappingOverride();
        }

        /// <summary>
        /// A null access result shows the service error (or a default message) and returns false.
        /// An allowed result returns true. A denied result first saves the workspace draft; if that
        /// save fails, it returns false without showing the subscription prompt or the purchase
        /// screen.
        /// </summary>
        private async Task<bool> EnsureProForPlayAsync()
        {
            var (access, accessError) = await _accountService.AuthorizePlayAsync(_runtimeService.GetHwid());
            if (access == null)
            {
                LauncherDialog.Show(this, accessError ?? L.T("Game access denied."), L.T("Error"));
                return false;
            }
            if (access.Allowed)
                return true;
            if (!await SaveWorkspaceDraftIfNeededAsync())
                return false;
            LauncherDialog.Show(this, L.T("Pro is required to start games and connect to LIVE. Your settings are saved. Subscribe in the Subscription section."), L.T("Pro"));
            ShowGamePurchase();
            return false;
        }

        /// <summary>
        /// Unlike the preview path, missing metadata here only logs a warning and returns, leaving
        /// the earlier active fields as they were. Each JSON file is added only when its text is
        /// non-blank. When gift_effects.json is absent, ApplyPersistedGiftMappingOverride returns
        /// early.
        /// </summary>
        private async Task PrepareRobloxGiftToolsContextAsync(LauncherStartGameInfo game, CancellationToken cancellationToken)
        {
            string hwid = _runtimeService.GetHwid();
            var (prepared, error) = await _accountService.PrepareGameToolsAsync(game.Id, hwid, preview: false);
            cancellationToken.ThrowIfCancellationRequested();
            if (prepared == null)
            {
                Logger.Warn("[Roblox] Gift tools metadata unavailable: " + error);
                return;
            }

            _activeLaunchCfg = new LaunchConfig
            {
                Enabled = false,
                Type = "roblox",
                WebFolder = ".",
                BridgeExe = "",
            };
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(prepared.GiftEffectsJson))
                files["gift_effects.json"] = System.Text.Encoding.UTF8.GetBytes(prepared.GiftEffectsJson);
            if (!string.IsNullOrWhiteSpace(prepared.GiftEffectMappingJson))
                files["gift_effect_mapping.json"] = System.Text.Encoding.UTF8.GetBytes(prepared.GiftEffectMappingJson);
            _activePackageFiles = files;
            _activePackageRoot = null;
            // Falls back to the slug passed in when the prepared metadata carries no slug.
            _activeGameSlug = string.IsNullOrWhiteSpace(prepared.Game.Slug) ? game.Slug : prepared.Game.Slug;
            _activeGameIsRoblox = true;
            CaptureActiveDefaultGiftMapping();
            await SyncCloudGiftMappingBeforeApplyAsync(cancellationToken);
            ApplyPersistedGiftMappingOverride();
            RefreshGiftOverlayStateAsync();
        }

        /// <summary>
        /// A port outside 1–65535, including 0, means there is nothing to wait for, so it returns
        /// true at once. The run counts as stale once runVersion no longer equals _runVersion or
        /// the form is being disposed. The readiness wait lasts up to 180 seconds and stops early
        /// if the form goes away or the run becomes stale.
        /// </summary>
        private async Task<bool> WaitForConnectPortAsync(LaunchConfig cfg, int runVersion, CancellationToken cancellationToken)
        {
            int port = cfg.ConnectReadyPort;
            if (port <= 0 || port > 65535) return true;
            bool Current() => !cancellationToken.IsCancellationRequested && !IsDisposed && !Disposing && runVersion == _runVersion;
            if (!Current()) return false;
            SetLoadingStatus(L.T("Starting the game server, please wait..."));
            if (await PortReadiness.WaitAsync(port, TimeSpan.FromSeconds(180), cancellationToken,
                () => !IsDisposed && !Disposing && runVersion == _runVersion))
                return true;
            // Checked again after the wait so that cancellation or a stale run returns false
            // without being logged as a server timeout.
            if (cancellationToken.IsCancellationRequested || runVersion != _runVersion || IsDisposed || Disposing) return false;
            Logger.Problem("game_port_timeout", "[AutoLaunch] Game server did not become ready.", null,
                new { port, timeoutSeconds = 180, _activeGameId, _activeGameSlug, runVersion, launchType = cfg.Type, process = _gameLauncher?.GetProcessDiagnostics() });
            return false;
        }
    }
}

/*
 * Reads and writes gift overlay options per filter in the launcher config, loads gift effect
 * definitions and mappings, turns them into an overlay snapshot and hands that snapshot to the
 * overlay service. TryLoadCurrentGiftConfig merges three sources in order: the game's shipped
 * mapping, an empty default mapping and the persisted mapping. RefreshGiftOverlayStateAsync
 * combines that result with the gift catalog and the options for the selected filter, builds the
 * snapshot through BuildGiftOverlaySnapshot and BuildGiftOverlayItems, and can also save a public
 * copy locally and to the cloud. Option keys are scoped by the normalized filter name.
 * TryLoadPresetRuntimeConfig caches the loaded config for one second per game key.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    /// <summary>
    /// Each numeric setting goes through ReadGiftOverlayInt with its default and allowed range, for
    /// example rows 1 to 12 and font size 12 to 42. Layout, title, colour and the display flags
    /// come from the stored presentation JSON. When no presentation is stored, every flag defaults
    /// to true, Arrangement to "legacy" and DefaultGroupsVersion to 0.
    /// </summary>
    private GiftOverlayOptions LoadGiftOverlayOptions(string filter = "all")
    {
        var cfg = LoadConfig();
        // The filter is normalized before any key is built, so reads use the same scoped keys that
        // SaveGiftOverlayOptions writes.
        filter = NormalizeGiftOverlayFilter(filter);
        var presentation = StoredGiftOverlayPresentation(cfg, filter);
        return new GiftOverlayOptions(
            ReadGiftOverlayInt("rows", GiftOverlayOptions.Default.Rows, 1, 12, cfg, filter),
            ReadGiftOverlayInt("columns", GiftOverlayOptions.Default.Columns, 1, 12, cfg, filter),
            ReadGiftOverlayInt("font_size", GiftOverlayOptions.Default.FontSize, 12, 42, cfg, filter),
            ReadGiftOverlayInt("icon_size", GiftOverlayOptions.Default.IconSize, 18, 80, cfg, filter),
            ReadGiftOverlayInt("gap", GiftOverlayOptions.Default.Gap, 0, 28, cfg, filter),
            ReadGiftOverlayInt("opacity", GiftOverlayOptions.Default.BackgroundOpacity, 0, 95, cfg, filter),
            ReadGiftOverlayBool("show_boxes", GiftOverlayOptions.Default.ShowBoxes, cfg, filter),
            presentation?.Layout,
            presentation?.Title,
            presentation?.Color)
        {
            ShowEventDescription = presentation?.ShowEventDescription ?? true,
            ShowEffectName = presentation?.ShowEffectName ?? true,
            ShowEffectImage = presentation?.ShowEffectImage ?? true,
            ShowPositive = presentation?.ShowPositive ?? true,
            ShowNegative = presentation?.ShowNegative ?? true,
            ItemIds = presentation?.ItemIds,
            Arrangement = presentation?.Arrangement ?? "legacy",
            DefaultGroupsVersion = presentation?.DefaultGroupsVersion ?? 0
        };
    }

    /// <summary>
    /// Stores the whole options object as presentation JSON and also writes each numeric value
    /// under its own scoped key. LoadGiftOverlayOptions reads from both places, so the two stay in
    /// step only if both writes happen.
    /// </summary>
    private void SaveGiftOverlayOptions(GiftOverlayOptions options, string filter = "all")
    {
        filter = NormalizeGiftOverlayFilter(filter);
        SaveConfig(GiftOverlayScopedConfigKey(filter, "presentation"),
            JsonSerializer.Serialize(options, _giftJsonWrite));
        // Numbers are written with the invariant culture so the stored text does not depend on the
        // user's locale settings.
        SaveConfig(GiftOverlayScopedConfigKey(filter, "rows"), options.Rows.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SaveConfig(GiftOverlayScopedConfigKey(filter, "columns"), options.Columns.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SaveConfig(GiftOverlayScopedConfigKey(filter, "font_size"), options.FontSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SaveConfig(GiftOverlayScopedConfigKey(filter, "icon_size"), options.IconSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SaveConfig(GiftOverlayScopedConfigKey(filter, "gap"), options.Gap.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SaveConfig(GiftOverlayScopedConfigKey(filter, "opacity"), options.BackgroundOpacity.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Booleans are stored as "1" or "0".
        SaveConfig(GiftOverlayScopedConfigKey(filter, "show_boxes"), options.ShowBoxes ? "1" : "0");
    }

    /// <summary>
    /// Always returns true. It converts the options of whichever filter is currently selected.
    /// </summary>
    private bool TryReadGiftMappingOverlayFromConfig(out GiftMappingOverlayData overlayData)
    {
        var filter = LoadGiftOverlayFilter();
        overlayData = ToGiftMappingOverlay(LoadGiftOverlayOptions(filter), filter);
        return true;
    }

    /// <summary>
    /// Loads one overlay per built-in filter name and per name in the comma-separated persisted
    /// "groups" value. Distinct compares case-sensitively but the dictionary ignores case, so
    /// "Boss" and "boss" both load and the later one overwrites the earlier.
    /// </summary>
    private Dictionary<string, GiftMappingOverlayData> ReadGiftMappingOverlaysFromConfig()
    {
        var overlays = new Dictionary<string, GiftMappingOverlayData>(StringComparer.OrdinalIgnoreCase);
        var cfg = LoadConfig();
        var filters = GiftOverlayFilterNames
            .Concat(cfg.TryGetValue(GiftOverlayConfigKey("groups"), out var persistedGroups)
                ? persistedGroups.Split(',')
                : Array.Empty<string>())
            .Distinct();
        foreach (var overlayFilter in filters)
            overlays[overlayFilter] = ToGiftMappingOverlay(LoadGiftOverlayOptions(overlayFilter), overlayFilter);
        return overlays;
    }

    /// <summary>
    /// A null overlay is ignored. Otherwise its options are saved under its normalized filter, and
    /// that filter becomes the selected one.
    /// </summary>
    private void ApplyGiftMappingOverlayToConfig(GiftMappingOverlayData overlay)
    {
        if (overlay is null)
            return;

        var filter = NormalizeGiftOverlayFilter(overlay.Filter);
        SaveGiftOverlayOptions(FromGiftMappingOverlay(overlay), filter);
        SaveGiftOverlayFilter(filter);
    }

    /// <summary>
    /// First records the list of overlay groups from the dictionary keys. Each entry's options are
    /// then saved under that entry's own Filter value, not under its dictionary key.
    /// </summary>
    private void ApplyGiftMappingOverlaysToConfig(GiftMappingFile doc)
    {
        SaveConfig(
            GiftOverlayConfigKey("groups"),
            string.Join(",", doc.Overlays.Keys.Select(NormalizeGiftOverlayFilter)));
        if (doc.Overlays is not null)
            foreach (var overlayEntry in doc.Overlays.Values)
            {
                if (overlayEntry is not null)
                    SaveGiftOverlayOptions(FromGiftMappingOverlay(overlayEntry), NormalizeGiftOverlayFilter(overlayEntry.Filter));
            }
        // The single Overlay is applied last, so its options and its selected filter win over any
        // per-entry write to the same filter.
        ApplyGiftMappingOverlayToConfig(doc.Overlay);
    }

    /// <summary>
    /// Artwork transforms run first, then the locale file is laid over the result. When the locale
    /// cannot be read because of IO or access errors, the JSON is returned with the artwork applied
    /// but without localization. Any other exception reaches the caller.
    /// </summary>
    private string LocalizeActiveGiftEffects(string catalogJson)
    {
        catalogJson = AvatarPrinterArtwork.Apply(catalogJson, GetActiveGameCloudSlug());
        catalogJson = EffectArtworkDemo.Apply(catalogJson, GetActiveGameCloudSlug(), ShowStagingTestContent);
        try
        {
            // The locale path comes from the current language; a language of "de" gives
            // "locales/de.json".
            var localePath = "locales/" + L.Language + ".json";
            // The package folder on disk is read directly only when no in-memory package files are
            // loaded and a root is set. If that file is missing, the code falls through to
            // TryReadGameTextFile.
            if (_activePackageFiles is null
                && !string.IsNullOrWhiteSpace(_activePackageRoot))
            {
                var localFile = Path.Combine(_activePackageRoot, localePath);
                if (File.Exists(localFile))
                    return GameEffectLocalization.Apply(catalogJson,
                        File.ReadAllText(localFile, Encoding.UTF8));
            }
            if (TryReadGameTextFile(localePath, out var locale))
                return GameEffectLocalization.Apply(catalogJson, locale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Debug("[Map] Game locale unavailable; retaining catalog defaults.");
        }
        return catalogJson;
    }

    /// <summary>
    /// Returns false with a message when gift_effects.json is missing, when it deserializes to
    /// null, or when any parse step throws. In the throwing case effects may already hold a value.
    /// A missing mapping file is not an error.
    /// </summary>
    private bool TryLoadCurrentGiftConfig(out GiftEffectsFile? effects, out GiftMappingFile mapping, out string error)
    {
        effects = null;
        mapping = new GiftMappingFile();
        error = string.Empty;

        if (!TryReadGameTextFile("gift_effects.json", out var effectsJson))
        {
            error = "gift_effects.json not found.";
            return false;
        }

        try
        {
            effects = JsonSerializer.Deserialize<GiftEffectsFile>(LocalizeActiveGiftEffects(effectsJson), _giftJson);
            if (effects == null)
            {
                error = "Invalid gift_effects.json.";
                return false;
            }

            if (TryReadGameTextFile("gift_effect_mapping.json", out var mappingJson))
                mapping = NormalizeGiftMappingDocument(JsonSerializer.Deserialize<GiftMappingFile>(mappingJson, _giftJson) ?? new GiftMappingFile());
            // The merge always runs, even without a mapping file, so the result always passes
            // through MergeGiftMappings against the loaded effects.
            mapping = MergeGiftMappings(mapping, new GiftMappingFile(), effects);

            // The persisted mapping is merged last, so its values sit on top of the shipped
            // mapping.
            if (TryReadPersistedGiftMapping(out var persistedJson))
            {
                var persisted = JsonSerializer.Deserialize<GiftMappingFile>(persistedJson, _giftJson);
                if (persisted != null)
                    mapping = MergeGiftMappings(mapping, persisted, effects);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = "Gift config parse error: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reuses the cached effects and mapping when both exist, the game key matches (ignoring case)
    /// and less than one second has passed. On a failed reload it falls back to the cache for the
    /// same game. It returns false only when loading fails and no cache exists for this game.
    /// </summary>
    private bool TryLoadPresetRuntimeConfig(out GiftEffectsFile? effects, out GiftMappingFile mapping)
    {
        var gameKey = GetActiveGameKey();
        if (_presetRuntimeEffects is not null
            && _presetRuntimeMapping is not null
            && string.Equals(_presetRuntimeGameKey, gameKey, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _presetRuntimeLoadedAtUtc < TimeSpan.FromSeconds(1))
        {
            effects = _presetRuntimeEffects;
            mapping = _presetRuntimeMapping;
            return true;
        }

        if (!TryLoadCurrentGiftConfig(out effects, out mapping, out var reloadError))
        {
            Logger.Warn($"[Presets] Mapping reload failed; retaining the last valid configuration", new { reason = "preset_mapping_reload_failed", game = gameKey, error = reloadError });
            if (_presetRuntimeEffects is null
                || _presetRuntimeMapping is null
                || !string.Equals(_presetRuntimeGameKey, gameKey, StringComparison.OrdinalIgnoreCase))
                return false;
            effects = _presetRuntimeEffects;
            mapping = _presetRuntimeMapping;
            // Refreshing the timestamp after a failure means the next calls within one second use
            // the cache instead of retrying the load.
            _presetRuntimeLoadedAtUtc = DateTime.UtcNow;
            return true;
        }
        _presetRuntimeEffects = effects;
        _presetRuntimeMapping = mapping;
        _presetRuntimeGameKey = gameKey;
        _presetRuntimeLoadedAtUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// If loading fails, the overlay service is cleared and null is returned. With
    /// persistPublicSnapshot set, it builds a public mapping document, saves it locally and then
    /// tries the cloud; a refused cloud save returns null. Any exception is logged and also gives
    /// null.
    /// </summary>
    private async Task<GiftOverlaySnapshot?> RefreshGiftOverlayStateAsync(
        GiftEffectsFile? effects = null,
        GiftMappingFile? mapping = null,
        List<GiftCatalogItem>? giftCatalog = null,
        GiftOverlayOptions? options = null,
        string? filter = null,
        bool persistPublicSnapshot = false)
    {
        try
        {
            // If only one of effects and mapping is supplied, both are reloaded, and the supplied
            // effects are replaced.
            if (effects is null || mapping is null)
            {
                if (!TryLoadCurrentGiftConfig(out effects, out var loadedMapping, out var loadError))
                {
                    Logger.Warn($"[Overlay] Configuration unavailable: {loadError}");
                    _giftOverlayService.Clear();
                    return null;
                }

                mapping = loadedMapping;
            }

            if (effects is null)
                return null;

            // Catalog, filter and options are each loaded only when the caller did not pass them.
            giftCatalog ??= await LoadGiftCatalogAsync();
            var selectedFilter = NormalizeGiftOverlayFilter(filter ?? LoadGiftOverlayFilter());
            var selectedOptions = EffectiveGiftOverlayOptions(options ?? LoadGiftOverlayOptions(selectedFilter));

            var snapshot = BuildGiftOverlaySnapshot(effects, mapping, giftCatalog, selectedOptions);
            _giftOverlayService.Configure(snapshot);

            if (persistPublicSnapshot)
            {
                // Legacy mappings are converted only when no presets exist.
                var presetRules = mapping.Presets.Count > 0
                    ? mapping.Presets
                    : ConvertLegacyMappingsToPresets(mapping.Mappings);
                var publicMapping = CreateGiftMappingDocument(
                    presetRules,
                    selectedOptions,
                    selectedFilter,
                    mapping.PresetsCustomized,
                    mapping.EffectLabelOverrides);
                // Existing overlays are copied first, so the entry for the selected filter is the
                // one built from the current options.
                foreach (var overlayEntry in mapping.Overlays)
                    publicMapping.Overlays[overlayEntry.Key] = overlayEntry.Value;
                publicMapping.Overlays[selectedFilter] = ToGiftMappingOverlay(selectedOptions, selectedFilter);
                // The snapshot is rebuilt from the public mapping so its profiles include that
                // updated entry. The service keeps the snapshot configured earlier, and this
                // rebuilt one is what gets returned and persisted.
                snapshot = BuildGiftOverlaySnapshot(effects, publicMapping, giftCatalog, selectedOptions);
                publicMapping.OverlaySnapshot = snapshot;
                var payload = JsonSerializer.Serialize(publicMapping, _giftJsonWrite);
                SavePersistedGiftMapping(payload);
                // At this point the local save and the service configuration have already
                // happened, yet the caller still sees null and treats the refresh as a failure.
                if (!await SaveCloudGiftMappingIfAllowedAsync(payload).ConfigureAwait(true))
                    return null;
            }

            return snapshot;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Overlay] Failed to refresh gift overlay: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The title comes from the selected game's title, then from effects.Game, then from the
    /// runtime config's game name, taking the first that is not blank. Profiles convert each
    /// mapping overlay back to options and key them without regard to case.
    /// </summary>
    private GiftOverlaySnapshot BuildGiftOverlaySnapshot(
        GiftEffectsFile effects,
        GiftMappingFile mapping,
        List<GiftCatalogItem> giftCatalog,
        GiftOverlayOptions options)
    {
        var (items, overlayGroups) = BuildGiftOverlayItems(effects, mapping, giftCatalog);

        var gameTitle = _selectedGame?.Title;
        if (string.IsNullOrWhiteSpace(gameTitle))
            gameTitle = string.IsNullOrWhiteSpace(effects.Game) ? _runtimeService.Config.GameName : effects.Game;

        return new GiftOverlaySnapshot(
            GetActiveGameKey(),
            gameTitle,
            items,
            options,
            Groups: overlayGroups,
            Profiles: mapping.Overlays.ToDictionary(
                overlay => overlay.Key,
                overlay => FromGiftMappingOverlay(overlay.Value),
                StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Catalog gifts are indexed by name and effects by id, ignoring case, and the first duplicate
    /// wins. An overlay group is kept only if it is not null, its Id is unchanged by
    /// GiftOverlayPresentation.Filter and it is not a reserved "all", "positive" or "negative" id.
    /// Groups are then deduplicated by exact Id.
    /// </summary>
    private static (List<GiftOverlayItem> Items, GiftOverlayGroup[] Groups) BuildGiftOverlayItems(
        GiftEffectsFile effects,
        GiftMappingFile mapping,
        List<GiftCatalogItem> giftCatalog)
    {
        var catalogByName = giftCatalog
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var effectById = effects.Effects
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var overlayGroups = (effects.OverlayGroups ?? new List<GiftOverlayGroup>())
            .Where(g => g is not null
                        && GiftOverlayPresentation.Filter(g.Id) == g.Id
                        && g.Id is not ("all" or "positive" or "negative"))
            .GroupBy(g => g.Id)
            .Select(g => g.First())
            .ToArray();

        var overlayItems = new List<GiftOverlayItem>();
        foreach (var preset in (mapping.Presets.Count > 0
                        ? mapping.Presets
                        : ConvertLegacyMappingsToPresets(mapping.Mappings))
                    .Select(NormalizePresetRule))
        {
            // A preset is skipped when its effect is unknown, it is hidden, its event type has no
            // artwork, its name is blank, or its quantity is invalid for the effect.
            if (!effectById.TryGetValue(preset.EffectId, out var effect))
                continue;
            // The preset's OverlayVisible overrides the effect default only when it is set.
            if (!(preset.OverlayVisible ?? effect.OverlayVisible))
                continue;
            var isGift = preset.EventType == "gift";
            if (!isGift && !EventOverlayArtwork.Supports(preset.EventType)) continue;
            // Gift presets are named by gift; event presets by their generic event.
            var name = isGift
                ? preset.EventConfig.GetValueOrDefault("gift_name", "")
                : PresetEventLabel(preset);
            if (string.IsNullOrWhiteSpace(name)) continue;

            catalogByName.TryGetValue(name, out var gift);
            var group = preset.OverlayGroup ?? effect.OverlayGroup;
            // This comparison is case-sensitive. A preset group "Boss" against a defined "boss"
            // falls back to "", the ungrouped value.
            if (!overlayGroups.Any(g => g.Id == group)) group = "";
            // Quantity is checked only for effects that declare quantity support.
            if (effect.Quantity?.Supported == true && !effect.Quantity.IsValid(preset.EffectQuantity))
                continue;
            // An explicit overlay label is passed through the effect's quantity display when one
            // exists, and used as written otherwise. Without an explicit label,
            // QuantityEffectLabel builds one, taking mapping.EffectLabelOverrides into account.
            var label = !string.IsNullOrWhiteSpace(preset.OverlayLabel)
                ? (effect.Quantity?.DisplayLabel(preset.OverlayLabel, preset.EffectQuantity, true) ??
                   preset.OverlayLabel)
                : QuantityEffectLabel(
                    mapping.EffectLabelOverrides,
                    effect,
                    preset);
            // Gift items take their image and coins from the catalog, with "" and 0 when the gift
            // is not in the catalog. Event items get generated artwork, zero coins and their event
            // name in the last argument. The overlay quantity is clamped to 0 through 9999, so
            // 12000 becomes 9999 and -3 becomes 0.
            overlayItems.Add(new GiftOverlayItem(
                name,
                effect.Id,
                label,
                EffectivePresetEffectPolarity(preset, effect),
                isGift ? gift?.Image ?? "" : EventOverlayArtwork.DataUrl(preset.EventType),
                isGift ? gift?.Coins ?? 0 : 0,
                group,
                effect.OverlayIcon,
                Math.Clamp(effect.OverlayQuantity, 0, 9999),
                preset.OverlayLayout,
                preset.Id,
                preset.EffectImageUrl ?? effect.OverlayImage,
                isGift ? "" : name));
        }
        return (overlayItems, overlayGroups);
    }

    /// <summary>
    /// Messages from the overlay service are logged in the gift colour.
    /// </summary>
    private string EnsureGiftOverlayStarted()
        => _giftOverlayService.EnsureStarted(msg => LogMessage(msg, ColorGift, true));

    /// <summary>
    /// Starts the overlay service before building the URL. The browser-source form adds the website
    /// base URL and the overlay token; the other form is the service's overlay URL.
    /// </summary>
    private string BuildGiftOverlayUrl(
        GiftOverlayOptions? options = null,
        string? filter = null,
        bool browserSource = false)
    {
        EnsureGiftOverlayStarted();
        var selectedFilter = NormalizeGiftOverlayFilter(filter ?? LoadGiftOverlayFilter());
        var selectedOptions = EffectiveGiftOverlayOptions(
            options ?? LoadGiftOverlayOptions(selectedFilter));
        return browserSource
            ? _giftOverlayService.GetBrowserSourceUrl(
                GetWebsiteBaseUrl(), selectedOptions, selectedFilter,
                GetOrCreateGiftOverlayToken())
            : _giftOverlayService.GetOverlayUrl(selectedOptions, selectedFilter);
    }

    /// <summary>
    /// Being async void, it catches every exception itself and shows it in a dialog. Preview needs
    /// the custom overlay feature. The URL is built before the refresh, and the preview opens even
    /// if the refresh returns null.
    /// </summary>
    private async void OpenGiftOverlayPreview(GiftOverlayOptions? options = null, string? filter = null)
    {
        try
        {
            if (!CurrentGameHasCustomOverlay())
            {
                LauncherDialog.Show(this,
                    L.T("Overlay preview and style controls are available for games in your library."),
                    L.T("Overlay Locked"));
                return;
            }
            var url = BuildGiftOverlayUrl(options, filter, browserSource: true);
            await RefreshGiftOverlayStateAsync();
            ConfirmAndOpenExternalUrl(
                url,
                L.T("Open Overlay Preview"),
                L.T("Gift Overlay preview opens in your browser."),
                L.T("Open Preview"),
                "overlay_preview");
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, ex.Message, L.T("Overlay"));
        }
    }

    /// <summary>
    /// The filter and options are resolved once and passed to both the refresh and the URL, so the
    /// copied link matches the snapshot that was saved. Each exit records a success or failure
    /// funnel event, and every failure shows a dialog and returns false.
    /// </summary>
    private async Task<bool> CopyGiftOverlayLink(
        GiftOverlayOptions? options = null,
        string? filter = null,
        bool showGuide = false,
        GiftEffectsFile? effects = null,
        GiftMappingFile? mapping = null)
    {
        try
        {
            if (!CurrentGameHasBasicOverlay())
            {
                LauncherDialog.Show(this,
                    L.T("Gift Overlay is available for games in your library."),
                    L.T("Overlay Locked"));
                return false;
            }
            var effectiveFilter = NormalizeGiftOverlayFilter(filter ?? LoadGiftOverlayFilter());
            var effectiveOptions = EffectiveGiftOverlayOptions(
                options ?? LoadGiftOverlayOptions(effectiveFilter));
            // This refresh persists the public snapshot. A null result covers both load failures
            // and a refused cloud save.
            if (await RefreshGiftOverlayStateAsync(effects, mapping,
                    options: effectiveOptions, filter: effectiveFilter,
                    persistPublicSnapshot: true)
                    .ConfigureAwait(true) is null)
            {
                TrackLauncherFunnel("launcher_overlay_copy_failed", new
                {
                    overlay_filter = effectiveFilter,
                    failure_reason = "snapshot unavailable"
                });
                LauncherDialog.Show(this,
                    L.T("Could not save the gift overlay. Please try again."),
                    L.T("Overlay"));
                return false;
            }
            // The link is copied only after the snapshot was saved.
            Clipboard.SetText(BuildGiftOverlayUrl(
                effectiveOptions, effectiveFilter, browserSource: true));
            // The guide dialog is modal, so the success event and log entry follow after it
            // closes.
            if (showGuide)
                using (var guideDialog = new OverlayCopyGuideDialog())
                    guideDialog.ShowDialog(this);
            TrackLauncherFunnel("launcher_overlay_copy_success", new
            {
                overlay_filter = effectiveFilter
            });
            LogMessage($"[Overlay] Public overlay link copied ({effectiveFilter}). Add it as TikTok LIVE Studio Browser Source.", ColorGift);
            return true;
        }
        catch (Exception ex)
        {
            TrackLauncherFunnel("launcher_overlay_copy_failed", new
            {
                failure_reason = ex.Message
            });
            LauncherDialog.Show(this, ex.Message, L.T("Overlay"));
            return false;
        }
    }
}

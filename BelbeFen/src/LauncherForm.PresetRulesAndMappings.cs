/*
 * Normalizes and persists the preset rules that link stream events to effects, together with the
 * overlay layout saved beside them. Each rule passes through NormalizePresetRule, which
 * canonicalizes its event type, config, polarity and audio settings and derives an EventKey. Rules
 * are then de-duplicated on that key, keeping the first rule for each key. Documents are built
 * either from presets or from a legacy gift-name-to-effect dictionary, and Mappings is always
 * rebuilt from the gift presets so both views agree. Reading the saved override file runs a schema
 * compatibility check, quarantines invalid content, normalizes the document and rewrites the file
 * when normalization changed its text.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelbeFen
{
	public partial class LauncherForm : Form
	{
		/// <summary>
		/// Maps the accepted aliases to "positive" or "negative". Any other text yields "", which
		/// callers treat as no explicit polarity.
		/// </summary>
		private static string NormalizePresetEffectPolarity(string value)
		{
			string text = NormalizePresetComparableText(value);
			return text switch
			{
				"positive" or "pos" or "+" => "positive",
				"negative" or "neg" or "-" => "negative",
				_ => ""
			};
		}

		/// <summary>
		/// Only an effect whose Polarity equals "negative", ignoring case, counts as negative. A
		/// null effect or any other polarity falls back to "positive".
		/// </summary>
		private static string DefaultPresetEffectPolarity(GiftEffectDef? effect)
		{
			return string.Equals(effect?.Polarity, "negative", StringComparison.OrdinalIgnoreCase) ? "negative" : "positive";
		}

		/// <summary>
		/// A recognized rule override wins; otherwise the effect's default applies. For example, a
		/// rule with "neg" on an effect with no polarity gives "negative".
		/// </summary>
		private static string EffectivePresetEffectPolarity(GiftPresetRule? rule, GiftEffectDef? effect)
		{
			string ruleOverride = NormalizePresetEffectPolarity(rule?.EffectPolarity ?? "");
			if (!string.IsNullOrWhiteSpace(ruleOverride))
				return ruleOverride;
			return DefaultPresetEffectPolarity(effect);
		}

		/// <summary>
		/// Returns the value to store. That value is "" when the request is unrecognized or equals
		/// the effect's default, so only real deviations are saved. For example, requesting "+" for
		/// a positive effect stores "", and requesting "-" for it stores "negative".
		/// </summary>
		private static string StoredPresetEffectPolarityOverride(string? requestedPolarity, GiftEffectDef? effect)
		{
			string normalized = NormalizePresetEffectPolarity(requestedPolarity);
			if (string.IsNullOrWhiteSpace(normalized))
				return "";
			return string.Equals(normalized, DefaultPresetEffectPolarity(effect), StringComparison.OrdinalIgnoreCase)
				? ""
				: normalized;
		}

		/// <summary>
		/// Hyphens and spaces become underscores before matching, so "viewer-likes" and "viewer
		/// likes" both become "likes_by_person". Unknown or empty types fall back to "gift" instead
		/// of being rejected.
		/// </summary>
		private static string NormalizePresetEventType(string? value)
		{
			var v = NormalizePresetComparableText(value).Replace("-", "_").Replace(" ", "_");
			return v switch
			{
				"gift" => "gift",
				"likes_by_person" or "like_by_person" or "viewer_likes" => "likes_by_person",
				"all_likes" or "likes" => "all_likes",
				"follow" => "follow",
				"minmax_coins" or "coins" or "min_max_coins" => "min_max_coins",
				"join" or "member" or "viewer_join" => "viewer_join",
				"chat" => "chat",
				"share" => "share",
				"super_fan" or "superfan" => "super_fan",
				"custom" => "custom",
				_ => "gift"
			};
		}

		/// <summary>
		/// A null config or a missing key gives "". A found value passes through
		/// NormalizePresetText. Whether the lookup ignores case depends on the dictionary's
		/// comparer.
		/// </summary>
		private static string GetPresetConfigValue(IReadOnlyDictionary<string, string>? config, string key)
		{
			if (config == null)
				return "";
			return config.TryGetValue(key, out var value) ? NormalizePresetText(value) : "";
		}

		/// <summary>
		/// Parses with the invariant culture. A missing, empty or non-integer value returns
		/// fallback; for example "12" gives 12 and "abc" gives fallback.
		/// </summary>
		private static int GetPresetConfigInt(IReadOnlyDictionary<string, string>? config, string key, int fallback = 0)
		{
			return int.TryParse(GetPresetConfigValue(config, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
				? value
				: fallback;
		}

		/// <summary>
		/// The key identifies what a trigger reacts to, so two rules with equal keys are treated as
		/// duplicates elsewhere. Counts are clamped to at least 1 and coin bounds to at least 0. A
		/// likes_by_person rule with count "0" or no count gives "likes_by_person:1", and min "-5"
		/// with max "100" gives "min_max_coins:0:100". Follow, join, share and super fan carry no
		/// parameters, so only one rule of each can survive de-duplication.
		/// </summary>
		private static string BuildPresetEventKey(string? eventType, IReadOnlyDictionary<string, string>? config)
		{
			var type = NormalizePresetEventType(eventType);
			return type switch
			{
				"gift" => "gift:" + NormalizePresetComparableText(GetPresetConfigValue(config, "gift_name")),
				"likes_by_person" => "likes_by_person:" + Math.Max(1, GetPresetConfigInt(config, "count", 1)),
				"all_likes" => "all_likes:" + Math.Max(1, GetPresetConfigInt(config, "total", 1)),
				"follow" => "follow",
				"min_max_coins" => "min_max_coins:" + Math.Max(0, GetPresetConfigInt(config, "min", 0)) + ":" + Math.Max(0, GetPresetConfigInt(config, "max", 0)),
				"viewer_join" => "viewer_join",
				"chat" => "chat:" + NormalizePresetComparableText(GetPresetConfigValue(config, "content")),
				"share" => "share",
				"super_fan" => "super_fan",
				"custom" => "custom:" + NormalizePresetComparableText(GetPresetConfigValue(config, "name")),
				_ => type
			};
		}

		/// <summary>
		/// Count values are clamped the same way as in BuildPresetEventKey, so the label matches
		/// the key. Chat without content gets the any-message text, and coin-range and custom
		/// triggers get unsupported labels.
		/// </summary>
		private static string PresetEventLabel(GiftPresetRule rule)
		{
			var type = NormalizePresetEventType(rule.EventType);
			return type switch
			{
				"gift" => L.F("Gift: {0}", GetPresetConfigValue(rule.EventConfig, "gift_name")),
				"likes_by_person" => L.F("Likes By Person: {0}", Math.Max(1, GetPresetConfigInt(rule.EventConfig, "count", 1))),
				"all_likes" => L.F("All Likes: {0}", Math.Max(1, GetPresetConfigInt(rule.EventConfig, "total", 1))),
				"follow" => L.T("Follow"),
				"min_max_coins" => L.T("Unsupported coin range trigger"),
				"viewer_join" => L.T("Viewer Join"),
				"chat" => string.IsNullOrWhiteSpace(GetPresetConfigValue(rule.EventConfig, "content")) ? L.T("Chat: any message") : L.F("Chat: {0}", GetPresetConfigValue(rule.EventConfig, "content")),
				"share" => L.T("Share"),
				"super_fan" => L.T("Super Fan"),
				"custom" => L.T("Unsupported custom trigger"),
				_ => type
			};
		}

		/// <summary>
		/// Mutates and returns the same instance, or a new one when given null. EventType and
		/// EventConfig are normalized before EventKey is derived from them, so the key reflects the
		/// cleaned values. Config entries with blank keys are dropped and the rest are trimmed into
		/// a case-insensitive dictionary. Keys that differ only by case or surrounding spaces
		/// collide, and ToDictionary then throws ArgumentException.
		/// </summary>
		private static GiftPresetRule NormalizePresetRule(GiftPresetRule? rule)
		{
			if (rule == null)
				rule = new GiftPresetRule();
			rule.Id = string.IsNullOrWhiteSpace(rule.Id) ? Guid.NewGuid().ToString("N") : rule.Id.Trim();
			rule.EventType = NormalizePresetEventType(rule.EventType);
			rule.EffectId = NormalizePresetText(rule.EffectId);
			rule.EventConfig ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			rule.EventConfig = rule.EventConfig
				.Where(kv => !string.IsNullOrWhiteSpace(kv.Key))
				.ToDictionary(kv => kv.Key.Trim(), kv => NormalizePresetText(kv.Value), StringComparer.OrdinalIgnoreCase);
			rule.EventKey = BuildPresetEventKey(rule.EventType, rule.EventConfig);
			rule.EffectPolarity = NormalizePresetEffectPolarity(rule.EffectPolarity);
			rule.OverlayLayout = rule.OverlayLayout?.Normalize();
			// The image URL is cleared unless EffectGifPreview.IsOfficialGif accepts it.
			if (!EffectGifPreview.IsOfficialGif(rule.EffectImageUrl))
				rule.EffectImageUrl = null;
			// Labels longer than 160 characters are cut to their first 160.
			if (rule.OverlayLabel?.Length > 160) rule.OverlayLabel = rule.OverlayLabel[..160];
			rule.LocalAudioPath = NormalizePresetText(rule.LocalAudioPath);
			rule.LocalAudioVolume = ClampPresetAudioVolume(rule.LocalAudioVolume);
			return rule;
		}

		/// <summary>
		/// Keeps the first occurrence of each id, compared case-insensitively. A blank or repeated
		/// id gets a fresh GUID in "N" format, and the loop retries until that GUID is also unused
		/// in this list.
		/// </summary>
		private static void EnsureUniquePresetRuleIds(List<GiftPresetRule> rules)
		{
			var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var rule in rules)
			{
				rule.Id = NormalizePresetText(rule.Id);
				if (string.IsNullOrWhiteSpace(rule.Id) || !ids.Add(rule.Id))
				{
					do { rule.Id = Guid.NewGuid().ToString("N"); } while (!ids.Add(rule.Id));
				}
			}
		}

		/// <summary>
		/// Each pair whose gift name and effect are both non-blank becomes a gift rule with a
		/// gift_name config entry. Pairs with a blank side are skipped, and null input gives an
		/// empty list.
		/// </summary>
		private static List<GiftPresetRule> ConvertLegacyMappingsToPresets(Dictionary<string, string>? mappings)
		{
			var presets = new List<GiftPresetRule>();
			if (mappings == null)
				return presets;
			foreach (var pair in mappings)
			{
				var giftName = NormalizePresetText(pair.Key);
				var effectId = NormalizePresetText(pair.Value);
				if (string.IsNullOrWhiteSpace(giftName) || string.IsNullOrWhiteSpace(effectId))
					continue;
				presets.Add(NormalizePresetRule(new GiftPresetRule
				{
					EventType = "gift",
					EffectId = effectId,
					EventConfig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["gift_name"] = giftName }
				}));
			}
			return presets;
		}

		/// <summary>
		/// Reverse of the legacy conversion: only gift rules with both a gift name and an effect id
		/// contribute. A later rule overwrites an earlier one with the same gift name, ignoring
		/// case. Each rule is normalized in place as it is read.
		/// </summary>
		private static Dictionary<string, string> RebuildGiftMappingsFromPresets(IEnumerable<GiftPresetRule>? presets)
		{
			var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (presets == null)
				return result;
			foreach (var rule in presets)
			{
				var normalized = NormalizePresetRule(rule);
				if (!string.Equals(normalized.EventType, "gift", StringComparison.OrdinalIgnoreCase))
					continue;
				var giftName = GetPresetConfigValue(normalized.EventConfig, "gift_name");
				if (string.IsNullOrWhiteSpace(giftName) || string.IsNullOrWhiteSpace(normalized.EffectId))
					continue;
				result[giftName] = normalized.EffectId;
			}
			return result;
		}

		/// <summary>
		/// Stricter than document normalization. A rule must also pass PresetRuleHasAction against
		/// the known effect ids and have an event type listed in AllowedPresetEventChoices. Then
		/// only the first rule per EventKey is kept and ids are made unique.
		/// </summary>
		private static List<GiftPresetRule> FilterValidPresetRules(IEnumerable<GiftPresetRule>? presets, GiftEffectsFile effects)
		{
			// Blank effect ids are excluded, and lookups ignore case.
			var knownEffects = effects.Effects.Select(e => e.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.OrdinalIgnoreCase);
			var knownTypes = AllowedPresetEventChoices.Select(choice => choice.Type).ToHashSet(StringComparer.OrdinalIgnoreCase);
			var result = new List<GiftPresetRule>();
			var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var raw in presets ?? Enumerable.Empty<GiftPresetRule>())
			{
				var rule = NormalizePresetRule(raw);
				if (!PresetRuleHasAction(rule, knownEffects)) continue;
				if (!knownTypes.Contains(rule.EventType)) continue;
				if (string.IsNullOrWhiteSpace(rule.EventKey)) continue;
				if (!seenKeys.Add(rule.EventKey)) continue;
				result.Add(rule);
			}
			EnsureUniquePresetRuleIds(result);
			return result;
		}

		/// <summary>
		/// Copies the options field by field. A blank filter is stored as "all".
		/// </summary>
		private static GiftMappingOverlayData ToGiftMappingOverlay(GiftOverlayOptions options, string filter)
		{
			return new GiftMappingOverlayData
			{
				Filter = string.IsNullOrWhiteSpace(filter) ? "all" : filter,
				ItemIds = options.ItemIds,
				Arrangement = options.Arrangement,
				DefaultGroupsVersion = options.DefaultGroupsVersion,
				Rows = options.Rows,
				Columns = options.Columns,
				FontSize = options.FontSize,
				IconSize = options.IconSize,
				Gap = options.Gap,
				BackgroundOpacity = options.BackgroundOpacity,
				ShowBoxes = options.ShowBoxes,
				ShowEventDescription = options.ShowEventDescription,
				ShowEffectName = options.ShowEffectName,
				ShowEffectImage = options.ShowEffectImage,
				ShowPositive = options.ShowPositive,
				ShowNegative = options.ShowNegative,
				Layout = options.Layout,
				Title = options.Title,
				Color = options.Color
			};
		}

		/// <summary>
		/// A null overlay gives Default. A non-positive Rows, Columns, FontSize or IconSize, or a
		/// negative Gap or BackgroundOpacity, takes the default value first and is then clamped.
		/// For example, Rows 0 takes the default rows, Columns 20 becomes 12 and FontSize 8 becomes
		/// 12.
		/// </summary>
		private static GiftOverlayOptions FromGiftMappingOverlay(GiftMappingOverlayData? overlay)
		{
			if (overlay == null)
				return GiftOverlayOptions.Default;
			return new GiftOverlayOptions(
				Math.Clamp(overlay.Rows <= 0 ? GiftOverlayOptions.Default.Rows : overlay.Rows, 1, 12),
				Math.Clamp(overlay.Columns <= 0 ? GiftOverlayOptions.Default.Columns : overlay.Columns, 1, 12),
				Math.Clamp(overlay.FontSize <= 0 ? GiftOverlayOptions.Default.FontSize : overlay.FontSize, 12, 42),
				Math.Clamp(overlay.IconSize <= 0 ? GiftOverlayOptions.Default.IconSize : overlay.IconSize, 18, 80),
				Math.Clamp(overlay.Gap < 0 ? GiftOverlayOptions.Default.Gap : overlay.Gap, 0, 28),
				Math.Clamp(overlay.BackgroundOpacity < 0 ? GiftOverlayOptions.Default.BackgroundOpacity : overlay.BackgroundOpacity, 0, 95),
				overlay.ShowBoxes,
				overlay.Layout?.Normalize(),
				overlay.Title,
				overlay.Color)
			{
				ShowEventDescription = overlay.ShowEventDescription,
				ShowEffectName = overlay.ShowEffectName,
				ItemIds = overlay.ItemIds,
				Arrangement = overlay.Arrangement,
				DefaultGroupsVersion = overlay.DefaultGroupsVersion,
				ShowEffectImage = overlay.ShowEffectImage,
				ShowPositive = overlay.ShowPositive,
				ShowNegative = overlay.ShowNegative
			};
		}

		/// <summary>
		/// Legacy overload: converts the dictionary into gift presets and delegates to the preset
		/// overload.
		/// </summary>
		private GiftMappingFile CreateGiftMappingDocument(Dictionary<string, string>? mappings, GiftOverlayOptions? options = null, string? filter = null, bool presetsCustomized = false, Dictionary<string, string>? effectLabelOverrides = null)
		{
			return CreateGiftMappingDocument(ConvertLegacyMappingsToPresets(mappings), options, filter, presetsCustomized, effectLabelOverrides);
		}

		/// <summary>
		/// Normalized presets with an empty key or no action are dropped, and GroupBy keeps the
		/// first rule per key in first-seen order. Missing options and filter are loaded from
		/// stored settings. The overlay map read from config gets this overlay under its normalized
		/// filter, replacing any entry already there.
		/// </summary>
		private GiftMappingFile CreateGiftMappingDocument(IEnumerable<GiftPresetRule>? presets, GiftOverlayOptions? options = null, string? filter = null, bool presetsCustomized = false, Dictionary<string, string>? effectLabelOverrides = null)
		{
			var normalizedPresets = (presets ?? Enumerable.Empty<GiftPresetRule>())
				.Select(NormalizePresetRule)
				.Where(r => !string.IsNullOrWhiteSpace(r.EventKey) && PresetRuleHasAction(r))
				.GroupBy(r => r.EventKey, StringComparer.OrdinalIgnoreCase)
				.Select(g => g.First())
				.ToList();
			EnsureUniquePresetRuleIds(normalizedPresets);
			var selectedOverlay = options ?? LoadGiftOverlayOptions("all");
			var overlayFilter = filter ?? LoadGiftOverlayFilter();
			var overlay = ToGiftMappingOverlay(selectedOverlay, overlayFilter);
			var overlays = ReadGiftMappingOverlaysFromConfig();
			overlays[NormalizeGiftOverlayFilter(overlay.Filter)] = overlay;
			return new GiftMappingFile
			{
				SchemaVersion = 2,
				SchemaId = CurrentGiftMappingSchemaId,
				GameSlug = GetActiveGameCloudSlug(),
				UpdatedAt = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
				PresetsCustomized = presetsCustomized,
				Presets = normalizedPresets,
				Mappings = RebuildGiftMappingsFromPresets(normalizedPresets),
				EffectLabelOverrides = NormalizeEffectLabelOverrides(effectLabelOverrides),
				Overlay = overlay,
				Overlays = overlays,
				OverlayToken = GetOrCreateGiftOverlayToken()
			};
		}

		/// <summary>
		/// Repairs a loaded document in place and returns it. Null collections are replaced, null
		/// overlay entries are dropped, and every overlay is re-keyed by its normalized filter, or
		/// by its key when its filter is blank, with its Filter rewritten to match.
		/// </summary>
		private static GiftMappingFile NormalizeGiftMappingDocument(GiftMappingFile? doc)
		{
			if (doc == null)
				doc = new GiftMappingFile();
			if (doc.SchemaVersion <= 0)
				doc.SchemaVersion = 1;
			if (string.IsNullOrWhiteSpace(doc.SchemaId))
				doc.SchemaId = CurrentGiftMappingSchemaId;
			if (doc.Mappings == null)
				doc.Mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			if (doc.Presets == null)
				doc.Presets = new List<GiftPresetRule>();
			doc.EffectLabelOverrides = NormalizeEffectLabelOverrides(doc.EffectLabelOverrides);
			if (doc.Overlays == null)
				doc.Overlays = new Dictionary<string, GiftMappingOverlayData>(StringComparer.OrdinalIgnoreCase);
			else
				doc.Overlays = doc.Overlays
					.Where(kv => kv.Value != null)
					.ToDictionary(kv => NormalizeGiftOverlayFilter(string.IsNullOrWhiteSpace(kv.Value.Filter) ? kv.Key : kv.Value.Filter), kv =>
					{
						kv.Value.Filter = NormalizeGiftOverlayFilter(string.IsNullOrWhiteSpace(kv.Value.Filter) ? kv.Key : kv.Value.Filter);
						return kv.Value;
					}, StringComparer.OrdinalIgnoreCase);
			// The single Overlay is added only when no entry has its filter, so an existing entry
			// in Overlays takes precedence.
			if (doc.Overlay != null)
			{
				doc.Overlay.Filter = NormalizeGiftOverlayFilter(doc.Overlay.Filter);
				if (!doc.Overlays.ContainsKey(doc.Overlay.Filter))
					doc.Overlays[doc.Overlay.Filter] = doc.Overlay;
			}
			// Legacy Mappings become presets only when the document has no presets at all.
			if (doc.Presets.Count == 0 && doc.Mappings.Count > 0)
				doc.Presets = ConvertLegacyMappingsToPresets(doc.Mappings);
			doc.Presets = doc.Presets
				.Select(NormalizePresetRule)
				.Where(r => !string.IsNullOrWhiteSpace(r.EventKey) && PresetRuleHasAction(r))
				.GroupBy(r => r.EventKey, StringComparer.OrdinalIgnoreCase)
				.Select(g => g.First())
				.ToList();
			EnsureUniquePresetRuleIds(doc.Presets);
			doc.Mappings = RebuildGiftMappingsFromPresets(doc.Presets);
			// A version of 0 becomes 1 above and then 2 here, and a version of 3 stays 3.
			doc.SchemaVersion = Math.Max(2, doc.SchemaVersion);
			if (string.IsNullOrWhiteSpace(doc.UpdatedAt))
				doc.UpdatedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
			return doc;
		}

		/// <summary>
		/// Deep copy by a JSON round trip using the write options and then the read options,
		/// followed by normalization. A null deserialization result yields a normalized empty
		/// document.
		/// </summary>
		private static GiftMappingFile CloneGiftMappingDocument(GiftMappingFile source)
		{
			var json = JsonSerializer.Serialize(source, _giftJsonWrite);
			return NormalizeGiftMappingDocument(JsonSerializer.Deserialize<GiftMappingFile>(json, _giftJson) ?? new GiftMappingFile());
		}

		/// <summary>
		/// Prefers the document's UpdatedAt parsed as UTC. Otherwise it uses the file's last write
		/// time, and then DateTime.MinValue. File errors are swallowed so that the final fallback
		/// is reached.
		/// </summary>
		private static DateTime ParseGiftMappingUpdatedAt(GiftMappingFile? doc, string? path = null)
		{
			if (doc != null && DateTime.TryParse(doc.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsed))
				return parsed.ToUniversalTime();
			try
			{
				if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
					return File.GetLastWriteTimeUtc(path);
			}
			catch { }
			return DateTime.MinValue;
		}

		/// <summary>
		/// Returns false with an empty doc and json when the file is missing, rejected, fails to
		/// deserialize, has a different schema id after normalization, or when anything throws.
		/// </summary>
		private bool TryReadPersistedGiftMappingDocument(out GiftMappingFile doc, out string json)
		{
			doc = new GiftMappingFile();
			json = string.Empty;
			var path = GetGiftMappingOverridePath();
			if (!File.Exists(path))
				return false;
			try
			{
				var text = File.ReadAllText(path, Encoding.UTF8);
				var compatibility = GiftMappingSchemaCompatibility.NormalizeIncomingMappingJson(text, "", CurrentGiftMappingSchemaId);
				if (!compatibility.Accepted)
				{
					// Quarantine happens only when the compatibility error mentions "invalid".
					// Other rejections leave the file in place.
					if ((compatibility.Error ?? "").Contains("invalid", StringComparison.OrdinalIgnoreCase))
						QuarantinePersistedGiftMappingOverride(compatibility.Error ?? "saved gift mapping override invalid");
					return false;
				}
				if (!TryDeserializeGiftJson<GiftMappingFile>(compatibility.MappingJson ?? text, "saved gift mapping override", out var loaded, out var error))
				{
					QuarantinePersistedGiftMappingOverride(error);
					return false;
				}
				var normalized = NormalizeGiftMappingDocument(loaded);
				if (string.IsNullOrWhiteSpace(normalized.GameSlug))
					normalized.GameSlug = GetActiveGameCloudSlug();
				if (!string.Equals(normalized.SchemaId, CurrentGiftMappingSchemaId, StringComparison.OrdinalIgnoreCase))
					return false;
				doc = normalized;
				json = JsonSerializer.Serialize(doc, _giftJsonWrite);
				// The file is rewritten only when normalization changed the text. A disk-full
				// failure shows a warning, but the loaded document is still returned.
				if (!string.Equals(text, json, StringComparison.Ordinal))
				{
					try { SavePersistedGiftMapping(json); }
					catch (GiftMappingDiskFullException diskFull) { ShowMappingSpaceWarning(diskFull); }
				}
				// A file whose raw text mentions presets or mappings counts as present even when
				// both are empty, so a deliberately emptied override is still honored.
				return doc.Presets.Count > 0 ||
					doc.Mappings.Count > 0 ||
					text.Contains("presets", StringComparison.OrdinalIgnoreCase) ||
					text.Contains("mappings", StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				doc = new GiftMappingFile();
				json = string.Empty;
				return false;
			}
		}

		private bool TryReadPersistedGiftMapping(out string json)
		{
			return TryReadPersistedGiftMappingDocument(out _, out json);
		}

		/// <summary>
		/// Shows the disk-full dialog at most once until a save succeeds. Calls from other threads
		/// are re-posted with BeginInvoke, and nothing is shown once the form is disposed or before
		/// its handle exists.
		/// </summary>
		private void ShowMappingSpaceWarning(GiftMappingDiskFullException error)
		{
			if (_mappingDiskWarningShown || IsDisposed || !IsHandleCreated)
				return;
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => ShowMappingSpaceWarning(error)));
				return;
			}
			_mappingDiskWarningShown = true;
			LauncherDialog.Show(this, error.Message, L.T("Error"));
		}

		/// <summary>
		/// The warning flag is reset only after Save returns, so a failed save keeps further
		/// warnings suppressed.
		/// </summary>
		private void SavePersistedGiftMapping(string json)
		{
			GiftMappingStorage.Save(GetGiftMappingOverridePath(), json);
			_mappingDiskWarningShown = false;
		}

		/// <summary>
		/// Both save overloads mark presets as customized, attach the overlay snapshot after the
		/// document is built, and return the exact JSON written.
		/// </summary>
		private string SavePersistedGiftMappingDocument(Dictionary<string, string>? mappings, GiftOverlayOptions? options = null, string? filter = null, GiftOverlaySnapshot? overlaySnapshot = null)
		{
			var doc = CreateGiftMappingDocument(mappings, options, filter, presetsCustomized: true);
			doc.OverlaySnapshot = overlaySnapshot;
			var json = JsonSerializer.Serialize(doc, _giftJsonWrite);
			SavePersistedGiftMapping(json);
			return json;
		}

		private string SavePersistedGiftMappingDocument(IEnumerable<GiftPresetRule>? presets, GiftOverlayOptions? options = null, string? filter = null, GiftOverlaySnapshot? overlaySnapshot = null)
		{
			var doc = CreateGiftMappingDocument(presets, options, filter, presetsCustomized: true);
			doc.OverlaySnapshot = overlaySnapshot;
			var json = JsonSerializer.Serialize(doc, _giftJsonWrite);
			SavePersistedGiftMapping(json);
			return json;
		}

		/// <summary>
		/// Throws InvalidOperationException when the native hash returns null.
		/// </summary>
		private static string Sha256Text(string text)
		{
			return NativeMethods.Sha256Text(text) ?? throw new InvalidOperationException("Native SHA-256 failed.");
		}
	}
}

/*
 * Immutable records map snake_case JSON fields to C# properties through System.Text.Json
 * attributes, so each payload can be read into or written from a typed value. The prepare-tools
 * record nests the game-info record under its "game" field. Trailing optional parameters default
 * to null when their field is absent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, not on the
/// constructor parameter. PackageSize is a long, so sizes past the int range still fit.
/// </summary>
internal record LauncherStartGameInfo(
	[property: JsonPropertyName("id")] int Id,
	[property: JsonPropertyName("slug")] string Slug,
	[property: JsonPropertyName("title")] string Title,
	[property: JsonPropertyName("title_en")] string TitleEn,
	[property: JsonPropertyName("download_url")] string DownloadUrl,
	[property: JsonPropertyName("external_url")] string ExternalUrl,
	[property: JsonPropertyName("package_url")] string PackageUrl,
	[property: JsonPropertyName("package_version")] string PackageVersion,
	[property: JsonPropertyName("package_sha256")] string PackageSha256,
	[property: JsonPropertyName("package_size")] long PackageSize,
	[property: JsonPropertyName("package_key")] string PackageKey,
	[property: JsonPropertyName("package_entry")] string PackageEntry,
	[property: JsonPropertyName("runtime_type")] string RuntimeType,
	[property: JsonPropertyName("roblox_place_id")] string RobloxPlaceId,
	[property: JsonPropertyName("roblox_url")] string RobloxUrl
);

/// <summary>
/// ExpiresAt stays text; nothing here parses it into a date.
/// </summary>
internal record LauncherRobloxSessionData(
	[property: JsonPropertyName("code")] string Code,
	[property: JsonPropertyName("roblox_url")] string RobloxUrl,
	[property: JsonPropertyName("roblox_place_id")] string RobloxPlaceId,
	[property: JsonPropertyName("expires_at")] string ExpiresAt,
	[property: JsonPropertyName("launch_data")] string? LaunchData = null
);

internal record LauncherPlayAccess([property: JsonPropertyName("allowed")] bool Allowed);

internal record LauncherRobloxConnectionStatus(
	[property: JsonPropertyName("status")] string Status,
	[property: JsonPropertyName("connected")] bool Connected
);

/// <summary>
/// Both fields ending in Json hold plain strings, and this record does not parse their contents.
/// </summary>
internal record LauncherPrepareGameToolsData(
	[property: JsonPropertyName("game")] LauncherStartGameInfo Game,
	[property: JsonPropertyName("entitlement_expires_at")] string EntitlementExpiresAt,
	[property: JsonPropertyName("gift_effects_json")] string GiftEffectsJson,
	[property: JsonPropertyName("gift_effect_mapping_json")] string GiftEffectMappingJson,
	[property: JsonPropertyName("setup_locales")] Dictionary<string, string>? SetupLocales = null);

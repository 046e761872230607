/*
 * Describes one game entry as the launcher receives it in JSON: store text, media links, how it
 * runs (a runtime type plus an optional Roblox place id and URL) and whether, and until when, the
 * user has access to it.
 */
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// Owned, weekly free and new-release free are integers rather than booleans, so JSON numbers bind
/// to them. The two free flags are nullable and stay null when missing. Tags are a single string,
/// and dates such as the entitlement expiry stay unparsed strings here. Only the package version
/// has a default, null.
/// </summary>
internal record LauncherGameItem(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("game_id")] int GameId,
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("title_en")] string TitleEn,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("genre")] string Genre,
    [property: JsonPropertyName("icon")] string Icon,
    [property: JsonPropertyName("preview_video_url")] string PreviewVideoUrl,
    [property: JsonPropertyName("how_to_play_url")] string HowToPlayUrl,
    [property: JsonPropertyName("external_url")] string ExternalUrl,
    [property: JsonPropertyName("badge")] string Badge,
    [property: JsonPropertyName("tags")] string Tags,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("runtime_type")] string RuntimeType,
    [property: JsonPropertyName("roblox_place_id")] string RobloxPlaceId,
    [property: JsonPropertyName("roblox_url")] string RobloxUrl,
    [property: JsonPropertyName("owned")] int Owned,
    [property: JsonPropertyName("access_source")] string AccessSource,
    [property: JsonPropertyName("entitlement_expires_at")] string EntitlementExpiresAt,
    [property: JsonPropertyName("is_weekly_free")] int? IsWeeklyFree,
    [property: JsonPropertyName("is_new_release_free")] int? IsNewReleaseFree,
    [property: JsonPropertyName("new_release_free_until")] string NewReleaseFreeUntil,
    [property: JsonPropertyName("package_version")] string PackageVersion = null);

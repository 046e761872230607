using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// The data of /api/launcher/version: the latest launcher build and where to get it.
/// </summary>
internal record VersionInfo(
    [property: JsonPropertyName("latest")] string Latest,
    [property: JsonPropertyName("min_version")] string MinVersion,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("changelog")] string Changelog,
    [property: JsonPropertyName("release_notes")] List<string>? ReleaseNotes = null,
    [property: JsonPropertyName("exit_promo")] ExitPromoInfo? ExitPromo = null);

/// <summary>
/// The coupon offered when the launcher is closed, sent with the version reply.
/// </summary>
internal record ExitPromoInfo(
    [property: JsonPropertyName("coupon_code")] string CouponCode,
    [property: JsonPropertyName("message")] string Message);

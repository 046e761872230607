namespace BelbeFen;

/// <summary>The avatar of a live event's user, as the event payloads carry it.</summary>
internal static class TikTokUserFields
{
    /// <summary>The user's first avatar URL, or "" when there is none.</summary>
    internal static string Avatar(TikTokLive.User? user) =>
        user?.AvatarThumb?.UrlList.FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "";

    /// <summary>Writes avatar_url, the key the payloads use for the picture, when there is one.</summary>
    internal static void AddAvatar(Dictionary<string, string> payload, string? avatarUrl)
    {
        if (!string.IsNullOrWhiteSpace(avatarUrl)) payload["avatar_url"] = avatarUrl!;
    }
}

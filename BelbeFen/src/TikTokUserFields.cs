namespace BelbeFen;

/// <summary>The avatar fields of a live viewer, shared by the webcast and relay paths.</summary>
internal static class TikTokUserFields
{
    /// <summary>The first avatar URL of the thumb, medium or large image; "" when none.</summary>
    internal static string Avatar(TikTokLive.User? user)
        => new[] { user?.AvatarThumb, user?.AvatarMedium, user?.AvatarLarge }
            .SelectMany(image => image?.UrlList ?? Enumerable.Empty<string>())
            .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url)) ?? "";

    /// <summary>Sets the keys the game event context reads the avatar from, unless it is blank.</summary>
    internal static void AddAvatar(Dictionary<string, string> payload, string? avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(avatarUrl)) return;
        payload["avatar_url"] = avatarUrl!;
        payload["profile_picture_url"] = avatarUrl!;
    }
}

using System.Text.Json;

namespace BelbeFen;

/// <summary>
/// The relay transport's event shape and its parser. The relay connection itself (constructor,
/// StartAsync, DisposeAsync and the state the liveness check reads) is not written yet; this file
/// holds only what the gift settlement and the simulator frames need.
/// </summary>
internal sealed class TikTokRelayMonitor
{
    /// <summary>
    /// One relay event. Gift frames carry the shape TikTokGiftSimulator writes:
    /// {type, id, data:{user:{id,name,uniqueId,avatar}, giftId, giftName, diamondCount, giftType,
    /// groupId, repeatCount, repeatEnd}}.
    /// </summary>
    internal sealed record RelayEvent
    {
        public string Type { get; init; } = "";
        public long MsgId { get; init; }
        public string UserId { get; init; } = "";
        public string Nickname { get; init; } = "";
        public string UniqueId { get; init; } = "";
        public string AvatarUrl { get; init; } = "";
        public long GiftId { get; init; }
        public string GiftName { get; init; } = "";
        public int DiamondCount { get; init; }
        public int GiftType { get; init; }
        public long GroupId { get; init; }
        public int RepeatCount { get; init; }
        /// <summary>1 when the combo has ended; the frame's bool true.</summary>
        public int RepeatEnd { get; init; }
    }

    /// <summary>Null for text that is not a JSON object with a type.</summary>
    internal static RelayEvent? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "type") is not { Length: > 0 } type) return null;
            var data = Child(root, "data");
            var user = data is { } d ? Child(d, "user") : null;
            return new RelayEvent
            {
                Type = type,
                MsgId = Number(root, "id"),
                UserId = user is { } u1 ? Text(u1, "id") ?? "" : "",
                Nickname = user is { } u2 ? Text(u2, "name") ?? "" : "",
                UniqueId = user is { } u3 ? Text(u3, "uniqueId") ?? "" : "",
                AvatarUrl = user is { } u4 ? Text(u4, "avatar") ?? "" : "",
                GiftId = data is { } d1 ? Number(d1, "giftId") : 0,
                GiftName = data is { } d2 ? Text(d2, "giftName") ?? "" : "",
                DiamondCount = data is { } d3 ? (int)Number(d3, "diamondCount") : 0,
                GiftType = data is { } d4 ? (int)Number(d4, "giftType") : 0,
                GroupId = data is { } d5 ? Number(d5, "groupId") : 0,
                RepeatCount = data is { } d6 ? (int)Number(d6, "repeatCount") : 0,
                RepeatEnd = data is { } d7 ? (int)Number(d7, "repeatEnd") : 0,
            };
        }
        catch (JsonException) { return null; }
    }

    static JsonElement? Child(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;

    static string? Text(JsonElement parent, string name)
        => !parent.TryGetProperty(name, out var value) ? null
            : value.ValueKind == JsonValueKind.String ? value.GetString()
            : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : null;

    /// <summary>Numbers as numbers or numeric strings; true counts as 1.</summary>
    static long Number(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.True) return 1;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : 0;
    }
}

using Google.Protobuf;
using TikTokLive;

namespace BelbeFen;

/// <summary>
/// Encodes a simulated relay gift as the webcast gift message the direct socket would carry, so
/// simulated clicks run through the webcast gift path when no relay is attached.
/// </summary>
internal static class GiftWireSimulation
{
    internal static byte[] Webcast(TikTokRelayMonitor.RelayEvent ev)
    {
        // Simulator user ids such as "simulator:quick" are not numbers; they leave Id at 0, and
        // the settlement then falls back to the unique id.
        var user = new User { Nickname = ev.Nickname ?? "", DisplayId = ev.UniqueId ?? "" };
        if (ulong.TryParse(ev.UserId, out var id)) user.Id = id;
        if (!string.IsNullOrWhiteSpace(ev.AvatarUrl)) user.AvatarThumb = new AvatarImage { UrlList = { ev.AvatarUrl } };
        return new WebcastGiftMessage
        {
            GiftId = ev.GiftId,
            RepeatCount = ev.RepeatCount,
            RepeatEnd = ev.RepeatEnd,
            GroupId = ev.GroupId,
            User = user,
            Gift = new GiftStruct { Id = ev.GiftId, Name = ev.GiftName ?? "", DiamondCount = ev.DiamondCount, Type = ev.GiftType },
        }.ToByteArray();
    }
}

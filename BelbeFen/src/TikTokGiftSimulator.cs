/*
 * Simulates live-stream gift events as JSON "gift" frames and tracks combo streaks, keyed by
 * sender id and lowercased gift name. Click first flushes idle chains, then either extends the
 * streak or starts a new one. A non-combo gift gives one ended frame and keeps no chain. Scenario
 * replays a parsed list of quantities through Click. Frame and group ids come from one static
 * counter shared by all instances.
 */
using System.Text.Json;

namespace BelbeFen;

internal sealed class TikTokGiftSimulator
{
    internal record Sender(string Id, string Name, string UniqueId, string Avatar);
    internal record Gift(long Id, string Name, int Coins, bool Combo);
    /// <summary>
    /// Group is reused by every frame of one streak, and LastClick holds the latest click time in
    /// the caller's clock units.
    /// </summary>
    private sealed record Chain(Sender Sender, Gift Gift, long Group, int Count, long LastClick);
    private readonly Dictionary<(string Sender, string Gift), Chain> _chains = new();
    /// <summary>
    /// Starts at zero, and NextId decrements it atomically, so ids run -1, -2 and so on.
    /// </summary>
    private static long _id;
    internal const long IdleMilliseconds = 3000;
    private static long NextId() => Interlocked.Decrement(ref _id);

    internal (int Count, long RemainingMilliseconds) Progress(string senderId, string giftName, long now)
    {
        if (!_chains.TryGetValue((senderId, giftName.ToLowerInvariant()), out var chain))
            return (0, 0);
        // With LastClick 1000 and now 2500, remaining is 1500, and from now 4000 on the result is
        // (0, 0).
        var remaining = Math.Max(0, IdleMilliseconds - (now - chain.LastClick));
        return remaining <= 0 ? (0, 0) : (chain.Count, remaining);
    }
    private static string Frame(Chain c, bool end) => JsonSerializer.Serialize(new
    {
        type = "gift", id = NextId(),
        data = new
        {
            user = new { id = c.Sender.Id, name = c.Sender.Name, uniqueId = c.Sender.UniqueId, avatar = c.Sender.Avatar },
            giftId = c.Gift.Id, giftName = c.Gift.Name, diamondCount = c.Gift.Coins,
            giftType = c.Gift.Combo ? 1 : 0,
            groupId = c.Gift.Combo ? c.Group : 0,
            repeatCount = c.Count, repeatEnd = end
        }
    });
    internal IReadOnlyList<string> Click(Sender sender, Gift gift, long now, int quantity = 1)
    {
        if (quantity is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(quantity));
        // Flushing first ends an idle chain under this key, so the click starts a new group
        // instead of extending a stale one.
        var packets = Flush(now).ToList();
        var key = (sender.Id, gift.Name.ToLowerInvariant());
        _chains.TryGetValue(key, out var old);
        // Records compare by value, so any changed gift field ends the old streak, and so does a
        // total above 1000.
        if (old is not null && (old.Gift != gift || old.Count + quantity > 1000))
        {
            packets.Add(Frame(old, true)); _chains.Remove(key); old = null;
        }
        // With an old count of 5 and a quantity of 3, the count becomes 8 while the group and the
        // key stay the same.
        var next = new Chain(sender, gift, old?.Group ?? NextId(), checked((old?.Count ?? 0) + quantity), now);
        packets.Add(Frame(next, !gift.Combo));
        if (gift.Combo) _chains[key] = next;
        return packets;
    }

    internal static int[] ParseQuantities(string text)
    {
        // A full-width comma is treated as a comma, and empty input gives one empty part, which
        // fails parsing.
        var parts = text.Replace('，', ',').Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length is < 1 or > 20)
            throw new System.FormatException("1–20 × (1–100); total ≤ 1000");
        var counts = parts.Select(p =>
        {
            if (!int.TryParse(p, out var n) || n is < 1 or > 100)
                throw new System.FormatException("1–20 × (1–100); total ≤ 1000");
            return n;
        }).ToArray();
        if (counts.Sum() > 1000) throw new System.FormatException("1–20 × (1–100); total ≤ 1000");
        return counts;
    }
    internal IReadOnlyList<string> Scenario(Sender sender, Gift gift, long now, string quantities, bool duplicate, bool end)
    {
        var packets = new List<string>();
        foreach (var quantity in ParseQuantities(quantities))
        {
            var frames = Click(sender, gift, now, quantity);
            packets.AddRange(frames);
            // Only the last frame of each click is repeated, not any closing frame Click added
            // before it.
            if (duplicate) packets.Add(frames.Last());
        }
        var key = (sender.Id, gift.Name.ToLowerInvariant());
        if (end && _chains.Remove(key, out var chain)) { var frame = Frame(chain, true); packets.Add(frame); if (duplicate) packets.Add(frame); }
        return packets;
    }
    internal IReadOnlyList<string> Flush(long now)
    {
        var packets = new List<string>();
        // Iterates over a snapshot, so entries can be removed inside the loop.
        foreach (var item in _chains.ToArray())
            if (now - item.Value.LastClick >= IdleMilliseconds)
            { packets.Add(Frame(item.Value, true)); _chains.Remove(item.Key); }
        return packets;
    }
}

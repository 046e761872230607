/*
 * Each frame gets a release time from Mode when it is enqueued and is later drained in order by
 * TakeDue or TryTake, with the clock supplied by the caller. Release times never decrease along
 * the queue, so the head is always the earliest frame.
 */
using System.Text.Json;

namespace BelbeFen;

/// <summary>Releases collected simulator frames over time.</summary>
sealed class GiftSimulationQueue
{
    readonly Queue<(string Frame, long AvailableAt, bool IsGiftClick)> _pending = [];

    internal enum DeliveryMode
    {
        Immediate,
        FixedDelay,
        Batch
    }


    internal DeliveryMode Mode { get; set; } = DeliveryMode.Immediate;

    internal long DelayMilliseconds { get; set; } = 2_000;

    long? _batchDue;

    internal int Count => _pending.Count;

    internal int PendingGifts => _pending.Count(item => item.IsGiftClick);

    /// <summary>
    /// Only a giftType 1 frame with repeatEnd true is not a gift click; unparsable JSON or missing
    /// fields also count as not a gift click.
    /// </summary>
    static bool IsGiftClick(string frame)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(frame);
            JsonElement data = document.RootElement.GetProperty("data");
            return data.GetProperty("giftType").GetInt32() != 1 || data.GetProperty("repeatEnd").ValueKind != JsonValueKind.True;
        }
        catch (JsonException) { return false; }
        catch (KeyNotFoundException) { return false; }
        catch (InvalidOperationException) { return false; }
    }


    internal void Enqueue(IEnumerable<string> frames, long now)
    {
        foreach (string frame in frames)
        {
            long due = now;
            if (Mode == DeliveryMode.FixedDelay) due += DelayMilliseconds;
            // A new batch window opens only after the current one has passed. Example: with a 2000
            // ms delay, frames at 0 and 1500 are both due at 2000, and a frame at 2500 is due at
            // 4500.
            if (Mode == DeliveryMode.Batch && (_batchDue is null || now >= _batchDue)) _batchDue = now + DelayMilliseconds;
            if (Mode == DeliveryMode.Batch) due = _batchDue!.Value;
            // Never earlier than the last queued frame, so order holds even after Mode or the
            // delay changes.
            if (_pending.Count > 0) due = Math.Max(due, _pending.Last().AvailableAt);
            _pending.Enqueue((frame, due, IsGiftClick(frame)));
        }
    }

    internal IReadOnlyList<string> TakeDue(long now)
    {
        var due = new List<string>();
        while (TryTake(now, out string frame)) due.Add(frame);
        return due;
    }

    internal bool TryTake(long now, out string frame)
    {
        frame = "";
        // Because the queue is ordered, checking only the head is enough.
        if (_pending.Count == 0 || _pending.Peek().AvailableAt > now) return false;
        frame = _pending.Dequeue().Frame;
        return true;
    }

    internal void Clear()
    {
        _pending.Clear();
        // Also drops the open batch window, so the next batch frame starts a fresh one.
        _batchDue = null;
    }
}

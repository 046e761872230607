namespace BelbeFen;

/// <summary>
/// Running like totals per room scope, rule and viewer for likes_by_person rules: each call adds
/// the likes and reports how many whole thresholds the total crossed; the rest carries over.
/// </summary>
internal sealed class ViewerLikeAccumulator
{
    /// <summary>Tallies kept at most; the oldest is forgotten first.</summary>
    const int Capacity = 16384;
    readonly Dictionary<(string, string, string), long> _totals = [];
    readonly Queue<(string, string, string)> _order = new();

    /// <summary>What one like event did to a tally; written to the audit as "coalesced".</summary>
    internal sealed record Result(long Previous, int Added, long Total, int Threshold, int Triggers);

    internal Result AddDetailed(string scope, string ruleId, string viewerKey, int likeCount, int threshold)
    {
        threshold = Math.Max(1, threshold);
        var added = Math.Max(0, likeCount);
        var key = (scope, ruleId, viewerKey);
        lock (_totals)
        {
            if (!_totals.TryGetValue(key, out var previous))
            {
                _order.Enqueue(key);
                while (_order.Count > Capacity) _totals.Remove(_order.Dequeue());
            }
            var total = previous + added;
            _totals[key] = total;
            // With a threshold of 5, totals 3 then 12 cross 5 and 10: two triggers, 2 carried.
            return new Result(previous, added, total, threshold, (int)(total / threshold - previous / threshold));
        }
    }

    internal void Clear()
    {
        lock (_totals) { _totals.Clear(); _order.Clear(); }
    }
}

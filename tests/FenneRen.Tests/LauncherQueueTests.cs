/*
 * Tests the two background send queues. The audit queue batches rows per token, keeps at most its
 * capacity and counts the rest as dropped. The process-wide funnel queue retries a send that
 * returns false.
 */
using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

public class LauncherQueueTests
{
    [Fact]
    public async Task Audit_queue_sends_rows_in_batches_of_one_token_and_counts_what_it_cannot_hold()
    {
        var batches = new System.Collections.Concurrent.ConcurrentQueue<(string Token, long[] Sequences)>();
        using var queue = new EventAuditQueue((token, rows, _) =>
        {
            batches.Enqueue((token, rows.Select(r => r.sequence).ToArray()));
            return Task.FromResult(true);
        }, capacity: 3);
        queue.Add("a", "run", "e1", 1, "slug", "received", false, new { });
        queue.Add("a", "run", "e2", 1, "slug", "received", false, new { });
        // The empty token takes sequence 3 but never reaches a batch.
        queue.Add("", "run", "e3", 1, "slug", "received", false, new { });
        queue.Add("b", "run", "e4", 1, "slug", "received", false, new { });
        queue.Add("b", "run", "e5", 1, "slug", "received", false, new { });
        // With capacity 3, e5 is counted as dropped at once, before any batch is sent.
        Assert.Equal(1, queue.Dropped);
        for (var i = 0; i < 100 && batches.Count < 2; i++) await Task.Delay(100);
        // Rows are grouped by token in sequence order: a gets 1 and 2, b only 4.
        Assert.Equal(new[] { ("a", "1,2"), ("b", "4") }, batches.Select(b => (b.Token, string.Join(",", b.Sequences))).ToArray());
    }

    [Fact]
    public async Task Funnel_queue_retries_a_failed_send()
    {
        var calls = 0;
        // The first call returns false and the second true, so exactly one retry is expected.
        FunnelQueue.Enqueue(() => Task.FromResult(Interlocked.Increment(ref calls) > 1));
        // The queue is the process's one queue: a launcher window another test opened may have left failing sends ahead.
        for (var i = 0; i < 900 && Volatile.Read(ref calls) < 2; i++) await Task.Delay(100);
        // A short wait afterwards checks that no third call follows a success.
        await Task.Delay(300);
        Assert.Equal(2, Volatile.Read(ref calls));
    }
}

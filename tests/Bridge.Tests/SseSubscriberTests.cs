/*
 * Checks SseSubscriber's bounded queue: messages come out in the order they went in, the 4097th
 * cancels the subscriber instead of being queued, and a cancelled subscriber takes nothing more.
 */
using FenneRen.Bridge;
using Xunit;

namespace Bridge.Tests;

public class SseSubscriberTests
{
    [Fact]
    public void Queue_keeps_order_and_a_slow_listener_is_cancelled_at_4096()
    {
        using var sub = new SseSubscriber();
        for (var i = 0; i < 4096; i++) sub.Enqueue(i.ToString());
        Assert.False(sub.Cancelled.IsCancellationRequested);
        sub.Enqueue("overflow");
        Assert.True(sub.Cancelled.IsCancellationRequested);
        Assert.True(sub.TryDequeue(out var first));
        Assert.Equal("0", first);
        var count = 1;
        // Count starts at 1 for the message already taken, and the loop ends once the queue is
        // empty.
        while (sub.TryDequeue(out var last)) { count++; Assert.NotEqual("overflow", last); }
        Assert.Equal(4096, count);
    }

    [Fact]
    public void After_cancel_messages_are_dropped()
    {
        using var sub = new SseSubscriber();
        sub.Cancel();
        sub.Enqueue("x");
        Assert.False(sub.TryDequeue(out _));
    }
}

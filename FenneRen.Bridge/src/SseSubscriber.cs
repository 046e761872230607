/*
 * Holds pending JSON messages for one subscriber in a concurrent queue, and cancels the
 * subscriber's token instead of queueing once 4096 messages are already waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FenneRen.Bridge;

internal sealed class SseSubscriber : IDisposable
{
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly CancellationTokenSource _cts = new();

    public CancellationToken Cancelled => _cts.Token;

    public void Enqueue(string json)
    {
        if (_cts.IsCancellationRequested)
        {
            return;
        }
        // After this cancels, every later Enqueue call returns early at the check above.
        if (_queue.Count >= 4096)
        {
            Cancel();
            return;
        }
        _queue.Enqueue(json);
    }

    public bool TryDequeue(out string json) => _queue.TryDequeue(out json!);

    public void Cancel() => _cts.Cancel();

    public void Dispose() => _cts.Dispose();
}

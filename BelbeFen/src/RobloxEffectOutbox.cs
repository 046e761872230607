using System.Text.Json;

namespace BelbeFen;

/// <summary>
/// Queues the preset effects of one account and game for a Roblox game and delivers them in order
/// on a worker: a delivery that returns false is retried with a growing delay, one that throws
/// PermanentDeliveryException is dropped. An effect whose event_id is already queued is not queued
/// twice.
/// </summary>
internal sealed class RobloxEffectOutbox : IDisposable
{
    private readonly string _key;
    private readonly Func<JsonElement, CancellationToken, Task<bool>> _deliver;
    private readonly LinkedList<JsonElement> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();

    public RobloxEffectOutbox(string key, Func<JsonElement, CancellationToken, Task<bool>> deliver)
    {
        _key = key;
        _deliver = deliver;
        _ = Task.Run(RunAsync);
    }

    public Task EnqueueAsync(JsonElement item)
    {
        var id = EventId(item);
        lock (_queue)
        {
            if (_stop.IsCancellationRequested)
                throw new ObjectDisposedException(nameof(RobloxEffectOutbox));
            if (_queue.Any(queued => EventId(queued) == id))
                return Task.CompletedTask;
            _queue.AddLast(item.Clone());
        }
        _signal.Release();
        return Task.CompletedTask;
    }

    private static string? EventId(JsonElement item) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty("event_id", out var id) ? id.GetString() : null;

    private async Task RunAsync()
    {
        var token = _stop.Token;
        var delay = TimeSpan.FromSeconds(1);
        try
        {
            while (true)
            {
                await _signal.WaitAsync(token).ConfigureAwait(false);
                JsonElement item;
                lock (_queue) item = _queue.First!.Value;
                bool done;
                try
                {
                    done = await _deliver(item, token).ConfigureAwait(false);
                }
                catch (PermanentDeliveryException ex)
                {
                    Logger.Warn("[Roblox] Effect dropped", new { outbox = _key, event_id = EventId(item), error = ex.Message });
                    done = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
                {
                    Logger.Warn("[Roblox] Effect delivery failed; will retry", new { outbox = _key, event_id = EventId(item), error = ex.Message });
                    done = false;
                }
                if (done)
                {
                    lock (_queue) _queue.RemoveFirst();
                    delay = TimeSpan.FromSeconds(1);
                    continue;
                }
                // The item stays first; its signal is given back after the delay.
                await Task.Delay(delay, token).ConfigureAwait(false);
                delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
                _signal.Release();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        lock (_queue)
        {
            if (_stop.IsCancellationRequested) return;
            _stop.Cancel();
        }
    }
}

/// <summary>A delivery the server refused for good; the outbox drops the item.</summary>
internal sealed class PermanentDeliveryException(string message) : Exception(message);

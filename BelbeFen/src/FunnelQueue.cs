using System.Threading.Channels;

namespace BelbeFen;

/// <summary>
/// Bounded, single-consumer queue for funnel sends, decoupling event processing
/// from delivery: the drain loop attempts each send a bounded number of times
/// before dropping it. A full queue drops the oldest event rather than blocking
/// the producer.
/// </summary>
static class FunnelQueue
{
	/// <summary>
	/// The send delegate reports success or failure while the loop owns queueing
	/// and bounded retry policy.
	/// </summary>
	static readonly Channel<Func<Task<bool>>> Queue = Channel.CreateBounded<Func<Task<bool>>>(
		new BoundedChannelOptions(100) { SingleReader = true, FullMode = BoundedChannelFullMode.DropOldest });

	static FunnelQueue() => Task.Run(DrainAsync);

	/// <summary>
	/// TryWrite is not awaited; with DropOldest a full queue evicts the oldest event instead of
	/// rejecting this one.
	/// </summary>
	internal static void Enqueue(Func<Task<bool>> send) => Queue.Writer.TryWrite(send);

	static async Task DrainAsync()
	{
		// SingleReader holds only because this loop is the sole reader.
		await foreach (var send in Queue.Reader.ReadAllAsync())
		{
			// Three attempts with waits of 2 s then 4 s, so an event is dropped at most about 6 s
			// after its first failure.
			for (var attempt = 0; attempt < 3; attempt++)
			{
				// A thrown exception counts as a failed attempt, like a false result.
				try { if (await send()) break; }
				catch (Exception ex) { Logger.Debug($"[Trace] funnel delivery deferred: {ex.GetType().Name}", null); }
				if (attempt < 2) await Task.Delay(TimeSpan.FromSeconds(2 * (attempt + 1)));
				else Logger.Debug("[Trace] funnel delivery exhausted; event dropped", null);
			}
		}
	}
}

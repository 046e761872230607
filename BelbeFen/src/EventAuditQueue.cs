/*
 * Buffers audit events in a bounded in-memory queue and delivers them in the background through a
 * caller-supplied send delegate. Add stamps each event with a running sequence number. It drops
 * the event when the queue is stopped or the token is empty, and drops and counts it when the
 * queue is full. A worker started by the constructor wakes every two seconds and drains
 * consecutive same-token events into batches of up to 50. It discards rows over 8192 serialized
 * bytes and tries each batch up to three times. Dispose cancels the worker, and anything still
 * queued is not sent.
 */
using System.Collections.Concurrent;
using System.Text.Json;
namespace BelbeFen {
	internal sealed class EventAuditQueue:IDisposable {
		private readonly ConcurrentQueue<Envelope> _queue=new();
		private readonly Func<string,Item[],CancellationToken,Task<bool>> _send;
		private readonly CancellationTokenSource _stop=new();
		private readonly int _capacity; private int _count; private long _dropped; private long _sequence;
		internal long Dropped=>Interlocked.Read(ref _dropped);
		internal EventAuditQueue(Func<string,Item[],CancellationToken,Task<bool>> send,int capacity=4096){_send=send;_capacity=capacity;_=Task.Run(Worker);}
		internal void Add(string token,string run,string evt,int game,string slug,string stage,bool simulation,object detail) {
			try {
				// The sequence is taken before the stop and token checks, so rejected calls still
				// use up a number and receivers can see gaps.
				long sequence=Interlocked.Increment(ref _sequence);
				if(_stop.IsCancellationRequested || string.IsNullOrEmpty(token))return;
				// A slot is reserved first and released if over capacity: with capacity 4096, the
				// add that sees 4097 rolls back and counts one drop.
				if(Interlocked.Increment(ref _count)>_capacity){Interlocked.Decrement(ref _count);Interlocked.Increment(ref _dropped);return;}
				_queue.Enqueue(new(token,new(Guid.NewGuid().ToString("N"),run,evt,sequence,DateTime.UtcNow.ToString("O"),game,slug,stage,simulation,detail,Dropped)));
			} catch { Interlocked.Increment(ref _dropped); }
		}
		private async Task Worker() {
			try {
				while(!_stop.IsCancellationRequested) {
					await Task.Delay(2000,_stop.Token).ConfigureAwait(false);
					while(_queue.TryDequeue(out Envelope first)) {
						Interlocked.Decrement(ref _count);
						List<Item> group=new(){first.Row};
						// Only adjacent events with the first event's token join the batch; a
						// different token at the head ends it and starts the next batch.
						while(group.Count<50 && _queue.TryPeek(out Envelope next) && next.Token==first.Token && _queue.TryDequeue(out next)){Interlocked.Decrement(ref _count);group.Add(next.Row);}
						// Oversized or unserializable rows are counted as dropped, then every kept
						// row has dropped_total refreshed so it includes those drops.
						Item[] rows=group.Where(row=>{
							try {if(JsonSerializer.SerializeToUtf8Bytes(row).Length<=8192)return true;}catch{}Interlocked.Increment(ref _dropped);return false;})
							.Select(row=>row with{dropped_total=Dropped}).ToArray();
						if(rows.Length==0)continue;
						bool sent=false;
						for(int attempt=0;attempt<3 && !sent;attempt++){
							try {
								using CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
								linked.CancelAfter(TimeSpan.FromSeconds(8));
								sent=await _send(first.Token,rows,linked.Token).ConfigureAwait(false);
							} catch {}
							// Backoff is 2 s, 4 s, then 6 s, and it also waits after the third
							// failed attempt before giving up.
							if(!sent)await Task.Delay(2000*(attempt+1),_stop.Token).ConfigureAwait(false);
						}
						// A batch that fails all attempts counts each of its rows as dropped.
						if(!sent)Interlocked.Add(ref _dropped,rows.Length);
					}
				}
			} catch(OperationCanceledException){} catch{Interlocked.Increment(ref _dropped);}
		}
		public void Dispose()=>_stop.Cancel();
		internal sealed record Item(string record_id,string run_id,string event_id,long sequence,string client_at,int game_id,string game_slug,string stage,bool simulation,object detail,long dropped_total);
		private sealed record Envelope(string Token,Item Row);
	}
}

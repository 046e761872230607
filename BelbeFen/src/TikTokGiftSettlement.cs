using System.Globalization;
using TikTokLive;
namespace BelbeFen;
/// <summary>Pure settlement for high/low gift combos that add up in segments: keeps the final
/// value of each segment that has ended, then credits only the difference up to the current highest
/// repeat_count; a message seen by several clients is credited only once. No threads and no
/// I/O.</summary>
internal sealed class TikTokGiftSettlement {
	const int GroupCapacity = 8192, MessageCapacity = 32768;
	readonly object _gate = new();
	readonly Dictionary<(string, string, string, long), long> _groups = [];
	readonly Queue<(string, string, string, long)> _groupOrder = [];
	readonly HashSet<(string, long)> _messages = [];
	readonly Queue<(string, long)> _messageOrder = [];
	readonly HashSet<string> _provisionalRooms = [];
	internal static Input FromWebcast(WebcastGiftMessage gift, long messageId, string room) => new(room, Identity(gift.User?.Id.ToString(CultureInfo.InvariantCulture), gift.User?.DisplayId), GiftIdentity(gift.Gift?.Id > 0 ? gift.Gift.Id : gift.GiftId, gift.Gift?.Name), gift.GroupId, messageId, gift.RepeatCount, gift.RepeatEnd);
	internal static Input FromRelay(TikTokRelayMonitor.RelayEvent gift, string room)
		=> new(room, Identity(gift.UserId, gift.UniqueId), GiftIdentity(gift.GiftId, gift.GiftName), gift.GroupId, gift.MsgId, gift.RepeatCount, gift.RepeatEnd);
	/// <summary>
	/// An id of "0" counts as missing. With no unique id either, the identity is empty.
	/// </summary>
	static string Identity(string? id, string? unique) => !string.IsNullOrWhiteSpace(id) && id != "0" ? "id:" + id : string.IsNullOrWhiteSpace(unique) ? "" : "unique:" + unique;
	static string GiftIdentity(long id, string? name) => id > 0 ? "id:" + id.ToString(CultureInfo.InvariantCulture) : string.IsNullOrWhiteSpace(name) ? "" : "name:" + name;
	/// <summary>Creator login happens only when RoomInfo returns the real roomId; only then are
	/// the segments and messages already credited under the reserved prefix on the same connection
	/// merged into the real room's namespace.</summary>
	internal void PromoteRoom(string provisional, string room) {
		lock (_gate) {
			// Only rooms that Settle saw with the "creator:" prefix are promoted, and a second
			// call for the same room does nothing.
			if (!_provisionalRooms.Remove(provisional)) { return; }
			foreach (var pair in _groups.Where(p => p.Key.Item1 == provisional).ToArray()) {
				var key = (room, pair.Key.Item2, pair.Key.Item3, pair.Key.Item4);
				_groups.TryGetValue(key, out var previous);
				if (!_groups.ContainsKey(key)) { _groupOrder.Enqueue(key); }
				// Max keeps the higher count when both the provisional and the real room hold the
				// same chain, so merging never reopens credit already given.
				_groups[key] = Math.Max(previous, pair.Value);
				_groups.Remove(pair.Key);
			}
			foreach (var pair in _messages.Where(p => p.Item1 == provisional).ToArray()) {
				var key = (room, pair.Item2);
				if (_messages.Add(key)) { _messageOrder.Enqueue(key); }
				_messages.Remove(pair);
			}
			// The oldest keys are evicted first. An evicted chain restarts from zero and is
			// credited again in full.
			while (_groupOrder.Count > GroupCapacity) { _groups.Remove(_groupOrder.Dequeue()); }
			while (_messageOrder.Count > MessageCapacity) { _messages.Remove(_messageOrder.Dequeue()); }
		}
	}
	internal Result Settle(Input input) {
		lock (_gate) {
			if (input.Room.StartsWith("creator:", StringComparison.Ordinal)) {
				_provisionalRooms.Add(input.Room);
			}
			var key = (input.Room, input.User, input.Gift, input.GroupId);
			_groups.TryGetValue(key, out var previous);
			// Invalid input returns before its msgId is recorded, so it uses no dedupe slot.
			if (input.Count <= 0) { return new Result(previous, 0, "invalid_count"); }
			if (input.GroupId != 0 && (input.User.Length == 0 || input.Gift.Length == 0)) {
				return new Result(previous, 0, "missing_chain_identity");
			}
			// TikTok sends the same msgId for a whole gift/user/developer event to every
			// connection. When they arrive out of order together with later new high/low group
			// values, the event that arrives later must not be credited twice, even if its group
			// value is larger.
			if (input.MessageId != 0) {
				var composite = (input.Room, input.MessageId);
				// Dedupe by room and msgId runs before the group check. A copy from another
				// connection is dropped even if it carries a larger count.
				if (!_messages.Add(composite)) { return new Result(previous, 0, "duplicate_message"); }
				_messageOrder.Enqueue(composite);
				while (_messageOrder.Count > MessageCapacity) { _messages.Remove(_messageOrder.Dequeue()); }
			}
			// Chains with group 0 are credited their whole count and are never stored.
			if (input.GroupId == 0) { return new Result(0, input.Count, "independent"); }
			// Only growth in the repeat count is credited. With a stored 5, a count of 8 credits
			// 3, and a later 6 credits nothing.
			if (input.Count <= previous) { return new Result(previous, 0, "already_credited"); }
			if (!_groups.ContainsKey(key)) {
				_groupOrder.Enqueue(key);
				while (_groupOrder.Count > GroupCapacity) { _groups.Remove(_groupOrder.Dequeue()); }
			}
			_groups[key] = input.Count;
			return new Result(previous, input.Count - previous, "increment");
		}
	}
	internal sealed record Input(string Room, string User, string Gift, long GroupId, long MessageId, long Count, int RepeatEnd);
	internal sealed record Result(long Previous, long Credit, string Reason);
}

using System.Globalization;
using TikTokLive;
namespace BelbeFen;
/// <summary>大小連送分段累積之純結算器：保留每個退出段落的最終值，再以目前最大
/// repeat_count 只補差額；跨客戶端訊息只入帳一次。不含任何執行緒或 I/O。</summary>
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
	/// <summary>創作者登入只會在 RoomInfo 返回真實 roomId 時發生；此時才把
	/// 同一個連線內已用保留前綴入帳的段落與訊息併入真實房間命名空間。</summary>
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
			// TikTok 會以整個 gift/user/developer 事件送同一 msgId 給每個連線。
			// 連同之後 high/low 的新群組值一起亂序送達時，後到的事件即使群組較大，
			// 也不能重複入帳。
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

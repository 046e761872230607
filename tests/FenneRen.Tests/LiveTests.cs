/*
 * Covers the live connection pieces. First come the webcast frame helpers (deduplication, gzip
 * unpacking, room IDs and handles), the per-viewer like accumulator and relay event parsing. Then
 * both monitors run against the Live service that LiveAsync starts, with the room resolver, the
 * signer or credential source and the event sinks passed in as delegates. For a handle that is not
 * live, nothing is signed or fetched. Otherwise, gifts and chats fed through the service's /event
 * endpoint must come out of the monitors' sinks.
 */
using System.IO.Compression;
using BelbeFen;
using Google.Protobuf;
using TikTokLive;
using Xunit;
using Relay = BelbeFen.TikTokRelayMonitor;
using Socket = BelbeFen.TikTokSocketMonitor;

namespace FenneRen.Tests;

public class LiveTests
{
    /// <summary>
    /// A 19-digit room ID, which the rooms file gives as alice's live room.
    /// </summary>
    const string Room = "7300000000000000001";

    [Fact]
    public void Deduplicator_passes_each_id_once_forgets_the_oldest_and_never_filters_0()
    {
        // Trace with room for two IDs: 1 passes and its repeat is filtered. 0 passes both times
        // without being stored. 2 passes, then is filtered on repeat. 3 pushes out 1, so the last
        // 1 passes again.
        var seen = new WebcastFrames.MessageDeduplicator(2);
        Assert.Equal(new[] { true, false, true, true, true, false, true, true },
            new long[] { 1, 1, 0, 0, 2, 2, 3, 1 }.Select(seen.IsNew));
    }

    [Fact]
    public void Payload_unpacks_gzip_by_header_or_magic_and_passes_plain_bytes()
    {
        // Serialized response bytes with a cursor, compressed below.
        var inner = new WebcastResponse { Cursor = "c" }.ToByteArray();
        using var zipped = new MemoryStream();
        using (var gzip = new GZipStream(zipped, CompressionMode.Compress)) gzip.Write(inner, 0, inner.Length);
        var packed = ByteString.CopyFrom(zipped.ToArray());
        // Gzip is unpacked when the header says so, and also when no header is given but the bytes
        // start with the gzip magic. Plain bytes are returned as they are.
        Assert.Equal(inner, WebcastFrames.Payload(new PushFrame { Payload = packed, Headers = { new Header { Key = "compress_type", Value = "gzip" } } }));
        Assert.Equal(inner, WebcastFrames.Payload(new PushFrame { Payload = packed }));
        Assert.Equal(inner, WebcastFrames.Payload(new PushFrame { Payload = ByteString.CopyFrom(inner) }));
    }

    /// <summary>
    /// Valid IDs are digits only, above zero and within 64 bits; twenty nines overflow.
    /// </summary>
    [Theory]
    [InlineData(Room, true)]
    [InlineData("0", false)]
    [InlineData("-5", false)]
    [InlineData("12a", false)]
    [InlineData("99999999999999999999", false)]
    [InlineData("", false)]
    public void Room_ids_are_positive_64_bit_digits(string room, bool valid) => Assert.Equal(valid, WebcastFrames.IsValidRoomId(room));

    [Fact]
    public void Handles_are_trimmed_without_at_and_lower_case() => Assert.Equal("alice.b", WebcastFrames.NormaliseHandle(" @Alice.B "));

    [Fact]
    public void Likes_trigger_once_per_whole_threshold_per_viewer_and_scope_and_carry_the_rest()
    {
        var likes = new ViewerLikeAccumulator();
        // With a threshold of 5 for one viewer: 3 gives 0 with 3 carried. Adding 9 makes 12, for 2
        // triggers with 2 carried. Adding 3 makes 5, for 1 trigger.
        Assert.Equal(new[] { 0, 2, 1 }, new[] { 3, 9, 3 }.Select(n => likes.AddDetailed("live:creator:a", "r1", "id:1", n, 5).Triggers));
        // A different scope keeps its own count.
        Assert.Equal(0, likes.AddDetailed("simulation:creator:a", "r1", "id:1", 4, 5).Triggers);
        // Another viewer has its own count; 5 likes reach the threshold once.
        Assert.Equal(1, likes.AddDetailed("live:creator:a", "r1", "id:2", 5, 5).Triggers);
        likes.Clear();
        // After Clear, 4 likes are below the threshold.
        Assert.Equal(0, likes.AddDetailed("live:creator:a", "r1", "id:1", 4, 5).Triggers);
    }

    [Fact]
    public void Relay_parse_reads_each_event_kind()
    {
        var chat = Relay.Parse("""{"type":"chat","id":7,"roomId":"5","data":{"user":{"id":"9","name":"Bo","uniqueId":"bo"},"comment":"hi"}}""")!;
        Assert.Equal(("chat", 7L, "5", "9", "Bo", "bo", "hi"), (chat.Type, chat.MsgId, chat.RoomId, chat.UserId, chat.Nickname, chat.UniqueId, chat.Comment));
        // A likeCount given as a string is still read as a number.
        var like = Relay.Parse("""{"type":"like","data":{"likeCount":"4","totalLikeCount":12}}""")!;
        Assert.Equal((4, 12L), (like.LikeCount, like.TotalLikes));
        Assert.Equal(3, Relay.Parse("""{"type":"social","data":{"action":3}}""")!.SocialAction);
        Assert.Equal(40, Relay.Parse("""{"type":"member","data":{"viewerCount":40}}""")!.ViewerCount);
        var info = """{"type":"roomInfo","data":{"roomId":"8"}}""";
        // A roomInfo event takes its room ID from data and keeps the raw JSON text.
        Assert.Equal(("8", info), (Relay.Parse(info)!.RoomId, Relay.Parse(info)!.RawJson));
        // Non-object JSON and an object with no type both give null.
        Assert.Null(Relay.Parse("[1]"));
        Assert.Null(Relay.Parse("{\"id\":1}"));
    }

    [Fact]
    public async Task A_room_that_is_not_live_gives_NotLive_without_signing_or_credentials()
    {
        // A resolver returning null means the handle is not live.
        Task<string> Offline(string handle, CancellationToken ct) => Task.FromResult<string>(null!);
        // The signer and credential delegates throw, so reaching either one would fail the test.
        var socket = new Socket(Offline, (_, _) => throw new InvalidOperationException("signed"), _ => { }, (_, _) => { }, (_, _) => { });
        var relay = new Relay(Offline, (_, _) => throw new InvalidOperationException("credentials"), _ => { }, (_, _) => { }, (_, _) => { });
        Assert.Equal(Socket.StartResult.NotLive, await socket.StartAsync("alice", default));
        Assert.Equal(Relay.StartResult.NotLive, await relay.StartAsync("alice", default));
    }

    [Fact]
    public async Task Socket_monitor_connects_to_the_stand_in_and_hands_on_a_fed_gift_and_acknowledges_it()
    {
        using var live = await LiveAsync();
        var frames = new System.Collections.Concurrent.BlockingCollection<byte[]>();
        // The room resolver always gives Room, and the signed connection points the socket at the
        // service's webcast endpoint for that room.
        await using var monitor = new Socket((_, _) => Task.FromResult(Room),
            (room, _) => Task.FromResult(new Socket.SignedConnect([], "session=1", live.Ws + "/webcast?room_id=" + room, "Test agent", null, null)),
            frames.Add, (_, _) => { }, (_, _) => { });
        Assert.Equal(Socket.StartResult.Connected, await monitor.StartAsync("alice", default));
        Assert.True(monitor.IsConnected);
        Assert.Equal(Room, monitor.RoomId);
        // A gift fed for Alice through the service must reach the frames sink as a pushed frame.
        await live.PostAsync("/event", """{"handle":"Alice","type":"gift","gift_id":5655,"gift_name":"Rose","count":3,"user":{"id":"42","name":"Bo","unique_id":"bo"}}""");

        // Pushes may carry other message kinds too, so the first gift message is taken.
        var gift = Messages(frames).First(m => m.Method == "WebcastGiftMessage");
        var message = WebcastGiftMessage.Parser.ParseFrom(gift.Payload);
        Assert.Equal((5655L, 3L, 42UL, "Rose"), (message.GiftId, message.RepeatCount, message.User.Id, message.Gift.Name));
        // Polls the status up to 100 times at 100 ms until the acks count is no longer zero.
        for (var i = 0; i < 100 && (await live.Http.GetStringAsync(live.Url + "/status")).Contains("\"acks\":0"); i++) await Task.Delay(100);
        Assert.DoesNotContain("\"acks\":0", await live.Http.GetStringAsync(live.Url + "/status"));
    }

    [Fact]
    public async Task Relay_monitor_attaches_to_the_live_room_and_hands_on_a_fed_chat_and_an_ended_session_fails()
    {
        using var live = await LiveAsync();
        var events = new System.Collections.Concurrent.BlockingCollection<Relay.RelayEvent>();
        // The credentials carry the handle the monitor attaches with.
        Relay Monitor(string handle) => new((_, _) => Task.FromResult(Room),
            (room, _) => Task.FromResult<Relay.RelayCredentials?>(new("token", live.Ws + "/relay", handle)), events.Add, (_, _) => { }, (_, _) => { });
        await using var monitor = Monitor("@Alice");
        // "@Alice" attaches, because the rooms file has alice live.
        Assert.Equal(Relay.StartResult.Connected, await monitor.StartAsync("alice", default));
        Assert.Equal((true, Room), (monitor.IsConnected, monitor.AttachedRoomId));
        // The posted chat is addressed to the lower-case handle.
        await live.PostAsync("/event", """{"handle":"alice","type":"chat","comment":"hello"}""");
        Assert.True(events.TryTake(out var chat, 10000));
        Assert.Equal(("chat", "hello", Room), (chat!.Type, chat.Comment, chat.RoomId));

        // The rooms file knows only alice, so a relay session for bob ends: the start fails and
        // the session is marked dead.
        await using var ended = Monitor("bob");
        Assert.Equal(Relay.StartResult.Failed, await ended.StartAsync("bob", default));
        Assert.True(ended.SessionDead);
    }

    static IEnumerable<TikTokLive.Message> Messages(System.Collections.Concurrent.BlockingCollection<byte[]> frames)
    {
        // Each take waits up to 10 s. Frames are unpacked and parsed as responses, and their
        // messages are yielded lazily, so the caller stops as soon as it finds what it needs.
        while (frames.TryTake(out var frame, 10000))
            foreach (var message in WebcastResponse.Parser.ParseFrom(WebcastFrames.Payload(PushFrame.Parser.ParseFrom(frame))).Messages)
                yield return message;
    }

    /// <summary>stubs/Live with a rooms file where alice is live.</summary>
    static Task<StandIn> LiveAsync()
    {
        // A fresh temporary file for the rooms map, passed to the service by path on its command
        // line.
        var rooms = Path.GetTempFileName();
        File.WriteAllText(rooms, "{\"rooms\":{\"alice\":\"" + Room + "\"}}");
        return StandIn.StartAsync("LiveDll", $"--rooms \"{rooms}\"");
    }
}

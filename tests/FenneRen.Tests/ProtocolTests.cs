using System.Text.Json;
using FenneRen.Middleware.Protocol;
using Xunit;

namespace FenneRen.Tests;

public class ProtocolTests
{
    [Fact]
    public void Parse_reads_fields_of_a_handshake()
    {
        var m = InboundMessage.Parse("{\"type\":\"handshake\",\"game_id\":\"42\",\"secret\":\"ab\",\"sdk_version\":\"1.1\",\"engine\":\"unity\"}")!;
        Assert.Equal(("handshake", 42, "ab", "1.1", "unity"), (m.Type, m.GameId, m.Secret, m.SdkVersion, m.Engine));
    }

    [Fact]
    public void Parse_finds_the_object_inside_framing_and_padding()
    {
        var m = InboundMessage.Parse("\uFEFF\0junk{\"type\":\"game_execution\",\"event_id\":\"e1\",\"game_id\":1.5}tail\0")!;
        Assert.Equal(("game_execution", "e1", 0), (m.Type, m.EventId, m.GameId));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("}{")]
    [InlineData("{\"type\":\"\"}")]
    [InlineData("{\"type\":5}")]
    [InlineData("{\"type\":\"x\",")]
    public void Parse_gives_null_for_what_it_does_not_recognise(string json) => Assert.Null(InboundMessage.Parse(json));

    [Fact]
    public void Event_is_signed_over_name_and_time_and_types_numeric_fields()
    {
        const string secret = "00112233445566778899aabbccddeeff";
        var json = OutboundMessage.Event(EventName.Gift, 1700000000000, secret,
            new() { ["event_id"] = "ev1", ["count"] = "3", ["gift_id"] = "x5", ["user"] = "7" });
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Assert.Equal("ev1", root.GetProperty("event_id").GetString());
        Assert.Equal(OutboundMessage.ComputeHmac(secret, "gift", 1700000000000), root.GetProperty("sig").GetString());
        using var hmac = new System.Security.Cryptography.HMACSHA256(Enumerable.Range(0, 16).Select(i => (byte)(i * 0x11)).ToArray());
        var expected = BitConverter.ToString(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("gift:1700000000000"))).Replace("-", "").ToLowerInvariant();
        Assert.Equal(expected, root.GetProperty("sig").GetString());
        var data = root.GetProperty("data");
        Assert.Equal(JsonValueKind.Number, data.GetProperty("count").ValueKind);
        Assert.Equal(JsonValueKind.String, data.GetProperty("gift_id").ValueKind);
        Assert.Equal(JsonValueKind.String, data.GetProperty("user").ValueKind);
    }

    [Fact]
    public void Event_without_id_gets_a_fresh_one_and_bad_secret_throws()
    {
        const string secret = "abcd";
        using var a = JsonDocument.Parse(OutboundMessage.Event("chat", 1, secret, new()));
        using var b = JsonDocument.Parse(OutboundMessage.Event("chat", 1, secret, new()));
        Assert.NotEqual(a.RootElement.GetProperty("event_id").GetString(), b.RootElement.GetProperty("event_id").GetString());
        Assert.Throws<FormatException>(() => OutboundMessage.ComputeHmac("abc", "chat", 1));
        Assert.ThrowsAny<Exception>(() => OutboundMessage.ComputeHmac("zz", "chat", 1));
    }

    [Fact]
    public void HandshakeAck_sends_success_as_a_string()
    {
        using var doc = JsonDocument.Parse(OutboundMessage.HandshakeAck(false, "bad secret"));
        Assert.Equal("handshake_ack", doc.RootElement.GetProperty("type").GetString());
        Assert.Equal("false", doc.RootElement.GetProperty("success").GetString());
        Assert.Equal("bad secret", doc.RootElement.GetProperty("message").GetString());
    }
}

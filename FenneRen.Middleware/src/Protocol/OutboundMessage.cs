/*
 * Builds the JSON text sent to connected game processes. Event signs "eventName:ts" with
 * HMAC-SHA256, keyed by the hex session secret. It copies data into a nested object, turning
 * listed count and id keys into JSON numbers. It reuses data's event_id or a new GUID. ComputeHmac
 * is public, so the same signature can be computed outside this class.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FenneRen.Middleware.Protocol;

/// <summary>
/// Serialises outbound messages sent to connected game processes.
/// </summary>
public static class OutboundMessage
{
    /// <summary>
    /// success is written as the string "true" or "false", not as a JSON boolean.
    /// </summary>
    public static string HandshakeAck(bool success, string message) =>
        new JsonObject
        {
            ["type"] = Protocol.MsgType.HandshakeAck,
            ["success"] = success.ToString().ToLowerInvariant(),
            ["message"] = message,
        }.ToJsonString();

    /// <summary>
    /// Builds a signed event envelope:
    /// {"type":"event","event_id":{id},"event":"gift","ts":{unix_ms},"sig":{hmac_hex},"data":{...}}
    /// </summary>
    public static string Event(
        string eventName,
        long ts,
        string sessionSecret,
        Dictionary<string, string> data)
    {
        // The signature covers only the event name and timestamp, not data.
        var sig = ComputeHmac(sessionSecret, eventName, ts);

        var dataObj = new JsonObject();
        foreach (var kv in data)
        {
            // Listed keys whose value parses as a long become numbers; "count":"12" becomes 12,
            // while "count":"12a" stays a string.
            if (IsNumericDataField(kv.Key) && long.TryParse(kv.Value, out var number))
            {
                dataObj[kv.Key] = number;
            }
            else
            {
                dataObj[kv.Key] = kv.Value;
            }
        }

        return new JsonObject
        {
            ["type"] = Protocol.MsgType.Event,
            ["event_id"] = data.TryGetValue("event_id", out var eventId)
                ? eventId
                : Guid.NewGuid().ToString("N"),
            ["event"] = eventName,
            ["ts"] = ts,
            ["sig"] = sig,
            ["data"] = dataObj,
        }.ToJsonString();
    }

    public static string Ping() => "{\"type\":\"ping\"}";

    public static string Pong() => "{\"type\":\"pong\"}";

    public static string GameExecutionAck(string eventId) =>
        new JsonObject { ["type"] = Protocol.MsgType.GameExecutionAck, ["event_id"] = eventId }.ToJsonString();

    private static bool IsNumericDataField(string key) =>
        key is "count"
            or "total"
            or "gift_id"
            or "repeat_count"
            or "member_count"
            or "diamond_count"
            or "trigger_gift_id"
            or "trigger_repeat_count"
            or "trigger_member_count"
            or "trigger_diamond_count"
            or "trigger_like_count"
            or "trigger_like_total";

    public static string ComputeHmac(string sessionSecret, string eventName, long ts)
    {
        // sessionSecret must be even-length hex, or FormatException is thrown.
        var keyBytes = Convert.FromHexString(sessionSecret);
        // For example, eventName "gift" and ts 1000 give the UTF-8 bytes of "gift:1000".
        var message = System.Text.Encoding.UTF8.GetBytes($"{eventName}:{ts}");
        var hash = HMACSHA256.HashData(keyBytes, message);
        // Gives 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

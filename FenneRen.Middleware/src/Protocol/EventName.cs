/*
 * Holds the string constants used on the wire for event names and message "type" values.
 * OutboundMessage writes the MsgType values into the JSON it builds, so editing any constant
 * changes what peers receive.
 */
namespace FenneRen.Middleware.Protocol;

/// <summary>
/// Constants for event names.
/// </summary>
public static class EventName
{
    public const string Chat = "chat";
    public const string Like = "like";
    public const string Gift = "gift";
    public const string Social = "social";
    public const string Member = "member";
    public const string GameEvent = "game_event";
    public const string PresetEffect = "preset_effect";
    public const string Command = "command";
}

/// <summary>
/// Constants for message type strings.
/// </summary>
public static class MsgType
{
    /// <summary>
    /// These lowercase values are compared as exact text, so a change in case or spelling stops a
    /// peer from matching them.
    /// </summary>
    public const string Handshake = "handshake";
    public const string HandshakeAck = "handshake_ack";
    public const string Event = "event";
    public const string Status = "status";
    public const string Ping = "ping";
    public const string Pong = "pong";
    public const string EventReceived = "event_received";
    public const string GameExecution = "game_execution";
    public const string GameExecutionAck = "game_execution_ack";
}

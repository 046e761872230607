/*
 * Defines two records that System.Text.Json serializes under the snake_case names set by
 * JsonPropertyName. A LauncherLogUpload carries a list of LogEntry items together with a session
 * token and hwid.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BelbeFen;

/// <summary>
/// Callers may omit the last two values: Data then defaults to null, and IdentityScope defaults to
/// "authenticated".
/// </summary>
internal record LogEntry(
    [property: JsonPropertyName("ts")] string Ts,
    [property: JsonPropertyName("level")] string Level,
    [property: JsonPropertyName("session")] string Session,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("game_id")] int GameId,
    [property: JsonPropertyName("msg")] string Msg,
    [property: JsonPropertyName("data")] object? Data = null,
    [property: JsonPropertyName("identity_scope")] string IdentityScope = "authenticated");

internal record LauncherLogUpload(
    [property: JsonPropertyName("session_token")] string SessionToken,
    [property: JsonPropertyName("hwid")] string Hwid,
    [property: JsonPropertyName("logs")] IReadOnlyList<LogEntry> Logs);

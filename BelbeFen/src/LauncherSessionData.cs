using System.Text.Json.Serialization;

namespace BelbeFen;

/// <summary>
/// The sign-in session: the login reply, and the record saved encrypted in account_session.bin.
/// A record, so a renewed token is written with <c>with</c>.
/// </summary>
internal record LauncherSessionData(
    [property: JsonPropertyName("session_token")] string SessionToken,
    [property: JsonPropertyName("expires_at")] string ExpiresAt,
    [property: JsonPropertyName("user")] LauncherSessionUser? User);

internal record LauncherSessionUser(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("email")] string Email);

/*
 * Keeps the launcher's signed-in account session and makes its calls to the launcher HTTP API. The
 * session lives in a file encrypted against the hardware id, with a one-time move from an older
 * plaintext file. Most public methods load that session, build a JSON body with the session token
 * and hwid, and send it through PostJsonAsync, GetAsync, PutJsonAsync or PostJsonWithStatusAsync.
 * Each of these decodes the reply in ReadEnvelopeAsync, which clears the session and raises
 * SessionInvalidated when a bearer request gets 401. Session file access is serialized by
 * _sessionLock and heartbeats by a semaphore. Roblox effect outboxes sit in a locked dictionary,
 * and StopRobloxDelivery bumps a generation counter that cancels session creation still in flight.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Google.Protobuf;

namespace BelbeFen;

internal sealed class LauncherAccountService
{
    /// <summary>
    /// Supplies ApiBaseUrl, which prefixes every request URL and is part of each Roblox outbox key.
    /// </summary>
    private readonly GameConfig _config;
    // Serializes heartbeat POSTs so the session token always matches the last
    // response; session read/write/clear still use the per-call _sessionLock.
    private readonly object _sessionLock = new();
    private readonly SemaphoreSlim _heartbeatGate = new(1, 1);
    /// <summary>
    /// Last hwid passed to LoadSession or SaveSession. InvalidateSession has no hwid of its own and
    /// uses this one to decrypt the stored session. While it is still null, a 401 clears nothing.
    /// </summary>
    private string? _sessionHwid;
    // Independent outbox per API origin, signed-in account and game.
    private readonly Dictionary<string, RobloxEffectOutbox> _robloxOutboxes = new();
    /// <summary>
    /// Read and written only under lock(_robloxOutboxes). CreateRobloxSessionAsync records it
    /// before waiting and compares again later, so a StopRobloxDelivery in between makes that
    /// launch return "Game launch cancelled" rather than build a new outbox.
    /// </summary>
    private int _robloxRunGeneration;
    /// <summary>
    /// Lets only one Roblox session request run at a time, so two launches cannot each create an
    /// outbox and dispose the other's.
    /// </summary>
    private readonly SemaphoreSlim _robloxSessionCreation = new(1, 1);
    /// <summary>
    /// Holds per-user state for language reporting: heartbeats call TryBegin before sending
    /// metadata and Confirm only after the server says it was saved.
    /// </summary>
    private readonly LanguageReportPolicy _languageReport = new();
    /// <summary>
    /// Carries the user id of the cleared session, or 0 when that session had no user. It is raised
    /// outside _sessionLock, after the files are already deleted.
    /// </summary>
    public event Action<int>? SessionInvalidated;

    /// <summary>
    /// Disposes and forgets every outbox, so SendRobloxPresetEffectAsync then answers "Game
    /// delivery is stopped" until a new session is created. The generation bump also turns any
    /// CreateRobloxSessionAsync still in flight into a cancellation.
    /// </summary>
    public void StopRobloxDelivery()
    {
        lock (_robloxOutboxes)
        {
            _robloxRunGeneration++;
            foreach (var outbox in _robloxOutboxes.Values)
                outbox.Dispose();
            _robloxOutboxes.Clear();
        }
    }

    public LauncherAccountService(GameConfig config) => _config = config;

    /// <summary>
    /// Default client with a 10 second timeout. It is used by GET, PUT, the heartbeat and any POST
    /// that PostJsonAsync does not route to a dedicated client.
    /// </summary>
    private static readonly HttpClient Http = new(new NetworkDiagnosticsHandler())
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// No client-level timeout: the library request ends only through its cancellation token or a
    /// failure in the handler pipeline.
    /// </summary>
    private static readonly HttpClient LibraryHttp = new(new NetworkDiagnosticsHandler())
    {
        Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };
    /// <summary>
    /// 30 second client that PostJsonAsync picks for login, /api/auth/ paths other than the two
    /// code senders, and /api/launcher/tiktok/ paths.
    /// </summary>
    private static readonly HttpClient AuthHttp = new(new NetworkDiagnosticsHandler())
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// 180 second client used only for feedback upload chunks, each of which carries up to 4 MiB as
    /// base64.
    /// </summary>
    private static readonly HttpClient FeedbackUploadHttp = new(new NetworkDiagnosticsHandler())
    {
        Timeout = TimeSpan.FromSeconds(180)
    };

    /// <summary>
    /// 105 second client used only for send_code and send_reset, the requests that make the server
    /// send a verification mail.
    /// </summary>
    private static readonly HttpClient VerificationHttp = new(new NetworkDiagnosticsHandler())
    {
        Timeout = TimeSpan.FromSeconds(105)
    };

    /// <summary>
    /// Unlike the other clients it has no diagnostics handler. Only the queued funnel posts use it.
    /// </summary>
    private static readonly HttpClient FunnelHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>
    /// Case-insensitive matching is used when reading sessions and envelopes. Most request bodies
    /// are serialized with default options and the snake_case names written in the anonymous types.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly string StorageDir = Path.Combine(
        LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRen");
    /// <summary>
    /// The current session file, written only through EncryptSave and read only through
    /// DecryptLoad.
    /// </summary>
    private static readonly string AccountSessionPath = Path.Combine(StorageDir, "account_session.bin");
    /// <summary>
    /// The older plaintext session file. LoadSessionCore reads it only when the encrypted file
    /// gives no session, then moves it into the encrypted file.
    /// </summary>
    private static readonly string LegacyAccountSessionPath = Path.Combine(StorageDir, "account_session.json");

    /// <summary>
    /// Also records hwid in _sessionHwid. Nearly every API method calls this, so InvalidateSession
    /// can later decrypt the file with the same hwid.
    /// </summary>
    public LauncherSessionData? LoadSession(string hwid)
    {
        lock (_sessionLock)
        {
            _sessionHwid = hwid;
            return LoadSessionCore(hwid);
        }
    }

    /// <summary>
    /// Tries the encrypted file first; any decrypt or parse failure is swallowed and the legacy
    /// file is tried next. Returns null when neither yields a session.
    /// </summary>
    private LauncherSessionData? LoadSessionCore(string hwid)
    {
        if (File.Exists(AccountSessionPath))
        {
            try
            {
                // A null result, like an exception, falls through to the legacy file instead of
                // failing the load.
                var raw = NativeMethods.DecryptLoad(AccountSessionPath, hwid);
                if (raw is not null)
                    return JsonSerializer.Deserialize<LauncherSessionData>(raw, Json);
            }
            catch { }
        }

        // One-time migration from the plaintext session file.
        if (File.Exists(LegacyAccountSessionPath))
        {
            try
            {
                var session = JsonSerializer.Deserialize<LauncherSessionData>(File.ReadAllText(LegacyAccountSessionPath), Json);
                if (session is not null)
                {
                    // Runs while LoadSession already holds _sessionLock; Monitor locks are
                    // reentrant, so SaveSession's lock on the same thread does not deadlock. If
                    // encryption fails, SaveSessionCore deletes the legacy file itself, and the
                    // session is still returned for this call only.
                    SaveSession(session, hwid);
                    TryDelete(LegacyAccountSessionPath);
                    return session;
                }
            }
            catch { }
        }

        return null;
    }

    public void SaveSession(LauncherSessionData session, string hwid)
    {
        lock (_sessionLock)
        {
            _sessionHwid = hwid;
            SaveSessionCore(session, hwid);
        }
    }

    /// <summary>
    /// Writes to a temporary file first and moves it over the real file only when EncryptSave
    /// returns 0, so the stored session is never replaced by a partial write. Returns true only
    /// after that move.
    /// </summary>
    private bool SaveSessionCore(LauncherSessionData session, string hwid, bool preserveExistingOnFailure = false)
    {
        Directory.CreateDirectory(StorageDir);
        var json = JsonSerializer.Serialize(session);
        // A fresh 32-hex-digit GUID in the name keeps two concurrent writers from sharing a
        // temporary file.
        var tempPath = AccountSessionPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (NativeMethods.EncryptSave(tempPath, json, hwid) == 0)
            {
                File.Move(tempPath, AccountSessionPath, overwrite: true);
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.Warn("[Account] Session encryption threw: " + ex.Message);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletion
            // matters only on the failure paths.
            TryDelete(tempPath);
        }

        if (preserveExistingOnFailure)
        {
            // Renewal is best-effort. Keep the still-valid credential so a
            // transient disk error does not log the customer out.
            Logger.Warn("[Account] Renewal could not be saved; keeping the previous valid credential.");
            return false;
        }

        // On an ordinary save failure both stored files are removed, so the next LoadSession
        // returns null rather than an earlier account's session.
        Logger.Warn("[Account] Session encryption unavailable; session not persisted.");
        TryDelete(AccountSessionPath);
        TryDelete(LegacyAccountSessionPath);
        return false;
    }

    public void ClearSession()
    {
        lock (_sessionLock)
        {
            ClearSessionCore();
        }
    }

    /// <summary>
    /// Callers must hold _sessionLock: ClearSession takes it, and InvalidateSession calls this
    /// inside its own lock.
    /// </summary>
    private void ClearSessionCore()
    {
        TryDelete(AccountSessionPath);
        TryDelete(LegacyAccountSessionPath);
    }

    /// <summary>
    /// The request body is built natively from email, password, hwid and machine name, with the
    /// time zone added. A successful result is saved at once; if that save fails, it is only logged
    /// and the caller still gets the data.
    /// </summary>
    public async Task<(LauncherSessionData? Data, string? Error)> LoginAsync(string email, string password, string hwid)
    {
        var body = LauncherTimeZone.AddToRequest(NativeMethods.BuildLauncherLoginRequest(email, password, hwid, Environment.MachineName));
        var result = await PostJsonAsync<LauncherSessionData>("/api/launcher/login", body);
        if (result.Data is not null)
            SaveSession(result.Data, hwid);
        return result;
    }

    /// <summary>
    /// Queues a funnel progress event for /api/funnel/event.
    /// </summary>
    public Task ReportFunnelEventAsync(string eventType, string hwid, object? data = null)
    {
        if (string.IsNullOrWhiteSpace(eventType))
            return Task.CompletedTask;

        try
        {
            // An empty hwid skips LoadSession, so _sessionHwid is not overwritten by a blank
            // value.
            var session = string.IsNullOrWhiteSpace(hwid) ? null : LoadSession(hwid);
            var body = JsonSerializer.Serialize(new
            {
                event_id = Guid.NewGuid().ToString("N"),
                event_type = eventType.Trim(),
                source = "launcher:" + Logger.SessionId,
                user_id = session?.User?.Id ?? 0,
                page_url = "launcher://app",
                data
            });
            // Body and URL are fixed now, so the queued delegate only sends them.
            var url = _config.ApiBaseUrl.TrimEnd('/') + "/api/funnel/event";
            FunnelQueue.Enqueue(async () =>
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await FunnelHttp.PostAsync(url, content);
                // The delegate returns false only for 429 and 5xx. Any other rejection is logged
                // and returns true, the same result as success.
                if (response.StatusCode == HttpStatusCode.TooManyRequests ||
                    (int)response.StatusCode >= 500)
                    return false;
                if (!response.IsSuccessStatusCode)
                    Logger.Debug("[Trace] funnel event rejected: " + ((int)response.StatusCode));
                return true;
            });
        }
        catch (Exception ex)
        {
            Logger.Debug("[Trace] launcher funnel ignored: " + eventType + " - " + ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sent without a bearer token through PostCommandAsync. Like the other auth commands below, it
    /// surfaces any dev_code field from the response.
    /// </summary>
    public async Task<LauncherCommandResult> SendRegisterCodeAsync(string email)
    {
        var body = JsonSerializer.Serialize(new { email, type = "register" });
        return await PostCommandAsync("/api/auth/send_code", body);
    }

    public async Task<LauncherCommandResult> RegisterAsync(string email, string password, string code, bool notifyGameUpdates, string? acquisitionSource = null)
    {
        // An empty or whitespace acquisition source is sent as JSON null, not as an empty string.
        var body = JsonSerializer.Serialize(new { email, password, code, notify_game_updates = notifyGameUpdates, time_zone = LauncherTimeZone.ReadIanaId(), acquisition_source = string.IsNullOrWhiteSpace(acquisitionSource) ? null : acquisitionSource });
        return await PostCommandAsync("/api/auth/register", body);
    }

    public async Task<LauncherCommandResult> SendResetCodeAsync(string email)
    {
        var body = JsonSerializer.Serialize(new { email });
        return await PostCommandAsync("/api/auth/send_reset", body);
    }

    public async Task<LauncherCommandResult> ResetPasswordAsync(string email, string code, string password)
    {
        var body = JsonSerializer.Serialize(new { email, code, password });
        return await PostCommandAsync("/api/auth/reset_password", body);
    }


    /// <summary>
    /// Callers queue on the semaphore rather than fail. The release in finally frees the slot even
    /// when HeartbeatCoreAsync throws.
    /// </summary>
    public async Task<(bool Ok, string? ErrorMessage)> HeartbeatAsync(string hwid)
    {
        // One in-flight heartbeat at a time.
        await _heartbeatGate.WaitAsync();
        try { return await HeartbeatCoreAsync(hwid); }
        finally { _heartbeatGate.Release(); }
    }

    /// <summary>
    /// Sends the heartbeat, optionally with language metadata, and stores a renewed token if the
    /// server returns one. Requests that fail to send are returned as (false, message). A success
    /// without a new token and expiry keeps the current session and still reports Ok.
    /// </summary>
    private async Task<(bool Ok, string? Error)> HeartbeatCoreAsync(string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (false, "No saved account session");

        // The natively built body is parsed into a JsonNode so renew_session and language_metadata
        // can be added before re-serializing.
        var node = System.Text.Json.Nodes.JsonNode.Parse(
            LauncherTimeZone.AddToRequest(NativeMethods.BuildLauncherHeartbeatRequest(session.SessionToken, hwid)))!;
        node["renew_session"] = true;
        string languageKey = "";
        var nativeLanguage = LanguageReportPolicy.SystemLanguage();
        // Language is reported only for a positive user id and when the policy accepts this pair
        // of system and selected language. languageKey identifies that attempt for Confirm.
        var reportingLanguage = session.User?.Id is > 0 &&
            _languageReport.TryBegin(session.User!.Id.ToString(), nativeLanguage, L.Language, DateTimeOffset.UtcNow, out languageKey);
        if (reportingLanguage)
            node["language_metadata"] = JsonSerializer.SerializeToNode(new
            {
                native_language = nativeLanguage,
                selected_language = L.Language
            });
        var body = node.ToJsonString();
        ApiReadResult<JsonElement> result;
        try
        {
            // PostJsonWithStatusAsync catches no transport errors, so timeouts and connection
            // failures arrive here as exceptions.
            result = await PostJsonWithStatusAsync<JsonElement>("/api/launcher/heartbeat", body, session.SessionToken);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        if (result.Error is not null)
            return (false, result.Error);

        // The attempt is confirmed only on an explicit true. A missing or false flag leaves it
        // unconfirmed.
        if (reportingLanguage &&
            result.Data.TryGetProperty("language_metadata_saved", out var saved) &&
            saved.ValueKind == JsonValueKind.True)
            _languageReport.Confirm(languageKey, DateTimeOffset.UtcNow);

        var sessionToken = ReadStringProperty(result.Data, "session_token");
        var expiresAt = ReadStringProperty(result.Data, "expires_at");
        // Renewal needs both a token and an expiry; if either is missing or blank, the stored
        // session is left alone.
        if (!string.IsNullOrWhiteSpace(sessionToken) && !string.IsNullOrWhiteSpace(expiresAt))
        {
            lock (_sessionLock)
            {
                // Compares against the token that was sent: if a login, logout or invalidation
                // changed the stored session during the request, the renewed token is discarded.
                // LoadSession re-enters the same lock.
                if (LoadSession(hwid)?.SessionToken != session.SessionToken)
                    return (false, "Account session changed");
                // The with expression keeps User and the other fields and replaces only the token
                // and expiry. A failed write keeps the old file because preserveExistingOnFailure
                // is set.
                if (!SaveSessionCore(session with { SessionToken = sessionToken, ExpiresAt = expiresAt }, hwid,
                        preserveExistingOnFailure: true))
                    return (false, "Session renewal could not be saved. The previous credential is retained; renewal will be retried.");
            }
            Logger.Info("[Launcher] Account session renewed");
        }

        return (true, null);
    }

    /// <summary>
    /// Works without a session: the hwid goes in the query, and the bearer header is added only
    /// when a token exists.
    /// </summary>
    public async Task<(LauncherLibraryData? Data, string? Error)> GetLibraryAsync(string hwid, CancellationToken cancellationToken = default)
    {
        var session = LoadSession(hwid);
        var path = $"/api/launcher/library?hwid={Uri.EscapeDataString(hwid)}";
        if (cancellationToken.IsCancellationRequested)
            return (null, "Library request cancelled.");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, _config.ApiBaseUrl.TrimEnd('/') + path);
            if (!string.IsNullOrWhiteSpace(session?.SessionToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken);
            // ResponseHeadersRead returns once headers arrive; ReadEnvelopeAsync then reads the
            // body.
            using var resp = await LibraryHttp.SendAsync(
                req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var result = await ReadEnvelopeAsync<LauncherLibraryData>(resp);
            return (result.Data, result.Error);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return (null, "Library request cancelled.");
        }
        catch (OperationCanceledException)
        {
            return (null, "Library update timed out.");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// A missing session or blank gift name returns before any request. On success only the absence
    /// of an error is reported; the response data is ignored.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ReportGiftAsync(string hwid, string giftName, int coins, int repeatCount, string? iconUrl = null)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (false, "not signed in");
        if (string.IsNullOrWhiteSpace(giftName)) return (false, "missing gift");
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            gift_name = giftName,
            coins,
            repeat_count = repeatCount,
            icon_url = iconUrl ?? "",
        });
        var (_, error) = await PostJsonAsync<JsonElement>("/api/launcher/gift-feed", body, session.SessionToken);
        return (error is null, error);
    }

    /// <summary>GET the account's cached gift feed (cross-device queue).</summary>
    public async Task<(GiftFeedData? Data, string? Error)> FetchGiftFeedAsync(string hwid, long since, int limit = 40)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "not signed in");
        var path = $"/api/launcher/gift-feed?hwid={Uri.EscapeDataString(hwid)}&since={since}&limit={limit}";
        return await GetAsync<GiftFeedData>(path, session.SessionToken);
    }

    /// <summary>
    /// Requests the TikTok connect payload from the server, sending
    /// session_token + hwid + room_id + unique_id.
    /// </summary>
    public async Task<(TikTokConnectData? Data, string? Error)> SignTikTokConnectionAsync(
        string roomId, string hwid, string uniqueId = "", CancellationToken cancellationToken = default)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "not signed in");
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["session_token"] = session.SessionToken,
            ["hwid"] = hwid,
            ["room_id"] = roomId,
            ["unique_id"] = uniqueId ?? ""
        });
        return await PostJsonAsync<TikTokConnectData>("/api/launcher/tiktok/connect", body, session.SessionToken, cancellationToken);
    }

    /// <summary>
    /// Requests a relay token for the public TikTok relay.
    /// </summary>
    public async Task<(TikTokRelayTokenData? Data, string? Error)> GetTikTokRelayTokenAsync(
        string uniqueId, string hwid, CancellationToken cancellationToken = default)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "not signed in");
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["session_token"] = session.SessionToken,
            ["hwid"] = hwid,
            ["unique_id"] = uniqueId ?? ""
        });
        return await PostJsonAsync<TikTokRelayTokenData>("/api/launcher/tiktok/relay_token", body, session.SessionToken, cancellationToken);
    }

    /// <summary>
    /// Every property defaults to an empty string, so a field missing from the response reads as
    /// "".
    /// </summary>
    public sealed class TikTokRelayTokenData
    {
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("ws_base")] public string WsBase { get; set; } = "";
        [JsonPropertyName("unique_id")] public string UniqueId { get; set; } = "";
    }

    /// <summary>Live status of a TikTok handle and its current room_id.</summary>
    public sealed class TikTokPresence
    {
        [JsonPropertyName("is_live")] public bool? IsLive { get; set; }
        [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
    }

    public sealed class TikTokConnectData
    {
        [JsonPropertyName("enter_frame")] public string? EnterFrame { get; set; }
        [JsonPropertyName("heartbeat_frame")] public string? HeartbeatFrame { get; set; }
        [JsonPropertyName("payload_b64")] public string PayloadB64 { get; set; } = "";
        [JsonPropertyName("cookie")] public string Cookie { get; set; } = "";
        [JsonPropertyName("room_id")] public string RoomId { get; set; } = "";
        [JsonPropertyName("provider")] public string Provider { get; set; } = "";
        [JsonPropertyName("ws_url")] public string WsUrl { get; set; } = "";
        [JsonPropertyName("sign_user_agent")] public string SignUserAgent { get; set; } = "";
    }

    /// <summary>
    /// Returns null only for an explicit is_live false, and the room id only for is_live true with
    /// a room id WebcastFrames accepts. Every other outcome throws. For example, a network failure
    /// leaves data null, so the HttpRequestException carries that error text, and is_live true with
    /// a rejected room id throws "Invalid live status response".
    /// </summary>
    public async Task<string?> ResolveLiveRoomAsync(string handle, string hwid, CancellationToken ct)
    {
        var session = LoadSession(hwid);
        if (session is null) throw new InvalidOperationException("Not signed in");
        var body = JsonSerializer.Serialize(new { handle, hwid });
        var (data, error) = await PostJsonAsync<TikTokPresence>("/api/launcher/tiktok/live_status", body, session.SessionToken, ct);
        // Covers a request that finished after the token was cancelled: the caller sees
        // OperationCanceledException instead of a result.
        ct.ThrowIfCancellationRequested();
        // Fail closed if either the response or its status value is malformed.
        if (data?.IsLive == false) return null;
        if (data?.IsLive == true && WebcastFrames.IsValidRoomId(data.RoomId)) return data.RoomId;
        throw new HttpRequestException(error ?? "Invalid live status response");
    }

    /// <summary>
    /// The body is built natively. ReadEnvelopeAsync validates the reply with the start-game
    /// validator and turns its failure codes into readable messages.
    /// </summary>
    public async Task<(LauncherStartGameData? Data, string? Error)> StartGameAsync(int gameId, string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "Please login first");

        var body = NativeMethods.BuildLauncherStartGameRequest(session.SessionToken, hwid, gameId);
        return await PostJsonAsync<LauncherStartGameData>("/api/launcher/start_game", body, session.SessionToken);
    }

    /// <summary>
    /// Requires only a saved session; the token is sent as stored, and the Authorization header is
    /// added only when it is non-blank.
    /// </summary>
    public async Task<(LauncherPlayAccess? Data, string? Error)> AuthorizeSetupAsync(string hwid, bool enroll = true)
    {
        var session = LoadSession(hwid);
        if (session is null)
            return (null, "Please login first");
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            enroll
        });
        return await PostJsonAsync<LauncherPlayAccess>("/api/launcher/authorize_setup", body, session.SessionToken);
    }


    public async Task<(LauncherPlayAccess? Data, string? Error)> AuthorizePlayAsync(string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null)
            return (null, "Please login first");
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid
        });
        return await PostJsonAsync<LauncherPlayAccess>("/api/launcher/authorize_play", body, session.SessionToken);
    }

    /// <summary>
    /// preview picks the setup_preview endpoint instead of package_metadata; both use the same
    /// native start-game body.
    /// </summary>
    public async Task<(LauncherPrepareGameToolsData? Data, string? Error)> PrepareGameToolsAsync(int gameId, string hwid, bool preview = false)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "Please login first");

        var body = NativeMethods.BuildLauncherStartGameRequest(session.SessionToken, hwid, gameId);
        return await PostJsonAsync<LauncherPrepareGameToolsData>(
            preview ? "/api/launcher/setup_preview" : "/api/launcher/prepare_game_tools/package_metadata",
            body,
            session.SessionToken);
    }

    /// <summary>
    /// Sends the Roblox session request, then makes sure an outbox exists for this user and game. A
    /// StopRobloxDelivery before or during the request turns any outcome into "Game launch
    /// cancelled".
    /// </summary>
    public async Task<(LauncherRobloxSessionData? Data, string? Error)> CreateRobloxSessionAsync(int gameId, string hwid)
    {
        int generation;
        // Taken before the semaphore wait, so a stop issued while waiting behind another launch is
        // also seen.
        lock (_robloxOutboxes)
            generation = _robloxRunGeneration;
        await _robloxSessionCreation.WaitAsync();
        try
        {
            lock (_robloxOutboxes)
            {
                if (generation != _robloxRunGeneration)
                    return (null, "Game launch cancelled");
            }
            var session = LoadSession(hwid);
            if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
                return (null, "Please login first");
            var body = JsonSerializer.Serialize(new
            {
                session_token = session.SessionToken,
                hwid,
                game_id = gameId
            });
            var result = await PostJsonAsync<LauncherRobloxSessionData>(
                "/api/launcher/roblox/session", body, session.SessionToken);
            // Checked again after the network call; GetRobloxOutbox re-enters this same lock. If
            // it throws for a missing user id, the exception leaves the method and the semaphore
            // is still released by finally.
            lock (_robloxOutboxes)
            {
                if (generation != _robloxRunGeneration)
                    return (null, "Game launch cancelled");
                if (result.Error is null)
                    GetRobloxOutbox(gameId, hwid, session);
            }
            return result;
        }
        finally
        {
            _robloxSessionCreation.Release();
        }
    }

    /// <summary>
    /// Polls by connection code; only the presence of a session is checked before sending.
    /// </summary>
    public async Task<(LauncherRobloxConnectionStatus? Data, string? Error)> GetRobloxConnectionStatusAsync(string code, string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null)
            return (null, "Please login first");
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            code
        });
        return await PostJsonAsync<LauncherRobloxConnectionStatus>(
            "/api/launcher/roblox/session/status", body, session.SessionToken);
    }

    /// <summary>
    /// Only adds to an existing outbox and never creates one. The payload must have a non-empty
    /// event_id. A non-string event_id makes GetString throw, and the catch returns that message.
    /// </summary>
    public async Task<LauncherCommandResult> SendRobloxPresetEffectAsync(int gameId, string hwid, object payload)
    {
        try
        {
            var session = LoadSession(hwid);
            if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
                return new(false, "Please login first", null);
            var element = JsonSerializer.SerializeToElement(payload);
            if (!element.TryGetProperty("event_id", out var eventId) ||
                string.IsNullOrWhiteSpace(eventId.GetString()))
                return new(false, "Effect delivery ID is missing", null);
            // Must build the same key as GetRobloxOutbox. A session without a user yields an empty
            // id segment, which never matches a stored key, so the result is "Game delivery is
            // stopped".
            var key = DiagnosticContext.HashId(
                _config.ApiBaseUrl + ":user:" + (session.User?.Id.ToString() ?? "") + ":game:" + gameId);
            RobloxEffectOutbox? outbox;
            lock (_robloxOutboxes)
                _robloxOutboxes.TryGetValue(key, out outbox);
            if (outbox is null)
                return new(false, "Game delivery is stopped", null);
            await outbox.EnqueueAsync(element);
            return new(true, null, null);
        }
        catch (Exception ex)
        {
            return new(false, ex.Message, null);
        }
    }

    /// <summary>
    /// Returns the outbox for this user and game, creating it when absent. Creating one disposes
    /// every other outbox first, so at most one exists at a time. Callers already hold
    /// lock(_robloxOutboxes); the nested lock is reentrant.
    /// </summary>
    private RobloxEffectOutbox GetRobloxOutbox(int gameId, string hwid, LauncherSessionData session)
    {
        if (session.User is null || session.User.Id <= 0)
            throw new InvalidOperationException("Account identity missing");
        var userId = session.User.Id;
        var key = DiagnosticContext.HashId(_config.ApiBaseUrl + ":user:" + userId + ":game:" + gameId);
        lock (_robloxOutboxes)
        {
            if (_robloxOutboxes.TryGetValue(key, out var existing))
                return existing;
            // A launcher session has one active Roblox game. Stop the
            // previous client's worker instead of leaving an abandoned
            // timer behind for every game a signed-in account ever opens.
            foreach (var previous in _robloxOutboxes.Values)
                previous.Dispose();
            _robloxOutboxes.Clear();
            // For each item, the delivery delegate reloads the session, so a renewed token is
            // used. It returns false when the session is gone, blank, or belongs to another user.
            // Three exact error strings are treated as permanent and thrown as
            // PermanentDeliveryException. Otherwise the item counts as delivered only when the
            // reply is an object with an integer accepted above zero.
            var outbox = new RobloxEffectOutbox(key, async (item, cancellationToken) =>
            {
                var latest = LoadSession(hwid);
                if (latest is null || latest.User?.Id != userId || string.IsNullOrWhiteSpace(latest.SessionToken))
                    return false;
                var body = JsonSerializer.Serialize(new
                {
                    session_token = latest.SessionToken,
                    hwid,
                    game_id = gameId,
                    @event = item
                });
                var result = await PostJsonAsync<JsonElement>(
                    "/api/launcher/roblox/event", body, latest.SessionToken, cancellationToken);
                // The error text must match exactly; any other error, or a transport failure,
                // falls through to a false result.
                if (result.Error is "invalid event_id" or "roblox event payload too large" or "game_id required")
                    throw new PermanentDeliveryException(result.Error!);
                return result.Error is null &&
                       result.Data.ValueKind == JsonValueKind.Object &&
                       result.Data.TryGetProperty("accepted", out var accepted) &&
                       accepted.TryGetInt32(out var count) &&
                       count > 0;
            });
            _robloxOutboxes[key] = outbox;
            return outbox;
        }
    }

    /// <summary>
    /// offer is "exit_offer" or empty, and tier is "lifetime" or "pro". The flags are independent,
    /// so both can be set.
    /// </summary>
    public async Task<(LauncherMembershipCheckoutData? Data, string? Error)> CreateMembershipCheckoutAsync(string hwid, bool isExitOffer = false, bool isLifetime = false)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "Please login first");

        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            offer = isExitOffer ? "exit_offer" : "",
            tier = isLifetime ? "lifetime" : "pro"
        });
        return await PostJsonAsync<LauncherMembershipCheckoutData>("/api/launcher/membership/checkout", body, session.SessionToken);
    }

    /// <summary>
    /// Only success or the error text is reported; the response data is discarded.
    /// </summary>
    public async Task<LauncherCommandResult> CancelMembershipSubscriptionAsync(string hwid, int subscriptionId, string reasonCode, string reasonText)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return new LauncherCommandResult(false, "Please login first", null);

        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            subscription_id = subscriptionId,
            reason_code = reasonCode,
            reason_text = reasonText
        });
        var result = await PostJsonAsync<JsonElement>("/api/launcher/membership/cancel", body, session.SessionToken);
        return new LauncherCommandResult(result.Error is null, result.Error, null);
    }

    public async Task<LauncherCommandResult> SaveNotificationPreferencesAsync(string hwid, bool notifyNewGames, bool notifyWeeklyFree, bool notifyProductUpdates)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return new LauncherCommandResult(false, "Please login first", null);

        // The combined flag is true when any single preference is on: for example, false, true,
        // false sends notify_game_updates true.
        var notifyGameUpdates = notifyNewGames || notifyWeeklyFree || notifyProductUpdates;
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            notify_game_updates = notifyGameUpdates,
            notify_new_games = notifyNewGames,
            notify_weekly_free_games = notifyWeeklyFree,
            notify_product_updates = notifyProductUpdates
        });
        var result = await PutJsonAsync<JsonElement>("/api/launcher/account/notifications", body, session.SessionToken);
        return new LauncherCommandResult(result.Error is null, result.Error, null);
    }

    public async Task<LauncherCommandResult> ChangePasswordAsync(string hwid, string oldPassword, string newPassword)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return new LauncherCommandResult(false, "Please login first", null);

        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            old_password = oldPassword,
            new_password = newPassword
        });
        var result = await PostJsonAsync<JsonElement>("/api/launcher/account/change_password", body, session.SessionToken);
        return new LauncherCommandResult(result.Error is null, result.Error, null);
    }

    /// <summary>
    /// Only the Id is read from the response; SubmitFeedbackAsync turns a missing receipt into 0.
    /// </summary>
    internal sealed record FeedbackReceipt(long Id);

    /// <summary>
    /// A null beforeId is sent as JSON null and asks for the first page; later pages pass an id.
    /// </summary>
    internal async Task<(FeedbackInboxPage? Page, string? Error)> GetMyFeedbackAsync(
        string hwid, long? beforeId = null)
    {
        var session = LoadSession(hwid);
        if (session is null)
            return (null, L.T("Please sign in to view your feedback."));
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            before_id = beforeId
        });
        return await PostJsonAsync<FeedbackInboxPage>("/api/launcher/feedback/mine", body,
            session.SessionToken);
    }

    /// <summary>
    /// Returns null on success, or the error text otherwise.
    /// </summary>
    internal async Task<string?> MarkFeedbackReadAsync(string hwid, long id, int revision)
    {
        var session = LoadSession(hwid);
        if (session is null)
            return L.T("Please sign in again.");
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            id,
            revision
        });
        return (await PostJsonAsync<JsonElement>("/api/launcher/feedback/seen", body,
            session.SessionToken)).Error;
    }

    /// <summary>
    /// action becomes the last path segment. A missing session throws InvalidOperationException,
    /// and a server or transport failure throws IOException carrying the error.
    /// </summary>
    internal async Task<FeedbackQuota> FeedbackQuotaAsync(
        string hwid, string action, long feedbackId, FeedbackFileSelection[] files, CancellationToken ct)
    {
        LauncherSessionData session = LoadSession(hwid)
            ?? throw new InvalidOperationException(L.T("Please sign in again before uploading."));
        object body = new
        {
            session_token = session.SessionToken,
            hwid,
            feedback_id = feedbackId,
            files = files.Select(f => new { id = f.Id, filename = f.Filename, size = f.Size }).ToArray()
        };
        var (Data, Error) = await PostJsonAsync<FeedbackQuota>(
            "/api/launcher/feedback/upload/" + action,
            JsonSerializer.Serialize(body), session.SessionToken, ct);
        return Data ?? throw new IOException(Error ?? L.T("Could not check upload allowance. Please retry."));
    }

    /// <summary>
    /// A server acknowledgement: Offset is how many bytes the server holds, and Complete marks the
    /// whole file as received.
    /// </summary>
    internal sealed class FeedbackUploadState
    {
        public string Id { get; set; } = "";
        public long Offset { get; set; }
        public bool Complete { get; set; }
    }

    /// <summary>
    /// Resumable chunked upload. init reports the offset the server already has, then each chunk is
    /// read from that offset and sent, and the reply gives the new offset. For a 10 MiB file
    /// starting at 0, three chunks of 4 MiB, 4 MiB and 2 MiB bring the offset to 4194304, 8388608
    /// and then 10485760 with Complete set.
    /// </summary>
    internal async Task UploadFeedbackFileAsync(string hwid, long feedbackId, string uploadId, string filePath,
        Action<FeedbackUploadProgress> progress, CancellationToken ct)
    {
        LauncherSessionData session = LoadSession(hwid)
            ?? throw new InvalidOperationException(L.T("Please sign in again before uploading."));
        // 4 MiB buffer with asynchronous reads. The size check runs before anything is sent.
        using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 22, true);
        if (!FeedbackAttachmentLimits.IsValidSize(filePath, file.Length))
            throw new InvalidOperationException(L.T("Videos must be 1 byte–500 MB; screenshots and logs must be 1 byte–100 MB."));
        // -1 means no acknowledgement yet; retry progress reports it unchanged.
        long confirmed = -1;

        // Up to three attempts, waiting 500, 1000 and 1500 ms after each failure, then
        // IOException. Errors naming limits, maximums, storage, mismatches or invalid input are
        // not retried and throw InvalidOperationException at once.
        async Task<FeedbackUploadState> PostStatusAsync(string action, object payload)
        {
            string? error = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var (Data, Error) = await PostJsonAsync<FeedbackUploadState>(
                    "/api/launcher/feedback/upload/" + action,
                    JsonSerializer.Serialize(payload), session.SessionToken, ct);
                if (Data is not null && Error is null)
                    return Data;
                error = Error;
                if (error is not null && (error.Contains("limit", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("Maximum", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("storage", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("mismatch", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("Invalid", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(error);
                progress(new FeedbackUploadProgress(confirmed, file.Length, false, attempt + 1));
                await Task.Delay(500 * (attempt + 1), ct);
            }
            throw new IOException(error ?? L.T("Attachment upload failed. Please retry."));
        }

        var state = await PostStatusAsync("init", new
        {
            session_token = session.SessionToken,
            hwid,
            upload_id = uploadId,
            feedback_id = feedbackId,
            filename = Path.GetFileName(filePath),
            size = file.Length
        });
        // && binds tighter than ||, so init fails on an offset outside zero to the file length, or
        // on Complete with an offset short of the length.
        if (state.Offset < 0 || state.Offset > file.Length || state.Complete && state.Offset != file.Length)
            throw new IOException(L.T("Invalid upload acknowledgement."));
        confirmed = state.Offset;
        progress(new FeedbackUploadProgress(confirmed, file.Length, state.Complete, 0));
        var buffer = new byte[1 << 22];
        while (!state.Complete)
        {
            // A not-yet-complete upload must have an offset strictly inside the file, or there is
            // nothing left to read.
            if (state.Offset < 0 || state.Offset >= file.Length)
                throw new IOException(L.T("Invalid upload acknowledgement."));
            // Seeking to the server's offset, not to local state, lets a retried or resumed upload
            // send exactly the bytes the server lacks.
            file.Position = state.Offset;
            // The read may return fewer than 4 MiB; only n bytes are encoded and sent.
            int n = await file.ReadAsync(buffer.AsMemory(), ct);
            var previous = state.Offset;
            state = await PostStatusAsync("chunk", new
            {
                session_token = session.SessionToken,
                hwid,
                upload_id = uploadId,
                offset = previous,
                data_b64 = Convert.ToBase64String(buffer, 0, n)
            });
            // The server's offset must advance and stay within the file; otherwise the loop could
            // repeat forever or read past the end.
            if (state.Offset <= previous || state.Offset > file.Length)
                throw new IOException(L.T("Invalid upload acknowledgement."));
            if (state.Complete && state.Offset != file.Length)
                throw new IOException(L.T("Invalid upload acknowledgement."));
            confirmed = state.Offset;
            progress(new FeedbackUploadProgress(confirmed, file.Length, state.Complete, 0));
        }
        // One final 100 percent report, even when init already said Complete.
        progress(new FeedbackUploadProgress(file.Length, file.Length, true, 0));
    }

    /// <summary>
    /// game_id is sent only when target is "game" and is 0 otherwise. On failure the id returned is
    /// 0 together with the error.
    /// </summary>
    internal async Task<(long Id, string? Error)> SubmitFeedbackAsync(
        string hwid, string requestId, string target, int gameId, string kind, string message)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (0, L.T("Please sign in before sending feedback."));
        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            request_id = requestId,
            target,
            game_id = target == "game" ? gameId : 0,
            kind,
            message,
            version = UpdateService.CurrentVersion
        });
        var result = await PostJsonAsync<FeedbackReceipt>("/api/launcher/feedback", body,
            session.SessionToken);
        return (result.Data?.Id ?? 0, result.Error);
    }

    /// <summary>
    /// Uploads client effect-relay audit rows to <c>/api/launcher/event-audit</c>.
    /// Rejections and transport faults both return false.
    /// </summary>
    internal async Task<bool> ReportEventAuditAsync(string token, string hwid, EventAuditQueue.Item[] rows,
        CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new { session_token = token, hwid, rows });
        var (_, error) = await PostJsonAsync<JsonElement>("/api/launcher/event-audit", body, token, ct);
        return error is null;
    }

    public async Task<LauncherCommandResult> ReportIssueAsync(string hwid, string message, object? data = null)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return new LauncherCommandResult(false, "Please login first", null);
        // data is serialized as given next to the message, or as null.
        var body = JsonSerializer.Serialize(new { session_token = session.SessionToken, hwid, message, data });
        var result = await PostJsonAsync<JsonElement>("/api/launcher/diagnostics", body, session.SessionToken);
        return new LauncherCommandResult(result.Error is null, result.Error, null);
    }

    /// <summary>
    /// Every argument goes into the body as is; only success or the error text is returned.
    /// </summary>
    public async Task<LauncherCommandResult> ReportLiveRoomAsync(int gameId, string gameSlug, string liveUrl, string streamerHandle, string streamerName, string avatarUrl, string roomId, string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return new LauncherCommandResult(false, "Please login first", null);

        var body = JsonSerializer.Serialize(new
        {
            session_token = session.SessionToken,
            hwid,
            game_id = gameId,
            game_slug = gameSlug,
            live_url = liveUrl,
            streamer_handle = streamerHandle,
            streamer_name = streamerName,
            avatar_url = avatarUrl,
            room_id = roomId
        });
        var result = await PostJsonAsync<JsonElement>("/api/launcher/live-room", body, session.SessionToken);
        return new LauncherCommandResult(result.Error is null, result.Error, null);
    }

    public async Task<(LauncherCloudGiftMappingData? Data, string? Error)> GetCloudGiftMappingAsync(string gameSlug, string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (null, "Please login first");
        // The path, including hwid and slug, is built natively. The reply is checked by the
        // gift-mapping validator in ReadEnvelopeAsync.
        return await GetAsync<LauncherCloudGiftMappingData>(NativeMethods.BuildLauncherGiftMappingPath(hwid, gameSlug), session.SessionToken);
    }

    public async Task<(bool Ok, string? Error)> SaveCloudGiftMappingAsync(string gameSlug, int schemaVersion, string schemaId, string mappingJson, string checksum, string hwid)
    {
        var session = LoadSession(hwid);
        if (session is null || string.IsNullOrWhiteSpace(session.SessionToken))
            return (false, "Please login first");

        // The expiry is parsed with the invariant culture and read as UTC when it has no offset. A
        // time at or before now clears the session locally with no request. An expiry that cannot
        // be parsed skips this check.
        if (DateTimeOffset.TryParse(
            session.ExpiresAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var sessionExpiry) && sessionExpiry <= DateTimeOffset.UtcNow)
        {
            InvalidateSession(session.SessionToken);
            return (false,
                "Your session expired. Your local settings are retained; sign in again to sync them to the cloud.");
        }

        // The mapping is checked twice: first the raw mapping JSON, then the native request body
        // built from it. Either failure returns a translated message before any network call.
        var groupValidation = OverlayGroupLimits.ValidateMapping(mappingJson);
        if (groupValidation is not null)
            return (false, L.T(groupValidation));

        var body = NativeMethods.BuildLauncherGiftMappingRequest(
            session.SessionToken,
            hwid,
            gameSlug,
            schemaVersion,
            schemaId,
            mappingJson,
            checksum);
        var requestValidation = OverlayGroupLimits.ValidateRequest(body);
        if (requestValidation is not null)
            return (false, L.T(requestValidation));

        var result = await PutJsonAsync<JsonElement>("/api/launcher/gift-mapping", body, session.SessionToken);
        return (result.Error is null, result.Error);
    }

    public async Task<(string? Url, string? Error)> UploadEffectArtworkAsync(string hwid, byte[] bytes)
    {
        var session = LoadSession(hwid);
        if (session is null)
            return (null, "Please login first");
        // The limit is 5 × 1024 × 1024 = 5242880 bytes.
        if (bytes.Length > 5 * 1024 * 1024)
            return (null, "Image must be at most 5 MB.");

        // The session token is not in the body; it travels only in the Authorization header.
        var body = JsonSerializer.Serialize(new
        {
            hwid,
            image_b64 = Convert.ToBase64String(bytes)
        });
        var result = await PostJsonAsync<JsonElement>("/api/launcher/effect-art", body, session.SessionToken);
        if (result.Error is not null)
            return (null, result.Error);
        if (!result.Data.TryGetProperty("path", out var path))
            return (null, "Image upload failed");
        var relativePath = path.GetString() ?? "";
        // The returned path must be exactly /api/overlay/art/ followed by 64 lowercase hex digits
        // and a gif, png or jpg extension; anything else counts as a failed upload.
        if (!Regex.IsMatch(relativePath, @"^/api/overlay/art/[a-f0-9]{64}\.(gif|png|jpg)$"))
            return (null, "Image upload failed");
        return (_config.ApiBaseUrl.TrimEnd('/') + relativePath, null);
    }

    /// <summary>
    /// No cancellation token and no transport catch: send failures propagate to the caller. On
    /// TikTok paths, a 403 or 502 with the error "Pro membership required" is turned into
    /// LiveMembershipRequiredException.
    /// </summary>
    private async Task<(T? Data, string? Error)> GetAsync<T>(string path, string? bearer = null)
    {
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Get, _config.ApiBaseUrl.TrimEnd('/') + path);
        if (!string.IsNullOrWhiteSpace(bearer))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await Http.SendAsync(req);
        var result = await ReadEnvelopeAsync<T>(resp);
        if (path.StartsWith("/api/launcher/tiktok/", StringComparison.Ordinal) &&
            (resp.StatusCode == HttpStatusCode.Forbidden || resp.StatusCode == HttpStatusCode.BadGateway) &&
            string.Equals(result.Error, "Pro membership required", StringComparison.OrdinalIgnoreCase))
            throw new LiveMembershipRequiredException();
        // The query string is dropped from the logged path, so hwid and other parameters are not
        // written to the log.
        Logger.Info("[Launcher] API request finished", new
        {
            method = "GET",
            path = path.Split('?')[0],
            status = (int)resp.StatusCode,
            elapsed_ms = sw.ElapsedMilliseconds,
            ok = result.Error is null,
            error = result.Error
        });
        return (result.Data, result.Error);
    }

    /// <summary>
    /// Sends a POST and returns data or an error text. Timeouts and connection failures become
    /// friendly messages; the caller's own cancellation and other exceptions propagate.
    /// </summary>
    private async Task<(T? Data, string? Error)> PostJsonAsync<T>(
        string path, string bodyJson, string? bearer = null, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl.TrimEnd('/') + path);
        req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
        if (!string.IsNullOrWhiteSpace(bearer))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        req.Options.Set(new HttpRequestOptionsKey<CancellationToken>("CallerCancellation"), cancellationToken);
        // Login and /api/auth/ requests get the longer timeout and their own timeout message.
        var authentication = path.StartsWith("/api/auth/", StringComparison.Ordinal)
            || path == "/api/launcher/login";
        HttpResponseMessage resp;
        try
        {
            // For example: send_code goes to the 105 second client, upload/chunk to the 180 second
            // one, register, login or a tiktok path to the 30 second one, and anything else to the
            // 10 second default.
            var client = path is "/api/auth/send_code" or "/api/auth/send_reset"
                ? VerificationHttp
                : path == "/api/launcher/feedback/upload/chunk"
                    ? FeedbackUploadHttp
                    : authentication || path.StartsWith("/api/launcher/tiktok/", StringComparison.Ordinal)
                        ? AuthHttp : Http;
            resp = await client.SendAsync(req, cancellationToken);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            Logger.Warn("[Launcher] API request timed out", new { path, elapsed_ms = sw.ElapsedMilliseconds, error = DiagnosticContext.ExceptionDetails(ex) });
            // The auth timeout message warns that a code may already have been sent, since the
            // request can succeed on the server after the client gives up.
            return (default, authentication
                ? "The server took too long to respond. If you requested a code, check your inbox before trying again. If you already registered on the website, use Sign In with the same email and password."
                : "The connection timed out. Please check your connection and try again.");
        }
        catch (HttpRequestException ex)
        {
            Logger.Warn("[Launcher] API connection failed", new { path, elapsed_ms = sw.ElapsedMilliseconds, error = DiagnosticContext.ExceptionDetails(ex) });
            return (default, "Unable to reach DrameVik. Please check your internet connection or VPN and try again.");
        }
        // The response is disposed only after the envelope is read and the result logged.
        using (resp) {
        var result = await ReadEnvelopeAsync<T>(resp);
        Logger.Info("[Launcher] API request finished", new
        {
            method = "POST",
            path,
            status = (int)resp.StatusCode,
            elapsed_ms = sw.ElapsedMilliseconds,
            ok = result.Error is null,
            error = result.Error
        });
        return (result.Data, result.Error);
        }
    }

    /// <summary>
    /// Never sends a bearer token. dev_code is read from the data when present, and is null when
    /// the data is absent or not an object.
    /// </summary>
    private async Task<LauncherCommandResult> PostCommandAsync(string path, string bodyJson)
    {
        var result = await PostJsonAsync<JsonElement>(path, bodyJson);
        return new LauncherCommandResult(result.Error is null, result.Error, ReadStringProperty(result.Data, "dev_code"));
    }

    /// <summary>
    /// Returns null unless the element is an object holding the property. Non-string values are
    /// returned as their JSON text, so a numeric expires_at of 3600 yields "3600".
    /// </summary>
    private static string? ReadStringProperty(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object })
            return null;
        if (!element.Value.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// Like the POST helper but returns the whole ApiReadResult with the status code, uses only the
    /// default client, and catches nothing.
    /// </summary>
    private async Task<ApiReadResult<T>> PostJsonWithStatusAsync<T>(
        string path, string bodyJson, string? bearer = null)
    {
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Post, _config.ApiBaseUrl.TrimEnd('/') + path);
        req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
        if (!string.IsNullOrWhiteSpace(bearer))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await Http.SendAsync(req);
        var result = await ReadEnvelopeAsync<T>(resp);
        Logger.Info("[Launcher] API request finished", new
        {
            method = "POST",
            path,
            status = (int)resp.StatusCode,
            elapsed_ms = sw.ElapsedMilliseconds,
            ok = result.Error is null,
            error = result.Error
        });
        return result;
    }

    /// <summary>
    /// Used for the notification and gift-mapping updates; it has the same shape as GetAsync, using
    /// the default client with no cancellation.
    /// </summary>
    private async Task<(T? Data, string? Error)> PutJsonAsync<T>(
        string path, string bodyJson, string? bearer = null)
    {
        var sw = Stopwatch.StartNew();
        using var req = new HttpRequestMessage(HttpMethod.Put, _config.ApiBaseUrl.TrimEnd('/') + path);
        req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
        if (!string.IsNullOrWhiteSpace(bearer))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await Http.SendAsync(req);
        var result = await ReadEnvelopeAsync<T>(resp);
        Logger.Info("[Launcher] API request finished", new
        {
            method = "PUT",
            path,
            status = (int)resp.StatusCode,
            elapsed_ms = sw.ElapsedMilliseconds,
            ok = result.Error is null,
            error = result.Error
        });
        return (result.Data, result.Error);
    }

    /// <summary>
    /// Clears the session only when the stored token equals the token that failed, so a late 401
    /// for an old token cannot log out a newer login. The event fires after the lock is released.
    /// </summary>
    private void InvalidateSession(string? bearer)
    {
        int? userId = default;
        lock (_sessionLock)
        {
            var session = _sessionHwid is null ? null : LoadSessionCore(_sessionHwid);
            if (session?.SessionToken == bearer)
            {
                userId = session.User?.Id ?? 0;
                ClearSessionCore();
            }
        }
        if (userId is not null)
            SessionInvalidated?.Invoke(userId.Value);
    }

    /// <summary>
    /// Order matters. A 401 on a bearer request invalidates the session before the body is read.
    /// Otherwise the body is decoded natively and parsed as an envelope. ok false returns the
    /// server's error even with a 2xx status, while ok true with a non-2xx status returns "server
    /// error: N". Data is then checked by type-specific native validation before being deserialized
    /// into T.
    /// </summary>
    private async Task<ApiReadResult<T>> ReadEnvelopeAsync<T>(HttpResponseMessage resp)
    {
        var statusCode = (int)resp.StatusCode;
        // The bearer is read back from the sent request, so callers never have to pass it here.
        var failedBearer = resp.RequestMessage?.Headers.Authorization?.Parameter;
        if (statusCode == 401 && !string.IsNullOrWhiteSpace(failedBearer))
        {
            InvalidateSession(failedBearer);
            return new ApiReadResult<T>(default, "Your sign-in session has expired. Please sign in again.", statusCode);
        }
        var raw = await resp.Content.ReadAsStringAsync();
        var json = NativeMethods.DecodeLauncherApiResponse(raw);
        NativeApiEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<NativeApiEnvelope>(json, Json);
        }
        catch
        {
            return new ApiReadResult<T>(default, "native api response decode returned invalid envelope", statusCode);
        }
        if (envelope is null)
            return new ApiReadResult<T>(default, "native api response decode returned empty envelope", statusCode);
        if (!envelope.Ok)
            return new ApiReadResult<T>(default, envelope.Error ?? "server error", statusCode);
        if (!resp.IsSuccessStatusCode)
            return new ApiReadResult<T>(default, $"server error: {statusCode}", statusCode);

        // Missing data is handed to the validator as the text null.
        var validationCode = ValidateNativeData<T>(envelope.Data.ValueKind == JsonValueKind.Undefined ? "null" : envelope.Data.GetRawText());
        if (validationCode != 0)
            return new ApiReadResult<T>(default, DescribeNativeValidationFailure<T>(validationCode), statusCode);
        try
        {
            return new ApiReadResult<T>(envelope.Data.Deserialize<T>(Json), null, statusCode);
        }
        catch (Exception ex)
        {
            return new ApiReadResult<T>(default, "invalid response format: " + ex.Message, statusCode);
        }
    }

    /// <summary>
    /// Only the session, library, start-game and gift-mapping types are validated; every other T
    /// returns 0 and goes straight to deserialization.
    /// </summary>
    private static int ValidateNativeData<T>(string dataJson)
    {
        if (typeof(T) == typeof(LauncherSessionData))
            return NativeMethods.ValidateLauncherSessionData(dataJson);
        if (typeof(T) == typeof(LauncherLibraryData))
            return NativeMethods.ValidateLauncherLibraryData(dataJson);
        if (typeof(T) == typeof(LauncherStartGameData))
            return NativeMethods.ValidateLauncherStartGameData(dataJson);
        if (typeof(T) == typeof(LauncherCloudGiftMappingData))
            return NativeMethods.ValidateLauncherGiftMappingData(dataJson);
        return 0;
    }

    /// <summary>
    /// Only start-game failures get specific text: for example, -8 yields the re-upload message and
    /// -11 the missing external URL message. Other codes, and every other type, get a generic
    /// message with the code.
    /// </summary>
    private static string DescribeNativeValidationFailure<T>(int code)
    {
        if (typeof(T) == typeof(LauncherStartGameData))
        {
            return code switch
            {
                -6 => "This game package is not configured on the server. Please upload the game package in admin first.",
                -7 or -8 or -9 => "This game package metadata is invalid. Please re-upload the game package in admin.",
                -11 => "This external game URL is not configured on the server. Please add an External Visit URL in admin.",
                _ => $"Start game response validation failed: {code}",
            };
        }

        return $"native response validation failed: {code}";
    }

    /// <summary>
    /// Missing files and delete errors are both ignored, so callers can use this for cleanup on any
    /// path.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}


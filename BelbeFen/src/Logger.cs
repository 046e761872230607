/*
 * Records launcher events as JSON lines in a per-day local file. Once ConfigureRemote sets an API
 * base URL, it also uploads selected entries to that API's /logs endpoint in batches. Write builds
 * each entry, appends it to the file, keeps it in a recent buffer for feedback exports and passes
 * it to TryQueueRemote, which folds repeated warnings into delayed summaries and queues the rest.
 * One background task at a time, started by ScheduleRemoteFlush, sends up to 50 items per request,
 * backs off after failures and re-queues items for retry. Warnings, errors and some network
 * messages are also kept in a pending JSON file so they outlast a restart until uploaded or
 * pruned.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelbeFen;

internal static class Logger
{
    /// <summary>
    /// The first 12 of the 32 hex digits of a new GUID, so the value changes on each process start
    /// and tags every entry from this run.
    /// </summary>
    public static readonly string SessionId = Guid.NewGuid().ToString("N")[..12];
    public static Func<int>? GameIdProvider { get; set; }
    public static Func<string?>? GameSlugProvider { get; set; }
    /// <summary>
    /// Holds the last 300 entries written, each with the account key captured at write time; only
    /// ExportFeedbackDiagnostics reads it.
    /// </summary>
    private static readonly ConcurrentQueue<RemoteLogItem> FeedbackRecent = new();
    /// <summary>
    /// INFO entries are dropped once a failed upload would bring them to this many attempts; WARN
    /// and ERROR entries are re-queued whatever their count.
    /// </summary>
    private const int MaxRemoteLogAttempts = 4;

    private static readonly string LogPath;
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly HttpClient RemoteHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly ConcurrentQueue<RemoteLogItem> RemoteQueue = new();
    private static readonly object DurableGate = new();
    /// <summary>
    /// Pending uploads keyed by EntryId and mirrored to DurablePath; every read and write of it
    /// here happens under DurableGate.
    /// </summary>
    private static readonly Dictionary<string, RemoteLogItem> Durable = new();
    private static string? DurablePath;
    /// <summary>
    /// Either 0 or 1, swapped with Interlocked so that at most one flush task is waiting or
    /// running.
    /// </summary>
    private static int RemoteFlushScheduled;
    /// <summary>
    /// Chooses the delay before the next flush and is reset to zero by any 2xx response.
    /// </summary>
    private static int RemoteConsecutiveFailures;
    private static string? RemoteApiBaseUrl;
    private static readonly object RepeatGate = new();
    /// <summary>
    /// Each key joins account, game, level, message and details, and maps to the first occurrence
    /// plus the count of identical entries suppressed since.
    /// </summary>
    private static readonly Dictionary<string, RepeatState> Repeats = new();
    // Repeat aggregation needs time-based rotation even when the client is idle or disconnected.
    private static readonly System.Threading.Timer RepeatTimer;
    private static Func<string?>? RemoteSessionTokenProvider;
    private static Func<string?>? RemoteHwidProvider;

    private sealed record RepeatState(LogEntry First, DateTime At, int Pending, string AccountKey);
    private sealed record RemoteLogItem(LogEntry Entry, int Attempts, string AccountKey = "");

    static Logger()
    {
        // Fires every 30 seconds, after a first wait of 30 seconds, to emit summaries for repeat
        // windows older than a minute.
        RepeatTimer = new System.Threading.Timer(static _ => FlushRepeats(false), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        var dir = Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenneRen", "logs");
        Directory.CreateDirectory(dir);
        // The date is taken once, in UTC, when the class first loads, so a process running past
        // midnight keeps appending to the same file.
        LogPath = Path.Combine(dir, $"launcher-{DateTime.UtcNow:yyyyMMdd}.log");
        CleanOldLogs(dir);
    }

    public static void ConfigureRemote(string? apiBaseUrl, Func<string?> sessionTokenProvider, Func<string?> hwidProvider)
    {
        // A blank URL leaves remote reporting off, because TryQueueRemote and FlushRemoteAsync
        // both return early while this is null. The trailing slash is trimmed so that appending
        // "/logs" gives a single slash.
        RemoteApiBaseUrl = string.IsNullOrWhiteSpace(apiBaseUrl) ? null : apiBaseUrl.TrimEnd('/');
        RemoteSessionTokenProvider = sessionTokenProvider;
        RemoteHwidProvider = hwidProvider;
        lock (DurableGate) {
            // The file name carries a hash of the base URL, so each API target keeps its own
            // backlog.
            DurablePath = Path.Combine(Path.GetDirectoryName(LogPath)!, "pending-" + DiagnosticContext.HashId(RemoteApiBaseUrl ?? "") + ".json");
            // Files over 8 MiB are not read, and a parse error leaves Durable with whatever it
            // already held.
            try { if (File.Exists(DurablePath) && new FileInfo(DurablePath).Length <= 8 * 1024 * 1024)
                    foreach (var item in JsonSerializer.Deserialize<RemoteLogItem[]>(File.ReadAllText(DurablePath), JsonOpts) ?? []) Durable[EntryId(item.Entry)] = item; }
            catch { }
            // Prunes the loaded entries by age and count, then rewrites the file.
            SaveDurable();
            foreach (var item in Durable.Values) RemoteQueue.Enqueue(item);
        }
        ScheduleRemoteFlush();
        Info("[Launcher] Remote log reporting configured", new { api_base_url = RemoteApiBaseUrl, process_id = Environment.ProcessId });
    }

    internal static string ExportFeedbackDiagnostics()
    {
        var account = CurrentAccountKey();
        var report = new System.Text.StringBuilder("DrameVik diagnostic log (UTC)\n");
        report.AppendLine("Hardware and Windows (collected for this feedback):");
        report.AppendLine(FeedbackHardwareInfo.Collect());
        report.AppendLine();
        // Only entries captured under the current account are exported, so lines from another
        // signed-in user stay out.
        foreach (var item in FeedbackRecent.ToArray().Where(x => x.AccountKey == account))
        {
            var line = item.Entry;
            var message = line.Msg;
            // Live-event messages and any message matching these words in any letter case are left
            // out entirely rather than sanitized.
            if (PrivateLivePrefixes.Any(p => message.StartsWith(p, StringComparison.Ordinal))
                || System.Text.RegularExpressions.Regex.IsMatch(message, @"(?i)password|secret|token|authorization|cookie|launchdata|connection.code|connect.code")) continue;
            report.Append(line.Ts).Append(' ').Append(line.Level).Append(" game=").Append(line.GameId).Append(' ')
                .AppendLine(DiagnosticContext.Sanitize(message));
        }
        // Each call writes a new uniquely named file and returns its path; nothing here deletes
        // it.
        var path = Path.Combine(LauncherDataPaths.TemporaryRoot, "dramevik-diagnostics-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, report.ToString(), System.Text.Encoding.UTF8);
        return path;
    }

    /// <summary>
    /// The hashed data includes a fresh event_id from Write, so two entries with the same timestamp
    /// still get different ids.
    /// </summary>
    private static string EntryId(LogEntry entry) => entry.Session + "|" + entry.Ts + "|" + DiagnosticContext.HashId(JsonSerializer.Serialize(entry.Data));

    private static void SaveDurable()
    {
        try {
            // Removes entries more than seven days old, and any entry whose timestamp cannot be
            // parsed.
            foreach (var id in Durable.Where(p => !DateTime.TryParse(p.Value.Entry.Ts, out var t) || t.ToUniversalTime() < DateTime.UtcNow.AddDays(-7)).Select(p => p.Key).ToArray())
                Durable.Remove(id);
            while (Durable.Count > 200) Durable.Remove(Durable.MinBy(p => p.Value.Entry.Ts).Key);
            if (DurablePath == null) return;
            // Writes to a .tmp file and then moves it over the real one, so an interrupted write
            // never replaces the previous backlog.
            File.WriteAllText(DurablePath + ".tmp", JsonSerializer.Serialize(Durable.Values.ToArray(), JsonOpts));
            File.Move(DurablePath + ".tmp", DurablePath, true);
        } catch { }
    }

    private static void Remember(RemoteLogItem item)
    {
        // Only WARN and ERROR entries, or messages mentioning network recovery or DNS probes, are
        // persisted; other entries exist only in the in-memory queue.
        if (item.Entry.Level is not ("WARN" or "ERROR") && !item.Entry.Msg.Contains("Network recovery") && !item.Entry.Msg.Contains("DNS probe")) return;
        lock (DurableGate) { Durable[EntryId(item.Entry)] = item; SaveDurable(); }
    }

    public static void Debug(string msg, object? data = null)
        => Write(LogLevel.Debug, msg, data);
    public static void Info(string msg, object? data = null)
        => Write(LogLevel.Info, msg, data);
    public static void Warn(string msg, object? data = null)
        => Write(LogLevel.Warn, msg, data);
    public static void Error(string msg, object? data = null)
        => Write(LogLevel.Error, msg, data);

    public static string BeginOperation(string name, object? data = null)
    {
        // For name "launch" the length is min(6 + 9, 32) = 15, giving "launch-" plus 8 hex digits.
        // A name of 32 or more characters yields just its first 32 characters.
        var id = $"{name}-{Guid.NewGuid():N}"[..Math.Min(name.Length + 9, 32)];
        Info("[Trace] " + name + " begin", WithOp(id, data));
        return id;
    }

    public static void Step(string opId, string step, object? data = null)
        => Info("[Trace] " + step, WithOp(opId, data));

    public static void Complete(string opId, string step, object? data = null)
        => Info("[Trace] " + step + " complete", WithOp(opId, data));

    /// <summary>
    /// The error code comes from ex.Data["error_code"] when set; otherwise it is the step name plus
    /// "_failed", e.g. "download_failed".
    /// </summary>
    public static void Fail(string opId, string step, Exception ex, object? data = null)
        => Error("[Trace] " + step + " failed: " + ex.Message, new {
            error_code = ex.Data["error_code"]?.ToString() ?? step + "_failed",
            operation_id = opId,
            exception = DiagnosticContext.ExceptionDetails(ex),
            details = data
        });

    /// <summary>
    /// Context wins over data when both are given, so data is only a fallback slot for the same
    /// field.
    /// </summary>
    public static void Problem(string code, string message, Exception? exception = null, object? context = null, bool warning = false,
        object? data = null, bool notifyOperator = true, bool retryable = false)
        => Write(warning ? LogLevel.Warn : LogLevel.Error, message, new { error_code = code, exception = DiagnosticContext.ExceptionDetails(exception), context = context ?? data, retryable, notify_operator = notifyOperator });

    public static void Log(string msg) => Info(msg);

    private static object? WithOp(string opId, object? data) => data == null ? new { operation_id = opId } : new { operation_id = opId, details = data };

    /// <summary>
    /// An empty accountKey is kept as anonymous instead of being replaced by the current account,
    /// because Write looks the account up only when it gets null.
    /// </summary>
    internal static void Network(LogLevel level, string msg, object data, string accountKey = "") => Write(level, msg, data, accountKey);

    private static void Write(LogLevel level, string msg, object? data, string? capturedAccount = null)
    {
        // The account is captured now, so later sign-ins or sign-outs do not change which user
        // this entry belongs to.
        var accountKey = capturedAccount ?? CurrentAccountKey();
        var entry = new LogEntry(
            DateTime.UtcNow.ToString("o"),
            level.ToString().ToUpperInvariant(),
            SessionId,
            Version,
            SafeGameId(),
            DiagnosticContext.Sanitize(msg),
            DiagnosticContext.SafeData(new { event_id = Guid.NewGuid().ToString("N"), game_slug = SafeGameSlug(), os = Environment.OSVersion.VersionString, runtime = Environment.Version.ToString(), details = data }),
            accountKey.Length == 0 ? "anonymous" : "authenticated");

        try
        {
            // Null fields are omitted from the stored line because of JsonOpts.
            var line = JsonSerializer.Serialize(entry, JsonOpts);
            // If NativeMethods.EncryptLogLine returns null, a fixed base64 error line is written
            // instead of the entry.
            var encrypted = EncryptLine(line);
            // FileLock serializes appends from different threads so lines do not interleave.
            lock (FileLock)
            {
                File.AppendAllText(LogPath, encrypted + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must not break the launcher.
        }

        // The entry is buffered even if the file write failed, so feedback exports can still
        // include it.
        FeedbackRecent.Enqueue(new RemoteLogItem(entry, 0, accountKey));
        while (FeedbackRecent.Count > 300) FeedbackRecent.TryDequeue(out _);

        TryQueueRemote(level, entry, accountKey);
    }

    private static int SafeGameId()
    {
        // A provider that throws or returns a negative number yields 0.
        try { return Math.Max(0, GameIdProvider?.Invoke() ?? 0); }
        catch { return 0; }
    }

    private static string? SafeGameSlug()
    {
        try { return GameSlugProvider?.Invoke(); }
        catch { return null; }
    }

    internal static void FlushRepeats(bool force)
    {
        try
        {
            var flushed = new List<RemoteLogItem>();
            lock (RepeatGate)
            {
                foreach (var kv in Repeats.ToArray())
                {
                    // Unless forced, only windows opened at least one minute ago are closed.
                    // Closing a window removes its key, so the next identical entry is sent again
                    // at once.
                    if (!force && DateTime.UtcNow - kv.Value.At < TimeSpan.FromMinutes(1)) continue;
                    var state = kv.Value;
                    if (state.Pending > 0)
                    {
                        // A serialize and deserialize round trip turns the stored data into a
                        // mutable dictionary for the added fields.
                        var data = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(state.First.Data));
                        data!["event_id"] = Guid.NewGuid().ToString("N");
                        data["repeat_count"] = state.Pending;
                        data["first_seen_at"] = state.First.Ts;
                        // Example: five identical errors within 40 seconds send the first at once
                        // and count 4. The next timer tick after a minute sends one copy with
                        // repeat_count 4 and first_seen_at set to the first timestamp.
                        flushed.Add(new RemoteLogItem(state.First with { Ts = DateTime.UtcNow.ToString("o"), Data = data }, 0, state.AccountKey));
                    }
                    Repeats.Remove(kv.Key);
                }
            }
            // Summaries go through the same persistence and queue path as ordinary entries.
            foreach (var item in flushed) { Remember(item); RemoteQueue.Enqueue(item); }
            if (flushed.Count > 0) { TrimRemoteQueue(500); ScheduleRemoteFlush(); }
        }
        catch { }
    }

    private static void TryQueueRemote(LogLevel level, LogEntry entry, string accountKey)
    {
        if (RemoteApiBaseUrl == null || !ShouldUpload(level, entry.Msg)) return;
        try {
            var root = JsonSerializer.SerializeToElement(entry.Data);
            // Successful API request logs are not uploaded; failed ones still are.
            if (entry.Msg == "[Launcher] API request finished"
                && root.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object
                && details.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return;
            if (level >= LogLevel.Warn) {
                var repeatDetails = root.TryGetProperty("details", out var detail) ? detail.GetRawText() : "";
                // For network diagnostics only these fields form the key, so repeats that differ
                // in other fields, such as timings, are still grouped.
                if (entry.Msg == "[Launcher] Network request diagnostic" && detail.ValueKind == JsonValueKind.Object)
                    repeatDetails = JsonSerializer.Serialize(new[] { "host", "port", "method", "path", "error_category", "http_status", "episode_id" }.Select(name => detail.TryGetProperty(name, out var value) ? value.ToString() : "").ToArray());
                var key = $"{accountKey}|{entry.GameId}|{entry.Level}|{entry.Msg}|{repeatDetails}";
                lock (RepeatGate) {
                    if (Repeats.TryGetValue(key, out var state)) {
                        Repeats[key] = state with { Pending = state.Pending + 1 };
                        return;
                    }
                    // The first occurrence opens a window and still falls through to be uploaded.
                    // Once 500 keys exist, new kinds of entry are sent without being grouped.
                    if (Repeats.Count < 500) Repeats[key] = new RepeatState(entry, DateTime.UtcNow, 0, accountKey);
                }
            }
            var item = new RemoteLogItem(entry, 0, accountKey);
            Remember(item);
            RemoteQueue.Enqueue(item);
            // Keeps the queue at 500 items at most, preferring warnings and errors.
            TrimRemoteQueue(500);
            ScheduleRemoteFlush();
        }
        catch {
            // Remote reporting is best-effort and must never interrupt the game.
        }
    }

    /// <summary>
    /// Example: a Debug "[Launcher] x" returns false, an Info "[Chat] hi" returns false, a Warn
    /// "anything" returns true, and an Info "[Cache] hit" returns true.
    /// </summary>
    private static bool ShouldUpload(LogLevel level, string msg)
    {
        if (level == LogLevel.Debug) return false;
        if (PrivateLivePrefixes.Any(p => msg.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return false;
        if (level >= LogLevel.Warn) return true;
        return RemoteInfoPrefixes.Any(p => msg.StartsWith(p, StringComparison.OrdinalIgnoreCase));
    }

    private static void ScheduleRemoteFlush()
    {
        // If a flush is already scheduled, the new items wait for it.
        if (Interlocked.Exchange(ref RemoteFlushScheduled, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var failures = Volatile.Read(ref RemoteConsecutiveFailures);
                // The 750 ms wait with no failures lets several entries gather into one batch.
                if (failures > 0) await Task.Delay(BackoffDelay(failures));
                else await Task.Delay(750);
                await FlushRemoteAsync();
            }
            finally
            {
                Interlocked.Exchange(ref RemoteFlushScheduled, 0);
                // The flag is cleared before the re-check, so items added during the flush, or put
                // back by MarkRemoteFailure, get another flush.
                if (!RemoteQueue.IsEmpty) ScheduleRemoteFlush();
            }
        });
    }

    /// <summary>
    /// 1 failure gives 1 s, 2 gives 2 s, 4 gives 8 s, and 6 or more give 1 &lt;&lt; 5 = 32 s, so
    /// the delay tops out at 32 seconds.
    /// </summary>
    private static TimeSpan BackoffDelay(int failures)
        => TimeSpan.FromSeconds(Math.Min(60, 1 << Math.Min(failures - 1, 5)));

    private static async Task FlushRemoteAsync()
    {
        var batch = new List<RemoteLogItem>();
        try
        {
            var apiBaseUrl = RemoteApiBaseUrl;
            if (apiBaseUrl == null) return;

            // Items are dequeued before any check below, so an early return leaves them out of the
            // queue; only those in the durable store come back, on the next ConfigureRemote.
            while (batch.Count < 50 && RemoteQueue.TryDequeue(out var item))
            {
                batch.Add(item);
            }
            if (batch.Count == 0) return;

            var accountKey = CurrentAccountKey();
            // Nothing is sent while no JWT-shaped session token is available.
            if (accountKey.Length == 0) return;
            // Anonymous items go with any account, while items from another account are dropped
            // from the request.
            var allowed = batch.Where(x => x.AccountKey.Length == 0 || x.AccountKey == accountKey).ToList();
            if (allowed.Count == 0) return;

            var sessionToken = RemoteSessionTokenProvider?.Invoke();
            var requestPayload = JsonSerializer.Serialize(new { entries = allowed.Select(x => x.Entry).ToArray(), client_instance = LauncherInstanceContext.InstanceId });
            var signature = ApiClient.CreateBoundSignature(requestPayload);
            var req = new HttpRequestMessage(HttpMethod.Post, $"{apiBaseUrl}/logs")
            {
                Content = new StringContent(requestPayload, System.Text.Encoding.UTF8, "application/json")
            };
            // A null token still produces the header "Bearer " with nothing after it.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + sessionToken);
            // The throw sends control to the catch below, so the batch counts as a failed attempt.
            if (!ApiClient.TryApplyBoundSignatureHeaders(req, signature, LauncherInstanceContext.InstanceId))
                throw new InvalidOperationException("client signature unavailable");

            var resp = await RemoteHttp.SendAsync(req);
            DiagnosticContext.ResetTransport();
            if ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300)
            {
                Interlocked.Exchange(ref RemoteConsecutiveFailures, 0);
                // On success the whole dequeued batch, including items filtered out above, is
                // removed from the durable store.
                lock (DurableGate) { foreach (var item in batch) Durable.Remove(EntryId(item.Entry)); SaveDurable(); }
                return;
            }

            MarkRemoteFailure(batch);
        }
        catch
        {
            DiagnosticContext.ResetTransport();
            MarkRemoteFailure(batch);
        }
    }

    internal static string? CurrentAccountKey()
    {
        try {
            var token = RemoteSessionTokenProvider?.Invoke();
            // Tokens without three base64url parts give an empty key, which Write records as
            // anonymous.
            return LooksLikeJwt(token) ? AccountKey(token!) : "";
        }
        catch { return ""; }
    }

    internal static string AccountKey(string token)
    {
        try {
            // Converts base64url to standard base64. The payload is then padded to a multiple of
            // four, e.g. length 10 becomes (13 / 4) * 4 = 12 with two '=' signs.
            var payload = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
            var root = doc.RootElement;
            // The key depends only on user_id and hwid, so a refreshed token for the same user and
            // machine keeps the same key.
            if (root.TryGetProperty("user_id", out var userId) && root.TryGetProperty("hwid", out var hwid))
                return DiagnosticContext.HashId(userId.ToString() + "|" + hwid.ToString());
        } catch { }
        // When the payload cannot be decoded or lacks either claim, the whole token is hashed
        // instead.
        return DiagnosticContext.HashId(token);
    }

    /// <summary>
    /// Checks shape only: exactly three non-empty segments of letters, digits, '-' or '_'. No
    /// signature or expiry is checked.
    /// </summary>
    private static bool LooksLikeJwt(string? token)
        => !string.IsNullOrWhiteSpace(token) && token.Split('.') is { Length: 3 } p && p.All(part => part.Length > 0 && part.All(ch => ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'));

    private static void MarkRemoteFailure(IEnumerable<RemoteLogItem> batch)
    {
        Interlocked.Increment(ref RemoteConsecutiveFailures);
        // Example: an INFO item at Attempts 2 passes (2 + 1 < 4) and returns as 3; on the next
        // failure 3 + 1 < 4 fails and it is dropped.
        var retried = batch.Where(item => item.Entry.Level is "WARN" or "ERROR" || item.Attempts + 1 < MaxRemoteLogAttempts)
            .Select(item => item with { Attempts = Math.Min(item.Attempts + 1, 100) }).ToArray();
        // Trims first so the retried items fit beside what is already queued, then trims again in
        // case new entries arrived in between.
        TrimRemoteQueue(Math.Max(0, 500 - retried.Length));
        foreach (var item in retried)
        {
            RemoteQueue.Enqueue(item);
        }
        TrimRemoteQueue(500);
    }

    private static void TrimRemoteQueue(int maxCount)
    {
        if (RemoteQueue.Count <= maxCount) return;
        var drained = new List<RemoteLogItem>();
        while (RemoteQueue.TryDequeue(out var x)) drained.Add(x);
        // Warnings and errors sort ahead (true before false) when choosing which items survive.
        // The survivors are then re-queued in timestamp order.
        foreach (var item in drained.OrderByDescending(x => x.Entry.Level is "ERROR" or "WARN").Take(maxCount).OrderBy(x => x.Entry.Ts).ToArray())
            RemoteQueue.Enqueue(item);
    }

    /// <summary>
    /// Uses three version components, e.g. 2.4.1, and falls back to "1.0.0" when the assembly has
    /// no version.
    /// </summary>
    private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    private static readonly string[] RemoteInfoPrefixes =
    [
        "[Launcher]", "[Update]", "[Package]", "[Cache]", "[Map]", "[Overlay]", "[TTS]",
        "[Bridge]", "[AutoLaunch]", "[Middleware]", "[Trace]"
    ];
    /// <summary>
    /// Messages with these prefixes are never uploaded and never exported in feedback, though they
    /// are still written to the local file.
    /// </summary>
    private static readonly string[] PrivateLivePrefixes = ["[Chat]", "[Like]", "[Gift]", "[Join]", "[Follow]", "[Share]"];

    private static string EncryptLine(string plaintext)
        => NativeMethods.EncryptLogLine(plaintext)
           ?? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"level\":\"ERROR\",\"msg\":\"native log encryption failed\"}"));
    private static void CleanOldLogs(string dir)
    {
        try
        {
            // Uses local time to match File.GetLastWriteTime, which reports local time.
            var cutoff = DateTime.Now.AddDays(-7);
            foreach (var file in Directory.GetFiles(dir, "launcher-*.log"))
            {
                try { if (File.GetLastWriteTime(file) < cutoff) File.Delete(file); } catch { }
            }
        }
        catch { }
    }
}

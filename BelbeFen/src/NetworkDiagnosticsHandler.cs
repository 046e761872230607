/*
 * A delegating HTTP handler that forwards each request unchanged and logs diagnostics around it.
 * Failed requests are classified, recorded in a static failure table keyed by account, method,
 * authority and path, saved to a JSON file, and then rethrown. When a later success matches an
 * earlier failure for the same key, or for the same account and host, it is logged as a recovery
 * and the table is emptied. DNS failures also start a throttled background resolution probe. Every
 * handler instance shares the static tables, and all access to them goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeFen;

/// <summary>Diagnoses launcher network failures without changing requests.</summary>
internal sealed class NetworkDiagnosticsHandler : DelegatingHandler
{
    /// <summary>
    /// Guards both shared dictionaries, and Save is only called while this lock is held.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string StateFile = Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FenneRen", "logs", "network-recovery.json");
    /// <summary>
    /// Loaded once when the type initializes, so failures saved by an earlier run can be reported
    /// as recovered in this one.
    /// </summary>
    private static readonly Dictionary<string, Failure> Failures = Load();
    /// <summary>
    /// Maps each host to its last DNS probe time, which Probe uses for throttling.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Probes = new();

    public NetworkDiagnosticsHandler(HttpMessageHandler? inner = null) : base(inner ?? new HttpClientHandler()) { }

    /// <summary>
    /// The caller's cancellation wins over any exception type. Socket and authentication errors are
    /// then searched along the whole inner-exception chain, so a wrapped SocketException with
    /// HostNotFound still yields "dns". Anything unmatched becomes "timeout" or "connection".
    /// </summary>
    internal static string Classify(Exception ex, bool cancelled)
    {
        if (cancelled) return "cancelled";
        for (Exception? inner = ex; inner != null; inner = inner.InnerException)
        {
            if (inner is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData })
                return "dns";
            if (inner is AuthenticationException) return "tls";
        }
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }) return "dns";
        if (ex is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }) return "tls";
        return ex is OperationCanceledException or TimeoutException ? "timeout" : "connection";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Lets the key and log fields be built even when the request carries no URI.
        var uri = request.RequestUri ?? new Uri("https://0.0.0.0");
        var account = CurrentLauncherSettingsScope.AccountKey;
        var method = request.Method.Method;
        var path = HttpLogUrl.Redact(uri).AbsolutePath;
        string requestId = DiagnosticContext.Current?.RequestId.ToString("N") ??
            ("launcher-" + DateTime.UtcNow.Ticks.ToString("x"));
        // The key has the form account|GET|authority|/path, and the authority includes the port
        // only when it is non-default.
        string key = account + "|" + request.Method.Method + "|" + uri.Authority + "|" + path;
        var clock = Stopwatch.StartNew();
        try
        {
            var response = await base.SendAsync(request, cancellationToken);
            bool disclose;
            // A success is reported as a recovery if this exact key failed before, or if any
            // failure shares its account and host, so a different path on the same host also
            // counts.
            lock (Gate) disclose = Failures.ContainsKey(key) || Failures.Values.Any(v => v.Account == account && v.Host == uri.Authority);
            if (!disclose)
            {
                Logger.Network(LogLevel.Info, "[Launcher] HTTP request verbose",
                    new { protocol = uri.Scheme, host = uri.Authority, method = request.Method.Method, path, status = (int)response.StatusCode, response.IsSuccessStatusCode, elapsedMs = clock.ElapsedMilliseconds });
                return response;
            }
            Failure? recovered;
            lock (Gate)
            {
                // The newest matching entry supplies the recovery id, the first and last times and
                // the attempt count for the log.
                recovered = Failures.Values.OrderByDescending(v => v.Last).FirstOrDefault(v => v.Account == account && v.Host == uri.Authority);
                // Every entry is cleared and the empty table is persisted, not only the entries
                // for this host.
                Failures.Clear();
                Save();
            }
            Logger.Network(LogLevel.Info, "[Launcher] Network request diagnostic",
                new { requestId, recoveryId = recovered?.Id, category = "recovered", method = request.Method.Method, path, host = uri.Authority, port = uri.Port, status = (int)response.StatusCode, elapsedMs = clock.ElapsedMilliseconds, networkAvailable = NetworkInterface.GetIsNetworkAvailable(), firstSeenUtc = recovered?.First, lastSeenUtc = recovered?.Last, attempts = recovered?.Attempts });
            return response;
        }
        catch (Exception ex)
        {
            var category = Classify(ex, cancellationToken.IsCancellationRequested);
            // Diagnostics errors are swallowed, and the bare throw keeps the original exception
            // and stack trace for the caller.
            try { RecordFailure(category, ex, null); } catch { }
            throw;
        }

        void RecordFailure(string category, Exception ex, int? status)
        {
            try
            {
                Failure? recovery = null;
                // Only network-level categories enter the table, so cancelled requests are logged
                // at Debug level with no recovery id.
                if (category is "dns" or "connection" or "timeout" or "tls")
                    lock (Gate)
                    {
                        var now = DateTime.UtcNow;
                        // A repeat failure keeps its Id and First time and increments Attempts. A
                        // new entry starts at 1 attempt with First equal to Last.
                        recovery = Failures.TryGetValue(key, out var old)
                            ? old with { Last = now, Attempts = old.Attempts + 1 }
                            : new Failure(Guid.NewGuid().ToString("N"), account, uri.Authority, method, path, now, now, 1);
                        Failures[key] = recovery; Save();
                    }
                Logger.Network(category == "cancelled" ? LogLevel.Debug : LogLevel.Warn, "[Launcher] Network request diagnostic",
                    new { requestId, recoveryId = recovery?.Id, category, method, path, host = uri.Host, port = uri.Port, status, elapsedMs = clock.ElapsedMilliseconds, networkAvailable = NetworkInterface.GetIsNetworkAvailable(), firstSeenUtc = recovery?.First, lastSeenUtc = recovery?.Last, attempts = recovery?.Attempts, exception = DiagnosticContext.ExceptionDetails(ex) }, account);
                if (category == "dns") Probe(uri.Host, requestId, account);
            }
            catch { }
        }
    }

    private static void Probe(string host, string requestId, string account)
    {
        lock (Gate)
        {
            // Limits probes to one per host every five minutes. For example, a second DNS failure
            // two minutes later returns here without probing.
            if (Probes.TryGetValue(host, out var last) && DateTime.UtcNow - last < TimeSpan.FromMinutes(5)) return;
            // When 128 hosts are tracked the whole map is reset, which also restarts every host's
            // throttle window.
            if (Probes.Count >= 128) Probes.Clear();
            Probes[host] = DateTime.UtcNow;
        }
        // Runs as fire-and-forget, so the failing request is rethrown without waiting for the
        // probe.
        _ = Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // The probe has its own three-second limit, separate from the request's token.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var addresses = await Dns.GetHostAddressesAsync(host, cts.Token);
                // Only the distinct address families are logged, not the resolved addresses
                // themselves.
                Logger.Network(LogLevel.Info, "[Launcher] DNS probe",
                    new { requestId, host, succeeded = true, elapsedMs = sw.ElapsedMilliseconds, addresses = addresses.Select(a => a.AddressFamily.ToString()).Distinct().ToArray() }, account);
            }
            catch (Exception ex)
            {
                Logger.Network(LogLevel.Info, "[Launcher] DNS probe",
                    new { requestId, host, succeeded = false, elapsedMs = sw.ElapsedMilliseconds, exception = DiagnosticContext.ExceptionDetails(ex) }, account);
            }
        });
    }

    private static Dictionary<string, Failure> Load()
    {
        try
        {
            // A missing file, or one larger than 1 MiB, gives an empty table, and any read or
            // parse error does the same through the catch.
            if (!File.Exists(StateFile) || new FileInfo(StateFile).Length > 1024 * 1024) return new();
            return (JsonSerializer.Deserialize<Dictionary<string, Failure>>(File.ReadAllText(StateFile)) ?? new())
                .Where(p => p.Value.Last >= DateTime.UtcNow.AddDays(-7)).OrderByDescending(p => p.Value.Last).Take(200)
                .ToDictionary(p => p.Key, p => p.Value);
        }
        catch { return new(); }
    }

    private static void Save()
    {
        try
        {
            // Applies the same limits as Load on every write: entries older than seven days are
            // dropped, then the oldest are evicted until at most 200 remain.
            foreach (var expired in Failures.Where(p => p.Value.Last < DateTime.UtcNow.AddDays(-7)).Select(p => p.Key).ToArray()) Failures.Remove(expired);
            while (Failures.Count > 200) Failures.Remove(Failures.MinBy(p => p.Value.Last).Key);
            Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
            // Writing to a temporary file and then moving it over the target means the state file
            // is replaced as a whole.
            File.WriteAllText(StateFile + ".tmp", JsonSerializer.Serialize(Failures));
            File.Move(StateFile + ".tmp", StateFile, true);
        }
        catch { }
    }

    internal sealed record Failure(string Id, string Account, string Host, string Method, string Path, DateTime First, DateTime Last, int Attempts, bool OtherSuccess = false);
}

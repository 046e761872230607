/*
 * Checks the backend for a newer launcher version and, when one applies, asks the user, downloads
 * the package, checks its SHA-256 hash and hands installation to an elevated copy of the running
 * executable before the launcher exits. Both public entry points fetch the version JSON.
 * ParseVersionInfo passes it through native decoding, validation and classification, and then the
 * same dialog, DownloadAndApply and LaunchExternalUpdater path runs. A shared flag, set under a
 * lock only once the updater process has started, makes later library-action checks refuse to
 * proceed. Dialogs are shown on the owner form's thread, and a forced update that the user
 * declines or cancels ends the process.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace BelbeFen;

internal static class UpdateService
{
    /// <summary>
    /// One client is shared by the version requests and the package download. A request that runs
    /// past its 15-second timeout ends in a cancellation exception, which DownloadUpdatePackage
    /// turns into a TimeoutException when the user did not cancel.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields bind to the PascalCase properties of
    /// the envelope and version types.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Serializes the reads of _updateHandoffStarted and its single write, which can happen in
    /// different continuations.
    /// </summary>
    private static readonly object _checkGate = new();
    /// <summary>
    /// Becomes true only after the elevated updater process has started, and nothing here resets
    /// it, so every later library-action check returns false.
    /// </summary>
    private static bool _updateHandoffStarted;

    /// <summary>
    /// Drops build metadata after '+', so an informational version of 1.4.0+abc gives 1.4.0. With
    /// no attribute the value is 0.0.0. This string is what the native classification compares
    /// against.
    /// </summary>
    public static string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0]
        ?? "0.0.0";

    /// <summary>
    /// Replaced by each successfully parsed version response; a failed parse leaves the previous
    /// value in place.
    /// </summary>
    public static ExitPromoInfo? LatestExitPromo { get; private set; }

    /// <summary>
    /// Only a LauncherForm can defer; for any other owner form this is false. Callers check it
    /// again after awaits because the flag can change while a request is in flight.
    /// </summary>
    private static bool Deferred(Form owner) => owner is LauncherForm l && l.DeferLauncherUpdates;

    // ── Startup check ─────────────────────────────────────────────────────────

    public static async Task CheckAndUpdateAsync(GameConfig config, Form owner)
    {
        if (Deferred(owner)) return;

        // The operation id ties the later Step and Complete log entries together; failure paths
        // log through Problem instead of Complete.
        var opId = Logger.BeginOperation("update_check", new
        {
            currentVersion = CurrentVersion,
            apiBaseUrl     = config.ApiBaseUrl
        });
        Logger.Debug("[Update] Checking version at " + config.ApiBaseUrl);
        try
        {
            // Gets the JSON response and the update state from native C++ (C# needs no string comparison logic)
            var raw   = await VersionRequest.ReadAsync(
                () => _http.GetStringAsync(config.ApiBaseUrl + "/api/launcher/version"));
            // Checked again after the network await, since deferral may have been turned on while
            // the request ran.
            if (Deferred(owner)) return;
            int updateState;
            // A null result covers every decode, validation, classification or deserialization
            // failure, all already logged inside ParseVersionInfo, so the check just ends.
            var info = ParseVersionInfo(raw, out updateState);
            if (info is null) return;

            // Without a download URL there is nothing to install, so this returns before the
            // update state is looked at, even for a forced update.
            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                Logger.Debug("[Update] No download URL configured, skipping update check");
                return;
            }

            Logger.Debug($"[Update] current={CurrentVersion} latest={info.Latest} min={info.MinVersion}");
            // Logs the native decision together with the versions it was based on.
            Logger.Step(opId, "version_response", new
            {
                currentVersion = CurrentVersion,
                latestVersion  = info.Latest,
                minVersion     = info.MinVersion,
                updateState,
                hasDownload    = !string.IsNullOrWhiteSpace(info.DownloadUrl)
            });

            // State 2 is an update the user may not skip and state 1 one they may skip. Any other
            // non-negative value counts as up to date.
            bool forceUpdate = updateState == 2;
            bool updateAvailable = updateState == 1 || updateState == 2;

            if (!updateAvailable)
            {
                Logger.Debug("[Update] Already up to date");
                return;
            }

            Logger.Info($"[Update] Update available: {CurrentVersion} → {info.Latest} (forced={forceUpdate})");

            // Declining a forced update ends the process with exit code 0 instead of continuing
            // startup. Declining an optional one lets startup go on.
            if (!ShowUpdateDialog(owner, info, forceUpdate))
            {
                Logger.Info("[Update] User skipped update");
                if (forceUpdate)
                    Environment.Exit(0);
                return;
            }

            Logger.Info("[Update] User accepted update, downloading…");
            // The handoff result is not used here. When the updater starts, Application.Exit has
            // already been requested inside LaunchExternalUpdater.
            await DownloadAndApply(owner, info, config, forceUpdate);
            Logger.Complete(opId, "update_check", new { latest = info.Latest });
        }
        catch (Exception ex)
        {
            Logger.Problem("update_check_failed",
                "[Update] Version check failed; Launcher can still open.",
                ex,
                new { apiBaseUrl = config.ApiBaseUrl, phase = "startup", connectTimeoutSeconds = 15, maxAttempts = 2 },
                retryable: true);
            // Don't interrupt Launcher startup for transient backend/VPN/cert/network failures.
            // Version checks are useful, but failing closed can trap staff behind a local backend race.
        }
    }

    /// <summary>
    /// Returns whether the caller may go on with its library action. It is true when deferred, when
    /// no update applies, when the check fails, when the user skips an optional update, or when the
    /// install did not start. It is false once the updater handoff has begun.
    /// </summary>
    public static async Task<bool> CheckAndUpdateBeforeLibraryActionAsync(
        GameConfig config,
        Form owner,
        string reason)
    {
        if (Deferred(owner)) return true;

        // A blank reason becomes library_action; otherwise the trimmed reason is used in the logs
        // and as the failure phase.
        var checkReason = string.IsNullOrWhiteSpace(reason) ? "library_action" : reason.Trim();
        var opId = Logger.BeginOperation("update_check", new
        {
            currentVersion = CurrentVersion,
            apiBaseUrl = config.ApiBaseUrl,
            reason = checkReason
        });
        // Once a handoff has started the launcher is exiting, so the action is refused without
        // another network request.
        if (ShouldStopForUpdateHandoff())
            return false;

        Logger.Debug("[Update] Checking version before " + checkReason + " at " + config.ApiBaseUrl);
        try
        {
            var raw = await VersionRequest.ReadAsync(
                () => _http.GetStringAsync(config.ApiBaseUrl + "/api/launcher/version"));
            if (Deferred(owner)) return true;
            int updateState;
            var info = ParseVersionInfo(raw, out updateState);
            // A parse failure lets the action go ahead instead of blocking it.
            if (info is null) return true;

            if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            {
                Logger.Debug("[Update] No download URL configured, skipping update gate");
                return true;
            }

            Logger.Step(opId, "version_response", new
            {
                currentVersion = CurrentVersion,
                latestVersion = info.Latest,
                minVersion = info.MinVersion,
                updateState,
                hasDownload = !string.IsNullOrWhiteSpace(info.DownloadUrl),
                reason = checkReason
            });

            bool forceUpdate = updateState == 2;
            if (updateState != 1 && updateState != 2)
            {
                Logger.Debug("[Update] Already up to date");
                return true;
            }

            Logger.Info($"[Update] Update available before {checkReason}: current={CurrentVersion} latest={info.Latest} forced={forceUpdate}");

            if (!ShowUpdateDialog(owner, info, forceUpdate))
            {
                Logger.Info("[Update] User skipped update");
                if (forceUpdate)
                    Environment.Exit(0);
                return true;
            }

            Logger.Info("[Update] User accepted update, downloading...");
            var handoffStarted = await DownloadAndApply(owner, info, config, forceUpdate);
            Logger.Complete(opId, "update_check", new { latest = info.Latest, reason = checkReason });
            // DownloadAndApply returns true only after the updater process has started, so the
            // action proceeds only when no handoff happened, for example after a cancelled
            // download or a declined retry.
            return !handoffStarted;
        }
        catch (Exception ex)
        {
            Logger.Problem("update_check_failed",
                "[Update] Version check failed before a library action.",
                ex,
                new { apiBaseUrl = config.ApiBaseUrl, phase = checkReason, connectTimeoutSeconds = 15, maxAttempts = 2 },
                retryable: true);
            // Any failure in the check lets the action go ahead.
            return true;
        }
    }

    private static bool ShouldStopForUpdateHandoff()
    {
        lock (_checkGate)
            return _updateHandoffStarted;
    }

    private static void MarkUpdateHandoffStarted()
    {
        lock (_checkGate)
            _updateHandoffStarted = true;
    }

    /// <summary>
    /// Only DialogResult.OK counts as acceptance; closing the dialog any other way counts as a
    /// skip.
    /// </summary>
    private static bool ShowUpdateDialog(Form owner, VersionInfo info, bool forced)
    {
        using var dlg = new UpdateDialog(info, forced);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>
    /// Decodes the raw response natively into an envelope and checks its Ok flag. The data JSON
    /// then goes to native validation and classification, and only after that is it bound to
    /// VersionInfo. updateState stays -1 until classification runs, and any failing step logs and
    /// returns null.
    /// </summary>
    private static VersionInfo? ParseVersionInfo(string raw, out int updateState)
    {
        updateState = -1;
        try
        {
            var envelope = JsonSerializer.Deserialize<NativeApiEnvelope>(
                NativeMethods.DecodeLauncherApiResponse(raw),
                _json);
            if (envelope is null)
            {
                Logger.Warn("[Update] Native version response decode returned empty envelope");
                return null;
            }

            if (!envelope.Ok)
            {
                Logger.Warn("[Update] Native version response decode rejected response", new { error = envelope.Error });
                return null;
            }

            // A missing data member is passed on as the JSON literal null, so validation still
            // receives valid JSON text.
            var versionJson = envelope.Data.ValueKind == JsonValueKind.Undefined
                ? "null"
                : envelope.Data.GetRawText();
            var validation = NativeMethods.ValidateLauncherVersionData(versionJson);
            // Any non-zero native status is a rejection and is logged as it is.
            if (validation != 0)
            {
                Logger.Warn("[Update] Native version response validation failed", new { status = validation });
                return null;
            }

            // Update state selection is intentionally native; C# only renders the native decision.
            updateState = NativeMethods.ClassifyLauncherUpdate(CurrentVersion, versionJson);
            // Negative results are native failure codes; zero and above are the update states the
            // callers read.
            if (updateState < 0)
            {
                Logger.Warn("[Update] Native update classification failed", new { status = updateState });
                return null;
            }

            // Binds the same Data element that was validated and classified, so the object matches
            // what the native code judged.
            var info = JsonSerializer.Deserialize<VersionInfo>(envelope.Data, _json);
            if (info is null)
            {
                Logger.Warn("[Update] Version response did not contain launcher version data", new { raw });
                return null;
            }

            // Stored only after every check has passed.
            LatestExitPromo = info.ExitPromo;
            return info;
        }
        catch (Exception ex)
        {
            // When DiagnosticContext.RequestedDll yields a name for the exception, that name is
            // appended to the logged message.
            var requestedDll = DiagnosticContext.RequestedDll(ex);
            Logger.Problem("update_version_parse_failed",
                requestedDll is null ? "[Update] Failed to parse version response." : $"[Update] Failed to parse version response ({requestedDll}).",
                ex,
                retryable: true);
            return null;
        }
    }

    // ── Download + SHA-256 verify + install ───────────────────────────────────

    private static async Task<bool> DownloadAndApply(Form owner, VersionInfo info, GameConfig config, bool forceUpdate)
    {
        // Returns true only after the updater process has started. Every other way out returns
        // false, or ends the process when the update is forced. URL resolution, the extension
        // choice and cache cleanup run once, while each Retry from a failure dialog goes around
        // the loop again.
        var downloadUri = ResolveDownloadUri(config, info.DownloadUrl);
        var ext         = GetDownloadExtension(downloadUri);
        // Clears stale package and updater-host folders before the new package folder is created.
        CleanupOldUpdateCache(config.Environment);
        while (true)
        {
            // Each attempt gets a new version-plus-GUID folder, so a retry does not write over a
            // partly written file from a failed attempt.
            var tempPath = CreateUpdatePackageTempPath(config.Environment, info.Latest, ext);

            // ── Download (with progress) ──────────────────────────────────────
            try
            {
                await DownloadUpdatePackage(owner, info, downloadUri, tempPath);
            }
            catch (OperationCanceledException)
            {
                // Reached only when the user cancels, since DownloadUpdatePackage turns other
                // cancellations into TimeoutException. No retry dialog is offered.
                TryDeleteFile(tempPath);
                TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                Logger.Info("[Update] Download cancelled by user");
                if (forceUpdate)
                    Environment.Exit(0);
                return false;
            }
            catch (Exception ex)
            {
                Logger.Problem("update_download_failed",
                    "[Update] Download failed",
                    ex,
                    new { url = downloadUri.ToString(), latestVersion = info.Latest },
                    retryable: false);
                TryDeleteFile(tempPath);
                TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                // Only this download failure dialog gets the recovery download page built from the
                // website base URL and the environment.
                if (ShowUpdateFailureDialog(owner,
                    $"Download failed: {ex.Message}\n\nCheck your network connection, then retry the launcher update.", forceUpdate,
                    RecoveryLink.DownloadPage(config.WebsiteBaseUrl, config.Environment)))
                    continue;
                if (forceUpdate)
                    Environment.Exit(0);
                return false;
            }

            // ── SHA-256 verification ──────────────────────────────────────────
            if (string.IsNullOrWhiteSpace(info.Sha256))
            {
                // A package without an expected hash is deleted without being checked, instead of
                // being installed.
                Logger.Error("[Update] Refusing update: server did not provide a SHA-256 hash",
                    new { latestVersion = info.Latest, tempPath = Path.GetFileName(tempPath) });
                TryDeleteFile(tempPath);
                TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                if (ShowUpdateFailureDialog(owner, "Update verification data is missing, so the update was not installed. Please try again later.", forceUpdate))
                    continue;
                if (forceUpdate)
                    Environment.Exit(0);
                return false;
            }

            // The hash comparison runs in native code against the finished file on disk.
            var sha256Ok = NativeMethods.VerifyFileSha256(tempPath, info.Sha256);

            if (!sha256Ok)
            {
                Logger.Error("[Update] SHA-256 mismatch — file may be corrupted or tampered",
                    new { expected = info.Sha256, file = Path.GetFileName(tempPath) });
                TryDeleteFile(tempPath);
                TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                if (ShowUpdateFailureDialog(owner, "Verification failed — the downloaded file may be corrupted. Please retry the launcher update.", forceUpdate))
                    continue;
                if (forceUpdate)
                    Environment.Exit(0);
                return false;
            }

            Logger.Info("[Update] SHA-256 verified OK for v" + info.Latest);

            // ── Install ───────────────────────────────────────────────────────
            try
            {
                // Deferral is checked once more right before the handoff. Returning false here
                // starts no updater and leaves the verified package in its cache folder.
                if (Deferred(owner))
                    return false;

                // On success this also requests Application.Exit, so true means the launcher is
                // shutting down.
                LaunchExternalUpdater(owner, info, tempPath, ext, config.Environment);
                return true;
            }
            catch (Exception ex)
            {
                // Failures here include an updater copy that could not be made, a process that did
                // not start, and a declined elevation prompt, which LaunchExternalUpdater rethrows
                // as InvalidOperationException.
                Logger.Error("[Update] Install failed: " + ex.Message,
                    new { tempPath, latestVersion = info.Latest, exceptionType = ex.GetType().Name, hresult = ex.HResult });
                TryDeleteFile(tempPath);
                TryDeleteDirectory(Path.GetDirectoryName(tempPath));
                if (ShowUpdateFailureDialog(owner,
                    $"Update install failed: {ex.Message}\n\nPlease retry the launcher update.", forceUpdate))
                    continue;
                if (forceUpdate)
                    Environment.Exit(0);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs the whole download inside a modal progress dialog on the owner's thread. ShowDialog
    /// blocks until the dialog closes after the download ends, so the returned task is already
    /// complete and any download error has been rethrown before this returns.
    /// </summary>
    private static Task DownloadUpdatePackage(Form owner, VersionInfo info, Uri downloadUri, string tempPath)
    {
        InvokeOwner(owner, () =>
        {
            // The dialog's cancel action cancels this token, which is what UpdateDownload.RunAsync
            // receives.
            using var cancellation = new CancellationTokenSource();
            using var dlg = new PackageProgressDialog(
                "DrameVik Launcher " + info.Latest,
                cancellation.Cancel,
                "Downloading Launcher Update",
                "Connecting to the download server...",
                "Stopping update download...");
            Exception? downloadError = null;
            // The download starts only once the dialog is shown, so the modal loop is already
            // running when progress reports and the final Close arrive.
            dlg.Shown += async (_, _) =>
            {
                // Updates are throttled and disposed dialogs cannot receive
                // late progress callbacks.
                var finished = false;
                var clock = Stopwatch.StartNew();
                // Starting at -250 lets the very first callback at 0 ms pass the 250 ms throttle.
                long lastReport = -250;
                long previousBytes = 0;
                long previousTime = 0;
                double speed = 0;
                // A Progress<T> created here on the UI thread posts each report back to that
                // thread, so the dialog is updated there.
                var progress = new Progress<(long Received, long Total)>(value =>
                {
                    if (finished || dlg.IsDisposed || cancellation.IsCancellationRequested)
                        return;
                    var now = clock.ElapsedMilliseconds;
                    // Speed is resampled every 500 ms and smoothed as 60% old and 40% new. For
                    // example, 1,048,576 bytes in the first 500 ms gives 2,097,152 B/s (2.00
                    // MB/s). Another 524,288 bytes in the next 500 ms samples 1,048,576 B/s, which
                    // smooths to 1,677,721.6 B/s, shown as 1.60 MB/s.
                    if (now - previousTime >= 500)
                    {
                        var sample = Math.Max(0, value.Received - previousBytes) * 1000d / (now - previousTime);
                        speed = speed == 0 ? sample : speed * 0.6 + sample * 0.4;
                        previousBytes = value.Received;
                        previousTime = now;
                    }
                    var status = speed > 0
                        ? $"Downloading at {speed / 1048576:0.00} MB/s"
                        : "Connecting to the download server...";
                    // Remaining minutes round up, with a floor of 1. With 103,284,736 bytes left
                    // at 1,677,721.6 B/s that is about 61.6 s, shown as 2 min.
                    if (speed > 0 && value.Total > value.Received)
                        status += $" - about {Math.Max(1, (int)Math.Ceiling((value.Total - value.Received) / speed / 60))} min remaining";
                    // The percent uses integer division capped at 100, so 1,572,864 of 104,857,600
                    // bytes shows 1. A total of zero or less leaves both the percent and the total
                    // null.
                    dlg.ApplyUpdate(new PackageProgressUpdate(
                        "Downloading",
                        status,
                        value.Total > 0 ? (int)Math.Min(100, value.Received * 100 / value.Total) : null,
                        value.Received,
                        value.Total > 0 ? value.Total : null,
                        0));
                });
                try
                {
                    await UpdateDownload.RunAsync(
                        _http,
                        downloadUri,
                        tempPath,
                        info.SizeBytes,
                        (received, total) =>
                        {
                            // A raw callback is dropped if it comes under 250 ms after the last
                            // one, unless received equals total, so the completing callback is not
                            // dropped here.
                            var now = clock.ElapsedMilliseconds;
                            if (now - lastReport < 250 && received != total)
                                return;
                            lastReport = now;
                            ((IProgress<(long Received, long Total)>)progress).Report((received, total));
                        },
                        cancellation.Token);
                }
                catch (OperationCanceledException ex) when (!cancellation.IsCancellationRequested)
                {
                    // A cancellation the user did not ask for, such as the client timeout, becomes
                    // a TimeoutException. DownloadAndApply then shows the retry dialog instead of
                    // treating it as a user cancel.
                    downloadError = new TimeoutException(L.T("Update Failed"), ex);
                }
                catch (Exception ex)
                {
                    downloadError = ex;
                }
                finally
                {
                    // Setting finished makes any progress reports still queued on the UI thread
                    // return without touching the closing dialog.
                    finished = true;
                    dlg.AllowClose();
                    dlg.Close();
                }
            };
            dlg.ShowDialog(owner);
            // ExceptionDispatchInfo rethrows the captured exception with its original stack trace
            // on this thread, after the dialog is gone.
            if (downloadError is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(downloadError).Throw();
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes a percent to the launcher's startup progress display on the owner's thread; for an
    /// owner other than LauncherForm it does nothing.
    /// </summary>
    private static void ReportStartupUpdateProgress(Form owner, int percent)
    {
        InvokeOwner(owner, () =>
        {
            if (owner is LauncherForm launcher)
                launcher.SetStartupUpdateProgress(percent);
        });
    }

    private static bool ShowUpdateFailureDialog(
        Form owner,
        string message,
        bool forceUpdate,
        Uri? downloadPage = null)
    {
        // Download and install failures can come from an async continuation.
        // Marshal the Try Again modal back to the owning thread.
        if (owner.InvokeRequired)
            return (bool)owner.Invoke(() => ShowUpdateFailureDialog(owner, message, forceUpdate, downloadPage));

        // Any launcher update progress is hidden before the failure dialog appears.
        if (owner is LauncherForm launcher)
            launcher.HideLauncherUpdateProgress();

        using var dlg = new UpdateFailureDialog(message, forceUpdate, downloadPage);
        // True only for Retry, which makes DownloadAndApply loop; any other result ends the
        // attempt.
        return dlg.ShowDialog(owner) == DialogResult.Retry;
    }

    /// <summary>
    /// Runs the action synchronously either way, so a background caller waits until the UI thread
    /// has finished it.
    /// </summary>
    private static void InvokeOwner(Form owner, Action action)
    {
        if (owner.InvokeRequired)
            owner.Invoke(action);
        else
            action();
    }

    /// <summary>
    /// Deletion errors are swallowed; this only tidies up after a failed or cancelled attempt.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Removes a whole attempt folder recursively. Blank paths are ignored and errors are
    /// swallowed.
    /// </summary>
    private static void TryDeleteDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch { }
    }

    private static Uri ResolveDownloadUri(GameConfig config, string downloadUrl)
    {
        // Absolute URLs are used as they are; relative ones resolve against the API host's origin,
        // dropping any API path. Mono reads a rooted path such as "/downloads/x.zip" as an absolute
        // file URI, which is a relative URL here.
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var absolute) && !absolute.IsFile)
            return absolute;

        // Reached only for relative URLs, which cannot be resolved without an API base.
        if (string.IsNullOrWhiteSpace(config.ApiBaseUrl))
            throw new InvalidOperationException("Update URL is relative but API base URL is empty.");

        // Appending '/' makes the base parse as a directory, and GetLeftPart(Authority) then keeps
        // only the scheme, host and port. So an API base ending in /v1 with the download URL
        // /files/a.zip resolves to the host root plus files/a.zip.
        var api = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        var origin = new Uri(api.GetLeftPart(UriPartial.Authority) + "/");
        return new Uri(origin, downloadUrl.TrimStart('/'));
    }

    /// <summary>
    /// Normalized release notes take priority over the changelog. With neither, a fixed generic
    /// sentence is returned.
    /// </summary>
    internal static string BuildReleaseNotesText(VersionInfo info)
    {
        var notes = NormalizeReleaseNotes(info.ReleaseNotes);
        if (notes.Count > 0)
        {
            // One note per line as a written "- " bullet.
            var sb = new StringBuilder();
            for (int i = 0; i < notes.Count; i++)
            {
                if (i > 0) sb.AppendLine();
                sb.Append("- ");
                sb.Append(notes[i]);
            }
            return sb.ToString();
        }

        var changelog = (info.Changelog ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(changelog)
            ? "Launcher improvements and fixes."
            : changelog;
    }

    /// <summary>
    /// Keeps at most five non-empty trimmed lines, in order. A line over 140 characters is cut to
    /// 140, trimmed at the end and given '...', so a 200-character note becomes at most 143
    /// characters.
    /// </summary>
    private static IReadOnlyList<string> NormalizeReleaseNotes(IEnumerable<string>? notes)
    {
        var result = new List<string>();
        if (notes is null)
            return result;

        foreach (var rawLine in notes)
        {
            var line = (rawLine ?? string.Empty).Trim();
            if (line.Length == 0)
                continue;

            if (line.Length > 140)
                line = line[..140].TrimEnd() + "...";

            result.Add(line);
            if (result.Count >= 5)
                break;
        }

        return result;
    }

    /// <summary>
    /// Lower-cases the extension of the URL path and keeps only .zip, .msi or .exe. Anything else,
    /// including no extension, falls back to .exe, so .ZIP gives .zip and .tar gives .exe.
    /// </summary>
    private static string GetDownloadExtension(Uri downloadUri)
    {
        var ext = Path.GetExtension(downloadUri.AbsolutePath).ToLowerInvariant();
        return ext is ".zip" or ".msi" or ".exe" ? ext : ".exe";
    }

    /// <summary>
    /// Creates the folder on disk before returning the package path, so the download can write
    /// straight into it.
    /// </summary>
    private static string CreateUpdatePackageTempPath(string environment, string latest, string ext)
    {
        var version = SafePathSegment(latest);
        var unique = Guid.NewGuid().ToString("N");
        // Folder names are the sanitized version plus a 32-hex-digit GUID, which keeps every
        // attempt distinct.
        var dir = Path.Combine(GetLauncherUpdateCacheRoot(environment), version + "-" + unique);
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "GalriVanUpdate" + ext);
    }

    /// <summary>
    /// There is one cache root per sanitized environment name under the launcher's local data
    /// folder.
    /// </summary>
    private static string GetLauncherUpdateCacheRoot(string environment)
    {
        return Path.Combine(
            GetLauncherLocalDataRoot(),
            "LauncherUpdates",
            SafePathSegment(environment));
    }

    private static string GetLauncherUpdaterHostRoot()
    {
        return Path.Combine(GetLauncherLocalDataRoot(), "UpdaterHosts");
    }

    /// <summary>
    /// LauncherDataPaths.GetFolderPath supplies the base folder for both the package cache and the
    /// updater hosts.
    /// </summary>
    private static string GetLauncherLocalDataRoot()
    {
        return Path.Combine(
            LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrameVik",
            "Launcher");
    }

    /// <summary>
    /// Turns any string into a single path segment. A blank value becomes default, invalid
    /// file-name characters become '_', leading and trailing spaces and dots are stripped, and the
    /// result is cut to 80 characters. For example, a version of '..' strips to empty and so
    /// becomes default.
    /// </summary>
    private static string SafePathSegment(string? value)
    {
        var raw = string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

        var safe = sb.ToString().Trim(' ', '.');
        if (string.IsNullOrWhiteSpace(safe))
            safe = "default";
        return safe.Length <= 80 ? safe : safe[..80];
    }

    /// <summary>
    /// Package folders are kept for 7 days and updater-host folders for 2 days, judged by their
    /// last write time.
    /// </summary>
    private static void CleanupOldUpdateCache(string environment)
    {
        CleanupOldDirectories(GetLauncherUpdateCacheRoot(environment), TimeSpan.FromDays(7));
        CleanupOldDirectories(GetLauncherUpdaterHostRoot(), TimeSpan.FromDays(2));
    }

    /// <summary>
    /// Deletes each direct child folder whose last write time is older than maxAge. A missing root
    /// or any single failed deletion is skipped.
    /// </summary>
    private static void CleanupOldDirectories(string root, TimeSpan maxAge)
    {
        try
        {
            if (!Directory.Exists(root)) return;

            var cutoff = DateTime.UtcNow.Subtract(maxAge);
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(dir) < cutoff)
                        Directory.Delete(dir, recursive: true);
                }
                catch
                {
                    // Best effort cache cleanup; never block launching.
                }
            }
        }
        catch
        {
            // Best effort cache cleanup; never block launching.
        }
    }

    /// <summary>
    /// Starts an elevated copy of the launcher with --apply-update and name/value arguments, then
    /// marks the handoff and requests application exit. If the process does not start or elevation
    /// is declined, this throws and nothing is marked.
    /// </summary>
    private static void LaunchExternalUpdater(Form owner, VersionInfo info, string tempPath, string ext, string environment)
    {
        // ProcessPath can be null, in which case the main module's file name is used.
        var currentExe = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule!.FileName!;
        var updaterHostExe = CreateUpdaterHostCopy(currentExe);
        var appDir = Path.GetDirectoryName(currentExe) ?? AppContext.BaseDirectory;
        var pid = Environment.ProcessId;
        // The version-less name is always the app image the relaunch executes
        // — the updater itself still knows which artifact it replaced from the
        // legacy-target argument below.
        var targetExe = Path.Combine(appDir, "GalriVan.exe");
        // Empty when the running file already has the target name; otherwise the running path is
        // passed so it can be told apart from the target.
        var legacyTargetExe = Path.GetFullPath(currentExe).Equals(
            Path.GetFullPath(targetExe), StringComparison.OrdinalIgnoreCase)
            ? ""
            : currentExe;
        var installFolder = GetInstallerInstallFolder(environment);
        // Only .zip packages are the zip kind; .msi and .exe both go as installer.
        var kind = ext.Equals(".zip", StringComparison.OrdinalIgnoreCase) ? "zip" : "installer";

        // The runas verb needs UseShellExecute and asks Windows for elevation when the process
        // starts.
        var psi = new ProcessStartInfo(updaterHostExe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(updaterHostExe) ?? AppContext.BaseDirectory
        };
        // ArgumentList quotes each entry separately, so paths with spaces arrive as single
        // arguments.
        psi.ArgumentList.Add("--apply-update");
        AddUpdaterArg(psi, "kind", kind);
        AddUpdaterArg(psi, "language", L.Language);
        AddUpdaterArg(psi, "pid", pid.ToString());
        AddUpdaterArg(psi, "package", tempPath);
        AddUpdaterArg(psi, "ext", ext);
        AddUpdaterArg(psi, "app-dir", appDir);
        AddUpdaterArg(psi, "target", targetExe);
        AddUpdaterArg(psi, "legacy-target", legacyTargetExe);
        AddUpdaterArg(psi, "install-folder", installFolder);

        Logger.Info("[Update] Handing off v" + info.Latest + " to DrameVikUpdater (elevated) - launcher will restart");
        try
        {
            // A null result from Process.Start is treated as a failure to start.
            if (Process.Start(psi) is null)
                throw new InvalidOperationException("Could not start DrameVikUpdater.exe.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This error code is rethrown with a message asking for administrator approval, which
            // the install failure dialog shows with a Retry option.
            throw new InvalidOperationException("Administrator approval is required to install the update. You can retry the update when ready.");
        }

        // Only after the elevated updater is actually running may a caller stop
        // showing the active installation. Otherwise the launcher could exit
        // between the caption boundary and replacement (or while admin approval
        // is pending) and leave no user-visible progress/recovery surface.
        MarkUpdateHandoffStarted();
        // Requests shutdown of the message loops; the caller still gets true back after this
        // returns.
        Application.Exit();
    }

    /// <summary>
    /// Copies the running executable into a new GUID folder under the updater-host root, along with
    /// every other file directly beside it; subfolders are not copied.
    /// </summary>
    private static string CreateUpdaterHostCopy(string currentExe)
    {
        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
            throw new FileNotFoundException("Launcher executable was not found.", currentExe);

        var dir = CreateUpdaterHostDirectory();
        // CreateUpdaterHostDirectory only builds the path; the folder itself is created here.
        Directory.CreateDirectory(dir);
        var updaterHostExe = Path.Combine(dir, "DrameVikUpdater.exe");
        File.Copy(currentExe, updaterHostExe, overwrite: true);
        // The launcher is not one file here: the copy also needs the assemblies, native libraries and
        // binding redirects (its .exe.config, renamed with it) that stand beside it.
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(currentExe)!))
        {
            var name = Path.GetFileName(file);
            // The executable was already copied under its new name, so it is skipped here.
            if (!name.Equals(Path.GetFileName(currentExe), StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(dir, name.Equals(Path.GetFileName(currentExe) + ".config", StringComparison.OrdinalIgnoreCase) ? "DrameVikUpdater.exe.config" : name), overwrite: true);
        }
        return updaterHostExe;
    }

    private static string CreateUpdaterHostDirectory()
    {
        return Path.Combine(
            GetLauncherUpdaterHostRoot(),
            Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Each argument is a --name entry followed by its value as a separate entry. Null values
    /// become empty strings, so every name still has a value after it.
    /// </summary>
    private static void AddUpdaterArg(ProcessStartInfo psi, string name, string? value)
    {
        psi.ArgumentList.Add("--" + name);
        psi.ArgumentList.Add(value ?? string.Empty);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so ' Staging ' gives Launcher-Staging, while
    /// null or any other value gives Launcher.
    /// </summary>
    private static string GetInstallerInstallFolder(string environment)
    {
        return (environment ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "staging" => "Launcher-Staging",
            "dev" => "Launcher-Dev",
            _ => "Launcher"
        };
    }
}

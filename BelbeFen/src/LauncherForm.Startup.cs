/*
 * Builds the launcher window and runs its startup and game-start sequences. The constructor wires
 * the account service, event auditing, remote logging, timers, UI panels and close-time cleanup,
 * and Load then runs cache migrations, an update check and session verification in that order.
 * `_authFlowVersion` and `_runVersion` act as generation counters, so an awaited step whose
 * counter has since changed drops its result. A game session gets a fresh secret, a message
 * dispatcher and a named pipe server. `EnsureGameLaunchedAsync` keeps at most one `GameLauncher`
 * in `_gameLauncher` under `_launcherGate`, and either waits for its connect port or releases and
 * disposes it on failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using FenneRen.Middleware;

namespace BelbeFen
{
    partial class LauncherForm
    {
        private string _monitorHandle = "";
        private DateTime _lastWsFrameAt = DateTime.MinValue;
        private readonly WebcastFrames.MessageDeduplicator _seenMessages = new(4096);
        private DateTime _lastMonitorRefreshAt = DateTime.MinValue;
        /// <summary>
        /// Wrapping each task in `Lazy` means callers racing on `GetOrAdd` for the same key share
        /// one started task instead of each starting its own. Keys compare case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task<Image?>>> _gameIconRequests =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly LauncherRuntimeService _runtimeService = new();
        private readonly LauncherTextToSpeechService _ttsService = new();
        private readonly GiftOverlayService _giftOverlayService = new();
        private readonly LocalTriggerAudioService _localTriggerAudioService = new();
        private readonly Dictionary<string, string> _launcherGameAudioAliases =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly object _launcherGameAudioGate = new();
        private string _gameSessionSecret = string.Empty;
        private DateTime _lastDispatcherUnavailableWarningUtc = DateTime.MinValue;
        /// <summary>
        /// Loaded once at construction. `EnsureGameLaunchedAsync` uses it only while
        /// `_activeLaunchCfg` is null.
        /// </summary>
        private readonly LaunchConfig _fallbackLaunchCfg = LaunchConfig.Load();
        private string _activeDefaultGiftMappingJson = string.Empty;
        private readonly Dictionary<int, LibraryGameCardMedia> _libraryCardMediaByGameId = new();
        private readonly Dictionary<string, (long GiftId, int GiftType, int DiamondCount)> _observedGiftMetadata =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serializes reads and writes of `_gameLauncher` in `EnsureGameLaunchedAsync`, so checking
        /// for a running game, recording a new launcher and releasing a failed one each happen
        /// atomically.
        /// </summary>
        private readonly object _launcherGate = new();
        /// <summary>
        /// 300000 ms is five minutes between the account session checks run by the Tick handler set
        /// up in the constructor.
        /// </summary>
        private readonly System.Windows.Forms.Timer _accountHeartbeatTimer = new()
        {
            Interval = 300000
        };
        /// <summary>
        /// Each 45 ms tick adds 0.045 to `_authBackgroundPhase`, about 22 ticks per second, so the
        /// phase advances by roughly 1.0 per second.
        /// </summary>
        private readonly System.Windows.Forms.Timer _authBackgroundTimer = new()
        {
            Interval = 45
        };
        private string _presetRuntimeGameKey = "";
        private DateTime _presetRuntimeLoadedAtUtc = DateTime.MinValue;
        private readonly object _giftCatalogLoadGate = new();
        private readonly string _auditInstance = Guid.NewGuid().ToString("N");
        private string _auditAccountToken = "";
        /// <summary>
        /// `AsyncLocal` lets each async flow see its own audit context value, so overlapping event
        /// handlers do not overwrite each other's context.
        /// </summary>
        private readonly AsyncLocal<EventAuditContext?> _auditContext = new();
        private readonly GiftFeedPollSchedule _giftFeedSchedule = new();
        private bool _showChat = true;
        private bool _showLike = true;
        private bool _showGift = true;
        private bool _showSocial = true;
        private bool _showMember = true;
        private readonly SpeechEventPolicy _speechPolicy = new();
        private SpeechPreferences _speechPreferences = new(0, true, 3, 200, true, true, true, 0, 20, 30, "", "", "");
        private readonly System.Windows.Forms.Timer _membershipPollTimer = new()
        {
            Interval = 5000
        };
        private readonly TikTokGiftSettlement _giftSettlement = new();
        private readonly ViewerLikeAccumulator _viewerLikes = new();
        private readonly TikTokGiftSimulator _quickGiftSimulator = new();
        private readonly Dictionary<int, string> _libraryPreviewFiles = new();
        private readonly Dictionary<int, WebView2> _libraryPreviewViews = new();
        private readonly HashSet<int> _libraryPreviewFailures = new();
        private readonly HashSet<int> _libraryPreviewReady = new();
        private readonly HashSet<int> _libraryPreviewPlaying = new();

        private string _savedRoomHandle = "";
        private string _testRun = Guid.NewGuid().ToString("N");
        private readonly object _captureGate = new();
        private readonly AsyncLocal<string?> _testTransport = new();
        private readonly ConcurrentQueue<object> _testObservations = new();
        private readonly ConcurrentDictionary<string, EventAuditContext> _executionContexts = new();
        private readonly ConcurrentQueue<string> _executionOrder = new();
        private string _workspaceBusyText = "";
        /// <summary>
        /// Stopped and disposed when the form closes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _workspaceStatusTimer = new()
        {
            Interval = 400
        };
        private int _embeddedFeedHeight = int.MaxValue;

        /// <summary>
        /// Both delegates are optional. A null signer falls back to `SignRoomAsync`, and a null
        /// resolver falls back to resolving the live room through the account service with the
        /// current hardware id.
        /// </summary>
        internal LauncherForm(
            Func<string, CancellationToken, Task<string>>? resolveRoom,
            Func<string, string, CancellationToken, Task<TikTokSocketMonitor.SignedConnect>> signer)
        {
            _signRoom = signer ?? SignRoomAsync;
            // Must exist before the session handler, audit queue and logger delegates below are
            // set up, because they all call into it.
            _accountService = new LauncherAccountService(_runtimeService.Config);
            // The fallback lambda reads `GetHwid()` on every call rather than capturing it once.
            _resolveRoom = resolveRoom ?? ((handle, ct) => _accountService.ResolveLiveRoomAsync(handle, _runtimeService.GetHwid(), ct));
            // The event can arrive off the UI thread, so the handler marshals to it with
            // `BeginInvoke`. `InvalidOperationException` is swallowed because the handle can be
            // destroyed between the check and the call.
            _accountService.SessionInvalidated += userId =>
            {
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() => HandleExpiredAccountSession(userId)));
                }
                catch (InvalidOperationException)
                {
                }
            };
            // Captured once, so every audit batch is reported with the hardware id read at
            // construction.
            var auditHwid = _runtimeService.GetHwid();
            // Audit rows are flushed through the account service's reporting call. The second
            // argument, 4096, is passed as given.
            _eventAudit = new EventAuditQueue(
                (token, rows, ct) => _accountService.ReportEventAuditAsync(token, auditHwid, rows, ct),
                4096);
            // These providers are delegates, so every log entry reads the active game id and slug
            // at the moment it is written, not at construction.
            Logger.GameIdProvider = () => _activeGameId;
            Logger.GameSlugProvider = () => _activeGameSlug;
            // The session token is looked up per call, so remote logging follows later logins and
            // logouts without being reconfigured.
            Logger.ConfigureRemote(
                _runtimeService.Config.ApiBaseUrl,
                () => _accountService.LoadSession(_runtimeService.GetHwid())?.SessionToken,
                () => _runtimeService.GetHwid());
            Text = L.F("DrameVik Launcher {0}", LauncherVersionText);
            TryApplyApplicationIcon();
            MinimumSize = new Size(FullMinWidth, FullMinHeight);
            Size = new Size(1280, 820);
            StartPosition = FormStartPosition.CenterScreen;
            // Size is assigned before maximizing, so 1280x820 becomes the restored size when the
            // window leaves the maximized state.
            WindowState = FormWindowState.Maximized;
            BackColor = Theme.DarkBack;
            Theme.EnableDoubleBuffer(this);

            _authBackgroundTimer.Tick += (_, _) =>
            {
                _authBackgroundPhase += 0.045f;
                // Wrapping at 10000 keeps the float phase from growing without bound. At 0.045 per
                // tick this happens after about 222,000 ticks, roughly 2.8 hours.
                if (_authBackgroundPhase > 10000f) _authBackgroundPhase = 0f;
                if (_pnlVerify != null && _pnlVerify.Visible) _pnlVerify.Invalidate();
                if (_pnlLoading != null && _pnlLoading.Visible) _pnlLoading.Invalidate();
                // The library Setup and Start buttons are repainted each tick only while the
                // library home is visible and the selected game is owned.
                if (IsLibraryHomeVisible() && _selectedGame != null && _selectedGame.Owned != 0)
                {
                    _btnLibrarySetup.Invalidate();
                    _btnLibraryStart.Invalidate();
                }
            };
            _authBackgroundTimer.Start();

            // Must run before `ShowPanel("Loading")` and before any progress overlay, because
            // those rely on the panels and `_mainContainer` it creates.
            BuildUI();

            _accountHeartbeatTimer.Tick += async (_, _) => await CheckAccountSessionAsync();
            _accountHeartbeatTimer.Start();
            ShowPanel("Loading");

            // Update checking and session verification start at Load rather than in the
            // constructor, so they run once the window exists and can marshal UI updates.
            Load += async (_, _) =>
            {
                InitializeTestControl();
                TrackLauncherFunnel("launcher_opened");
                await AutoVerifyOnLoadAsync();
            };

            // Stops timers and the current run, disposes owned services and WebView controls, and
            // flushes repeated log entries. Failures while disposing the gift feed view are
            // ignored so the remaining cleanup still runs.
            FormClosed += (_, _) =>
            {
                EndSidebarRoom();
                _workspaceStatusTimer.Stop();
                _testControl?.Dispose();
                _eventAudit?.Dispose();
                _accountHeartbeatTimer.Stop();
                _accountHeartbeatTimer.Dispose();
                Logger.FlushRepeats(true);
                _authBackgroundTimer.Stop();
                _authBackgroundTimer.Dispose();
                StopCurrentRun(true);
                _workspaceStatusTimer.Dispose();
                _giftFeedTimer?.Stop();
                _giftFeedTimer?.Dispose();
                try { _giftFeedView?.Dispose(); } catch { }
                DisposeCardPreviewViews();
                _ttsService.Dispose();
                _giftOverlayService.Dispose();
                _localTriggerAudioService.Dispose();
            };
        }

        /// <summary>
        /// The loaded icon is disposed at the end of the `using` block, so the form keeps a clone.
        /// Any failure here, including refreshing shortcuts, is swallowed.
        /// </summary>
        private void TryApplyApplicationIcon()
        {
            try
            {
                using var ownedIcon = ApplicationBranding.LoadIcon();
                if (ownedIcon != null) Icon = (Icon)ownedIcon.Clone();
                ApplicationBranding.RefreshShortcuts();
            }
            catch
            {
                // Branding must never prevent the launcher from starting.
            }
        }

        /// <summary>
        /// Incrementing `_authFlowVersion` makes any earlier verification still in flight see a
        /// mismatch and stop. Migrations and the update check both finish before the session is
        /// verified.
        /// </summary>
        private async Task AutoVerifyOnLoadAsync()
        {
            var authFlow = ++_authFlowVersion;
            SetLoadingStatus(L.T("Checking for updates..."));
            LauncherCacheSchemaService.ApplyStartupMigrations(message => Logger.Info(message));
            TrackLauncherFunnel("launcher_update_check_started");

            // Update before authentication so controlled startup code converges together.
            await UpdateService.CheckAndUpdateAsync(_runtimeService.Config, this);
            TrackLauncherFunnel("launcher_update_check_done");
            await VerifyStartupSessionAsync(authFlow);
        }

        /// <summary>
        /// `authFlow` is the generation captured by the caller. If a newer flow has started, or the
        /// form is closing, nothing is shown.
        /// </summary>
        private async Task VerifyStartupSessionAsync(int authFlow)
        {
            if (IsDisposed || Disposing || authFlow != _authFlowVersion)
                return;
            // The retry button is hidden while a check runs and reappears only on the
            // `RetryRequired` outcome below.
            _btnSessionRetry.Visible = false;
            _btnSessionRetry.Enabled = false;
            SetLoadingStatus(L.T("Checking account session..."));
            var hwid = _runtimeService.GetHwid();
            // The verifier receives a heartbeat probe that logs failures, a check for a saved
            // session, a still-current test, a 1.5 s delay and a callback that shows the retrying
            // status. How it combines them is decided inside `CheckAsync`.
            var outcome = await StartupSessionVerifier.CheckAsync(
                async () =>
                {
                    var result = await _accountService.HeartbeatAsync(hwid);
                    if (!result.Ok)
                        Logger.Warn("[Launcher] Account session check failed: " + result.ErrorMessage);
                    return result.Ok;
                },
                () => _accountService.LoadSession(hwid) != null,
                () => !IsDisposed && !Disposing && authFlow == _authFlowVersion,
                () => Task.Delay(1500),
                () => SetLoadingStatus(L.T("Unable to verify connection. Retrying...")));
            // Checked again after the await, because the form may have closed or a newer flow may
            // have begun while the check was running.
            if (outcome == StartupSessionState.Superseded || IsDisposed || Disposing || authFlow != _authFlowVersion)
                return;
            // A verified session opens the library on Games and then refreshes it. A temporary
            // failure keeps the saved login and offers retry, and any other outcome shows the
            // login panel.
            if (outcome == StartupSessionState.Authenticated)
            {
                Logger.Info("[Launcher] Account session verified");
                TrackLauncherFunnel("launcher_session_verified");
                ShowPanel("Library");
                ShowLibrarySection("Games");
                await RefreshAccountLibraryAsync();
            }
            else if (outcome == StartupSessionState.RetryRequired)
            {
                SetLoadingStatus(L.T("● Connection failed"));
                _btnSessionRetry.Enabled = true;
                _btnSessionRetry.Visible = true;
                Logger.Warn("[Launcher] Session verification temporarily unavailable; saved login retained");
            }
            else
            {
                Logger.Info("[Launcher] Account login required");
                TrackLauncherFunnel("launcher_auth_required");
                ShowPanel("Verify");
            }
        }

        /// <summary>
        /// Prepares the middleware bridge for one game. It disposes the previous pipe server and
        /// dispatcher, ignoring their disposal errors, and starts new ones keyed by a fresh secret.
        /// </summary>
        private void InitGameSession(int gameId)
        {
            _gameSessionSecret = GenerateSessionSecret();
            // A `gameId` of 0 or less falls back to the configured `GameId`. The parameter is then
            // overwritten, so everything below uses the resolved id.
            _activeGameId = gameId > 0 ? gameId : _runtimeService.Config.GameId;
            gameId = _activeGameId;
            // The GUID suffix makes each session's pipe unique; for example game 42 gives
            // `fenneren_42_` followed by 32 hex digits.
            var pipeName = $"fenneren_{gameId}_{Guid.NewGuid():N}";
            // The scope hashes the API base URL, account key and game id together, so different
            // accounts or games on the same machine get different dispatcher scopes.
            var eventScope = DiagnosticContext.HashId(
                _runtimeService.Config.ApiBaseUrl + ":" + GetActiveAccountKey() + ":game:" + gameId);

            try
            {
                // The fixed file name in the temp folder is overwritten each session with the pipe
                // name, secret and account hash. Write failures are ignored and the session
                // continues without the file.
                var sessFile = Path.Combine(Path.GetTempPath(), "interact_game_session.tmp");
                var sessData = JsonSerializer.Serialize(new
                {
                    pipe_name = pipeName,
                    secret = _gameSessionSecret,
                    account_hash = eventScope
                });
                File.WriteAllText(sessFile, sessData, Encoding.UTF8);
            }
            catch
            {
            }

            try
            {
                _pipeServer?.Dispose();
            }
            catch
            {
            }

            _pipeServer = null;

            try
            {
                _dispatcher?.Dispose();
            }
            catch
            {
            }

            _dispatcher = null;
            // Delivery journal errors are logged rather than thrown. The journal lives in a
            // Delivery folder under local application data, which lets events left over from an
            // earlier run be seen as pending.
            _dispatcher = new MessageDispatcher(
                _gameSessionSecret, eventScope,
                ex => Logger.Error("[Bridge] Delivery journal: " + ex.Message, new { exception = DiagnosticContext.ExceptionDetails(ex) }),
                Path.Combine(LauncherDataPaths.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Delivery"));
            // A non-zero `PendingCount` on a new dispatcher means undelivered events for this
            // account-and-game scope were found, and they are logged as being recovered.
            if (_dispatcher.PendingCount > 0)
                Logger.Warn("[Delivery] Recovering pending events for the same account and game",
                    new { game_id = gameId, pending = _dispatcher.PendingCount });
            _dispatcher.ExecutionReported += OnGameExecution;
            // The session's hash code, printed as 8 hex digits, ties a connect log line to its
            // matching disconnect line.
            _dispatcher.SessionRegistered += s => global::BelbeFen.Logger.Debug(
                $"[Bridge] Game client connected on pipe: engine={s.Engine}, game_id={s.GameId}, sid={s.GetHashCode():X8}");
            _dispatcher.SessionUnregistered += s =>
            {
                // Suppress pre-init disconnect noise — only log when connection
                // was actually established (engine != "unknown").
                if (string.Equals(s.Engine, "unknown", StringComparison.OrdinalIgnoreCase))
                    return;
                global::BelbeFen.Logger.Debug(
                    $"[Bridge] Game client disconnected from pipe: engine={s.Engine}, sdk={s.SdkVersion}, game_id={s.GameId}, sid={s.GetHashCode():X8}");
            };
            // Created only after the dispatcher's handlers are attached, so connections made as
            // soon as `Start` runs already reach them.
            _pipeServer = new PipeServer(pipeName, _gameSessionSecret, _dispatcher);
            _pipeServer.Start();
            global::BelbeFen.Logger.Debug("[Middleware] Pipe server started: \\\\.\\pipe\\" + pipeName);
        }
        /// <summary>
        /// Returns true only when a game is running for this run and its connect port is ready. It
        /// returns false on a stale run, cancellation, missing or disabled config, launch failure
        /// or an unready port.
        /// </summary>
        private async Task<bool> EnsureGameLaunchedAsync(int runVersion, CancellationToken cancellationToken)
        {
            if (IsDisposed || Disposing || cancellationToken.IsCancellationRequested || runVersion != _runVersion)
                return false;

            Logger.GameIdProvider = () => _activeGameId;
            Logger.GameSlugProvider = () => _activeGameSlug;

            // A config set by the active package takes priority, and the one loaded at
            // construction is used otherwise.
            var cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            if (cfg == null)
            {
                Logger.Problem(
                    "launch_config_missing",
                    "[AutoLaunch] No valid launch configuration is available.",
                    null,
                    new
                    {
                        game_id = _activeGameId,
                        game = _activeGameSlug,
                        package_loaded = _activePackageFiles != null,
                        package_has_launch_config = _activePackageFiles?.Keys.Any(key =>
                            key.Equals("launch_config.json", StringComparison.OrdinalIgnoreCase)),
                        run_version = runVersion
                    });
                LogMessage("[AutoLaunch] Game configuration is unavailable. Return to Games and download the game again.", ColorSystem, true);
                return false;
            }

            if (!cfg.Enabled)
            {
                LogMessage("[ERROR] [AutoLaunch] launch_config.json has enabled=false.", ColorError, true);
                return false;
            }

            GameLauncher? launcher = null;
            bool alreadyRunning;
            // Only the presence of a launcher is read under the lock. An existing game is reused,
            // not restarted: its connect notice is shown and its port is waited on again.
            lock (_launcherGate)
                alreadyRunning = _gameLauncher != null;
            if (alreadyRunning)
            {
                LogMessage("[AutoLaunch] A game is already running - showing its connect details. Use Back to Games to stop it first if you meant to switch.",
                    ColorSystem, true);
                if (!IsDisposed)
                {
                    var readyConnect = ShowConnectNotice(cfg);
                    var connectReadyRunning = await WaitForConnectPortAsync(
                        cfg,
                        runVersion,
                        cancellationToken).ConfigureAwait(true);
                    // The notice callback receives true when the port did not become ready, and
                    // only if this run is still the current one.
                    if (!IsDisposed && runVersion == _runVersion)
                        readyConnect?.Invoke(!connectReadyRunning);
                    return connectReadyRunning;
                }
                // Reached only when the form was disposed during the checks above.
                return true;
            }

            // The launcher is created and published under the same lock, so a concurrent call sees
            // `_gameLauncher` set. The value passed as `slug` is the active game id, or the
            // selected game's id when none is active.
            lock (_launcherGate)
            {
                _activeLaunchCfg ??= cfg;
                var slug = _activeGameId > 0 ? _activeGameId : GetSelectedGameId();
                launcher = new GameLauncher(
                    cfg,
                    slug,
                    LogGameRuntimeMessage,
                    () =>
                    {
                        // This callback may fire off the UI thread, so disabling the cancel button
                        // is marshalled with `BeginInvoke`.
                        if (!IsDisposed && IsHandleCreated) BeginInvoke(() => SetCurrentRunCancelButtonEnabled(false));
                    },
                    _activePackageFiles,
                    _activePackageRoot,
                    HandleLauncherGameAudioRequest,
                    DisplayGameTitle(_selectedGame));
                _gameLauncher = launcher;
            }

            // Stays true unless the starting-notice wait below ends without a visible native
            // window.
            var startupConfirmed = true;
            var startingGameText = cfg.Type == "native"
                ? DisplayGameTitle(_selectedGame)
                : string.Empty;
            // Only native configs using this shared runtime slug go through the connect-and-wait
            // launch and get a starting notice with a stop action.
            var connecting = cfg.Type == "native" && cfg.SharedRuntime?.Slug == "minecraft-runtime-1-21-1";
            using var startingNotice = connecting ? new GameStartingNotice(() =>
            {
                // If stopping throws, the method returns before changing the status text.
                try { _gameLauncher?.StopAsync(); }
                catch { return; }
                SetStatus(!string.IsNullOrWhiteSpace(startingGameText)
                    ? L.F("Stopping {0}...", startingGameText)
                    : L.T("Stopping game..."));
            }) : null;
            bool launched;
            try
            {
                startingNotice?.Show(this);
                // The connect-and-wait launch runs via `Task.Run` off the UI thread. The other
                // path awaits `LaunchAsync` directly with the token.
                launched = connecting
                    ? await Task.Run(() => launcher!.LaunchAndWaitForConnectAsync(), cancellationToken)
                    : await launcher!.LaunchAsync(cancellationToken);
                if (launched && startingNotice != null)
                {
                    // Polls every 500 ms until the notice closes, the run changes, the process
                    // exits, the native window appears, or 3 minutes pass.
                    var wait = Stopwatch.StartNew();
                    while (!startingNotice.IsDisposed && IsCurrentRun(runVersion, cancellationToken) &&
                        !launcher.NativeProcessExited && !launcher.NativeWindowVisible && wait.Elapsed < TimeSpan.FromMinutes(3))
                        await Task.Delay(500, cancellationToken);
                    // Confirmation needs a current run, a notice that did not time out, and a
                    // visible native window.
                    startupConfirmed = IsCurrentRun(runVersion, cancellationToken) &&
                        !startingNotice.TimedOut && launcher.NativeWindowVisible;
                    // A process that exited during the wait turns a reported launch into a
                    // failure.
                    if (IsCurrentRun(runVersion, cancellationToken) && launcher.NativeProcessExited)
                        launched = false;
                }
                TrackLauncherFunnel(
                    launched ? "launcher_game_process_started" : "launcher_game_process_failed",
                    new { success = launched },
                    _activeGameId,
                    _activeGameSlug);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the launcher is removed only if it is still the published one,
                // then disposed.
                lock (_launcherGate)
                {
                    if (ReferenceEquals(_gameLauncher, launcher))
                        _gameLauncher = null;
                }
                launcher!.Dispose();
                return false;
            }
            finally
            {
                startingNotice?.Dispose();
            }

            // For a stale or cancelled run the published launcher is left in place, for whichever
            // run replaced this one to handle.
            if (cancellationToken.IsCancellationRequested || runVersion != _runVersion)
                return false;

            // `launchClaimed` ensures that only the call which actually unpublished the failed
            // launcher disposes it and shows the error.
            bool launchClaimed = false;
            lock (_launcherGate)
            {
                if (!launched && ReferenceEquals(_gameLauncher, launcher))
                {
                    _gameLauncher = null;
                    launchClaimed = true;
                }
            }

            if (launchClaimed)
            {
                launcher!.Dispose();
                // A startup policy message from the launcher takes priority over the generic start
                // error text.
                ShowFailureFeedback(launcher.StartupPolicyMessage
                    ?? L.T("The game could not start. Please try again. If the problem persists, send a report using Report Issue."),
                    L.T("Start Error"));
            }

            // After a successful launch, the overall result becomes whether the connect port
            // became ready.
            if (launched && !IsDisposed)
            {
                var readyConnect = ShowConnectNotice(cfg);
                var connectReady = await WaitForConnectPortAsync(
                    cfg,
                    runVersion,
                    cancellationToken).ConfigureAwait(true);
                if (!IsDisposed && runVersion == _runVersion)
                    readyConnect?.Invoke(!connectReady);
                launched = connectReady;
            }

            // A game counts as ready in the log only when both the port check and the
            // native-window confirmation passed.
            if (launched && startupConfirmed)
                Logger.Info("[AutoLaunch] Game ready", new
                {
                    stage = "game_ready",
                    game_id = _activeGameId,
                    game = _activeGameSlug,
                    run_version = runVersion
                });

            return launched;
        }

        /// <summary>
        /// Marshals itself onto the UI thread. Plain status text hides the progress bar and resets
        /// its fill to zero.
        /// </summary>
        private void SetLoadingStatus(string text)
        {
            if (InvokeRequired)
            {
                Invoke(() => SetLoadingStatus(text));
                return;
            }

            _lblLoadingStatus.Text = text;
            if (_pnlLoadingProgressTrack != null)
            {
                _pnlLoadingProgressTrack.Visible = false;
                _pnlLoadingProgressFill.Width = 0;
            }
        }

        internal void SetStartupUpdateProgress(int percent)
        {
            if (InvokeRequired)
            {
                Invoke(() => SetStartupUpdateProgress(percent));
                return;
            }

            // Out-of-range input is clamped; for example 150 becomes 100 and -5 becomes 0.
            var pct = Math.Clamp(percent, 0, 100);
            // When the loading panel is not showing, progress goes to the full-window overlay
            // instead of the loading bar.
            if (_pnlLoading is null || !_pnlLoading.Visible)
            {
                ShowLauncherUpdateProgressOverlay(pct);
                return;
            }
            _lblLoadingStatus.Text = L.F("Downloading update... {0}%", pct);
            _pnlLoadingProgressTrack.Visible = true;
            var trackWidth = Math.Max(0, _pnlLoadingProgressTrack.ClientSize.Width);
            // For example, a 400 px track at 37% gives Math.Round(148.0) = 148 px of fill. A
            // zero-width track gives 0.
            var filledWidth = trackWidth <= 0
                ? 0
                : (int)Math.Round(trackWidth * (pct / 100.0));
            _pnlLoadingProgressFill.Width = Math.Clamp(filledWidth, 0, trackWidth);
        }

        internal void HideLauncherUpdateProgress()
        {
            if (InvokeRequired)
            {
                Invoke(HideLauncherUpdateProgress);
                return;
            }

            // The overlay is always hidden. The loading bar is hidden only when the loading panel
            // itself is not visible, so a visible loading panel keeps its bar until
            // `SetLoadingStatus` clears it.
            if (_launcherUpdateOverlay != null)
                _launcherUpdateOverlay.Visible = false;
            if (_pnlLoadingProgressTrack != null && _pnlLoading is not { Visible: true })
            {
                _pnlLoadingProgressTrack.Visible = false;
                _pnlLoadingProgressFill.Width = 0;
            }
        }

        private void ShowLauncherUpdateProgressOverlay(int pct)
        {
            // Creates the overlay on first use, so the null-forgiving access below is valid.
            EnsureLauncherUpdateProgressOverlay();
            _updateStatusCard.Percent = Math.Clamp(pct, 0, 100);
            _updateStatusCard.RefreshStatus();
            _launcherUpdateOverlay!.Visible = true;
            _launcherUpdateOverlay.BringToFront();
        }

        /// <summary>
        /// Builds the overlay and card once and reuses them afterwards. Both are added to
        /// `_mainContainer`, so `BuildUI` must have run first.
        /// </summary>
        private void EnsureLauncherUpdateProgressOverlay()
        {
            if (_launcherUpdateOverlay != null)
                return;

            var overlay = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = Color.FromArgb(16, 17, 23)
            };
            var card = new UpdateStatusCard
            {
                Size = new Size(620, 350),
                Status = "Downloading update...",
                Percent = 0
            };
            overlay.Layout += (_, _) =>
            {
                // The card is scaled by DPI relative to 96. At 144 DPI the scale is 1.5, giving
                // width min(930, max(260, overlay width - 32)) and height 525, centered with
                // offsets clamped at 0.
                var s = DeviceDpi / 96f;
                card.Size = new Size(Math.Min((int)(620 * s), Math.Max(260, overlay.Width - 32)), (int)(350 * s));
                card.Location = new Point(
                    Math.Max(0, (overlay.Width - card.Width) / 2),
                    Math.Max(0, (overlay.Height - card.Height) / 2));
            };
            overlay.Controls.Add(card);
            _mainContainer.Controls.Add(overlay);
            _launcherUpdateOverlay = overlay;
            _updateStatusCard = card;
        }

        private void BuildUI()
        {
            _mainContainer = new Panel
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(_mainContainer);

            // Each Init call builds a panel that later `ShowPanel` calls switch between. They must
            // exist before the constructor calls `ShowPanel("Loading")`.
            InitLoadingPanel();
            InitAccountVerifyPanel();
            InitLibraryPanel();
            InitAddressPanel();
            InitMonitorPanel();
        }

        /// <summary>Draw the shared auth/launcher backdrop; callers own lifecycle and invalidation.</summary>
        private void PaintLauncherBackdrop(Graphics graphics, Rectangle bounds)
        {
            // An empty rectangle is skipped, since there is no area to paint and a gradient brush
            // needs a non-empty rectangle.
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new LinearGradientBrush(
                bounds,
                Color.FromArgb(22, 33, 53),
                Color.FromArgb(9, 12, 20),
                35f))
            {
                graphics.FillRectangle(brush, bounds);
            }

            // Each glow center orbits its base point with its own sine and cosine frequencies, so
            // the three drift out of step. For example, the purple center stays within ±42 px
            // horizontally and ±34 px vertically of (-170, -210).
            var t = _authBackgroundPhase;
            var purpleX = -170f + ((float)Math.Sin(t * 0.82f) * 42f);
            var purpleY = -210f + ((float)Math.Cos(t * 0.66f) * 34f);
            var cyanX = bounds.Width - 440f + ((float)Math.Cos(t * 0.74f) * 52f);
            var cyanY = bounds.Height - 340f + ((float)Math.Sin(t * 0.58f) * 38f);
            var blueX = (bounds.Width * 0.28f) + ((float)Math.Sin(t * 0.47f) * 70f);
            var blueY = (bounds.Height * 0.62f) + ((float)Math.Cos(t * 0.39f) * 44f);

            FillGlow(graphics, Color.FromArgb(76, 112, 76, 255), purpleX, purpleY, 620f);
            FillGlow(graphics, Color.FromArgb(68, 0, 225, 255), cyanX, cyanY, 560f);
            FillGlow(graphics, Color.FromArgb(38, 80, 155, 255), blueX, blueY, 420f);

            // A 90-degree gradient runs from top to bottom, laying a faint white sheen that fades
            // to transparent over the glows.
            using var sheen = new LinearGradientBrush(
                bounds,
                Color.FromArgb(26, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                90f);
            graphics.FillRectangle(sheen, bounds);
        }


    }
}

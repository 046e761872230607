/*
 * Keeps a live-room monitor attached to the right room, runs the account actions menu, and holds
 * some environment and reset helpers for the launcher form. On each tick, LiveCheckTickAsync works
 * out which room the socket or relay is attached to and, when needed, asks the resolver for the
 * real live room. From that it sets the connection status or calls ReconnectRoomAsync. The monitor
 * WebView is created, muted and wired for diagnostics by EnsureMonitorWebViewReadyAsync, and
 * RecoverMonitorWebViewAsync swaps in a fresh control after a browser process fails. Async work
 * takes a snapshot of _roomVersion, _monitorSessionVersion and the _roomCts token first and drops
 * its result if a newer run or session has started in the meantime.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using BelbeFen;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Runs one live-room check. It picks the attached room, resolves the real live room when
        /// needed, then decides among Waiting, Connecting, Connected, Failed and a throttled
        /// reconnect, and finally schedules the next tick.
        /// </summary>
        private async Task LiveCheckTickAsync()
        {
            // The method awaits network calls, so _liveCheckBusy stops a second tick from starting
            // while one is still in flight. Ticks with no active room run or no monitor handle do
            // nothing.
            if (_roomCts == null || _liveCheckBusy ||
                string.IsNullOrWhiteSpace(_monitorHandle))
            {
                return;
            }

            // After each await these snapshots are compared with the live fields, so a result that
            // arrives after the room run or monitor session was restarted is thrown away.
            int runVersion = _roomVersion;
            int monitorSession = _monitorSessionVersion;
            CancellationToken cancellationToken = _roomCts.Token;
            _liveCheckBusy = true;
            if (_liveConnectionState == LiveConnectionState.Waiting ||
                _liveConnectionState == LiveConnectionState.Failed)
            {
                // A check is actually in flight: Waiting/Failed become
                // "Connecting" before the first answer arrives.
                SetLiveConnectionStatus(LiveConnectionState.Connecting);
            }
            // MinValue means no explicit retry time. The finally block then schedules the next
            // check LiveRoomCheckSeconds from now instead.
            DateTime retryAfter = DateTime.MinValue;

            try
            {
                DateTime now = DateTime.UtcNow;

                string? attachedRoom = null;
                // The socket's room is used first, but only while a frame arrived within
                // SocketStaleSeconds. Otherwise the relay's room is used if the relay is open, its
                // session is alive and it saw traffic within RelaySilenceTimeoutSeconds.
                var socket = _socketMonitor;
                if (socket != null && socket.IsConnected &&
                    now - _lastWsFrameAt < TimeSpan.FromSeconds(SocketStaleSeconds))
                {
                    attachedRoom = socket.RoomId;
                }
                else
                {
                    var r = _relayMonitor;
                    if (r != null && r.IsConnected && !r.SessionDead &&
                        now - r.LastTransportActivity < TimeSpan.FromSeconds(RelaySilenceTimeoutSeconds))
                    {
                        attachedRoom = r.AttachedRoomId;
                    }
                }
                string? roomId = attachedRoom;
                // The resolver is only asked when no room is attached, when the
                // ConnectedRoomCheckSeconds interval has passed, or while a wrong-room streak is
                // running, so a stale attached room cannot hide a moved stream. Otherwise the
                // attached id is taken as the live room with no network call.
                if (roomId is null || now >= _nextConnectedRoomLookup || _wrongRoomTicks > 0)
                {
                    _nextConnectedRoomLookup = now.AddSeconds(ConnectedRoomCheckSeconds);
                    roomId = await _resolveRoom(_monitorHandle!, cancellationToken);
                }

                // The lookup may have outlived a stop, a restart or a monitor-session change, and
                // writing its result would overwrite the newer run's state.
                if (!IsCurrentRoom(runVersion, cancellationToken) ||
                    monitorSession != _monitorSessionVersion)
                {
                    return;
                }

                // A null room from the resolver is the only signal of offline. Both flags below
                // are derived from it.
                _confirmedOffline = roomId == null;
                bool localOnline = roomId is not null;
                // Volatile writes make the new presence value (2 when a room was found, 1 when
                // not) and the room id visible to readers on other threads without a lock.
                Volatile.Write(ref this._livePresence, localOnline ? 2 : 1);
                Volatile.Write(ref this._currentLiveRoomId, roomId);
                _liveCheckCount++;
                var nowUtc = DateTime.UtcNow;

                // Offline tears down the socket and clears the strike and wrong-room counters, so
                // the next stream starts from zero.
                if (!localOnline)
                {
                    StopSocketMonitor();
                    _monitorConnected = false;
                    _reconnectStrikes = 0;
                    _wrongRoomTicks = 0;
                    SetLiveConnectionStatus(LiveConnectionState.Waiting);
                    return;
                }

                // Connected only while the attached connection is on the live
                // room AND the connection is provably open.
                var ws = _socketMonitor;
                var relay = _relayMonitor;
                bool roomMatches = true;
                bool connectionAlive = true;
                string? deadReason = null;
                // A browser socket takes priority over the relay when judging liveness.
                if (ws != null)
                {
                    string? wsRoom = ws.RoomId;
                    bool wsWrongRoom = wsRoom is not null && wsRoom != roomId;
                    // Example: on the first tick where the socket reports another room, the count
                    // becomes 1 and liveness still depends on closed or silent. On the second such
                    // tick it reaches 2 and the reason becomes new-stream. A matching or unknown
                    // room resets it to 0.
                    _wrongRoomTicks = wsWrongRoom ? _wrongRoomTicks + 1 : 0;
                    // A socket that has not reported a room yet (null) counts as not matching, yet
                    // it can still be alive.
                    roomMatches = wsRoom is not null && !wsWrongRoom;
                    // A different room in the socket's messages means the
                    // stream moved on and the old socket will only ever return
                    // its last room's messages: two strikes reconnect now.
                    deadReason = _wrongRoomTicks >= 2 ? "new-stream"
                        : !ws.IsConnected ? "closed"
                        : nowUtc - _lastWsFrameAt >= TimeSpan.FromSeconds(SocketStaleSeconds) ? "silent"
                        : null;
                    connectionAlive = deadReason == null;
                }
                else if (relay != null)
                {
                    // Relay-attached: no browser socket is expected, so
                    // liveness comes from the relay's own state, not from
                    // _lastWsFrameAt.
                    string? relayRoom = relay.AttachedRoomId;
                    bool relayWrongRoom = relayRoom is not null && relayRoom != roomId;
                    roomMatches = relayRoom is not null && !relayWrongRoom;
                    _wrongRoomTicks = relayWrongRoom ? _wrongRoomTicks + 1 : 0;
                    // A dead relay session is treated like a moved stream straight away, without
                    // waiting for two wrong-room ticks.
                    deadReason = relay.SessionDead || _wrongRoomTicks >= 2 ? "new-stream"
                        : !relay.IsConnected ? "closed"
                        : (nowUtc - relay.LastTransportActivity >= TimeSpan.FromSeconds(RelaySilenceTimeoutSeconds))
                            ? "silent" : null;
                    connectionAlive = deadReason == null;
                    // Strikes are only cleared on this relay path, and only once the relay
                    // confirms a room.
                    if (connectionAlive && relayRoom is not null)
                    {
                        _reconnectStrikes = 0;
                    }
                }
                else
                {
                    // With neither transport attached, the connection is judged dead and
                    // deadReason is null at this point, so it becomes "closed".
                    connectionAlive = false;
                    deadReason ??= "closed";
                }
                // When the connection is alive and already marked connected, none of the branches
                // below return early, so the status stays as it is and only the finally block
                // runs.
                if (connectionAlive)
                {
                    // Only flips Online when the attached connection is on
                    // the live room.
                    if (!_monitorConnected && roomMatches)
                    {
                        _monitorConnected = true;
                        SetLiveConnectionStatus(LiveConnectionState.Connected);
                        return;
                    }

                    // An open relay whose room is unknown or different still shows Connected, but
                    // _monitorConnected stays false, so the next tick evaluates the room again.
                    if (!_monitorConnected && relay?.IsConnected == true)
                    {
                        SetLiveConnectionStatus(LiveConnectionState.Connected);
                        return;
                    }

                    if (!_monitorConnected)
                    {
                        SetLiveConnectionStatus(LiveConnectionState.Connecting);
                        return;
                    }
                }
                else
                {
                    // Example: if the last rebuild was at 12:00:00 and this tick runs at 12:00:01,
                    // the status becomes Failed and the next check is set for 12:00:03 instead of
                    // a full LiveRoomCheckSeconds later.
                    if (nowUtc < _lastMonitorRefreshAt.AddSeconds(3))
                    {
                        _monitorConnected = false;
                        retryAfter = _lastMonitorRefreshAt.AddSeconds(3);
                        SetLiveConnectionStatus(LiveConnectionState.Failed);
                        return;
                    }

                    // Throttled: the rebuild destroys a working page.
                    _lastMonitorRefreshAt = nowUtc;
                    _monitorConnected = false;
                    _reconnectStrikes++;
                    SetLiveConnectionStatus(LiveConnectionState.Reconnecting);
                    // Once a stuck or silent relay is seen, _relaySuspended is set for the rest of
                    // the run. This method never clears it.
                    if (relay != null &&
                        (deadReason == "new-stream" || deadReason == "silent") &&
                        !_relaySuspended)
                    {
                        _relaySuspended = true;
                        Logger.Debug(
                            $"[Live] live server stuck on room {relay.AttachedRoomId ?? "?"}; using direct connection for this run.");
                    }
                    Logger.Debug(
                        $"[Live] reconnect #{_reconnectStrikes} ({deadReason ?? "stale"}):" +
                        $" session room={relay?.AttachedRoomId ?? ws?.RoomId ?? "none"}," +
                        $" dead={_relayMonitor?.SessionDead ?? false}," +
                        $" open={relay?.IsConnected ?? ws?.IsConnected ?? false}," +
                        $" live room={roomId}," +
                        $" silent {(int)(nowUtc - _lastWsFrameAt).TotalSeconds}s");
                    // The reconnect is awaited inside the try block, so its exceptions reach the
                    // catch clauses below and the busy flag is only released afterwards.
                    await ReconnectRoomAsync();
                }
            }
            catch (LiveMembershipRequiredException)
            {
                // A denial raised under an older monitor session must not
                // stop the current one.
                if (monitorSession == _monitorSessionVersion)
                {
                    StopRoomForMembershipDenial(runVersion, cancellationToken);
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed lookup or reconnect only shows Failed when nothing is connected.
                // _confirmedOffline is cleared because an error does not prove the stream is
                // offline.
                if (IsCurrentRoom(runVersion, cancellationToken) &&
                    monitorSession == _monitorSessionVersion &&
                    _socketMonitor?.IsConnected != true &&
                    _relayMonitor?.IsConnected != true &&
                    !_monitorConnected)
                {
                    _confirmedOffline = false;
                    SetLiveConnectionStatus(LiveConnectionState.Failed);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // If a newer run has started, that run owns the busy flag, the schedule and the
                // card, so this stale tick leaves them alone.
                if (runVersion == _roomVersion)
                {
                    _liveCheckBusy = false;
                    _nextRoomCheck = retryAfter == DateTime.MinValue
                        ? DateTime.UtcNow.AddSeconds(LiveRoomCheckSeconds)
                        : retryAfter;
                    RefreshRoomCard(showDot: true);
                }
            }
        }

        /// <summary>
        /// Creates the WebView2 core on first use or after a rebuild, mutes it, and attaches
        /// diagnostics once. The environment is created once and reused, so a rebuilt control
        /// shares it.
        /// </summary>
        private async Task EnsureMonitorWebViewReadyAsync()
        {
            if (_webViewMonitor.CoreWebView2 == null)
            {
                if (_monitorWebViewEnvironment == null)
                {
                    // The environment is kept in a field, so later rebuilds skip creating the
                    // environment again.
                    _monitorWebViewEnvironment = await CreateMonitorWebViewEnvironmentAsync();
                }
                await _webViewMonitor.EnsureCoreWebView2Async(_monitorWebViewEnvironment);
            }
            if (_webViewMonitor.CoreWebView2 != null)
            {
                try
                {
                    // Muted so the capture view never makes sound.
                    _webViewMonitor.CoreWebView2.IsMuted = true;
                }
                catch (Exception ex)
                {
                    // A failed mute is only logged, so setup continues even if muting throws.
                    Logger.Debug("[monitor] could not mute the capture view: " + ex.Message);
                }
            }
            AttachMonitorWebViewDiagnostics();
        }

        /// <summary>
        /// The browser flags keep timers and rendering running while the window is hidden or
        /// covered, and allow media to autoplay without a user gesture.
        /// </summary>
        private static Task<CoreWebView2Environment> CreateMonitorWebViewEnvironmentAsync()
        {
            return WebView2Runtime.CreateEnvironmentAsync(
                "monitor_webview",
                "--disable-background-timer-throttling " +
                "--disable-backgrounding-occluded-windows " +
                "--disable-renderer-backgrounding " +
                "--autoplay-policy=no-user-gesture-required");
        }

        /// <summary>Wires the process-failure and navigation listeners once per
        /// monitor WebView.</summary>
        private void AttachMonitorWebViewDiagnostics()
        {
            // The flag is reset by RecoverMonitorWebViewAsync, so a replacement core gets its own
            // listeners while repeat calls on the same core add none.
            if (_monitorWebViewDiagnosticsAttached || _webViewMonitor.CoreWebView2 == null)
            {
                return;
            }
            _monitorWebViewDiagnosticsAttached = true;
            var coreWebView2 = _webViewMonitor.CoreWebView2;
            try
            {
                // Muting is tried again here, and any failure is ignored.
                coreWebView2.IsMuted = true;
            }
            catch
            {
            }
            coreWebView2.ProcessFailed += (_, e) =>
            {
                // Renderer exits, renderer hangs and browser exits start a rebuild. Any other
                // failure kind is only logged as an error.
                if (IsRecoverableMonitorWebViewFailure(e.ProcessFailedKind))
                {
                    LogMessage(
                        $"[WebView2] Monitor process recovered after: {e.ProcessFailedKind}",
                        ColorSystem);
                    // The event may not fire on the UI thread, so BeginInvoke moves the rebuild
                    // there. The task is started without being awaited.
                    BeginInvoke(() => _ = RecoverMonitorWebViewAsync(e.ProcessFailedKind));
                }
                else
                {
                    LogMessage($"[WebView2] Monitor process failed: {e.ProcessFailedKind}", ColorError);
                }
            };
            coreWebView2.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                {
                    return;
                }
                // An aborted navigation is expected during monitor-page
                // recovery and is not reported as an error.
                if (IsBenignMonitorNavigationFailure(e.WebErrorStatus))
                {
                    LogMessage(
                        $"[WebView2] TikTok navigation interrupted: {e.WebErrorStatus}",
                        ColorSystem);
                }
                else
                {
                    LogMessage(
                        $"[WebView2] TikTok navigation failed: {e.WebErrorStatus}",
                        ColorError);
                }
            };
        }
        /// <summary>
        /// Only ConnectionAborted counts as benign, and it is logged in the system colour rather
        /// than as an error.
        /// </summary>
        private static bool IsBenignMonitorNavigationFailure(CoreWebView2WebErrorStatus status)
        {
            return status == CoreWebView2WebErrorStatus.ConnectionAborted;
        }

        /// <summary>
        /// These are the three failure kinds that RecoverMonitorWebViewAsync is run for.
        /// </summary>
        private static bool IsRecoverableMonitorWebViewFailure(CoreWebView2ProcessFailedKind kind)
        {
            return kind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                   kind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ||
                   kind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
        }

        /// <summary>Rebuilds only the disposable WebView2 object if its browser
        /// process dies, then navigates it back to the live room.</summary>
        private async Task RecoverMonitorWebViewAsync(CoreWebView2ProcessFailedKind kind)
        {
            // The recovery flag stops several ProcessFailed events from starting overlapping
            // rebuilds. A disposed form or a missing panel ends the method early.
            if (_roomCts == null || _monitorWebViewRecoveryInProgress ||
                _pnlMonitorBody == null || IsDisposed)
            {
                return;
            }
            // In server mode the monitor WebView is not rebuilt.
            if (ServerModeEffective)
            {
                return;
            }
            // Like the live check, the rebuild snapshots the run version and token so it can stop
            // if the room changes while it awaits.
            int runVersion = _roomVersion;
            CancellationToken token = _roomCts.Token;
            _monitorWebViewRecoveryInProgress = true;
            try
            {
                // The DevTools frame handler belongs to the old core, so it is removed before that
                // core is disposed.
                DetachWebSocketReceiver();
                // Cleared so AttachMonitorWebViewDiagnostics, called through
                // EnsureMonitorWebViewReadyAsync, wires the new core.
                _monitorWebViewDiagnosticsAttached = false;

                // The new control is added behind the others before the old one is disposed, and
                // the field points at the new control before any await.
                WebView2 replacement = new WebView2
                {
                    Dock = DockStyle.None,
                    Visible = !_monitorRightOnly
                };
                _pnlMonitorBody.Controls.Add(replacement);
                replacement.SendToBack();

                var old = _webViewMonitor;
                _webViewMonitor = replacement;
                try
                {
                    // Dispose errors on the dead control are ignored, so they cannot stop the
                    // rebuild.
                    old.Dispose();
                }
                catch
                {
                }
                // The right-only layout is applied again because the panel now holds a different
                // control.
                ApplyMonitorRightOnlyLayout();

                await EnsureMonitorWebViewReadyAsync();
                if (!IsCurrentRoom(runVersion, token))
                {
                    return;
                }
                // The network receiver is attached before navigation, so frames from the first
                // page load can be captured.
                await AttachMonitorNetworkReceiverAsync(runVersion, token);
                if (!IsCurrentRoom(runVersion, token))
                {
                    return;
                }
                // The monitor handle is preferred as "@handle". The saved "address" config value
                // is only the fallback, and with neither set no navigation happens.
                string address = !string.IsNullOrWhiteSpace(_monitorHandle) ? "@" + _monitorHandle : "";
                if (string.IsNullOrWhiteSpace(address) && LoadConfig().TryGetValue("address", out string? configAddress))
                {
                    address = configAddress.Trim();
                }
                if (!string.IsNullOrWhiteSpace(address))
                {
                    _webViewMonitor.CoreWebView2.Navigate(BuildTikTokLiveUrl(address));
                }
                LogMessage(
                    $"[WebView2] Monitor WebView rebuilt after {kind}.",
                    ColorSystem);
            }
            catch (Exception ex)
            {
                // Errors from an outdated run are dropped silently, and only the current run
                // reports a failure.
                if (!IsCurrentRoom(runVersion, token))
                {
                    return;
                }
                LogMessage("[ERROR] Monitor WebView recovery failed: " + ex.Message, ColorError);
            }
            finally
            {
                // Cleared on every exit path, including the early returns, so a later process
                // failure can rebuild again.
                _monitorWebViewRecoveryInProgress = false;
            }
        }

        /// <summary>
        /// Unhooks the frame handler and clears both fields. Any exception from the unhook is
        /// ignored, so the fields are always nulled.
        /// </summary>
        private void DetachWebSocketReceiver()
        {
            try
            {
                if (_wsFrameReceiver != null && _wsFrameHandler != null)
                {
                    _wsFrameReceiver.DevToolsProtocolEventReceived -= _wsFrameHandler;
                }
            }
            catch
            {
            }
            _wsFrameReceiver = null;
            _wsFrameHandler = null;
        }

        /// <summary>
        /// Stops the run and returns to the Games section of the library. Workspace teardown and
        /// the quiet library refresh both happen only when _preserveWorkspaceOnStop is false.
        /// </summary>
        private async void StopRunAndReturnToLibrary()
        {
            StopCurrentRun(suppressAccountWorkspaceNavigation: true);
            // Back to the library: the workspace goes too, unless its own start/stop keeps it.
            if (!_preserveWorkspaceOnStop && !IsDisposed) DetachGameWorkspace();
            ShowPanel("Library");
            ShowLibrarySection("Games");
            if (!_preserveWorkspaceOnStop)
            {
                await RefreshAccountLibraryAsync(quiet: true);
            }
        }

        /// <summary>
        /// Builds a borderless modal menu. The chosen action is stored and only invoked after
        /// ShowDialog returns, so it runs once the menu has closed.
        /// </summary>
        private void ShowAccountActionsDialog()
        {
            using Form dialog = new Form();
            Theme.EnableDoubleBuffer(dialog);
            dialog.Text = L.T("Account Actions");
            dialog.FormBorderStyle = FormBorderStyle.None;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.BackColor = Color.FromArgb(25, 27, 36);
            dialog.ShowInTaskbar = false;

            dialog.Paint += (_, e) =>
            {
                // The divider at y=52 lines up with the 52-pixel title label docked at the top.
                using (var divider = new Pen(Theme.Divider)) e.Graphics.DrawLine(divider, 0, 52, dialog.ClientSize.Width, 52);
                using (var border = new Pen(Color.FromArgb(52, 56, 75), 1))
                {
                    e.Graphics.DrawRectangle(border, 1, 1, dialog.ClientSize.Width - 2, dialog.ClientSize.Height - 2);
                }
            };

            Label title = new Label
            {
                Text = L.T("Account Actions"),
                Dock = DockStyle.Top,
                Height = 52,
                ForeColor = Color.FromArgb(135, 155, 255),
                Font = new Font(UiTypography.FamilyName, 12, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            dialog.Controls.Add(title);

            // Buttons are stacked from y=68, with each one 44 pixels high and placed 54 pixels
            // below the last.
            Action? selected = null;
            int y = 68;

            // Add places a button at the current y and then moves y down. Each button closes the
            // dialog with OK, and clicking it records its action only when the button is enabled.
            Button Add(string text, Action result, bool danger, bool enabled)
            {
                Button button = new Button
                {
                    Text = text,
                    Bounds = new Rectangle(34, y, 332, 44),
                    BackColor = danger ? Color.FromArgb(94, 55, 64) : Color.FromArgb(34, 38, 52),
                    ForeColor = danger ? Color.FromArgb(255, 220, 225) : Color.FromArgb(229, 232, 245),
                    FlatStyle = FlatStyle.Flat,
                    Font = Theme.BodyFont,
                    Cursor = enabled ? Cursors.Hand : Cursors.Default,
                    DialogResult = DialogResult.OK,
                    Enabled = enabled,
                    TabStop = false
                };
                button.FlatAppearance.BorderSize = 0;
                button.FlatAppearance.BorderColor = danger ? Color.FromArgb(255, 90, 90) : Color.FromArgb(53, 58, 78);
                button.FlatAppearance.MouseOverBackColor = danger ? Color.FromArgb(116, 62, 72) : Color.FromArgb(42, 47, 64);
                button.Click += (_, _) => selected = enabled ? result : null;
                dialog.Controls.Add(button);
                y += 54;
                return button;
            }

            // Example: the first three buttons sit at y=68, 122 and 176, leaving y=230. Adding 10
            // puts Reset Launcher at 240 and leaves y=294.
            Add(L.T("Change Password"), () => _ = ChangePasswordFromLauncherAsync(), false, true);
            Add(L.T("Feedback / Report a Problem"), () => ShowProductFeedback(null, ""), false, true);
            var myFeedbackButton = Add(L.T("My Feedback"), ShowMyFeedback, false, true);
            // The Shown handler gets this form and the My Feedback button through the
            // AccountMenuState object.
            dialog.Shown += new AccountMenuState { form = this, myFeedback = myFeedbackButton }.LoadFeedbackBadge;
            y += 10;
            Add(L.T("Reset Launcher"), ClearAllLocalData, true, true);

            Button close = new Button
            {
                Text = L.T("Close"),
                Bounds = new Rectangle(120, y + 14, 160, 36),
                BackColor = Color.FromArgb(25, 27, 36),
                ForeColor = Color.FromArgb(150, 156, 176),
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 9),
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel,
                TabStop = false
            };
            close.FlatAppearance.BorderSize = 0;
            close.FlatAppearance.MouseOverBackColor = Color.FromArgb(35, 38, 50);
            // Close clears any recorded action, so cancelling never runs one.
            close.Click += (_, _) => selected = null;
            dialog.Controls.Add(close);
            dialog.CancelButton = close;

            // With y=294 the Close button sits at 308, and the client height is 294+14+36+18=362.
            dialog.ClientSize = new Size(400, y + 14 + 36 + 18);
            dialog.Shown += (_, _) => UiTypography.Apply(dialog, initialDpi: DeviceDpi);
            dialog.ShowDialog(this);
            // The action is invoked after the modal loop ends, so dialogs it opens appear over the
            // launcher rather than over the menu.
            selected?.Invoke();
        }

        /// <summary>
        /// Asks for confirmation, then starts LauncherReset and exits the application. If Start
        /// throws, Exit is skipped and the error is shown instead.
        /// </summary>
        private void ClearAllLocalData()
        {
            if (!LauncherDialog.Confirm(
                    this,
                    L.T("Reset this Launcher environment? All local sign-in data, language, settings, gift mappings, imported audio, downloaded games and caches will be removed. The other environment and your online account/subscription will not be changed."),
                    L.T("Reset Launcher") + " (" + LauncherDataPaths.EnvironmentName + ")",
                    "Confirm",
                    "Cancel"))
            {
                return;
            }

            try
            {
                LauncherReset.Start();
                Application.Exit();
            }
            catch (Exception ex)
            {
                LauncherDialog.Show(
                    this,
                    L.T("Reset failed. Close running games and retry.") + "\n" + ex.Message,
                    L.T("Reset Launcher"));
            }
        }

        /// <summary>
        /// Example with the defaults: up to four delete attempts with a 400 ms sleep between them,
        /// so about 1.2 s of waiting in total. If attempts is zero the loop never runs and nothing
        /// is deleted.
        /// </summary>
        private static void DeleteDirectoryWithRetry(string path, int attempts = 4, int delayMs = 400)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            // The exception filter lets every attempt except the last one sleep and retry. The
            // final failure falls through to the catch below.
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    Directory.Delete(path, recursive: true);
                    return;
                }
                catch (Exception) when (i < attempts - 1)
                {
                    // Files still locked: wait and retry instead of failing
                    // outright.
                    Thread.Sleep(delayMs);
                }
                catch
                {
                    // Last attempt: delete whatever is deletable, then
                    // surface the error.
                    foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch
                        {
                        }
                    }
                    // The rethrow keeps the original exception, so callers still see that the
                    // directory was not removed.
                    throw;
                }
            }
        }

        /// <summary>
        /// Unlike DeleteDirectoryWithRetry, this makes a single attempt and lets any exception
        /// reach the caller.
        /// </summary>
        private static void DeleteDirectoryIfExists(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }

        private static void DeleteFileIfExists(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Treats the config as dev when the API host is a loopback name or address. A URL that
        /// does not parse returns true.
        /// </summary>
        private bool IsDevLauncherConfig()
        {
            // Only the active launcher URL decides this.
            if (!System.Uri.TryCreate(_runtimeService.Config.ApiBaseUrl, UriKind.Absolute, out Uri? uri))
            {
                return true;
            }
            string host = uri.Host.Trim().ToLowerInvariant();
            return host == "localhost" || host == "127.0.0.1" || host == "::1";
        }

        /// <summary>
        /// An explicit environment of "staging" or "test" wins. Otherwise one exact API host is
        /// checked, ignoring case and surrounding whitespace.
        /// </summary>
        private bool IsStagingLauncherConfig()
        {
            string configured = (_runtimeService.Config.Environment ?? string.Empty).Trim().ToLowerInvariant();
            if (configured == "staging" || configured == "test")
            {
                return true;
            }

            return System.Uri.TryCreate(_runtimeService.Config.ApiBaseUrl, UriKind.Absolute, out Uri? uri) &&
                   uri.Host.Trim().ToLowerInvariant() == "staging.launcher.example";
        }

        /// <summary>
        /// Example: an environment of "test" returns true. So does a host starting with "test", or
        /// one with ".staging." somewhere inside it. A URL that does not parse returns false.
        /// </summary>
        private bool IsTestLauncherConfig()
        {
            string configured = (_runtimeService.Config.Environment ?? string.Empty).Trim().ToLowerInvariant();
            if (configured == "test")
            {
                return true;
            }

            if (!System.Uri.TryCreate(_runtimeService.Config.ApiBaseUrl, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            string host = uri.Host.Trim().ToLowerInvariant();
            return host.StartsWith("test", StringComparison.OrdinalIgnoreCase)
                || host.Contains(".staging.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the user confirms and the typed text matches the constant
        /// exactly, with case counted. A wrong password shows a message and returns false, and
        /// Cancel returns false without a message.
        /// </summary>
        private bool PromptForStagingSaveDefaultPassword(Form owner)
        {
            using Form dialog = new Form
            {
                Text = L.T("Save As Default"),
                Size = new Size(420, 230),
                MinimumSize = new Size(400, 220),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                ShowIcon = false,
                MinimizeBox = false,
                MaximizeBox = false,
                BackColor = Color.FromArgb(22, 24, 28),
                Padding = new Padding(20)
            };
            Theme.EnableDoubleBuffer(dialog);

            Label title = new Label
            {
                Text = L.T("Confirm Default Mapping"),
                Dock = DockStyle.Top,
                Height = 30,
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 12, FontStyle.Bold)
            };
            Label note = new Label
            {
                Text = L.T("This writes the current staging setup as this game's bundled default."),
                Dock = DockStyle.Top,
                Height = 42,
                ForeColor = Color.FromArgb(176, 188, 214),
                Font = new Font(UiTypography.FamilyName, 8.4f)
            };
            TextBox password = new TextBox
            {
                Dock = DockStyle.Top,
                Height = 32,
                UseSystemPasswordChar = true,
                BackColor = Color.FromArgb(31, 34, 44),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.BodyFont
            };
            // With RightToLeft flow, Confirm is added first and ends up on the right, with Cancel
            // to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 54,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 10, 0, 0)
            };
            Button cancel = new Button
            {
                Text = L.T("Cancel"),
                Size = new Size(110, 34),
                BackColor = Color.FromArgb(52, 56, 75),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SidebarFont,
                DialogResult = DialogResult.Cancel
            };
            cancel.FlatAppearance.BorderSize = 0;
            Button confirm = new Button
            {
                Text = L.T("Confirm"),
                Size = new Size(110, 34),
                BackColor = Color.FromArgb(30, 166, 225),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = Theme.SidebarFont,
                DialogResult = DialogResult.OK
            };
            confirm.FlatAppearance.BorderSize = 0;
            buttons.Controls.Add(confirm);
            buttons.Controls.Add(cancel);

            // The last control added docks first, so adding them in reverse order stacks title,
            // note and password from the top down, with the buttons docked at the bottom.
            dialog.Controls.Add(password);
            dialog.Controls.Add(note);
            dialog.Controls.Add(title);
            dialog.Controls.Add(buttons);
            dialog.AcceptButton = confirm;
            dialog.CancelButton = cancel;
            // Focus is set once the dialog is shown, so the user can type straight away and Enter
            // triggers the accept button.
            dialog.Shown += (_, _) =>
            {
                password.Focus();
            };

            if (dialog.ShowDialog(owner) != DialogResult.OK)
            {
                return false;
            }
            if (string.Equals(password.Text, StagingSaveAsDefaultPassword, StringComparison.Ordinal))
            {
                return true;
            }
            LauncherDialog.Show(owner, L.T("Password is not correct."), L.T("Save As Default"));
            return false;
        }

        /// <summary>
        /// Inline codes are shown for the dev config and for the single staging host that
        /// IsStagingLauncherConfig also checks.
        /// </summary>
        private bool ShowsInlineVerificationCodes()
        {
            if (IsDevLauncherConfig())
            {
                return true;
            }
            return System.Uri.TryCreate(_runtimeService.Config.ApiBaseUrl, UriKind.Absolute, out Uri? uri) &&
                   uri.Host.Trim().ToLowerInvariant() == "staging.launcher.example";
        }

        /// <summary>
        /// Builds the hidden account page and copies its labels and checkboxes into form fields, so
        /// other methods can fill them without holding a reference to the page.
        /// </summary>
        private Panel CreateAccountView()
        {
            AccountPage page = new AccountPage { Visible = false };
            _lblAccountPanelEmail = page.Email;
            _lblAccountPanelUser = page.User;
            _lblAccountPanelSession = page.Session;
            _lblAccountBilling = page.Billing;
            _lblAccountPanelMembership = page.Membership;
            _lblAccountPanelAccess = page.Access;
            _lblAccountLastPayment = page.Payment;
            _chkAccountNewGameEmails = page.NewGames;
            _chkAccountProductUpdateEmails = page.ProductUpdates;
            // The page's actions control opens the modal account menu defined above.
            page.Actions.Click += (_, _) => ShowAccountActionsDialog();
            _btnAccountCancelSubscription = CreateLibraryActionButton(L.T("Cancel Renewal"), Color.FromArgb(94, 54, 64), Color.White);
            _btnAccountCancelSubscription.Visible = false;
            // WinForms also raises CheckedChanged when Checked is set from code, so filling the
            // checkboxes from server data also runs a save.
            _chkAccountNewGameEmails.CheckedChanged += async (_, _) => await SaveNotificationPreferencesFromLauncherAsync();
            _chkAccountProductUpdateEmails.CheckedChanged += async (_, _) => await SaveNotificationPreferencesFromLauncherAsync();
            return page;
        }

        /// <summary>Library "Subscription" subsection for the selected catalog game.</summary>
        private void ShowGamePurchase()
        {
            // With no game selected, _purchaseGameId is null and the membership view gets a null
            // game title.
            _purchaseGameId = _selectedGame != null ? GetLibraryGameId(_selectedGame) : null;
            _membershipView?.SetGameContext(_selectedGame == null ? null : DisplayGameTitle(_selectedGame));
            Logger.Info("[Purchase] launcher_purchase_viewed",
                new { source = "game" });
            ShowLibrarySection("Subscription");
        }

        // Polls the server until the backend shows a real membership change,
        // so a purchase the player completed is reflected WITHOUT a manual
        // "Check again" - and without re-paying on the suspicion it failed.

        private void StartMembershipWatch(bool lifetime)
        {
            // The start time and session token together mark an active watch, and
            // StopMembershipWatch clears both.
            _membershipWatchStarted = DateTimeOffset.UtcNow;
            // Bind the watch to the login it started under.
            _membershipWatchSession = _accountService.LoadSession(_runtimeService.GetHwid())?.SessionToken;
            // _membershipWatchLifetime is kept for the poll handler and is not cleared when the
            // watch stops.
            _membershipWatchLifetime = lifetime;
            // 5000 ms means one poll every 5 seconds for as long as the watch runs.
            _membershipPollTimer.Interval = 5000;
            _membershipPollTimer.Start();
            _membershipView?.SetRefreshStatus(L.T("Checking payment confirmation. You do not need to pay again."), false);
        }

        private void StopMembershipWatch()
        {
            // Stopping the timer first means no further poll starts after the watch state is
            // cleared.
            _membershipPollTimer.Stop();
            _membershipWatchStarted = null;
            _membershipWatchSession = null;
        }
    }
}

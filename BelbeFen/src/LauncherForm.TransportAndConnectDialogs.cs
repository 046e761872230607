/*
 * Connects the launcher to a TikTok Live stream and builds four dialogs: TikTok connect, Roblox
 * connect, gift simulation and subscription-cancel feedback. ApplyTransportCoreAsync tries a relay
 * connection first and, when that fails, calls ApplySocketTransportCoreAsync to open a Webcast
 * socket to a numeric room. Each successful path increments the shared _transportAttemptVersion
 * and only then stores its monitor in _transport, and ResetTransport increments that counter too.
 * Monitor callbacks are posted to the UI thread with BeginInvoke and are dropped unless their
 * attempt version, the room check and the run version still match. Each dialog keeps its state in
 * captured locals: the Roblox dialog's generation counter, for example, discards async results
 * that arrive after a retry or after the dialog closes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        #region TTS event reward options
        /// <summary>
        /// Sets Checked from LoadConfigFlag(key, true) before the handler is attached, so this
        /// first assignment does not save a value or reapply the TTS selection.
        /// </summary>
        private void BindTtsEventOption(CheckBox check, string key)
        {
            check.Checked = LoadConfigFlag(key, true);
            check.CheckedChanged += (a, b) =>
            {
                // The flag is saved first and ApplyTtsEventSelection runs second, on every toggle
                // of the box.
                SaveConfigFlag(key, check.Checked);
                _ttsQueue.ApplyTtsEventSelection();
            };
        }
        #endregion
        #region Dynamic TikTok Live transport
        /// <summary>
        /// Builds a relay monitor whose credential callback asks the account service for a relay
        /// token. If ConnectAsync fails or the token is cancelled, control passes to the Webcast
        /// socket path with the same runVersion and token. The monitor is installed in _transport
        /// only when its connect succeeds and the room is still current.
        /// </summary>
        private async Task ApplyTransportCoreAsync(LaunchConfig cfg, int runVersion, CancellationToken cancellationToken)
        {
            var monitor = new TikTokRelayMonitor(
                cfg.TikTokUniqueId,
                async (uniqueId, ct) =>
                {
                    // The service returns a pair of (data, error). A null data object or an empty
                    // token makes the callback return null instead of credentials, and the error
                    // text, or "unavailable", is only logged.
                    var f = await _accountService.GetTikTokRelayTokenAsync(uniqueId, _runtimeService.GetHwid(), ct);
                    var data = f.Item1; var error = f.Item2;
                    if (data == null || string.IsNullOrEmpty(data.Token))
                    {
                        Logger.Debug("[Live] No live session (" + (error ?? "unavailable") + "); trying another connection.");
                        return null;
                    }
                    return new TikTokRelayMonitor.RelayCredentials(
                        data.Token, data.WsBase, data.UniqueId);
                },
                (eventType, detail) => TrackLauncherFunnel(eventType, detail));
            // The shared attempt counter is bumped only once this monitor is installed, which
            // marks every callback captured by an earlier monitor as stale. ResetTransport and the
            // socket path bump it as well, so only the installed transport's events are processed.
            int attemptVersion = -1;
            // This handler can run off the UI thread. It takes its checks at arrival time, then
            // repeats them inside the posted action, because the room, the transport or the run
            // can change before the UI thread runs it.
            monitor.OnEvent = ev =>
            {
                // Scope check happens inside the marshaled to-do
                // so cancelled/freed monitors can't leak work past disconnect.
                var receivedGame = _workspaceGameReady ? _runVersion : -1;
                // Skipping BeginInvoke without a window handle avoids posting to a form that has
                // no message loop to run the action.
                if (!IsCurrentRoom(runVersion, cancellationToken) || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // attemptVersion stays -1 until this monitor is installed. Events
                        // delivered while ConnectAsync is still running therefore fail this check,
                        // as do all events once a later attempt or ResetTransport increments the
                        // counter.
                        if (!IsCurrentRoom(runVersion, cancellationToken)
                            || attemptVersion != _transportAttemptVersion)
                            return;
                        if (monitor == null || !monitor.IsConnected)
                            return;
                        // The last-frame time is recorded before the run-version check, so frames
                        // still count as activity even when their content is dropped because the
                        // game is not ready.
                        _lastWsFrameAt = DateTime.UtcNow;
                        if (receivedGame != _runVersion)
                            return;
                        ProcessRelayEvent(ev);
                    }));
                }
                catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated)
                {
                }
            };
            Logger.Debug("Connecting relay for " + cfg.TikTokUniqueId + "...");
            TrackLauncherFunnel("relay_connecting");
            // Cancellation also leads into the socket path, which checks the room itself and
            // returns early for a stale run.
            if (!await monitor.ConnectAsync(cancellationToken) || cancellationToken.IsCancellationRequested)
            {
                Logger.Debug("[Live] Near relay unavailable; following the Live via the Webcast connection.");
                await ApplySocketTransportCoreAsync(cfg, runVersion, cancellationToken);
                return;
            }
            if (!IsCurrentRoom(runVersion, cancellationToken)) return;
            attemptVersion = Interlocked.Increment(ref _transportAttemptVersion);
            _transport = monitor;
            Logger.Debug("Link established: " + cfg.TikTokUniqueId);
            TrackLauncherFunnel("relay_connected");
        }
        /// <summary>
        /// Fallback transport that needs a positive numeric room id. Every early return leaves the
        /// current _transport and the counter as they are.
        /// </summary>
        private async Task ApplySocketTransportCoreAsync(LaunchConfig cfg, int runVersion, CancellationToken cancellationToken)
        {
            // A null RoomId becomes an empty string, so a missing room takes the same "still
            // resolving" path as a blank one.
            var room = (cfg.RoomId ?? "").Trim();
            if (room.Length == 0)
            {
                Logger.Debug("Room is still resolving; transport retained for retry.");
                return;
            }
            var handle = cfg.TikTokUniqueId;
            // The counter is bumped only after a successful connect, so a retained transport keeps
            // delivering when this attempt returns without connecting.
            int attemptVersion = -1;
            long roomId;
            // "12345" gives room 12345. "0", "-7" and "abc" all fail here and keep the existing
            // transport.
            if (!long.TryParse(room, out roomId) || roomId <= 0)
            {
                Logger.Debug("Room reference is not yet usable; transport retained.");
                return;
            }
            // The sign callback captures the handle from cfg and takes the room id from the
            // monitor. Relay events it reports are forwarded to TrackLauncherFunnel.
            var monitor = new TikTokSocketMonitor(
                (roomId0, ct) => _signRoom(handle, roomId0, ct),
                (eventType, detail) => TrackLauncherFunnel(eventType, detail));
            // Same gating as the relay handler, but raw frames are passed to ProcessWebcastFrame
            // instead of ProcessRelayEvent.
            monitor.OnRawFrame = frame =>
            {
                var receivedGame = _workspaceGameReady ? _runVersion : -1;
                if (!IsCurrentRoom(runVersion, cancellationToken) || !IsHandleCreated) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsCurrentRoom(runVersion, cancellationToken)
                            || attemptVersion != _transportAttemptVersion)
                            return;
                        if (monitor == null || !monitor.IsConnected)
                            return;
                        _lastWsFrameAt = DateTime.UtcNow;
                        if (receivedGame != _runVersion)
                            return;
                        ProcessWebcastFrame(frame);
                    }));
                }
                catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated)
                {
                }
            };
            Logger.Debug("Connecting Webcast socket to room " + roomId + " for " + cfg.TikTokUniqueId + "...");
            TrackLauncherFunnel("ws_connecting");
            if (!await monitor.ConnectAsync(roomId, cancellationToken) || cancellationToken.IsCancellationRequested)
            {
                if (!IsCurrentRoom(runVersion, cancellationToken)) return;
                // Discard a socket that failed to connect or never produced a
                // Webcast frame, and retain the previous transport. A broken
                // new source must not replace a live source with no source.
                Logger.Debug("Webcast connection failed; previous source retained.");
                return;
            }
            if (!IsCurrentRoom(runVersion, cancellationToken)) return;
            // The counter is incremented only here, after a successful connect and room check, so
            // a failed socket attempt never invalidates the relay or socket already delivering.
            attemptVersion = Interlocked.Increment(ref _transportAttemptVersion);
            _transport = monitor;
            Logger.Debug("Webcast connection established: " + cfg.TikTokUniqueId);
            TrackLauncherFunnel("ws_connected");
        }
        /// <summary>
        /// Disposes and clears the installed monitor and resets the last-frame time to
        /// DateTime.MinValue. It then increments the attempt counter, so actions already queued by
        /// any monitor fail their attemptVersion check when they run. The reason is logged only
        /// when it is non-empty.
        /// </summary>
        private void ResetTransport(string reason)
        {
            _transport?.Dispose();
            _transport = null;
            _lastWsFrameAt = DateTime.MinValue;
            int invalid = Interlocked.Increment(ref _transportAttemptVersion);
            if (!string.IsNullOrEmpty(reason))
                Logger.Debug("Live source disconnected: " + reason);
        }
        #endregion
        #region Dynamic room assignment
        #endregion
        #region TikTok Live connection dialog
        /// <summary>
        /// Shows a modeless connect dialog that starts in a "Connecting" state and returns a
        /// callback for later use. Calling the callback with true swaps in the ready panel with the
        /// scan hint and guide link. Calling it with false turns the waiting panel into an error
        /// message. Either way the "Back to Games" button appears as the accept button.
        /// </summary>
        private Action<bool> ShowTikTokConnectDialog(LaunchConfig cfg)
        {
            // The guide URL is built once, when the dialog is created, and is opened from the
            // link-click handler below.
            var connectGuideUrl = WorkspaceApiUrl(api, WebAppPath("/faq?topic=connecting"));
            // Borderless and positioned manually. The border is drawn by the Paint handler and the
            // position is set relative to the launcher.
            var dlg = new Form
            {
                Text = L.T("TikTok Live"),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(560, 262),
                BackColor = Theme.DialogSurface,
                Font = new Font(Theme.DefaultFontFamily, 10f),
                KeyPreview = true,
                Tag = cfg
            };
            ApplyDarkWindowChrome(dlg);
            var waitingHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.DialogSurface
            };
            var waitingTitle = new Label
            {
                AutoSize = false,
                Bounds = new Rectangle(24, 80, dlg.ClientSize.Width - 48, 30),
                Text = L.T("Connecting"),
                ForeColor = Theme.ThemeText,
                BackColor = Color.Transparent,
                Font = new Font(Theme.DefaultFontFamily, 15f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var waitingHint = new Label
            {
                AutoSize = false,
                Bounds = new Rectangle(36, 122, dlg.ClientSize.Width - 72, 70),
                Text = L.T("This may take up to a few seconds. The window will update when your server is ready."),
                ForeColor = Theme.ThemeMuted,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            waitingHost.Controls.Add(waitingTitle);
            waitingHost.Controls.Add(waitingHint);
            // Both panels fill the client area and start with only the waiting panel visible. The
            // callback hides one and shows the other instead of rebuilding controls.
            var readyHost = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.DialogSurface,
                Visible = false
            };
            MakeWhiteCtaHost(readyHost);
            var ready = new Label
            {
                AutoSize = false,
                Bounds = new Rectangle(42, 36, dlg.ClientSize.Width - 84, 35),
                Text = L.T("Your server is ready"),
                ForeColor = Theme.ThemeText,
                BackColor = Color.Transparent,
                Font = new Font(Theme.DefaultFontFamily, 15f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var code = new TextBox
            {
                Text = cfg.ConnectScanHint,
                ReadOnly = true,
                Bounds = new Rectangle(42, 80, dlg.ClientSize.Width - 84, 34),
                Font = new Font(Theme.DefaultFontFamily, 18f, FontStyle.Bold),
                ForeColor = Theme.ThemeText,
                BackColor = Color.White,
                BorderStyle = BorderStyle.None,
                TextAlign = HorizontalAlignment.Center
            };
            // Clearing the selection keeps the read-only hint from showing up highlighted when the
            // text box is displayed.
            code.SelectionStart = 0;
            code.SelectionLength = 0;
            var link = new LinkLabel
            {
                AutoSize = false,
                Bounds = new Rectangle(42, 122, dlg.ClientSize.Width - 84, 28),
                Text = L.T("TikTok → Go Live → ··· → LIVE Studio"),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.Transparent
            };
            var copy = MakeThemeButton("", false);
            copy.Size = new Size(130, 42);
            // The button copies ConnectCopyValue, which can differ from the ConnectScanHint shown
            // in the text box. A clipboard failure is shown in a message box owned by the dialog.
            copy.Click += (a, b) =>
            {
                try
                {
                    Clipboard.SetText(cfg.ConnectCopyValue);
                    copy.Text = L.T("Copied");
                }
                catch (Exception ex)
                {
                    LauncherDialog.Show(dlg, ex.Message, L.T("Copy Failed"));
                }
            };
            var buttonBar = new Panel
            {
                Height = 72,
                Dock = DockStyle.Bottom,
                BackColor = Theme.DialogSurface
            };
            var ok = MakeThemeButton(L.T("Back to Games"), true);
            // Hidden and disabled until the callback runs, so the dialog can only be left through
            // Cancel while it is still waiting.
            ok.Enabled = false;
            ok.Visible = false;
            ok.Size = new Size(132, 46);
            ok.Click += (a, b) => dlg.Close();
            // Re-centers the button on every layout pass. In a 560-pixel-wide bar with the
            // 132-pixel button, x = (560 - 132) / 2 = 214.
            buttonBar.Layout += (a, b) =>
            {
                ok.Location = new Point(
                    (buttonBar.Width - ok.Width) / 2,
                    14);
            };
            readyHost.Controls.Add(ready);
            readyHost.Controls.Add(code);
            readyHost.Controls.Add(link);
            link.LinkClicked += (a, b) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(connectGuideUrl) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    LauncherDialog.Show(dlg, ex.Message, L.T("Could not open guide"));
                }
            };
            var cancel = MakeThemeButton(L.T("Cancel"), false);
            cancel.Location = new Point(20, 14);
            cancel.Size = new Size(118, 42);
            cancel.Click += (a, b) => dlg.Close();
            buttonBar.Controls.Add(cancel);
            // Right-aligned inside the bar: 560 - 130 - 20 = 410.
            copy.Location = new Point(dlg.ClientSize.Width - copy.Width - 20, 14);
            buttonBar.Controls.Add(copy);
            buttonBar.Controls.Add(ok);
            dlg.Paint += (a, e) =>
            {
                using (var p = new Pen(Theme.DialogBorder, 2f)) e.Graphics.DrawRectangle(p, 1, 1, dlg.Width - 2, dlg.Height - 2);
            };
            dlg.Controls.Add(waitingHost);
            dlg.Controls.Add(readyHost);
            dlg.Controls.Add(buttonBar);
            // Centers the dialog over the launcher. Math.Max(0, ...) keeps the offset from going
            // negative, so a dialog larger than the launcher lines up with its left or top edge.
            // The Shown handler repeats this calculation with the sizes at the time the dialog is
            // shown.
            dlg.Location = new Point(Left + Math.Max(0, (Width - dlg.Width) / 2), Top + Math.Max(0, (Height - dlg.Height) / 2));
            dlg.Shown += (a, b) =>
            {
                dlg.Location = new Point(Left + Math.Max(0, (Width - dlg.Width) / 2), Top + Math.Max(0, (Height - dlg.Height) / 2));
            };
            // The dialog disposes itself on close, which is why the returned callback checks
            // IsDisposed before touching any control.
            dlg.FormClosed += (a, b) => dlg.Dispose();
            // Returns at once if either form is already disposed. The callback can be called from
            // any thread: off the UI thread it posts the update through dlg.BeginInvoke, otherwise
            // it applies the update directly.
            Action<bool> redrawReady = ready =>
            {
                if (dlg.IsDisposed || this.IsDisposed) return;
                Action apply = () =>
                {
                    // Checked again inside the posted action because the dialog may have closed
                    // between posting and running.
                    if (dlg.IsDisposed) return;
                    if (!ready)
                    {
                        waitingTitle.Text = L.T("Server is not ready");
                        waitingTitle.ForeColor = LauncherForm.ColorError;
                        waitingHint.Text = L.T("The server did not open its connection port. Return to Games, stop it and retry. If it continues, send a diagnostic report.");
                        ok.Enabled = true;
                        ok.Visible = true;
                        dlg.AcceptButton = ok;
                        return;
                    }
                    waitingHost.Visible = false;
                    readyHost.Visible = true;
                    ok.Enabled = true;
                    ok.Visible = true;
                    dlg.AcceptButton = ok;
                    ok.Focus();
                };
                if (dlg.InvokeRequired)
                {
                    dlg.BeginInvoke(apply);
                    return;
                }
                apply();
            };
            dlg.Show(this);
            return redrawReady;
        }
        #endregion
        #region Roblox connection dialog
        /// <summary>
        /// Shows a modal dialog that launches Roblox and polls the connection status every 3000 ms.
        /// It returns true only when a poll reports Connected. The handlers share captured flags:
        /// generation, incremented on retry and on close, makes results from older awaits stale,
        /// and checking and retrying keep polls and retries from overlapping.
        /// </summary>
        private bool ShowRobloxConnectDialog(int gameId, LauncherRobloxSessionData session, bool localStudioMode)
        {
            int runVersion = _runVersion;
            bool closed = false;
            bool launchFailed = false;
            bool retrying = false;
            bool checking = false;
            bool startMonitor = false;
            int generation = 0;
            using (var dlg = new Form
            {
                Text = L.T("Roblox"),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(480, 228),
                BackColor = Theme.DialogSurface,
                Font = new Font(Theme.DefaultFontFamily, 10f)
            })
            using (var timer = new System.Windows.Forms.Timer { Interval = 3000 })
            {
                ApplyDarkWindowChrome(dlg);
                // Also false once the launcher's _runVersion moves on, which makes the next timer
                // tick close the dialog.
                bool IsActive() => !closed && !dlg.IsDisposed && runVersion == _runVersion;
                var title = new Label
                {
                    AutoSize = false,
                    Bounds = new Rectangle(24, 20, dlg.ClientSize.Width - 48, 30),
                    Text = L.T("Connect to Roblox"),
                    ForeColor = Theme.ThemeText,
                    BackColor = Color.Transparent,
                    Font = new Font(Theme.DefaultFontFamily, 15f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                var status = new Label
                {
                    AutoSize = false,
                    Bounds = new Rectangle(24, 60, dlg.ClientSize.Width - 48, 48),
                    Text = L.T("Waiting for the game to confirm your connection..."),
                    ForeColor = Theme.ThemeMuted,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                var retry = MakeThemeButton(L.T("Reconnect"), true);
                retry.Size = new Size(150, 42);
                // Buttons sit on each side of the center line: retry at 240 - 150 - 8 = 82 and
                // cancel at 240 + 8 = 248 in the 480-pixel client area.
                retry.Location = new Point(dlg.ClientSize.Width / 2 - retry.Width - 8, 118);
                var cancel = MakeThemeButton(L.T("Cancel"), false);
                cancel.Size = new Size(150, 42);
                cancel.Location = new Point(dlg.ClientSize.Width / 2 + 8, 118);
                cancel.DialogResult = DialogResult.Cancel;
                dlg.CancelButton = cancel;
                var manual = new LinkLabel
                {
                    AutoSize = false,
                    Bounds = new Rectangle(24, 172, dlg.ClientSize.Width - 48, 24),
                    Text = L.T("Manual connection (backup)"),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent
                };
                // Starts at y = 204, partly below the 228-pixel client area. ToggleBackup changes
                // the dialog height to show or hide it.
                var backup = new Panel
                {
                    Bounds = new Rectangle(24, 204, dlg.ClientSize.Width - 48, 120),
                    BackColor = Color.Transparent,
                    Visible = false
                };
                var code = new TextBox
                {
                    Text = session.Code,
                    ReadOnly = true,
                    Bounds = new Rectangle(0, 0, backup.Width - 152, 34),
                    Font = new Font(Theme.DefaultFontFamily, 14f, FontStyle.Bold),
                    TextAlign = HorizontalAlignment.Center
                };
                var copy = MakeThemeButton(L.T("Copy code"), false);
                copy.Bounds = new Rectangle(backup.Width - 140, 0, 140, 36);
                var openGame = new LinkLabel
                {
                    AutoSize = false,
                    Bounds = new Rectangle(0, 46, backup.Width, 24),
                    Text = L.T("Open the game page"),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent
                };
                var download = MakeThemeButton(L.T("Download Roblox"), false);
                download.Bounds = new Rectangle((backup.Width - 180) / 2, 78, 180, 36);
                backup.Controls.Add(code);
                backup.Controls.Add(copy);
                backup.Controls.Add(openGame);
                backup.Controls.Add(download);
                dlg.Controls.Add(title);
                dlg.Controls.Add(status);
                dlg.Controls.Add(retry);
                dlg.Controls.Add(cancel);
                dlg.Controls.Add(manual);
                dlg.Controls.Add(backup);
                download.Click += (a, b) => OpenExternalUrl("https://www.roblox.com/download/");
                copy.Click += (a, b) =>
                {
                    try
                    {
                        Clipboard.SetText(session.Code);
                        copy.Text = L.T("Copied");
                    }
                    catch
                    {
                        status.Text = L.T("Could not copy. Select the code and copy it manually.");
                    }
                };
                openGame.LinkClicked += (a, b) =>
                {
                    Uri uri;
                    // Only an absolute https URL from the session is opened. Any other value makes
                    // the click do nothing.
                    if (Uri.TryCreate(session.RobloxUrl, UriKind.Absolute, out uri) && uri.Scheme == "https")
                        OpenExternalUrl(uri.ToString());
                };
                // Visible gives a height of 204 + 120 + 22 = 346. Hidden gives 204 + 24 = 228,
                // which matches the initial client height.
                void ToggleBackup()
                {
                    backup.Visible = !backup.Visible;
                    manual.Text = backup.Visible ? L.T("Hide manual connection") : L.T("Manual connection (backup)");
                    dlg.ClientSize = new Size(dlg.ClientSize.Width, backup.Visible ? backup.Bottom + 22 : backup.Top + 24);
                }
                manual.LinkClicked += (a, b) => ToggleBackup();
                // Clears launchFailed on every attempt and does nothing more in local Studio mode.
                // Otherwise it requires a registered roblox protocol command, non-empty LaunchData
                // and a positive place id before starting the roblox URI. Each failure sets
                // launchFailed and writes its own instructions, which the timer then leaves in
                // place.
                void LaunchRoblox()
                {
                    launchFailed = false;
                    if (localStudioMode) return;
                    try
                    {
                        using (var key = Registry.ClassesRoot.OpenSubKey("roblox\\shell\\open\\command"))
                        {
                            var command = key?.GetValue(null) as string;
                            if (string.IsNullOrWhiteSpace(command))
                            {
                                launchFailed = true;
                                status.Text = L.T("Roblox Player was not detected. Install Roblox, then click Reconnect.");
                                return;
                            }
                            long placeId;
                            if (string.IsNullOrEmpty(session.LaunchData) || !long.TryParse(session.RobloxPlaceId, out placeId) || placeId <= 0)
                            {
                                launchFailed = true;
                                status.Text = L.T("Automatic launch is unavailable. Use Manual connection below.");
                                return;
                            }
                            Process.Start(new ProcessStartInfo("roblox://placeId=" + placeId.ToString(CultureInfo.InvariantCulture) + "&launchData=" + Uri.EscapeDataString(session.LaunchData)) { UseShellExecute = true });
                            status.Text = L.T("Roblox is opening. Waiting for the game to confirm your connection...");
                        }
                    }
                    catch
                    {
                        launchFailed = true;
                        status.Text = L.T("Could not open Roblox. Install or sign in to Roblox, then click Reconnect.");
                    }
                }
                // Requests a fresh session. The result is dropped if the dialog closed or a newer
                // generation started during the await. On success the new session replaces both
                // the local session and _activeRobloxSession, so later ticks poll the new code,
                // and Roblox is launched again.
                retry.Click += async (a, b) =>
                {
                    if (retrying || !IsActive()) return;
                    retrying = true;
                    retry.Enabled = false;
                    // Incrementing generation here also discards any status poll that is still
                    // awaiting for the old session.
                    int attempt = ++generation;
                    status.Text = L.T("Preparing a new connection...");
                    try
                    {
                        var result = await _accountService.CreateRobloxSessionAsync(gameId, _runtimeService.GetHwid());
                        var created = result.Item1;
                        var error = result.Item2;
                        if (!IsActive() || attempt != generation) return;
                        if (created == null)
                        {
                            status.Text = error ?? L.T("Could not prepare a connection. Please try again.");
                            return;
                        }
                        session = created;
                        _activeRobloxSession = created;
                        code.Text = created.Code;
                        copy.Text = L.T("Copy code");
                        status.Text = L.T("Waiting for the game to confirm your connection...");
                        LaunchRoblox();
                    }
                    catch
                    {
                        if (IsActive())
                            status.Text = L.T("Could not prepare a connection. Please try again.");
                    }
                    finally
                    {
                        // Runs on every exit path, so the button is enabled again after an error.
                        // It stays disabled only once the dialog is no longer active.
                        retrying = false;
                        if (IsActive()) retry.Enabled = true;
                    }
                };
                // Closes the dialog as soon as it becomes inactive. A tick is skipped while a poll
                // or a retry is still in progress. The generation and session code are read before
                // the await so that a reply for a replaced session is ignored.
                timer.Tick += async (a, b) =>
                {
                    if (!IsActive())
                    {
                        timer.Stop();
                        if (!closed && !dlg.IsDisposed) dlg.Close();
                        return;
                    }
                    if (checking || retrying) return;
                    checking = true;
                    int attempt = generation;
                    string sessionCode = session.Code;
                    try
                    {
                        var connection = (await _accountService.GetRobloxConnectionStatusAsync(sessionCode, _runtimeService.GetHwid())).Item1;
                        if (!IsActive() || attempt != generation || retrying) return;
                        // startMonitor is set before Close, and it is the value the method returns
                        // after ShowDialog ends.
                        if (connection?.Connected == true)
                        {
                            startMonitor = true;
                            timer.Stop();
                            dlg.DialogResult = DialogResult.OK;
                            dlg.Close();
                            return;
                        }
                        // An expired or closed session only updates the message. Polling continues
                        // until the user clicks Reconnect or Cancel.
                        if (connection?.Status == "expired" || connection?.Status == "closed")
                        {
                            status.Text = L.T("This connection is no longer active. Click Reconnect to try again.");
                            return;
                        }
                        // Skipped after a launch failure so the install or manual-connection
                        // instructions are not overwritten.
                        if (!launchFailed)
                            status.Text = connection == null ? L.T("Unable to verify connection. Retrying...") : L.T("Waiting for Roblox. If you just signed in, click Reconnect.");
                    }
                    catch
                    {
                        if (IsActive() && attempt == generation && !launchFailed)
                            status.Text = L.T("Unable to verify connection. Retrying...");
                    }
                    finally
                    {
                        checking = false;
                    }
                };
                // Incrementing generation on close makes any retry or poll that is still awaiting
                // fail its generation check, instead of writing to disposed controls.
                dlg.FormClosed += (a, b) =>
                {
                    closed = true;
                    generation++;
                    timer.Stop();
                };
                // In local Studio mode no launch happens, so the manual code panel is opened at
                // once. The timer starts before the first launch attempt.
                dlg.Shown += (a, b) =>
                {
                    if (localStudioMode) ToggleBackup();
                    timer.Start();
                    LaunchRoblox();
                };
                dlg.ShowDialog(this);
            }
            // Read after the using blocks have disposed the dialog and timer. It stays false on
            // Cancel, on close and when the run changes.
            return startMonitor;
        }
        #endregion
        #region Simulate dialog
        /// <summary>
        /// Reuses an existing simulate dialog when there is one. Otherwise it builds buttons from
        /// the gift preset's gift rules: a rule is used only if its effect id is known and it has a
        /// non-blank gift_name. Buttons are split into a positive row and a negative row by effect
        /// polarity, and each click simulates that gift with its coin value.
        /// </summary>
        private void OpenSimulateDialog()
        {
            if (_simDlg != null && _simDlg.IsHandleCreated && !_simDlg.IsDisposed)
            {
                _simDlg.Visible = true;
                _simDlg.BringToFront();
                return;
            }
            // Case-insensitive lookup that skips nameless gifts and gifts with zero or negative
            // coin values. For duplicate names, the last one wins.
            var simCoinsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var gift in _gifts)
            {
                string name = gift.Name ?? "";
                int coins = gift.CoinValue;
                if (name.Length == 0 || coins <= 0) continue;
                simCoinsByName[name] = coins;
            }
            var efMap = new Dictionary<string, GiftEffectDef>(StringComparer.OrdinalIgnoreCase);
            // Keyed by each entry's own effect Id, so a later entry with the same Id replaces an
            // earlier one.
            foreach (var e in _giftEffects)
                efMap[e.Value.Id] = e.Value;
            var sorter = new GiftPresetOrderingComparer { giftCoinsByName = simCoinsByName, effectById = efMap };
            var positiveCaps = new List<(string, GiftEffectDef)>();
            var negativeCaps = new List<(string, GiftEffectDef)>();
            foreach (var rule in sorter.Sort(_giftPreset.Rules))
            {
                if (!string.Equals(rule.EventType, "gift", StringComparison.OrdinalIgnoreCase)) continue;
                GiftEffectDef effect;
                if (rule.EffectId == null || !efMap.TryGetValue(rule.EffectId, out effect)) continue;
                string giftName = GetPresetConfigValue(rule.EventConfig, "gift_name");
                if (string.IsNullOrWhiteSpace(giftName)) continue;
                // Only a polarity equal to "negative" (ignoring case) goes to the lower row. Every
                // other value, including an empty one, is treated as positive.
                if (string.Equals(EffectivePresetEffectPolarity(rule, effect), "negative", StringComparison.OrdinalIgnoreCase))
                    negativeCaps.Add((giftName, effect));
                else
                    positiveCaps.Add((giftName, effect));
            }
            var dlg = new Form
            {
                Text = L.T("Workspace test"),
                StartPosition = FormStartPosition.Manual,
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(780, 226),
                BackColor = Theme.DialogSurface,
                Font = SystemFonts.MessageBoxFont,
            };
            ApplyDarkWindowChrome(dlg);
            // A gift missing from the coin map shows "0". The click handlers parse this text back,
            // so such a gift is simulated with 0 coins.
            string CoinText(string giftName)
            {
                int coins;
                return simCoinsByName.TryGetValue(giftName, out coins) ? coins.ToString(CultureInfo.InvariantCulture) : "0";
            }
            // Clearing _simDlg on close means the next open builds a new dialog from the current
            // preset and gift lists.
            dlg.FormClosed += (a, e) =>
            {
                _simDlg = null;
                dlg.Dispose();
            };
            dlg.Paint += (a, e) =>
            {
                using (var p = new Pen(Theme.DialogBorder, 2f)) e.Graphics.DrawRectangle(p, 1, 1, dlg.Width - 2, dlg.Height - 2);
            };
            // Stored before the dialog is shown, so a second call during setup sees a form whose
            // handle is not yet created and builds another one instead of reusing this one.
            _simDlg = dlg;
            var positiveRow = new FlowLayoutPanel
            {
                Bounds = new Rectangle(18, 18, 744, 70),
                BackColor = Color.Transparent,
                WrapContents = true,
                AutoScroll = true
            };
            var negativeRow = new FlowLayoutPanel
            {
                Bounds = new Rectangle(18, 96, 744, 70),
                BackColor = Color.Transparent,
                WrapContents = true,
                AutoScroll = true
            };
            dlg.Controls.Add(positiveRow);
            dlg.Controls.Add(negativeRow);
            var close = MakeThemeButton(L.T("Close"), false);
            close.Size = new Size(118, 42);
            close.Location = new Point(dlg.ClientSize.Width - close.Width - 18, dlg.ClientSize.Height - close.Height - 12);
            close.Click += (a, e) => dlg.Close();
            dlg.Controls.Add(close);
            foreach (var cap in positiveCaps)
            {
                // Positive gifts use the primary button style (true), while negative gifts below
                // use the secondary style.
                var button = MakeThemeButton(cap.Item1 + " " + CoinText(cap.Item1) + "🪙", true);
                button.Size = new Size(160, 42);
                button.Click += async (a, e) =>
                {
                    string coins = CoinText(cap.Item1);
                    int value;
                    await SimulateQuickGiftAsync(cap.Item1, int.TryParse(coins, out value) ? value : 0);
                };
                positiveRow.Controls.Add(button);
            }
            foreach (var cap in negativeCaps)
            {
                var button = MakeThemeButton(cap.Item1 + " " + CoinText(cap.Item1) + "🪙", false);
                button.Size = new Size(160, 42);
                button.Click += async (a, e) =>
                {
                    string coins = CoinText(cap.Item1);
                    int value;
                    await SimulateQuickGiftAsync(cap.Item1, int.TryParse(coins, out value) ? value : 0);
                };
                negativeRow.Controls.Add(button);
            }
            dlg.Location = new Point(Left + Math.Max(0, (Width - dlg.Width) / 2), Top + Math.Max(0, (Height - dlg.Height) / 2));
            dlg.Show(this);
        }
        #endregion
        #region Subscription cancel feedback
        /// <summary>
        /// Requires a registered member id and a public game code before showing anything. The
        /// modal form collects one reason, with free text required for Other. CancelMembershipAsync
        /// is called with the reason only when the form ends with OK.
        /// </summary>
        private void OpenPresetCancelFeedback()
        {
            if (_registeredMemberId == null || string.IsNullOrWhiteSpace(_gamePublicCode))
            {
                ShowInfo(L.T("Could not cancel the subscription."), L.T("Could not cancel"));
                return;
            }
            string selectedReasonCode = null;
            string selectedReasonText = "";
            using (var form = new Form())
            {
                InitializeForwardOnlyDialog(form, L.T("Cancel subscription"), new Size(420, 320));
                var price = new RadioButton { Text = L.T("Price is too high"), AutoSize = false, Location = new Point(26, 30), Size = new Size(368, 32), BackColor = Color.Transparent, ForeColor = Theme.ThemeText };
                var games = new RadioButton { Text = L.T("Not enough games"), AutoSize = false, Location = new Point(26, 72), Size = new Size(368, 32), BackColor = Color.Transparent, ForeColor = Theme.ThemeText };
                var bug = new RadioButton { Text = L.T("I found a bug"), AutoSize = false, Location = new Point(26, 114), Size = new Size(368, 32), BackColor = Color.Transparent, ForeColor = Theme.ThemeText };
                var other = new RadioButton { Text = L.T("Other"), AutoSize = false, Location = new Point(26, 156), Size = new Size(368, 32), BackColor = Color.Transparent, ForeColor = Theme.ThemeText };
                var otherText = new TextBox { Location = new Point(44, 192), Size = new Size(350, 26), Enabled = false };
                var validation = new Label
                {
                    AutoSize = false,
                    Location = new Point(26, 226),
                    Size = new Size(368, 18),
                    BackColor = Color.Transparent,
                    ForeColor = Color.FromArgb(190, 30, 48),
                    Font = new Font(Theme.DefaultFontFamily, 8.5f),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                var submit = MakeThemeButton(L.T("Submit and cancel"), true);
                submit.Enabled = false;
                submit.Location = new Point(290, form.ClientSize.Height - 54);
                // The text box is enabled only while Other is checked, and unchecking Other clears
                // it so text typed earlier is not sent with a different reason.
                void UpdateOtherText()
                {
                    otherText.Enabled = other.Checked;
                    if (!other.Checked)
                    {
                        otherText.Clear();
                    }
                }
                other.CheckedChanged += (sender, args) => UpdateOtherText();
                // Submit is enabled as soon as any reason is picked, but the Other-text check
                // happens only when Submit is clicked.
                void UpdateSubmitEnabled()
                {
                    submit.Enabled = price.Checked || games.Checked || bug.Checked || other.Checked;
                }
                foreach (var radio in new[] { price, games, bug, other }) radio.CheckedChanged += (sender, args) => UpdateSubmitEnabled();
                submit.Click += (sender, args) =>
                {
                    if (price.Checked) selectedReasonCode = "price_too_high";
                    else if (games.Checked) selectedReasonCode = "not_enough_games";
                    else if (bug.Checked) selectedReasonCode = "bug";
                    else if (other.Checked) selectedReasonCode = "other";
                    else
                    {
                        validation.Text = L.T("Please choose one reason.");
                        // Setting DialogResult to None keeps the modal form open so the user can
                        // correct the choice.
                        form.DialogResult = DialogResult.None;
                        return;
                    }
                    // Free text is sent only for Other. Every other reason sends an empty string.
                    selectedReasonText = other.Checked ? otherText.Text.Trim() : "";
                    if (other.Checked && selectedReasonText.Length == 0)
                    {
                        validation.Text = L.T("Please tell us why you are cancelling.");
                        form.DialogResult = DialogResult.None;
                        return;
                    }
                    form.DialogResult = DialogResult.OK;
                };
                form.Controls.Add(price);
                form.Controls.Add(games);
                form.Controls.Add(bug);
                form.Controls.Add(other);
                form.Controls.Add(otherText);
                form.Controls.Add(submit);
                form.Controls.Add(validation);
                form.Paint += (sender, e) =>
                {
                    using (Pen border = new Pen(Color.FromArgb(236, 240, 255), 2))
                        e.Graphics.DrawRectangle(border, 1, 1, form.Width - 2, form.Height - 2);
                };
                form.ShowDialog(this);
                // Any result except OK, such as closing the form, returns without cancelling.
                if (form.DialogResult != DialogResult.OK) return;
            }
            // Runs after the form is disposed, using the reason code and text captured by the
            // submit handler.
            CancelMembershipAsync(_registeredMemberId.Value, _gamePublicCode,
                selectedReasonCode, selectedReasonText);
        }
        #endregion
    }
}

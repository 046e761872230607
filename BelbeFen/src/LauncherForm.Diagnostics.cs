/*
 * Builds the launcher's dialogs for joining a game and for managing a paid membership.
 * ShowConnectNotice opens a borderless window without blocking, starting in a waiting state, and
 * returns a callback that switches it to the ready layout from any thread. ShowRobloxConnectCode
 * runs a modal dialog that polls the account service every two seconds with a session code and
 * reports whether monitoring should start. The membership methods either open a checkout address
 * returned by the account service in the browser, or cancel renewal after a confirmation dialog
 * and then a reason dialog, in that order, with a busy flag that stops repeat runs.
 */
using System.Diagnostics;

namespace BelbeFen;

public partial class LauncherForm
{
    /// <summary>
    /// Returns null when there is no config or no title, so callers must null-check before invoking
    /// it. Otherwise the window is shown owned by this form and the returned delegate toggles its
    /// layout. Passing true shows the waiting panel. Passing false shows the steps, copy row,
    /// footnote, guide link and the footer close button.
    /// </summary>
    private Action<bool>? ShowConnectNotice(LaunchConfig cfg)
    {
        if (cfg is null || string.IsNullOrWhiteSpace(cfg.ConnectTitle)) { return null; }

        var connectGuideUrl = cfg.ConnectGuideUrl;
        // When the config gives no guide address, a built-in one is used, but only when the active
        // slug matches base-wars ignoring case; any other game with no address gets no guide link.
        if (string.IsNullOrWhiteSpace(connectGuideUrl) && string.Equals(_activeGameSlug, "base-wars", StringComparison.OrdinalIgnoreCase))
        {
            connectGuideUrl = "https://dramevik.example/games/base-wars/";
        }

        // The window has no border. The header × button closes it at any time, and the footer
        // button can close it once the callback has revealed it. The visible frame is painted by
        // hand in the Paint handler below.
        var dlg = new System.Windows.Forms.Form
        {
            Text = cfg.ConnectTitle,
            Size = new Size(600, 400),
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
            BackColor = Color.FromArgb(25, 27, 36),
            ShowInTaskbar = false
        };
        Theme.EnableDoubleBuffer(dlg);

        var header = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 54, BackColor = Color.FromArgb(25, 27, 36) };
        var title = new System.Windows.Forms.Label
        {
            Text = cfg.ConnectTitle, Dock = System.Windows.Forms.DockStyle.Fill,
            ForeColor = Color.FromArgb(135, 155, 255),
            Font = new Font(UiTypography.FamilyName, 12, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
        };
        var close = new System.Windows.Forms.Button
        {
            Text = "\u00d7", Dock = System.Windows.Forms.DockStyle.Right, Width = 46,
            ForeColor = Color.White, BackColor = Color.FromArgb(25, 27, 36),
            FlatStyle = System.Windows.Forms.FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 16, FontStyle.Bold), Cursor = System.Windows.Forms.Cursors.Hand
        };
        close.FlatAppearance.BorderSize = 0;
        // Closing a window shown without ShowDialog disposes it, which is why the returned
        // callback checks IsDisposed before touching any control.
        close.Click += (_, _) => dlg.Close();
        header.Controls.Add(title);
        header.Controls.Add(close);

        // Body: occupies the area above the footer button.
        var body = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(26, 10, 26, 10), BackColor = Color.FromArgb(25, 27, 36) };
        // Both panels fill the same body area and only one is visible at a time; readyHost starts
        // hidden so the window opens in the waiting state.
        var waitingHost = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Color.FromArgb(25, 27, 36) };
        var readyHost = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = Color.FromArgb(25, 27, 36), Visible = false };

        var waitingTitle = new System.Windows.Forms.Label
        {
            Text = L.T("Starting server..."), ForeColor = Color.FromArgb(135, 155, 255),
            Font = new Font(UiTypography.FamilyName, 13, FontStyle.Bold),
            Location = new Point(0, 42), Size = new Size(524, 36), TextAlign = ContentAlignment.MiddleCenter
        };
        var waitingHint = new System.Windows.Forms.Label
        {
            Text = L.T("Minecraft takes about half a minute to be ready.\n") +
                   L.T("The address to join will appear here as soon as it is."),
            ForeColor = Color.FromArgb(170, 178, 200), Font = new Font(UiTypography.FamilyName, 9.5f),
            Location = new Point(0, 86), Size = new Size(524, 60), TextAlign = ContentAlignment.TopCenter
        };
        waitingHost.Controls.Add(waitingTitle);
        waitingHost.Controls.Add(waitingHint);
        // y is the running top offset inside readyHost and n is the displayed step number. Blank
        // steps are skipped without using up a number, so steps "Open game", "", "Join" become
        // "1." at y 8 and "2." at y 42.
        var y = 8; var n = 1;
        foreach (var step in cfg.ConnectSteps)
        {
            if (string.IsNullOrWhiteSpace(step)) { continue; }
            readyHost.Controls.Add(new System.Windows.Forms.Label
            {
                Text = $"{n++}. {step}", ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 10, FontStyle.Bold),
                Location = new Point(0, y), Size = new Size(524, 30), TextAlign = ContentAlignment.MiddleLeft
            });
            // Each step row is 30 pixels tall with a 4-pixel gap, hence the 34-pixel advance.
            y += 34;
        }

        // The copy row sits 4 pixels below the last step and advances y by 44, so the footnote and
        // guide link only shift down when this row exists.
        if (!string.IsNullOrWhiteSpace(cfg.ConnectCopyValue))
        {
            var copyBox = new System.Windows.Forms.TextBox
            {
                ReadOnly = true, TabStop = false, Text = cfg.ConnectCopyValue,
                BackColor = Color.FromArgb(31, 34, 46), ForeColor = Color.White,
                BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
                Font = new Font(UiTypography.FamilyName, 11, FontStyle.Bold),
                Location = new Point(0, y + 4), Size = new Size(380, 30)
            };
            var copy = new System.Windows.Forms.Button
            {
                Text = L.T("Copy"),
                Size = new Size(120, 32), Location = new Point(396, y + 3), BackColor = Color.FromArgb(32, 165, 215),
                ForeColor = Color.White, FlatStyle = System.Windows.Forms.FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold), Cursor = System.Windows.Forms.Cursors.Hand
            };
            copy.FlatAppearance.BorderSize = 0;
            // Clipboard failures are swallowed and the button keeps its original text; on success
            // the new label stays for the life of the window.
            copy.Click += (_, _) => { try { Clipboard.SetText(cfg.ConnectCopyValue); copy.Text = L.T("Copied"); } catch { } };
            readyHost.Controls.Add(copyBox);
            readyHost.Controls.Add(copy);
            y += 44;
        }

        // The footnote does not advance y. The guide link below is placed at y + 66, which clears
        // the footnote's 6-pixel offset and 56-pixel height with 4 pixels to spare.
        if (!string.IsNullOrWhiteSpace(cfg.ConnectFootnote))
        {
            readyHost.Controls.Add(new System.Windows.Forms.Label
            {
                Text = cfg.ConnectFootnote, ForeColor = Color.FromArgb(170, 178, 200), Font = new Font(UiTypography.FamilyName, 8.8f),
                Location = new Point(0, y + 6), Size = new Size(524, 56), TextAlign = ContentAlignment.TopLeft
            });
        }

        if (!string.IsNullOrWhiteSpace(connectGuideUrl))
        {
            var guideLink = new System.Windows.Forms.LinkLabel
            {
                Text = L.T("Open the Minecraft setup guide ↗"),
                AutoSize = true,
                Location = new Point(0, y + 66),
                LinkColor = Color.FromArgb(135, 155, 255),
                ActiveLinkColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 9, FontStyle.Bold),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            // The handler captures the local connectGuideUrl, so it uses the built-in fallback
            // when one was chosen above.
            guideLink.LinkClicked += (_, _) => OpenExternalUrl(connectGuideUrl);
            readyHost.Controls.Add(guideLink);
        }

        // Footer button row — its own Dock.Bottom strip, like a dialog's button bar.
        var buttonBar = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 64, BackColor = Color.FromArgb(31, 34, 46) };

        // The footer button starts hidden and disabled; only a call to the returned callback with
        // false reveals and enables it.
        var ok = new System.Windows.Forms.Button
        {
            Text = L.T("Close window"),
            Size = new Size(240, 36), Visible = false,
            Enabled = false,
            BackColor = Color.FromArgb(114, 137, 218),
            ForeColor = Color.White, FlatStyle = System.Windows.Forms.FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold), Cursor = System.Windows.Forms.Cursors.Hand
        };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) => dlg.Close();
        buttonBar.Controls.Add(ok);
        // Right-aligns the button on every layout pass, 18 pixels from the bar's right edge. For
        // example, a 600-pixel-wide bar puts the 240-pixel button's left edge at 600 - 240 - 18 =
        // 342.
        buttonBar.Layout += (_, _) =>
        {
            var barW = buttonBar.ClientSize.Width;
            ok.Location = new Point(barW - ok.Width - 18, 14);
        };

        // Docking is applied from the last added control backwards. So header and buttonBar, added
        // last, claim the top and bottom strips first, and body fills the space that remains.
        body.Controls.Add(readyHost);
        body.Controls.Add(waitingHost);
        dlg.Controls.Add(body);
        dlg.Controls.Add(buttonBar);
        dlg.Controls.Add(header);
        // Draws a 2-pixel light frame just inside the edge, standing in for the border that
        // FormBorderStyle.None removes.
        dlg.Paint += (_, e) =>
        {
            using var borderPen = new Pen(Color.FromArgb(236, 240, 255), 2);
            e.Graphics.DrawRectangle(borderPen, 1, 1, dlg.Width - 2, dlg.Height - 2);
        };
        dlg.AcceptButton = null;
        dlg.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        // Show, not ShowDialog, so this method returns at once while the window stays open and the
        // caller keeps the toggle callback.
        dlg.Show(this);

        // The callback may run on any thread. It marshals to the window's thread with BeginInvoke
        // when needed, swallowing any error from that call. apply rechecks IsDisposed because the
        // window can close between queueing and running.
        return waiting =>
        {
            if (dlg.IsDisposed) { return; }
            void apply()
            {
                if (dlg.IsDisposed) { return; }
                waitingHost.Visible = waiting;
                readyHost.Visible = !waiting;
                ok.Visible = !waiting;
                ok.Enabled = !waiting;
                // Reruns the button bar's Layout handler so the newly shown button gets its
                // right-aligned position.
                buttonBar.PerformLayout();
            }
            if (dlg.InvokeRequired) { try { dlg.BeginInvoke(apply); } catch { } } else { apply(); }
        };
    }

    /// <summary>
    /// Blocks in a modal dialog until the user closes it or a poll sees the session connected, and
    /// returns true only in the second case. The handlers share state through captured locals.
    /// checking and retrying stop a poll and a reconnect from overlapping, and generation lets a
    /// poll discard its answer when the code changed. runVersion and gameId are taken once when the
    /// method starts.
    /// </summary>
    private bool ShowRobloxConnectCode(LauncherRobloxSessionData session, bool localStudioMode)
    {
        var startMonitor = false;
        var closed = false;
        var checking = false;
        var retrying = false;
        var generation = 0;
        // Compared with the field after each await, so a poll answer that arrives after
        // _runVersion has moved on is dropped.
        var runVersion = _runVersion;
        var gameId = _activeGameId;
        var launchFailed = false;

        using var dlg = new System.Windows.Forms.Form
        {
            Text = L.T("Connect to Roblox"), ClientSize = new Size(600, 365), FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, ShowInTaskbar = false, BackColor = Color.FromArgb(25, 27, 36), ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 10), AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi
        };
        Theme.EnableDoubleBuffer(dlg);
        // Local factories. Title makes auto-sized labels that wrap at 550 pixels, either large
        // bold white or small regular grey. ButtonAt makes flat buttons 38 pixels high.
        Label Title(string text, int x, int top, bool big) => new() { Text = text, Location = new Point(x, top), AutoSize = true, Font = new Font(UiTypography.FamilyName, big ? 15 : 10, big ? FontStyle.Bold : FontStyle.Regular), ForeColor = big ? Color.White : Color.FromArgb(200, 204, 219), MaximumSize = new Size(550, 0) };
        var header = Title(localStudioMode ? L.T("Connect your Studio test") : L.T("Connecting to Roblox"), 22, 32, true);
        var status = Title(L.T("Waiting for the game to confirm your connection..."), 68, 48, false);
        var guide = Title(localStudioMode ? L.T("Press Play in Studio, then use Manual connection to enter the code.") : L.T("Roblox opens automatically. If asked, sign in to Roblox.\nAfter installing or signing in, return here and click Reconnect.\nMonitoring starts automatically once the game connects."), 126, 76, false);
        Button ButtonAt(string text, int left, int top, int width) => new() { Text = text, Location = new Point(left, top), Size = new Size(width, 38), BackColor = Color.FromArgb(32, 165, 215), ForeColor = Color.White, FlatStyle = System.Windows.Forms.FlatStyle.Flat, Cursor = System.Windows.Forms.Cursors.Hand };
        var retry = ButtonAt(L.T("Reconnect"), 26, 218, 164);
        // The install button and the game-page link are hidden in local Studio mode, where only
        // the code entry path applies.
        var installLink = ButtonAt(L.T("Install / sign in to Roblox"), 202, 218, 270); installLink.Visible = !localStudioMode;
        // Opens the address through the shell so the system's default handler takes it; launch
        // errors are ignored.
        installLink.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://www.roblox.com/download/client") { UseShellExecute = true }); } catch { } };
        var manual = new LinkLabel { Text = L.T("Manual connection (backup)"), Location = new Point(26, 282), AutoSize = true, LinkColor = Color.FromArgb(135, 175, 255), ActiveLinkColor = Color.White };
        var backup = new Panel { Location = new Point(26, 318), Size = new Size(548, 120), Visible = false };
        var code = new TextBox { ReadOnly = true, Text = session.Code, Location = new Point(0, 0), Size = new Size(270, 32), Font = new Font(UiTypography.FamilyName, 15, FontStyle.Bold), TextAlign = System.Windows.Forms.HorizontalAlignment.Center };
        var copy = ButtonAt(L.T("Copy code"), 286, 0, 130); copy.Click += (_, _) => { try { Clipboard.SetText(session.Code); copy.Text = L.T("Copied"); } catch { } };
        var fallbackText = new Label { Text = L.T("In the game, open Manual connection and enter this code.\nIf the code expires, click Reconnect for a new one."), Location = new Point(0, 46), Size = new Size(548, 46) };
        var game = new LinkLabel { Text = L.T("Open Roblox game page"), Location = new Point(0, 94), AutoSize = true, LinkColor = manual.LinkColor, Visible = !localStudioMode };
        game.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo("https://www.roblox.com/games/131444120607071/Base-Wars") { UseShellExecute = true }); } catch { } };
        backup.Controls.AddRange(new Control[] { code, copy, fallbackText, game });
        // Toggling the backup panel resizes the window between 365 and 490 pixels. While the panel
        // is visible, the Tick handler returns early, so polling pauses until it is hidden again.
        manual.LinkClicked += (_, _) =>
        {
            backup.Visible = !backup.Visible;
            dlg.Height = backup.Visible ? 490 : 365;
        };
        dlg.Controls.AddRange(new Control[] { header, status, guide, retry, installLink, manual, backup });
        // Reconnect asks the account service for a new session for the captured game id; a blank
        // or missing code keeps the old session. On success, generation is bumped and code.Text is
        // replaced, and that text is what the next poll sends. Exceptions are swallowed, and
        // finally re-enables the button and clears retrying on every path.
        retry.Click += async (_, _) =>
        {
            if (checking || retrying) { return; }
            retrying = true;
            try
            {
                retry.Enabled = false;
                var fresh = (await _accountService.CreateRobloxSessionAsync(gameId, _runtimeService.GetHwid())).Data;
                if (string.IsNullOrWhiteSpace(fresh?.Code)) { return; }
                session = fresh;
                generation++;
                code.Text = fresh.Code;
                status.Text = L.T("Waiting for the game to confirm your connection...");
            }
            catch { }
            finally { retry.Enabled = true; retrying = false; }
        };
        // Fires every 2 seconds. It starts only once the dialog is shown and stops in FormClosed,
        // and the using disposes it after ShowDialog returns.
        using var timer = new System.Windows.Forms.Timer { Interval = 2000 };
        timer.Tick += async (_, _) =>
        {
            // The timer keeps firing during awaits, so a tick is skipped while the dialog is
            // closed, while the manual panel is open, or while a poll or reconnect is still
            // awaiting.
            if (closed || backup.Visible) { return; }
            if (checking || retrying) { return; }
            checking = true;
            // Captured before the await so the answer can be matched against the code that was
            // actually sent.
            var currentGeneration = generation;
            try
            {
                var (state, stateError) = await _accountService.GetRobloxConnectionStatusAsync(code.Text, _runtimeService.GetHwid());
                // Drops the answer if the dialog closed, a newer run started, or Reconnect changed
                // the code during the await.
                if (closed || runVersion != _runVersion || currentGeneration != generation) { return; }
                // Order matters. An expired or closed status is reported before the null check. A
                // null state shows the service's error text or a fallback. Only Connected true
                // sets startMonitor and closes the dialog, which ends ShowDialog.
                if (state is { Status: "expired" or "closed" }) { status.Text = L.T("This code has expired. Click Reconnect or use Manual connection for a new on-screen code."); return; }
                if (state == null) { status.Text = stateError ?? L.T("Unable to check connection status."); return; }
                if (!state.Connected) { status.Text = L.T("Waiting for the game to confirm your connection..."); return; }
                startMonitor = true;
                dlg.Close();
            }
            catch (Exception ex)
            {
                // An exception's message goes to the status label unless the dialog has closed or
                // the run has changed.
                if (!closed && runVersion == _runVersion)
                {
                    launchFailed = true;
                    status.Text = ex.Message;
                }
            }
            finally { checking = false; }
        };
        // closed is set here so a tick whose await finishes after closing stops before touching
        // the form.
        dlg.FormClosed += (_, _) => { closed = true; timer.Stop(); };
        dlg.Shown += (_, _) => timer.Start();
        dlg.ShowDialog(this);
        // Read only after ShowDialog returns, so it reflects whether a poll saw the connection
        // before the dialog closed.
        return startMonitor;
    }

    /// <summary>
    /// Asks the account service for a checkout session and opens its redirect address in the
    /// browser. A missing result or blank address shows the service's error, or a fallback message,
    /// instead. Watching the membership starts only after the browser launch succeeds, and the
    /// information dialog follows it. Other exceptions inside the outer try end in a failure
    /// dialog.
    /// </summary>
    private async Task OpenMembershipCheckoutFromLauncherAsync(bool isExitOffer = false, bool isLifetime = false)
    {
        try
        {
            var hwid = _runtimeService.GetHwid();
            var result = await _accountService.CreateMembershipCheckoutAsync(hwid, isExitOffer, isLifetime);
            if (result.Data == null || string.IsNullOrWhiteSpace(result.Data.RedirectUrl))
            {
                LauncherDialog.Show(this, result.Error ?? L.T("Unable to open membership checkout."), L.T("Membership"));
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(result.Data.RedirectUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LauncherDialog.Show(this, L.F("Unable to open Stripe Checkout: {0}", ex.Message), L.T("Membership"));
                return;
            }
            StartMembershipWatch(isLifetime);

            LauncherDialog.Show(
                this,
                L.T("Stripe Checkout opened in your browser. We're waiting for your payment confirmation — this window will update automatically when it succeeds."),
                L.T("Membership"));
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, L.F("Membership checkout failed: {0}", ex.Message), L.T("Membership"));
        }
    }

    /// <summary>
    /// Runs its checks in order. It returns quietly while a cancel is already running. It explains
    /// when renewal is already cancelled or when there is no active paid subscription. It then
    /// requires the confirmation dialog and the reason dialog, and backing out of either returns
    /// without any request sent.
    /// </summary>
    private async Task CancelMembershipFromLauncherAsync()
    {
        if (_subscriptionCancelBusy)
        {
            return;
        }

        if (IsRenewalAlreadyCancelled(_currentSubscription))
        {
            LauncherDialog.Show(this, L.T("Auto-renewal is already cancelled. Your Pro access remains until the current period ends."), L.T("Renewal Cancelled"));
            return;
        }

        if (!IsActivePaidSubscription(_currentSubscription))
        {
            LauncherDialog.Show(this, L.T("There is no active paid subscription renewal to cancel."), L.T("Membership"));
            return;
        }

        if (!ShowCancelRenewalConfirmation())
        {
            return;
        }

        if (!TryPromptCancellationFeedback(out var reasonCode, out var reasonText))
        {
            return;
        }

        // The busy flag, wait cursor and button state are set before the await. finally restores
        // them on every path, including the early return after a failed result.
        _subscriptionCancelBusy = true;
        var previousCursor = Cursor;
        Cursor = Cursors.WaitCursor;
        UpdateAccountCancelSubscriptionButton();
        try
        {
            var hwid = _runtimeService.GetHwid();
            // Sends the subscription id together with the reason code and text chosen in the
            // feedback dialog.
            var result = await _accountService.CancelMembershipSubscriptionAsync(hwid, _currentSubscription.Id, reasonCode, reasonText);
            if (!result.Ok)
            {
                LauncherDialog.Show(this, result.Error ?? L.T("Unable to cancel subscription renewal."), L.T("Cancel Renewal"));
                return;
            }

            LauncherDialog.Show(this, L.T("Auto-renewal has been cancelled. Your Pro access remains until the current period ends."), L.T("Renewal Cancelled"));
            // The success dialog is shown first, then the account library is refreshed while the
            // busy flag is still set.
            await RefreshAccountLibraryAsync(false);
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, L.F("Cancel renewal failed: {0}", ex.Message), L.T("Cancel Renewal"));
        }
        finally
        {
            Cursor = previousCursor;
            _subscriptionCancelBusy = false;
            UpdateAccountCancelSubscriptionButton();
        }
    }

    /// <summary>
    /// Returns true only when the dialog closes with OK, which only Continue sets. Both
    /// AcceptButton and CancelButton point at Keep Subscription, so Enter and Escape resolve to
    /// false unless another button has focus.
    /// </summary>
    private bool ShowCancelRenewalConfirmation()
    {
        using var prompt = new System.Windows.Forms.Form
        {
            Text = L.T("Cancel Renewal"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(520, 252),
            BackColor = Color.FromArgb(25, 27, 36)
        };

        var title = new Label
        {
            Text = L.T("Cancel Pro renewal?"),
            Location = new Point(28, 24),
            Size = new Size(464, 32),
            ForeColor = Color.FromArgb(135, 155, 255),
            Font = new Font(UiTypography.FamilyName, 13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };

        var message = new Label
        {
            Text = L.T("Your current Pro access will remain active until the paid period ends.\r\nNo further renewal charge will be made after cancellation."),
            Location = new Point(32, 76),
            Size = new Size(456, 54),
            ForeColor = Color.FromArgb(230, 233, 245),
            Font = new Font(UiTypography.FamilyName, 10),
            TextAlign = ContentAlignment.MiddleCenter
        };

        var continueButton = CreatePromptButton(L.T("Continue"), 34, 178, Color.FromArgb(52, 56, 72));
        continueButton.Size = new Size(184, 38);
        continueButton.DialogResult = DialogResult.OK;

        var keepButton = CreatePromptButton(L.T("Keep Subscription"), 302, 178, Color.FromArgb(186, 131, 24));
        keepButton.Size = new Size(184, 38);
        keepButton.DialogResult = DialogResult.Cancel;

        prompt.Controls.AddRange(new Control[] { title, message, continueButton, keepButton });
        prompt.AcceptButton = keepButton;
        prompt.CancelButton = keepButton;
        // Same hand-drawn 2-pixel frame as the connect notice, since this form also has no border.
        prompt.Paint += (_, e) =>
        {
            using var borderPen = new Pen(Color.FromArgb(236, 240, 255), 2);
            e.Graphics.DrawRectangle(borderPen, 1, 1, prompt.Width - 2, prompt.Height - 2);
        };

        return prompt.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>
    /// Returns false when the user backs out. On true, reasonCode is one of too_expensive,
    /// want_more_games, bug_or_issue or other. reasonText is then a fixed phrase, or the trimmed
    /// free text for other. Both outs are preset to empty strings so they are assigned on every
    /// path.
    /// </summary>
    private bool TryPromptCancellationFeedback(out string reasonCode, out string reasonText)
    {
        reasonCode = "";
        reasonText = "";
        var selectedReasonCode = "";
        var selectedReasonText = "";

        using var prompt = new System.Windows.Forms.Form
        {
            Text = L.T("Cancellation Feedback"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(560, 456),
            BackColor = Color.FromArgb(18, 20, 28)
        };

        var title = new Label
        {
            Text = L.T("Why are you cancelling?"),
            Location = new Point(28, 22),
            Size = new Size(504, 32),
            ForeColor = Color.FromArgb(135, 155, 255),
            Font = new Font(UiTypography.FamilyName, 13, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };

        var subtitle = new Label
        {
            Text = L.T("Your feedback helps us improve DrameVik."),
            Location = new Point(28, 58),
            Size = new Size(504, 24),
            ForeColor = Color.FromArgb(170, 178, 204),
            Font = new Font(UiTypography.FamilyName, 9),
            TextAlign = ContentAlignment.MiddleCenter
        };

        var price = CreateCancellationReasonOption(L.T("A. Price is too high"), 28, 96);
        var games = CreateCancellationReasonOption(L.T("B. I want more games"), 28, 134);
        var bug = CreateCancellationReasonOption(L.T("C. I encountered a bug"), 28, 172);
        var other = CreateCancellationReasonOption(L.T("D. Other reason"), 28, 210);
        var otherText = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(52, 246),
            Size = new Size(480, 68),
            BackColor = Color.FromArgb(35, 38, 50),
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 9.5f),
            BorderStyle = BorderStyle.FixedSingle,
            Enabled = false,
            PlaceholderText = L.T("Tell us what would make DrameVik better")
        };
        // Enables the free-text box only while Other is selected and moves focus into it when
        // Other is chosen.
        other.CheckedChanged += (_, _) =>
        {
            otherText.Enabled = other.Checked;
            if (other.Checked)
            {
                otherText.Focus();
            }
        };
        // Starts empty and is cleared on every selection change; Submit fills it when the input is
        // rejected.
        var validation = new Label
        {
            Text = "",
            Location = new Point(52, 320),
            Size = new Size(480, 22),
            ForeColor = Color.FromArgb(255, 178, 105),
            Font = new Font(UiTypography.FamilyName, 8.8f)
        };

        var backButton = CreatePromptButton(L.T("Back"), 282, 370, Color.FromArgb(52, 56, 72));
        backButton.Size = new Size(104, 38);
        backButton.DialogResult = DialogResult.Cancel;

        var submitButton = CreatePromptButton(L.T("Submit"), 400, 370, Color.FromArgb(18, 162, 210));
        submitButton.Size = new Size(104, 38);
        // Submit starts disabled; ApplyReasonSelection enables it once any option is checked.
        submitButton.Enabled = false;

        // Recomputes the chosen code and text from the options, tested in the order price, games,
        // bug, other, and clears any validation message. Typing in the free-text box does not
        // trigger it. That is why Submit calls it again, so the Other text is read fresh at submit
        // time.
        void ApplyReasonSelection()
        {
            otherText.Enabled = other.Checked;
            submitButton.Enabled = price.Checked || games.Checked || bug.Checked || other.Checked;
            validation.Text = "";

            if (price.Checked)
            {
                selectedReasonCode = "too_expensive";
                selectedReasonText = L.T("Price is too high");
            }
            else if (games.Checked)
            {
                selectedReasonCode = "want_more_games";
                selectedReasonText = L.T("Wants more games");
            }
            else if (bug.Checked)
            {
                selectedReasonCode = "bug_or_issue";
                selectedReasonText = L.T("Encountered a bug");
            }
            else if (other.Checked)
            {
                selectedReasonCode = "other";
                selectedReasonText = otherText.Text.Trim();
            }
            else
            {
                selectedReasonCode = "";
                selectedReasonText = "";
            }
        }

        // One handler is shared by all four options; it runs for both the option being unchecked
        // and the one being checked.
        EventHandler reasonChanged = (_, _) => ApplyReasonSelection();
        foreach (var option in new[] { price, games, bug, other })
        {
            option.CheckedChanged += reasonChanged;
        }
        // Called once before showing so Submit and the text box start in a state consistent with
        // nothing selected.
        ApplyReasonSelection();
        submitButton.Click += (_, _) =>
        {
            ApplyReasonSelection();
            // Other needs at least 3 characters after trimming. For example, "  ab " trims to "ab"
            // and is rejected with the enter-a-reason message. The fixed options pass as soon as
            // one is checked.
            if (price.Checked || games.Checked || bug.Checked || (other.Checked && otherText.Text.Trim().Length >= 3))
            {
                // Setting DialogResult explicitly is what makes ShowDialog return OK, because
                // submitButton itself has no DialogResult.
                prompt.DialogResult = DialogResult.OK;
                prompt.Close();
            }
            else
            {
                validation.Text = other.Checked ? L.T("Please enter a reason before submitting.") : L.T("Please select or enter a cancellation reason.");
                if (other.Checked) { otherText.Focus(); }
            }
        };

        // All four options share this form as their container, so they act as one radio group and
        // at most one is checked.
        prompt.Controls.AddRange(new Control[] { title, subtitle, price, games, bug, other, otherText, validation, backButton, submitButton });
        prompt.AcceptButton = submitButton;
        prompt.CancelButton = backButton;
        prompt.Paint += (_, e) =>
        {
            using var borderPen = new Pen(Color.FromArgb(236, 240, 255), 2);
            e.Graphics.DrawRectangle(borderPen, 1, 1, prompt.Width - 2, prompt.Height - 2);
        };

        // Any close other than Submit's explicit OK, such as Back, Escape or the system close,
        // leaves the outs empty and returns false.
        if (prompt.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }

        reasonCode = selectedReasonCode;
        reasonText = selectedReasonText;
        return true;
    }

    /// <summary>
    /// Makes a radio button drawn as a flat button, with Appearance.Button. Its own CheckedChanged
    /// handler swaps the ○ marker for ✓, lightens the text and uses a gold border while checked.
    /// The plain text is captured so the marker is rebuilt each time rather than stacked.
    /// </summary>
    private RadioButton CreateCancellationReasonOption(string text, int x, int y)
    {
        var option = new RadioButton
        {
            Text = "○  " + text,
            Location = new Point(x, y),
            Size = new Size(504, 32),
            AutoSize = false,
            Appearance = Appearance.Button,
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(230, 233, 245),
            BackColor = Color.FromArgb(30, 33, 43),
            Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold),
            Padding = new Padding(14, 0, 14, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand
        };
        option.FlatAppearance.BorderSize = 1;
        option.FlatAppearance.BorderColor = Color.FromArgb(75, 85, 135);
        option.FlatAppearance.MouseOverBackColor = Color.FromArgb(43, 48, 66);
        // CheckedBackColor gives the selected option a distinct fill on top of the marker and
        // border changes made in the handler below.
        option.FlatAppearance.CheckedBackColor = Color.FromArgb(92, 68, 22);
        option.CheckedChanged += (_, _) =>
        {
            option.Text = (option.Checked ? "✓  " : "○  ") + text;
            option.ForeColor = option.Checked ? Color.FromArgb(255, 239, 185) : Color.FromArgb(230, 233, 245);
            option.FlatAppearance.BorderColor = option.Checked ? Color.FromArgb(255, 214, 94) : Color.FromArgb(75, 85, 135);
        };
        return option;
    }
}

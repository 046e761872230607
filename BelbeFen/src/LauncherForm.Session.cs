using System.Text.Json;
using FenneRen.Middleware;

namespace BelbeFen;

/// <summary>
/// Members the other LauncherForm parts call and no part holds: the run lifetime (start, check,
/// stop), the library sections, the account session and membership checks, and the live-check
/// poller.
/// </summary>
public partial class LauncherForm : Form
{
    // ------------------------------------------------------------------ RUN LIFETIME

    /// <summary>
    /// A new run gets its own token and the next version; loops of an older run then fail
    /// IsCurrentRun and exit.
    /// </summary>
    private CancellationTokenSource StartNewRun(out int runVersion)
    {
        var cancellation = new CancellationTokenSource();
        _runCts = cancellation;
        runVersion = Interlocked.Increment(ref _runVersion);
        return cancellation;
    }

    private bool IsCurrentRun(int runVersion, CancellationToken cancellationToken) =>
        !IsDisposed && !cancellationToken.IsCancellationRequested && runVersion == _runVersion && _runCts != null;

    /// <summary>
    /// Ends the current run: its token is cancelled, the version moves on, and the game process,
    /// pipe server, dispatcher and Roblox outbox of the run are released. skipServerNotify stops it locally only,
    /// without reporting the stop to the server (the session may belong to another user).
    /// </summary>
    private void StopCurrentRun(bool skipServerNotify = false, bool reconcileRoom = false, bool suppressAccountWorkspaceNavigation = false)
    {
        var cancellation = _runCts;
        _runCts = null;
        Interlocked.Increment(ref _runVersion);
        try { cancellation?.Cancel(); } catch (ObjectDisposedException) { }
        cancellation?.Dispose();
        _workspaceGameReady = false;
        _workspaceStartedGame = null;
        _activeGameIsRoblox = false;
        _activeRobloxSession = null;
        if (!skipServerNotify && cancellation != null) TrackLauncherFunnel("launcher_game_stopped", null, _activeGameId, _activeGameSlug);
        var launcher = _gameLauncher;
        _gameLauncher = null;
        try { launcher?.Dispose(); } catch (Exception ex) { Logger.Warn("[Launcher] Game stop failed: " + ex.Message); }
        try { _pipeServer?.Dispose(); } catch { }
        _pipeServer = null;
        try { _dispatcher?.Dispose(); } catch { }
        _dispatcher = null;
        _accountService.StopRobloxDelivery();
        if (!IsDisposed && _btnLibraryStart != null)
        {
            _btnLibraryStart.Enabled = true;
            _btnLibrarySetup.Enabled = true;
        }
        if (reconcileRoom) ReconcileSidebarRoom();
        if (!suppressAccountWorkspaceNavigation && HasGameWorkspace && !IsDisposed) ShowLibrarySection("Games");
    }

    // ------------------------------------------------------------------ LIBRARY SECTIONS

    /// <summary>
    /// Shows one of the library's four views (Games, Account, Subscription, Tutorial) and marks
    /// its sidebar button.
    /// </summary>
    private void ShowLibrarySection(string section)
    {
        var views = new (string Name, Control? View, Button? Nav)[]
        {
            ("Games", _libraryHomeView, _navLibrary),
            ("Account", _libraryAccountView, _navAccount),
            ("Subscription", _librarySubscriptionView, _navSubscription),
            ("Tutorial", _libraryTutorialView, _navTutorial),
        };
        foreach (var (name, view, nav) in views)
        {
            var selected = name == section;
            if (view != null && !view.IsDisposed)
            {
                view.Visible = selected;
                if (selected) view.BringToFront();
            }
            if (nav != null) SetLibraryNavSelected(nav, selected);
        }
    }

    private bool IsLibraryHomeVisible() =>
        _pnlLibrary != null && _pnlLibrary.Visible && _libraryHomeView != null && _libraryHomeView.Visible;

    private static readonly Color LibraryNavBack = Color.FromArgb(11, 13, 18);
    private static readonly Color LibraryNavSelectedBack = Color.FromArgb(35, 38, 50);

    /// <summary>
    /// A sidebar button; accent marks the Subscription entry with the gold text colour.
    /// </summary>
    private Button CreateLibraryNavButton(string text, bool selected, bool accent = false)
    {
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 42,
            FlatStyle = FlatStyle.Flat,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(18, 0, 0, 0),
            Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold),
            ForeColor = accent ? Color.FromArgb(248, 201, 84) : Color.FromArgb(200, 205, 220),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
        };
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 31, 42);
        SetLibraryNavSelected(button, selected);
        return button;
    }

    private static void SetLibraryNavSelected(Button button, bool selected) =>
        button.BackColor = selected ? LibraryNavSelectedBack : LibraryNavBack;

    /// <summary>
    /// A flat action button in the given colours; primary buttons are larger and bold, small ones
    /// use the card font size.
    /// </summary>
    private Button CreateLibraryActionButton(string text, Color back, Color fore, bool compact = false, bool small = false)
    {
        // The compact (primary) action is the one that shimmers to draw the eye.
        var button = compact ? new UnlockShimmerButton() : new Button();
        button.Text = text;
        button.BackColor = back;
        button.ForeColor = fore;
        button.FlatStyle = FlatStyle.Flat;
        button.Size = compact ? new Size(160, 44) : new Size(140, 36);
        button.Font = new Font(UiTypography.FamilyName, small ? 8.5f : compact ? 11f : 9f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.TextAlign = ContentAlignment.MiddleCenter;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = ControlPaint.Light(back, 0.2f);
        return button;
    }

    // ------------------------------------------------------------------ ACCOUNT SESSION

    /// <summary>
    /// The periodic heartbeat. A rejected session raises the account service's
    /// SessionInvalidated event, which lands in HandleExpiredAccountSession.
    /// </summary>
    private async Task CheckAccountSessionAsync()
    {
        if (_accountHeartbeatBusy || IsDisposed) return;
        var hwid = _runtimeService.GetHwid();
        if (_accountService.LoadSession(hwid) == null) return;
        _accountHeartbeatBusy = true;
        try
        {
            var result = await _accountService.HeartbeatAsync(hwid);
            if (!result.Ok)
                Logger.Warn("[Launcher] Account heartbeat failed: " + result.ErrorMessage);
        }
        catch (Exception ex)
        {
            Logger.Warn("[Launcher] Account heartbeat failed: " + ex.Message);
        }
        finally
        {
            _accountHeartbeatBusy = false;
        }
    }

    /// <summary>
    /// The server ended this user's session: the user is remembered so that a sign-in by another
    /// user stops the run, and the sign-in panel is shown.
    /// </summary>
    private void HandleExpiredAccountSession(int userId)
    {
        if (IsDisposed) return;
        _expiredSessionUserId = userId;
        _authFlowVersion++;
        Logger.Info("[Launcher] Account session expired", new { userId });
        _resetAuthPanelToLogin?.Invoke();
        ShowPanel("Verify");
    }

    /// <summary>
    /// Sign Out: the run stops, the saved session is removed and the sign-in panel is shown.
    /// </summary>
    private void SwitchAccountToLogin()
    {
        _authFlowVersion++;
        StopCurrentRun(reconcileRoom: false);
        EndSidebarRoom();
        StopMembershipWatch();
        TrackLauncherFunnel("launcher_logout");
        _accountService.ClearSession();
        _expiredSessionUserId = null;
        _lastLibraryRefreshSession = null;
        _lastLibraryRefreshAt = null;
        UpdateAccountSummary(null!);
        _resetAuthPanelToLogin?.Invoke();
        ShowPanel("Verify");
    }

    /// <summary>
    /// Reloads the library, which carries the membership, and ends a running payment watch once
    /// the membership it waits for is there, or once the login it started under is gone.
    /// </summary>
    private async Task CheckMembershipStatusAsync()
    {
        if (_membershipCheckBusy || IsDisposed) return;
        _membershipCheckBusy = true;
        try
        {
            var session = _accountService.LoadSession(_runtimeService.GetHwid());
            if (_membershipWatchStarted.HasValue && session?.SessionToken != _membershipWatchSession)
            {
                StopMembershipWatch();
                return;
            }
            await RefreshAccountLibraryAsync(quiet: true);
            if (!_membershipWatchStarted.HasValue) return;
            var confirmed = _membershipWatchLifetime
                ? AccountHasLifetimeMembership()
                : AccountHasProMembership();
            if (confirmed)
            {
                StopMembershipWatch();
                _membershipView?.SetRefreshStatus(L.T("Membership confirmed."), true);
            }
        }
        finally
        {
            _membershipCheckBusy = false;
        }
    }

    /// <summary>
    /// Loads the library for the saved session and shows it: account, membership and billing
    /// state, then one card per game. quiet keeps failures out of the status line.
    /// </summary>
    private async Task RefreshAccountLibraryCoreAsync(bool quiet, CancellationToken cancellationToken)
    {
        var hwid = _runtimeService.GetHwid();
        var session = _accountService.LoadSession(hwid);
        if (session == null || string.IsNullOrWhiteSpace(session.SessionToken))
        {
            ShowPanel("Verify");
            return;
        }
        if (!quiet) _lblLibraryStatus.Text = L.T("Loading library...");
        var (library, error) = await _accountService.GetLibraryAsync(hwid, cancellationToken);
        if (cancellationToken.IsCancellationRequested || IsDisposed) return;
        if (library == null)
        {
            Logger.Warn("[Launcher] Library load failed: " + error);
            if (!quiet) _lblLibraryStatus.Text = error ?? L.T("Failed to load library.");
            return;
        }

        _currentMembership = library.Membership;
        _currentSubscription = library.Subscription;
        _currentSubscriptionOffer = library.SubscriptionOffer;
        _currentBilling = library.Billing;
        _currentAccountSettings = library.Account;
        _currentFreeGame = library.FreeGame;
        _lastLibraryRefreshAt = DateTimeOffset.UtcNow;
        _lastLibraryRefreshSession = session.SessionToken;
        UpdateAccountSummary(session);
        // The membership decides speech access; this also shows it on the account page and badges.
        ApplyTtsStateToService();
        UpdateSubscriptionStatusCard();
        // A live-capture denial holds for the sign-in it was given under, until Pro is active.
        if (_roomMembershipDenied && (_deniedRoomSession != session.SessionToken || AccountHasProMembership()))
        {
            _roomMembershipDenied = false;
            _deniedRoomSession = null;
            ReconcileSidebarRoom();
        }

        // Setup access (checked without enrolling) decides the start action's text; until it is
        // known the cards show their pending state.
        var (setupAccess, _) = await _accountService.AuthorizeSetupAsync(hwid, false);
        if (cancellationToken.IsCancellationRequested || IsDisposed) return;
        _librarySetupAllowed = setupAccess?.Allowed;

        var games = library.Games ?? new List<LauncherGameItem>();
        var selected = games.FirstOrDefault(g => GetLibraryGameId(g) == _selectedGameId) ?? games.FirstOrDefault();
        // An unchanged list keeps its cards (and their running previews).
        if (_renderedLibraryGames == null || !_renderedLibraryGames.SequenceEqual(games))
        {
            DisposeCardPreviewViews();
            _libraryCardMediaByGameId.Clear();
            _libraryGrid.SuspendLayout();
            foreach (var old in _libraryGrid.Controls.Cast<Control>().ToArray()) old.Dispose();
            _libraryGrid.Controls.Clear();
            foreach (var game in games)
                _libraryGrid.Controls.Add(CreateGameCard(game, ReferenceEquals(game, selected), game.Owned != 0, _librarySetupAllowed == null));
            _libraryGrid.ResumeLayout(true);
            _renderedLibraryGames = games;
            StartLibraryPreviews();
        }
        if (selected != null) UpdateCurrentGameHero(selected, selected.Owned != 0);
        LayoutLibraryGridCards();
        _lblLibraryCount.Text = L.F("{0} games", games.Count);
        _lblLibraryStatus.Text = string.Empty;
    }

    /// <summary>The browser socket transport is dropped; its receiver is detached first.</summary>
    private void StopSocketMonitor()
    {
        var socket = _socketMonitor;
        _socketMonitor = null;
        DetachWebSocketReceiver();
        if (socket != null) _ = socket.DisposeAsync();
    }

    /// <summary>
    /// Ends the room's capture: both transports, the socket receiver and the monitor page.
    /// </summary>
    private void StopMonitorWebView()
    {
        StopSocketMonitor();
        var relay = _relayMonitor;
        _relayMonitor = null;
        if (relay != null) _ = relay.DisposeAsync();
        _monitorSessionVersion++;
        _monitorConnected = false;
        _liveCheckTimer?.Stop();
        try { _webViewMonitor?.CoreWebView2?.Navigate("about:blank"); } catch { }
        SetLiveConnectionStatus(LiveConnectionState.Idle);
    }

    /// <summary>
    /// The server refused live capture for this account: the room stops and stays stopped for this
    /// sign-in until the membership allows it (the library refresh clears the denial).
    /// </summary>
    private void StopRoomForMembershipDenial(int runVersion, CancellationToken cancellationToken)
    {
        if (!IsCurrentRoom(runVersion, cancellationToken)) return;
        _roomMembershipDenied = true;
        _deniedRoomSession = _accountService.LoadSession(_runtimeService.GetHwid())?.SessionToken;
        Logger.Warn("[Live] Live capture denied: membership required");
        TrackLauncherFunnel("launcher_monitor_membership_denied");
        EndSidebarRoom();
    }

    // ------------------------------------------------------------------ LIVE TRANSPORTS

    /// <summary>
    /// Relay credentials for the live room the relay monitor found, asked for by the room's handle
    /// (the streamer's unique id); null when the server has no relay session for it, which tells
    /// the relay monitor to give up.
    /// </summary>
    private async Task<TikTokRelayMonitor.RelayCredentials?> GetRelayCredentialsAsync(string roomId, int runVersion, CancellationToken cancellationToken)
    {
        var (data, error) = await _accountService.GetTikTokRelayTokenAsync(_monitorHandle, _runtimeService.GetHwid(), cancellationToken);
        if (!IsCurrentRoom(runVersion, cancellationToken)) return null;
        if (data == null || string.IsNullOrEmpty(data.Token))
        {
            Logger.Debug("[Live] No live session (" + (error ?? "unavailable") + "); trying another connection.");
            return null;
        }
        return new TikTokRelayMonitor.RelayCredentials(data.Token, data.WsBase, data.UniqueId);
    }

    /// <summary>The direct socket's signed connect for a room, from the form's signer.</summary>
    private Task<TikTokSocketMonitor.SignedConnect> GetSignedSocketConnectAsync(string handle, string roomId, CancellationToken cancellationToken) =>
        _signRoom(handle, roomId, cancellationToken);

    /// <summary>
    /// A relay event from a monitor thread. It is handled on the UI thread, and only while the
    /// monitor that sent it is still the current relay of the current attempt.
    /// </summary>
    private void OnRelayEvent(TikTokRelayMonitor.RelayEvent ev, TikTokRelayMonitor? monitor, int attemptVersion) =>
        PostLiveWork(attemptVersion, () =>
        {
            if (monitor == null || !ReferenceEquals(_relayMonitor, monitor)) return;
            ProcessRelayEvent(ev);
        });

    /// <summary>A webcast frame from the direct socket; handled like the relay's events.</summary>
    private void OnSocketFrame(byte[] frame, TikTokSocketMonitor? monitor, int attemptVersion) =>
        PostLiveWork(attemptVersion, () =>
        {
            if (monitor == null || !ReferenceEquals(_socketMonitor, monitor)) return;
            ProcessWebcastFrame(frame);
        });

    private void PostLiveWork(int attemptVersion, Action work)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (_roomCts == null || attemptVersion != _transportAttemptVersion) return;
                work();
            }));
        }
        catch (InvalidOperationException) when (IsDisposed || Disposing || !IsHandleCreated)
        {
        }
    }

    /// <summary>A transport's progress event (connecting, connected, fallback) as a funnel event of the current room.</summary>
    private void OnLiveTransportEvent(string eventType, object? detail, int runVersion, CancellationToken cancellationToken)
    {
        if (!IsCurrentRoom(runVersion, cancellationToken)) return;
        TrackLauncherFunnel(eventType, detail);
    }

    /// <summary>
    /// The user fields of a relay event (user, user_id, unique_id, avatar_url), and "simulation"
    /// for a simulated one.
    /// </summary>
    private static void AddTikTokUserFields(Dictionary<string, string> payload, TikTokRelayMonitor.RelayEvent ev, bool simulation)
    {
        var context = new SimulationUserDataContext { ev = ev, simulation = simulation };
        var identity = new SimulationUserIdentity { user = string.IsNullOrWhiteSpace(ev.Nickname) ? "unknown" : ev.Nickname };
        AppendSimulationUserData(payload, ref context, ref identity);
    }

    // ------------------------------------------------------------------ SIGN-IN PANEL

    /// <summary>What a sign-in gives the sign-in panel: a token, or the message to show.</summary>
    private sealed record AuthLoginResult(string? Token, string? Status, string? Email, string? Message);

    /// <summary>What a registration gives the sign-in panel; a null Message means it succeeded.</summary>
    private sealed record AuthRegisterResult(bool RequiresPasswordChange, string? Message);

    private Label? _lblAuthStatus;

    /// <summary>The sign-in panel's status line, red for errors and green otherwise.</summary>
    private void SetAuthStatus(string text, bool error)
    {
        if (_lblAuthStatus == null || _lblAuthStatus.IsDisposed) return;
        _lblAuthStatus.ForeColor = error ? Color.FromArgb(248, 113, 113) : Color.FromArgb(74, 222, 128);
        _lblAuthStatus.Text = text;
    }

    /// <summary>
    /// Sends a verification code for "register" or for a password reset. Where inline codes are
    /// allowed the code the server returns is shown.
    /// </summary>
    private async Task SendAuthVerifyCodeAsync(string email, string purpose)
    {
        var authFlow = _authFlowVersion;
        try
        {
            var result = purpose == "register"
                ? await _accountService.SendRegisterCodeAsync(email)
                : await _accountService.SendResetCodeAsync(email);
            if (authFlow != _authFlowVersion) return;
            if (!result.Ok)
                SetAuthStatus(result.Error ?? L.T("Failed to send code."), true);
            else if (ShowsInlineVerificationCodes() && !string.IsNullOrWhiteSpace(result.DevCode))
                SetAuthStatus(L.F("Dev verification code: {0}", result.DevCode), false);
            else
                SetAuthStatus(purpose == "register" ? L.T("Code sent. Check your email.") : L.T("If registered, a reset code will arrive by email."), false);
        }
        catch (Exception ex)
        {
            if (authFlow == _authFlowVersion)
                SetAuthStatus(L.F("Code send failed: {0}", ex.Message), true);
        }
    }

    /// <summary>
    /// Signs in and saves the session. A session that expired earlier for another user stops
    /// that user's run first. A result for a flow that is no longer current carries nothing.
    /// </summary>
    private async Task<AuthLoginResult> LoginAsync(string email, string password, bool remember, int flowVersion)
    {
        TrackLauncherFunnel("launcher_login_started", new { email_domain = EmailDomain(email) });
        try
        {
            var (session, error) = await _accountService.LoginAsync(email, password, _runtimeService.GetHwid());
            if (flowVersion != _authFlowVersion) return new AuthLoginResult(null, null, null, null);
            if (session == null)
            {
                TrackLauncherFunnel("launcher_login_failed", new { error = error ?? "Login failed" });
                return new AuthLoginResult(null, error, email, error ?? L.T("Login failed."));
            }
            if (remember) SaveConfig("account_email", email);
            if (_expiredSessionUserId.HasValue && _expiredSessionUserId.Value != session.User?.Id)
                StopCurrentRun(skipServerNotify: true);
            _expiredSessionUserId = null;
            Logger.Info("[Launcher] Account login OK", new { email = session.User?.Email ?? email });
            TrackLauncherFunnel("launcher_login_success", new { user_id = session.User?.Id ?? 0 });
            return new AuthLoginResult(session.SessionToken, null, session.User?.Email ?? email, null);
        }
        catch (Exception ex)
        {
            TrackLauncherFunnel("launcher_login_failed", new { error = ex.Message });
            return new AuthLoginResult(null, null, email, L.F("Login failed: {0}", ex.Message));
        }
    }

    /// <summary>The loading panel's status text with its progress bar at the given fraction.</summary>
    private void SetLoadingProgress(double fraction, string text)
    {
        SetLoadingStatus(text);
        _pnlLoadingProgressTrack.Visible = true;
        _pnlLoadingProgressFill.Width = (int)Math.Round(_pnlLoadingProgressTrack.ClientSize.Width * Math.Clamp(fraction, 0, 1));
    }

    /// <summary>
    /// After a sign-in the launcher's server-side uploads (remote log, event audit) use the new
    /// token; false when a newer auth flow took over meanwhile.
    /// </summary>
    private Task<bool> ReconnectLauncherMiddlewareAsync(string token, int? flowVersion)
    {
        if (flowVersion.HasValue && flowVersion.Value != _authFlowVersion) return Task.FromResult(false);
        _auditAccountToken = token;
        return Task.FromResult(!string.IsNullOrWhiteSpace(token));
    }

    /// <summary>The signed-in start: the library with its Games section, then a refresh.</summary>
    private async Task EnterLauncherWorkspaceAsync(string email)
    {
        Logger.Info("[Launcher] Entering launcher workspace", new { email_domain = EmailDomain(email) });
        ShowPanel("Library");
        ShowLibrarySection("Games");
        await RefreshAccountLibraryAsync();
    }

    private async Task<bool> ResetPasswordAsync(string email, string code, string password)
    {
        try
        {
            var result = await _accountService.ResetPasswordAsync(email, code, password);
            if (!result.Ok)
            {
                SetAuthStatus(result.Error ?? L.T("Password reset failed."), true);
                return false;
            }
            SaveConfig("account_email", email);
            return true;
        }
        catch (Exception ex)
        {
            SetAuthStatus(L.F("Password reset failed: {0}", ex.Message), true);
            return false;
        }
    }

    private async Task<AuthRegisterResult> CompleteRegisterAsync(string email, string code, string password, string? acquisitionSource, bool notify)
    {
        TrackLauncherFunnel("launcher_register_started", new { email_domain = EmailDomain(email) });
        try
        {
            var result = await _accountService.RegisterAsync(email, password, code, notify, acquisitionSource);
            if (!result.Ok)
            {
                TrackLauncherFunnel("launcher_register_failed", new { error = result.Error ?? "Registration failed" });
                return new AuthRegisterResult(false, result.Error ?? L.T("Registration failed."));
            }
            TrackLauncherFunnel("launcher_register_success", new { email_domain = EmailDomain(email) });
            SaveConfig("account_email", email);
            return new AuthRegisterResult(false, null);
        }
        catch (Exception ex)
        {
            TrackLauncherFunnel("launcher_register_failed", new { error = ex.Message });
            return new AuthRegisterResult(false, L.F("Registration failed: {0}", ex.Message));
        }
    }

    // ------------------------------------------------------------------ GIFT OVERLAY

    /// <summary>
    /// The full overlay options SaveGiftOverlayOptions stored as JSON for the filter; null when
    /// there are none or they no longer parse.
    /// </summary>
    private GiftOverlayOptions? StoredGiftOverlayPresentation(IReadOnlyDictionary<string, string> cfg, string filter)
    {
        if (!cfg.TryGetValue(GiftOverlayScopedConfigKey(filter, "presentation"), out var raw) || string.IsNullOrWhiteSpace(raw))
            return null;
        try { return JsonSerializer.Deserialize<GiftOverlayOptions>(raw, _giftJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>The library's status line, which game-start progress is shown in.</summary>
    private void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetStatus(text)));
            return;
        }
        if (_lblLibraryStatus != null && !_lblLibraryStatus.IsDisposed) _lblLibraryStatus.Text = text;
    }

    /// <summary>
    /// The screen's DPI. Control.DeviceDpi and LogicalToDeviceUnits came with .NET Framework 4.7
    /// and Mono's Windows Forms lacks both, so the form reads the DPI itself.
    /// </summary>
    private new int DeviceDpi => UiTypography.ScreenDpi;

    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceDpi / 96.0);

    // ------------------------------------------------------------------ SMALL HELPERS

    /// <summary>
    /// Simulator failures go to the local log only (debug level), so a burst of clicks does not
    /// fill the uploaded log.
    /// </summary>
    private static void LogExceptionRecentOnly(string tag, Exception ex) =>
        Logger.Debug("[" + tag + "] " + ex.GetType().Name + ": " + ex.Message);

    /// <summary>An effect as the JSON object the game's giftPreset event carries.</summary>
    private static object ConvertEffectDefToObject(GiftEffectDef effect) =>
        JsonSerializer.SerializeToElement(effect, _giftJsonWrite);

    /// <summary>Selected tabs take the accent colour; Tag keeps the state for painting.</summary>
    private static void ApplyTabButtonState(Button button, bool selected)
    {
        button.Tag = selected;
        button.BackColor = selected ? Color.FromArgb(46, 65, 100) : Color.FromArgb(35, 38, 50);
        button.ForeColor = selected ? Color.White : Color.FromArgb(185, 192, 214);
        button.FlatAppearance.BorderColor = selected ? Color.FromArgb(114, 137, 218) : Color.FromArgb(55, 61, 82);
    }

    /// <summary>
    /// The game process of the run ended: the workspace's Stop button has nothing left to stop.
    /// </summary>
    private void SetCurrentRunCancelButtonEnabled(bool enabled)
    {
        if (_workspaceStart != null && !_workspaceStart.IsDisposed) _workspaceStart.Enabled = enabled;
    }

    // ------------------------------------------------------------------ TUTORIAL VIEW

    /// <summary>
    /// The library's Tutorial section: the steps of the cached or bundled tutorial, replaced by
    /// the server's copy once that arrives the first time the section is shown.
    /// </summary>
    private Panel CreateTutorialView()
    {
        var view = new Panel { Dock = DockStyle.Fill, Visible = false, AutoScroll = true, BackColor = Color.FromArgb(16, 17, 23), Padding = new Padding(32, 24, 32, 24) };
        var steps = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = view.BackColor };
        var title = new Label { Text = L.T("Tutorial"), Dock = DockStyle.Top, Height = 48, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 18f, FontStyle.Bold) };
        view.Controls.Add(steps);
        view.Controls.Add(title);
        void Render(IEnumerable<TutorialStep> items)
        {
            steps.SuspendLayout();
            foreach (var old in steps.Controls.Cast<Control>().ToArray()) old.Dispose();
            var width = Math.Max(320, view.ClientSize.Width - view.Padding.Horizontal - 24);
            foreach (var step in items)
            {
                steps.Controls.Add(new Label { Text = step.Title, UseMnemonic = false, AutoSize = false, Width = width, Height = 30, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 11.5f, FontStyle.Bold), Margin = new Padding(0, 12, 0, 2) });
                steps.Controls.Add(new Label { Text = step.Body, UseMnemonic = false, MaximumSize = new Size(width, 0), AutoSize = true, ForeColor = Color.FromArgb(185, 192, 214), Font = new Font(UiTypography.FamilyName, 10f), Margin = new Padding(0, 0, 0, 8) });
            }
            steps.ResumeLayout(true);
        }
        var client = new TutorialContentClient(_runtimeService.Config.ApiBaseUrl, L.Language);
        try { Render(client.ReadCache()?.Steps ?? BundledTutorial.GetSteps(L.Language)); }
        catch (Exception ex) { Logger.Warn("[Tutorial] No local tutorial: " + ex.Message); }
        var fetched = false;
        view.VisibleChanged += async (_, _) =>
        {
            if (!view.Visible || fetched) return;
            fetched = true;
            try { Render((await client.FetchAsync(CancellationToken.None)).Steps); }
            catch (Exception ex) { Logger.Warn("[Tutorial] Tutorial download failed: " + ex.Message); }
        };
        return view;
    }

    // ------------------------------------------------------------------ NESTED STATE

    /// <summary>The stopwatch and last mark LibraryPerfMark reads and moves.</summary>
    private struct LibraryPerfRun
    {
        public System.Diagnostics.Stopwatch perf;
        public long lastMarkMs;
    }

    /// <summary>The event and simulation flag AppendSimulationUserData writes from.</summary>
    private struct SimulationUserDataContext
    {
        public bool simulation;
        public TikTokRelayMonitor.RelayEvent ev;
    }

    /// <summary>The display name AppendSimulationUserData writes as "user".</summary>
    private struct SimulationUserIdentity
    {
        public string user;
    }

    /// <summary>
    /// The controls and state AuthFormState.SendCodeAsync works on: those of one sign-in form.
    /// </summary>
    private sealed partial class AuthFormState
    {
        public LauncherForm form = null!;
        public TextBox txtEmail = null!;
        public TextBox txtCode = null!;
        public Button btnSendCode = null!;
        public Label lblStatus = null!;
        public System.Windows.Forms.Timer sendCodeTimer = null!;
        public AuthMode currentMode;
        public int codeCountdown;

        private bool TryGetEmail(out string email)
        {
            email = txtEmail.Text.Trim();
            if (email.Contains('@') && email.Length >= 5) return true;
            ShowError(L.T("Please enter a valid email address."));
            return false;
        }

        private void ShowInfo(string message)
        {
            lblStatus.ForeColor = Color.FromArgb(74, 222, 128);
            lblStatus.Text = message;
        }

        private void ShowError(string message)
        {
            lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
            lblStatus.Text = message;
        }
    }

    /// <summary>
    /// Orders preset rules by event priority, then gift cost ascending, then effect polarity,
    /// then original position.
    /// </summary>
    private sealed class GiftPresetOrderingComparer
    {
        public Dictionary<string, int> giftCoinsByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, GiftEffectDef> effectById = new Dictionary<string, GiftEffectDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Non-gift rules, and gifts without a known positive coin value, sort after every
        /// priced gift. Example: gifts "A" at 5 coins and "B" at 1 coin put B before A, and a
        /// gift missing from the map goes after both.
        /// </summary>
        private int CoinsForGiftRule(GiftPresetRule rule)
        {
            if (!string.Equals(rule.EventType, "gift", StringComparison.OrdinalIgnoreCase))
                return int.MaxValue;
            string name = GetPresetConfigValue(rule.EventConfig, "gift_name");
            int coins;
            if (!giftCoinsByName.TryGetValue(name, out coins) || coins <= 0)
                return int.MaxValue;
            return coins;
        }
        /// <summary>
        /// Positive effects come before negative ones. Unknown effect ids and any other
        /// polarity come last.
        /// </summary>
        private int EffectPriority(GiftPresetRule rule)
        {
            GiftEffectDef effect;
            if (!effectById.TryGetValue(rule.EffectId, out effect))
                return 2;
            string polarity = EffectivePresetEffectPolarity(rule, effect);
            if (string.Equals(polarity, "positive", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(polarity, "negative", StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }
        public List<GiftPresetRule> Sort(IEnumerable<GiftPresetRule> rules)
        {
            // The original index is the final key, so rules that tie on every other key keep
            // their preset order.
            return rules.Select((rule, index) => new { Rule = NormalizePresetRule(rule), Index = index })
                .OrderBy(x => GetPresetEventOrder(x.Rule))
                .ThenBy(x => CoinsForGiftRule(x.Rule))
                .ThenBy(x => EffectPriority(x.Rule))
                .ThenBy(x => x.Index)
                .Select(x => x.Rule)
                .ToList();
        }
    }

    /// <summary>Preset rules in the order GiftPresetOrderingComparer gives them.</summary>
    private static List<GiftPresetRule> OrderPresetRulesLikeCatalog(
        IEnumerable<GiftPresetRule> rules, Dictionary<string, int> giftCoinsByName, Dictionary<string, GiftEffectDef> effectById) =>
        new GiftPresetOrderingComparer { giftCoinsByName = giftCoinsByName, effectById = effectById }.Sort(rules);

    // ------------------------------------------------------------------ LIVE CHECK

    /// <summary>
    /// Starts the one-second poller of the connected room: each tick whose next-check time has
    /// come runs LiveCheckTickAsync, until the room it was started for ends.
    /// </summary>
    private void StartLiveCheckPoller(int runVersion, CancellationToken cancellationToken)
    {
        _liveCheckTimer?.Stop();
        _liveCheckTimer?.Dispose();
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _liveCheckTimer = timer;
        _nextRoomCheck = DateTime.UtcNow;
        timer.Tick += async (_, _) =>
        {
            if (!IsCurrentRoom(runVersion, cancellationToken))
            {
                timer.Stop();
                timer.Dispose();
                if (ReferenceEquals(_liveCheckTimer, timer)) _liveCheckTimer = null!;
                return;
            }
            if (DateTime.UtcNow >= _nextRoomCheck) await LiveCheckTickAsync();
            else RefreshRoomCard();
        };
        timer.Start();
    }
}

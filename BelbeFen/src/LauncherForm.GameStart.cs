/*
 * Starts the selected library game and prepares its Gift Tools, package and TikTok address panel,
 * all as partial members of the launcher form. A start first runs the update check. External games
 * only open a browser link. Other games pass a Pro check and a TikTok target check, then begin a
 * new run (a version number plus a cancellation token), ask the account service to start the game,
 * and take either the Roblox session path or the package-download-and-launch path. After each
 * await the run is checked again, so a replaced run exits without touching the shared `_active*`
 * and `_workspace*` fields.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Concentus.Structs;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
         /// <summary>
         /// Returns early on any refusal or cancel. `restoreStartButton` tells the finally block
         /// whether to re-enable the library buttons; paths that refresh the library or return to
         /// it clear the flag so those routines own the button state.
         /// </summary>
         private async Task StartCurrentGameFromLibraryAsync()
         {
             // The returned operation id ties every later Logger.Step, Complete and Fail call in
             // this method to one logged operation.
             string opId = Logger.BeginOperation("start_game", new { gameId = GetSelectedGameId() });
             // Both buttons are disabled before the first await so a second click cannot start a
             // parallel launch; the finally block re-enables them.
             _btnLibrarySetup.Enabled = false;
            _btnLibraryStart.Enabled = false;
            _lblLibraryStatus.Text = L.T("Starting...");
            var restoreStartButton = true;

            try
            {
                // A false result ends the start here; the finally block still restores the buttons
                // and clears the status text.
                if (!await UpdateService.CheckAndUpdateBeforeLibraryActionAsync(_runtimeService.Config, this, "start_game"))
                {
                    return;
                }

                // External games never start a run or call the start API; the branch only confirms
                // and opens the game's URL, and records a funnel event if the user confirms.
                if (_selectedGame != null && IsExternalGame(_selectedGame))
                {
                    var gameId = GetSelectedGameId();
                    var externalSlug = _selectedGame.Slug ?? "";
                    _lblLibraryStatus.Text = L.T("Opening external game...");
                    Logger.Step(opId, "visit_external_game", new { gameId, slug = externalSlug });
                    var confirmed = ConfirmAndOpenExternalUrl(
                        _selectedGame.ExternalUrl ?? string.Empty,
                        L.T("Open External Game"),
                        L.T("This game opens in your browser and is not hosted by DrameVik."),
                        L.T("Visit Game"),
                        "external_game");
                    if (!confirmed)
                    {
                        Logger.Step(opId, "visit_external_game_cancelled", new { gameId, slug = externalSlug });
                        _lblLibraryStatus.Text = L.T("Ready");
                        return;
                    }

                    TrackLauncherFunnel("launcher_external_visit_clicked", new { host = ExternalUrlHost(_selectedGame.ExternalUrl) }, gameId, externalSlug);
                    Logger.Complete(opId, "visit_external_game", new { gameId });
                    return;
                }

                // Checked before any run is created, so a refusal leaves any current run
                // untouched.
                if (!await EnsureProForPlayAsync())
                {
                    return;
                }

                string monitorTarget = "";
                // Uses the saved TikTok target when it is valid; otherwise the user is prompted,
                // and cancelling the prompt aborts the start before the previous run is stopped.
                if (!TryGetSavedTikTokTarget(out monitorTarget, out var invalidMessage))
                {
                    Logger.Step(opId, "missing_tiktok_target", new { invalidMessage });
                    if (!PromptForTikTokLiveTargetBeforeStart(invalidMessage, out monitorTarget))
                    {
                        Logger.Step(opId, "missing_tiktok_target_cancelled", null);
                        return;
                    }
                    Logger.Step(opId, "missing_tiktok_target_saved", null);
                    _lblLibraryStatus.Text = L.T("Starting...");
                }

                ReconcileSidebarRoom();
                // Order matters: the old run is stopped before StartNewRun issues a new version
                // and token, so callbacks of the old run fail IsCurrentRun from here on.
                StopCurrentRun(reconcileRoom: true);
                var activeCts = StartNewRun(out var runVersion);
                ResetTikTokFunnelFlags();
                var runToken = activeCts.Token;

                var selectedGameId = GetSelectedGameId();
                var selectedSlug = _selectedGame?.Slug ?? "";
                TrackLauncherFunnel("launcher_start_clicked", new { selectedGameId, selectedSlug }, selectedGameId, selectedSlug);
                var hwid = _runtimeService.GetHwid();
                Logger.Step(opId, "request_start_game", new { gameId = selectedGameId });
                // A null `launch` means the server refused; `startError` then carries the reason,
                // or is null and a generic message is used.
                var (launch, startError) = await _accountService.StartGameAsync(selectedGameId, hwid);
                // Another start or stop may have replaced this run during the await; in that case
                // this call exits without changing shared state.
                if (!IsCurrentRun(runVersion, runToken))
                {
                    return;
                }

                if (launch == null)
                {
                    Logger.Step(opId, "start_game_denied", new { gameId = selectedGameId, reason = startError });
                    TrackLauncherFunnel("launcher_start_api_failed", new { reason = startError ?? "Game access denied" }, selectedGameId, selectedSlug);
                    ShowFailureFeedback(startError ?? L.T("Game access denied."), L.T("Start Failed"));
                    // The library refresh below rebuilds the buttons for the new access state, so
                    // the finally block must not override them.
                    restoreStartButton = false;
                    await RefreshAccountLibraryAsync();
                    return;
                }

                Logger.Info("[Launcher] Account game start OK", new { gameId = selectedGameId, launch.Game.Title });
                TrackLauncherFunnel("launcher_start_api_ok", new
                {
                    launch.Game.Title,
                    launcher = IsRobloxGame(launch.Game) ? "roblox" : "package",
                    launch.Game.PackageVersion
                }, GetLaunchGameId(launch.Game), launch.Game.Slug);

                // Roblox games download no package; instead a server-side session supplies a
                // connect code that the player enters in Roblox.
                if (IsRobloxGame(launch.Game))
                {
                    Logger.Step(opId, "create_roblox_session", new { gameId = selectedGameId, slug = launch.Game.Slug });
                    var (roblox, robloxError) = await _accountService.CreateRobloxSessionAsync(selectedGameId, hwid);
                    if (!IsCurrentRun(runVersion, runToken))
                    {
                        return;
                    }

                    if (roblox == null)
                    {
                        Logger.Step(opId, "roblox_session_denied", new { gameId = selectedGameId, reason = robloxError });
                        TrackLauncherFunnel("launcher_start_api_failed", new { reason = robloxError ?? "Roblox session could not be created" }, selectedGameId, launch.Game.Slug);
                        ShowFailureFeedback(robloxError ?? L.T("Roblox session could not be created."), L.T("Start Failed"));
                        restoreStartButton = false;
                        await RefreshAccountLibraryAsync();
                        return;
                    }

                    // GetLaunchGameId may yield zero or less; the selected id is then used.
                    // Example: launch id 0 and selected id 42 give `_activeGameId` 42.
                    _activeGameId = GetLaunchGameId(launch.Game);
                    if (_activeGameId <= 0)
                    {
                        _activeGameId = selectedGameId;
                    }

                    // A blank slug falls back to the id written in invariant culture, e.g. id 42
                    // gives slug "42", so later lookups keyed by slug still get a value.
                    _activeGameSlug = string.IsNullOrWhiteSpace(launch.Game.Slug)
                        ? _activeGameId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : launch.Game.Slug;
                    _activeGameIsRoblox = true;
                    _activeRobloxSession = roblox;
                    await PrepareRobloxGiftToolsContextAsync(launch.Game, runToken);
                    if (!IsCurrentRun(runVersion, runToken))
                    {
                        return;
                    }

                    // The second argument is true when the session has no Roblox URL, which is
                    // also the case logged below as Studio local debug mode.
                    var connected = ShowRobloxConnectCode(roblox, string.IsNullOrWhiteSpace(roblox.RobloxUrl));
                    if (!IsCurrentRun(runVersion, runToken))
                    {
                        return;
                    }

                    // Declining the connect code stops the run and returns to the library, which
                    // sets the buttons itself, hence the cleared restore flag.
                    if (!connected)
                    {
                        Logger.Step(opId, "roblox_connect_cancelled", new { gameId = _activeGameId });
                        restoreStartButton = false;
                        StopRunAndReturnToLibrary();
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(roblox.RobloxUrl))
                    {
                        LogMessage(
                            "[Roblox] Roblox Studio local debug mode. Press Play in Studio, then enter code " + roblox.Code + ".",
                            ColorGift,
                            true);
                    }

                    // On success the run stays active. Buttons are re-enabled here because the
                    // method returns with the run still live.
                    _btnLibrarySetup.Enabled = true;
                    _btnLibraryStart.Enabled = true;
                    _workspaceStartedGame = launch.Game;
                    _workspaceGameReady = true;
                    // The report loop is not awaited; it receives the run version and token so it
                    // can stop when this run is replaced or cancelled.
                    _ = ReportCurrentLiveRoomLoopAsync(launch.Game, monitorTarget, hwid, runVersion, runToken);
                    return;
                }

                Logger.Step(opId, "prepare_package", new { gameId = selectedGameId, slug = launch.Game.Slug, version = launch.Game.PackageVersion });
                TrackLauncherFunnel("launcher_package_prepare_started", new { prepareVersion = launch.Game.PackageVersion, packageSize = launch.Game.PackageSize }, GetLaunchGameId(launch.Game), launch.Game.Slug);
                // Non-cancellation failures are recorded as a funnel event and rethrown to the
                // outer catch, which logs them and shows a Start Error; cancellations skip the
                // funnel and reach the silent cancellation catch.
                try
                {
                    await PreparePackageForLaunchAsync(launch.Game, runToken);
                }
                catch (Exception packageEx) when (!(packageEx is OperationCanceledException))
                {
                    TrackLauncherFunnel("launcher_package_failed", new { error = packageEx.Message, prepareVersion = launch.Game.PackageVersion }, GetLaunchGameId(launch.Game), launch.Game.Slug);
                    throw;
                }
                if (!IsCurrentRun(runVersion, runToken))
                {
                    return;
                }
                // Same id fallback as the Roblox path: a non-positive launch id is replaced by the
                // selected id.
                _activeGameId = GetLaunchGameId(launch.Game);
                if (_activeGameId <= 0)
                {
                    _activeGameId = selectedGameId;
                }
                // The game session is initialised with the resolved id before the launch is
                // attempted.
                InitGameSession(_activeGameId);
                _btnLibrarySetup.Enabled = true;
                _btnLibraryStart.Enabled = true;

                var gameLaunched = await EnsureGameLaunchedAsync(runVersion, runToken);
                if (!IsCurrentRun(runVersion, runToken))
                {
                    return;
                }

                _workspaceGameReady = gameLaunched;
                // A failed launch stops the run with room reconciliation but keeps the restore
                // flag, so the finally block re-enables the buttons.
                if (!gameLaunched)
                {
                    StopCurrentRun(reconcileRoom: true);
                    return;
                }

                _workspaceStartedGame = launch.Game;
                // Unlike the Roblox path, the report loop gets "@" plus `_monitorHandle` rather
                // than the `monitorTarget` read earlier.
                _ = ReportCurrentLiveRoomLoopAsync(launch.Game, "@" + _monitorHandle, hwid, runVersion, runToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a normal stop: nothing is logged or shown, and the
                // finally block still runs.
                return;
            }
            catch (Exception ex)
            {
                Logger.Fail(opId, "start_game", ex);
                ShowFailureFeedback(ex.Message, L.T("Start Error"));
            }
            finally
            {
                if (restoreStartButton && !IsDisposed)
                {
                    // Setup is enabled only for an owned, non-external selected game; Start is
                    // enabled whenever the buttons are restored.
                    var hasSelectedGame = _selectedGame != null && _selectedGame.Owned != 0;
                    var selectedExternal = _selectedGame != null && IsExternalGame(_selectedGame);
                    _btnLibrarySetup.Enabled = hasSelectedGame && !selectedExternal;
                    _btnLibraryStart.Enabled = true;
                }
                if (!IsDisposed)
                {
                    // The status label is cleared on every exit while the form is alive, success
                    // included.
                    _lblLibraryStatus.Text = "";
                }
            }
        }

        /// <summary>
        /// Authorises setup with the server first. A changed permission triggers an unawaited
        /// library refresh. Denied users are sent to the purchase screen after the workspace draft
        /// is saved. An existing game workspace is switched to its Live view. Otherwise the Gift
        /// Tools context is prepared and the gift mapping dialog opens with launch-after-setup
        /// enabled.
        /// </summary>
        private async Task OpenSelectedGameGiftToolsAsync()
        {
            var (setupAccess, setupError) = await _accountService.AuthorizeSetupAsync(_runtimeService.GetHwid(), true);
            // The form may have been closed during the server call; touching controls after
            // disposal would throw.
            if (IsDisposed)
            {
                return;
            }

            if (setupAccess == null)
            {
                LauncherDialog.Show(this, setupError ?? L.T("Game access denied."), L.T("Error"));
                return;
            }

            // The rendered-list cache is dropped before the unawaited refresh whenever the stored
            // setup flag differs from the server's answer.
            if (_librarySetupAllowed != setupAccess.Allowed)
            {
                _librarySetupAllowed = setupAccess.Allowed;
                _renderedLibraryGames = null;
                _ = RefreshAccountLibraryAsync();
            }

            if (!setupAccess.Allowed)
            {
                // The purchase screen opens only if saving the draft succeeds; a false result
                // keeps the user where they are.
                if (!await SaveWorkspaceDraftIfNeededAsync())
                {
                    return;
                }
                ShowGamePurchase();
                return;
            }

            if (HasGameWorkspace)
            {
                ShowLibrarySection("Games");
                _gameWorkspace.SelectLive(true);
                return;
            }

            // A previous gift mapping dialog that is still open is closed before a new one is
            // prepared and shown.
            var existing = _giftMapDlg;
            if (existing != null && !existing.IsDisposed)
            {
                _giftMapDlg.Close();
            }

            if (!await PrepareSelectedGameGiftToolsContextAsync())
            {
                return;
            }

            ShowGiftMappingDialog(launchAfterSetup: true);
        }

        /// <summary>
        /// Copies the overlay link only after the selected game's Gift Tools context has been
        /// prepared; a failed preparation has already shown its own message.
        /// </summary>
        private async Task CopySelectedGameOverlayLinkAsync()
        {
            if (!await PrepareSelectedGameGiftToolsContextAsync())
            {
                return;
            }

            await CopyGiftOverlayLink(null, null, false);
        }

        /// <summary>
        /// Returns true only when the server prepared the tools, the settings preview loaded and
        /// the overlay state refreshed, all while the form stayed open. The `_giftToolsPreparing`
        /// guard makes a call that overlaps a running preparation return false at once.
        /// </summary>
        private async Task<bool> PrepareSelectedGameGiftToolsContextAsync()
        {
            if (_giftToolsPreparing)
            {
                return false;
            }

            var selected = _selectedGame;
            if (selected == null)
            {
                LauncherDialog.Show(this, L.T("Select a game first."), L.T("Gift Tools"));
                return false;
            }
            if (IsExternalGame(selected))
            {
                LauncherDialog.Show(this, L.T("External referral games open in your browser and do not use Gift Tools."), L.T("Gift Tools"));
                return false;
            }

            // The guard is set only after the selection checks, so those early returns have
            // nothing to undo; the finally block clears it.
            _giftToolsPreparing = true;
            _btnLibrarySetup.Enabled = false;
            _btnLibraryStart.Enabled = false;
            _btnLibraryRefresh.Enabled = false;
            _libraryGrid.Enabled = false;
            _lblLibraryStatus.Text = L.T("Preparing Gift Tools...");

            try
            {
                var gameId = GetSelectedGameId();
                var hwid = _runtimeService.GetHwid();
                var (prepared, prepareError) = await _accountService.PrepareGameToolsAsync(gameId, hwid, preview: false);
                if (IsDisposed)
                {
                    return false;
                }

                if (prepared == null)
                {
                    LauncherDialog.Show(this, prepareError ?? L.T("Game access denied."), L.T("Gift Tools"));
                    await RefreshAccountLibraryAsync();
                    return false;
                }

                // This source is local and not linked to the run token, so stopping a run does not
                // cancel the settings preview step.
                using var prepareCts = new CancellationTokenSource();
                await PrepareSettingsPreviewAsync(prepared, prepareCts.Token);
                if (IsDisposed)
                {
                    return false;
                }

                // A non-positive id from the prepared game falls back to the selected id, as in
                // the start path.
                _activeGameId = GetLaunchGameId(prepared.Game);
                if (_activeGameId <= 0)
                {
                    _activeGameId = gameId;
                }

                // Awaited here, unlike the unawaited refresh in package preparation, so "Gift
                // Tools ready" appears only after the overlay state is current.
                await RefreshGiftOverlayStateAsync(null, null, null, null, null, false);
                if (IsDisposed)
                {
                    return false;
                }

                _lblLibraryStatus.Text = L.T("Gift Tools ready");
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!IsDisposed)
                {
                    _lblLibraryStatus.Text = L.T("Gift Tools canceled");
                }
                return false;
            }
            catch (Exception ex)
            {
                if (!IsDisposed)
                {
                    _lblLibraryStatus.Text = L.T("Gift Tools failed");
                    LauncherDialog.Show(this, ex.Message, L.T("Gift Tools"));
                }
                return false;
            }
            finally
            {
                // Cleared before the disposal check so the guard is reset even when the form
                // closed mid-preparation.
                _giftToolsPreparing = false;
                if (!IsDisposed)
                {
                    var hasSelectedGame = _selectedGame != null && _selectedGame.Owned != 0;
                    var selectedExternal = _selectedGame != null && IsExternalGame(_selectedGame);
                    _btnLibrarySetup.Enabled = hasSelectedGame && !selectedExternal;
                    _btnLibraryStart.Enabled = true;
                    _btnLibraryRefresh.Enabled = true;
                    _libraryGrid.Enabled = true;
                    // "Gift Tools ready" is replaced by "Ready" only on the library home with an
                    // owned game selected; any other status, such as a failure text, is left as
                    // is.
                    if (IsLibraryHomeVisible() && hasSelectedGame && _lblLibraryStatus.Text == L.T("Gift Tools ready"))
                    {
                        _lblLibraryStatus.Text = L.T("Ready");
                    }
                }
            }
        }

         /// <summary>
         /// The active config, files and root are cleared first, so a failure leaves no config from
         /// a previous package active. Without package info the bundled fallback config is used, or
         /// an InvalidOperationException is thrown if there is none. Both branches then run the
         /// same steps in the same order: capture the default gift mapping, await the cloud mapping
         /// sync, apply the persisted override and the audio overrides, and start an unawaited
         /// overlay refresh.
         /// </summary>
         private async Task PreparePackageForLaunchAsync(LauncherStartGameInfo game, CancellationToken cancellationToken)
         {
             _activeLaunchCfg = null;
            _activePackageFiles = null;
            _activePackageRoot = null;
            _activeGameSlug = string.IsNullOrWhiteSpace(game.Slug)
                ? game.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : game.Slug;
            // A non-positive package id falls back to the selected library game id.
            _activeGameId = game.Id > 0 ? game.Id : GetSelectedGameId();

            if (!GamePackageService.HasPackageInfo(game))
            {
                if (_fallbackLaunchCfg == null)
                {
                    throw new InvalidOperationException("This game has no package configured and no bundled fallback game exists.");
                }

                _lblLibraryStatus.Text = L.T("Using bundled game...");
                _activeLaunchCfg = _fallbackLaunchCfg;
                CaptureActiveDefaultGiftMapping();
                await SyncCloudGiftMappingBeforeApplyAsync(cancellationToken);
                ApplyPersistedGiftMappingOverride();
                ApplyGameAudioOverridesToActiveGame();
                _ = RefreshGiftOverlayStateAsync(null, null, null, null, null, false);
                TrackLauncherFunnel("launcher_package_ready", new { source = "bundled_fallback" }, _activeGameId, _activeGameSlug);
                return;
            }

            _lblLibraryStatus.Text = L.T("Preparing game package...");
            var prepared = await ShowPackageProgressDialogAsync(
                game,
                cancellationToken,
                (progress, operationCancellationToken) => _runtimeService.PrepareGamePackageAsync(
                    game,
                    progress,
                    operationCancellationToken));
            // The dialog can also finish after the caller's token is cancelled; throwing here
            // keeps a cancelled run from installing the prepared package.
            cancellationToken.ThrowIfCancellationRequested();
            _activeLaunchCfg = prepared.Config;
            _activePackageFiles = prepared.Files;
            _activePackageRoot = prepared.ContentRoot;
            CaptureActiveDefaultGiftMapping();
            await SyncCloudGiftMappingBeforeApplyAsync(cancellationToken);
            ApplyPersistedGiftMappingOverride();
            ApplyGameAudioOverridesToActiveGame();
            _ = RefreshGiftOverlayStateAsync(null, null, null, null, null, false);
            _lblLibraryStatus.Text = L.F("Ready: {0} v{1}", prepared.Slug, prepared.Version);
            TrackLauncherFunnel("launcher_package_ready", new { prepared.Slug, prepared.Version }, _activeGameId, _activeGameSlug);
        }

        /// <summary>
        /// Runs `operation` while a modal progress dialog is open and returns its package. The
        /// method body has no await: ShowDialog blocks in a modal message loop, and the async Shown
        /// handler runs inside that loop until it closes the dialog. Errors from the operation are
        /// captured and rethrown after the dialog returns, and a null result becomes an
        /// InvalidOperationException.
        /// </summary>
        private async Task<PreparedGamePackage> ShowPackageProgressDialogAsync(
            LauncherStartGameInfo game,
            CancellationToken cancellationToken,
            Func<IProgress<PackageProgressUpdate>, CancellationToken, Task<PreparedGamePackage>> operation)
        {
            // The linked source is cancelled by the dialog's cancel action and also by the
            // caller's token, so either one stops the operation; cancelling the dialog does not
            // cancel the caller's token.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using var dialog = new PackageProgressDialog(
                game.Title,
                () => linkedCts.Cancel(),
                titleText: "Preparing game package...",
                preparingMessage: "Preparing game package...",
                cancelingMessage: "Stopping package preparation...");
            PreparedGamePackage result = null;
            Exception error = null;

            // Starting the work in Shown guarantees the dialog is visible first; the Progress
            // instance is created on the UI thread, so ApplyUpdate callbacks are posted back to
            // that thread.
            dialog.Shown += async (_, _) =>
            {
                try
                {
                    var progress = new Progress<PackageProgressUpdate>(dialog.ApplyUpdate);
                    result = await operation(progress, linkedCts.Token);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    // The dialog may already be disposed if it was closed another way. AllowClose
                    // is called before Close, and the dialog result is not read afterwards: the
                    // captured `error` alone decides success.
                    if (!dialog.IsDisposed)
                    {
                        dialog.AllowClose();
                        dialog.DialogResult = error == null ? DialogResult.OK : DialogResult.Cancel;
                        dialog.Close();
                    }
                }
            };

            dialog.ShowDialog(this);
            if (error != null)
            {
                throw error;
            }

            return result ?? throw new InvalidOperationException("Package preparation did not return a result.");
        }

        /// <summary>
        /// Builds the hidden TikTok address panel: a fixed 620x330 card kept centered in a
        /// full-size panel, with a title, a hint, a text box pre-filled from the saved "address"
        /// config value, an Open Monitor button and a Back to Games button.
        /// </summary>
        private void InitAddressPanel()
        {
            _pnlAddress = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = false,
                BackColor = Color.FromArgb(16, 17, 23)
            };

            var card = CreateLibraryCard();
            card.Size = new Size(620, 330);
            // Recentering runs on every layout pass. Example: a 1000x700 panel places the card at
            // (190, 185).
            _pnlAddress.Layout += (_, _) =>
            {
                card.Location = new Point(
                    (_pnlAddress.Width - card.Width) / 2,
                    (_pnlAddress.Height - card.Height) / 2);
            };

            var lblTitle = new Label
            {
                Text = L.T("Connect TikTok Live"),
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 18f, FontStyle.Bold),
                Location = new Point(0, 42),
                Size = new Size(620, 38),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var lblHint = new Label
            {
                Text = L.T("Enter the streamer handle or full live URL before opening the monitor."),
                ForeColor = Color.FromArgb(150, 155, 170),
                Font = new Font(UiTypography.FamilyName, 9f),
                Location = new Point(0, 84),
                Size = new Size(620, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var txtAddress = new TextBox
            {
                Name = "txtAddress",
                PlaceholderText = L.T("@username or https://www.tiktok.com/@username/live"),
                Location = new Point(90, 134),
                Width = 440,
                Height = 36,
                BackColor = Color.FromArgb(35, 38, 50),
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 10f),
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center
            };
            // Only a saved "address" entry pre-fills the box; without one the placeholder text
            // shows.
            if (LoadConfig().TryGetValue("address", out var savedAddress))
            {
                txtAddress.Text = savedAddress;
            }

            var btnConnect = CreateLibraryActionButton(L.T("Open Monitor"), Color.FromArgb(114, 137, 218), Color.White, compact: false);
            btnConnect.Location = new Point(90, 200);
            btnConnect.Size = new Size(440, 46);
            // Invalid input shows the normaliser's message and reselects the text. Valid input is
            // saved and displayed in normalized form, then the current run is replaced by a new
            // one. Unlike the library start, the session uses the runtime config's GameId rather
            // than the selected game.
            btnConnect.Click += async (_, _) =>
            {
                if (!TryNormalizeTikTokTarget(txtAddress.Text.Trim(), out var normalized, out var invalidMessage))
                {
                    LauncherDialog.Show(this, invalidMessage, L.T("Input Error"));
                    txtAddress.Focus();
                    txtAddress.SelectAll();
                    return;
                }

                SaveConfig("address", normalized);
                txtAddress.Text = normalized;
                SetMonitorTargetText(normalized);
                StopCurrentRun(reconcileRoom: true);
                var activeCts = StartNewRun(out var runVersion);
                InitGameSession(_runtimeService.Config.GameId);
                ReconcileSidebarRoom();

                var gameLaunched = await EnsureGameLaunchedAsync(runVersion, activeCts.Token);
                // Both checks ask whether this run is still current, so a run replaced during the
                // launch cannot overwrite the ready flag or send the user back to the library.
                if (IsCurrentRun(runVersion, activeCts.Token))
                {
                    _workspaceGameReady = gameLaunched;
                }
                if (!gameLaunched && IsCurrentRun(runVersion, activeCts.Token))
                {
                    StopRunAndReturnToLibrary();
                }
            };

            var btnBack = CreateLibraryActionButton(L.T("Back to Games"), Color.FromArgb(35, 38, 50), Color.White, compact: false);
            btnBack.Location = new Point(90, 256);
            btnBack.Size = new Size(440, 36);
            // Stops any run and returns to the library view without saving the text box contents.
            btnBack.Click += (_, _) =>
            {
                StopRunAndReturnToLibrary();
            };

            card.Controls.AddRange(new Control[] { lblTitle, lblHint, txtAddress, btnConnect, btnBack });
            _pnlAddress.Controls.Add(card);
            _mainContainer.Controls.Add(_pnlAddress);
        }
    }
}

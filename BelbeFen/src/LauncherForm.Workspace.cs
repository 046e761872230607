/*
 * Handles test-control requests against the running game and manages the embedded game setup
 * workspace. Test requests are checked against the active game and the armed test run. They then
 * go through the relay, simulated-gift or Webcast gift paths, and _testTransport labels the
 * transport for the duration of each call. Executions are remembered with their audit context
 * until the game reports a result. The workspace methods share _workspaceBusy as a reentrancy
 * guard: each one disables navigation while it works, restores it in finally, and calls
 * UpdateWorkspaceStatus to refresh the footer. MountGameWorkspace must run before the others take
 * effect, and DetachGameWorkspace undoes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.WebSockets;
using Google.Protobuf;
using Google.Protobuf.Collections;
using TikTokLive;
using System.Security.Cryptography;

using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;

using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Dispatches on the "op" property. "status", "capture" and "arm" answer directly; "send",
        /// "replay_webcast" and "replay_relay" inject an interaction. A missing required property
        /// throws from GetProperty.
        /// </summary>
        private async Task<object> HandleTestRequest(JsonElement request)
        {
            string op = request.GetProperty("op").GetString() ?? "";
            // captureEnabled is derived by comparing the current time with the capture expiry, and
            // sessions reads 0 when there is no dispatcher.
            if (op == "status") return new { version = LauncherVersionText, activeGameId = _activeGameId, activeGameSlug = _activeGameSlug, sessions = _dispatcher?.SessionCount ?? 0, testRun = _testRun, playReady = _activeGameId > 0, runVersion = _runVersion, captureEnabled = DateTime.UtcNow < _captureUntil, captureFile = _captureFile, captureCount = _captureCount, observations = _testObservations.ToArray() };
            // Enabling stores an expiry four hours ahead instead of a flag, so capture lapses by
            // itself; disabling stores MinValue so the comparison is false. Each enable starts a
            // new .jsonl file named from the UTC time plus a random GUID and resets the count,
            // while disabling keeps the last file name in the reply.
            if (op == "capture") { bool enabled = request.GetProperty("enabled").GetBoolean(); _captureUntil = enabled ? DateTime.UtcNow.AddHours(4) : DateTime.MinValue; if (enabled) { string dir = System.IO.Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "TestControl", "Captures"); Directory.CreateDirectory(dir); _captureFile = System.IO.Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".jsonl"); _captureCount = 0; } return new { enabled, captureFile = _captureFile, maxRecords = 1000 }; }
            // Arming needs a running game. The fresh run id must be echoed back as test_run on
            // later sends. Draining the observation queue keeps results of an earlier run out of
            // the new one.
            if (op == "arm") { if (_activeGameId <= 0 || _runCts == null) throw new InvalidOperationException("Start a staging game first"); _testRun = Guid.NewGuid().ToString("N"); while (_testObservations.TryDequeue(out _)) { } ObserveTest("armed", new { note = "New simulation identifier; LIVE monitoring remains unchanged." }); return new { testRun = _testRun, gameId = _activeGameId, runVersion = _runVersion }; }
            // Unknown operations are rejected here, before any game or sign-in checks.
            if (op != "send" && op != "replay_webcast" && op != "replay_relay") throw new ArgumentException("Unknown test operation");
            // The run version is captured now so the code can later tell whether the game
            // restarted while this request was being processed.
            int gameId = request.GetProperty("game_id").GetInt32(); if (gameId <= 0 || gameId != _activeGameId || string.IsNullOrEmpty(_auditAccountToken)) throw new InvalidOperationException("Start the intended game and sign in first"); if (request.GetProperty("test_run").GetString() != _testRun) throw new InvalidOperationException("Game session changed; fetch the current status before sending"); int version = _runVersion;
            // Marks every event processed during this request with the operation name; finally
            // clears it even when processing throws.
            _testTransport.Value = op;
            try
            {
                if (op == "replay_webcast")
                {
                    // The size limit is checked on the decoded bytes. A null payload string
                    // becomes "" and therefore an empty array.
                    byte[] bytes = Convert.FromBase64String(request.GetProperty("payload_base64").GetString() ?? ""); if (bytes.Length > 65536) throw new ArgumentException("Gift payload too large");
                    // The room is "test:" plus the armed run id, and the simulation flag keeps
                    // this payload out of capture.
                    long messageId = request.GetProperty("message_id").GetInt64(); await ProcessWebcastGiftAsync(bytes, messageId, "test:" + _testRun, true);
                }
                else
                {
                    TikTokRelayMonitor.RelayEvent? rev;
                    if (op == "replay_relay")
                    {
                        JsonElement msg = request.GetProperty("message");
                        // A non-empty raw_json string is preferred and parsed like a live frame.
                        // Otherwise the "parsed" object, or the message itself, is deserialized as
                        // a RelayEvent.
                        rev = msg.TryGetProperty("raw_json", out JsonElement raw) && !string.IsNullOrEmpty(raw.GetString()) ? TikTokRelayMonitor.Parse(raw.GetString()) : JsonSerializer.Deserialize<TikTokRelayMonitor.RelayEvent>((msg.TryGetProperty("parsed", out JsonElement parsed) ? parsed : msg).GetRawText());
                    }
                    else rev = TikTokRelayMonitor.Parse(request.GetProperty("frame").GetRawText());
                    // Both parse routes can yield null, so this single check covers replay and
                    // send.
                    if (rev == null) throw new ArgumentException("A valid interaction frame is required");
                    // The validator is told whether quantities were given, since that selects the
                    // multi-frame gift scenario below.
                    TestInteractionValidation.Validate(rev, op, request.TryGetProperty("quantities", out _));
                    // The viewer identity is replaced so a replayed event cannot appear as a real
                    // viewer; the original id survives only as a suffix, e.g. "123" becomes
                    // "replay:123".
                    rev = rev with { UserId = "replay:" + rev.UserId, UniqueId = "replay", Nickname = "Test viewer", AvatarUrl = "" };
                    // Non-gift sends skip the gift simulation and go straight to the relay path.
                    if (op == "send" && rev.Type != "gift")
                    {
                        _testTransport.Value = "simulation_relay"; await ProcessRelayEventAsync(rev, true);
                    }
                    else if (op == "send" && request.TryGetProperty("quantities", out JsonElement b))
                    {
                        // The quantities string (default "1"), the duplicate and end_combo flags
                        // and the current tick count feed a scenario that yields relay frames,
                        // processed one by one in order.
                        var simulator = new TikTokGiftSimulator();
                        var sender = new TikTokGiftSimulator.Sender(rev.UserId, rev.Nickname, rev.UniqueId, rev.AvatarUrl);
                        var gift = new TikTokGiftSimulator.Gift(rev.GiftId, rev.GiftName, rev.DiamondCount, rev.GiftType == 1);
                        foreach (string frame in simulator.Scenario(sender, gift, Environment.TickCount64, b.GetString() ?? "1",
                            request.TryGetProperty("duplicate", out JsonElement dup) && dup.GetBoolean(),
                            request.TryGetProperty("end_combo", out JsonElement end) && end.GetBoolean()))
                        {
                            // Checked before every frame, so a game restart stops the remaining
                            // frames; frames already processed are not undone.
                            if (version != _runVersion) throw new InvalidOperationException("Game session changed; scenario stopped");
                            await ProcessSimulatedGiftAsync(TikTokRelayMonitor.Parse(frame)!);
                        }
                    }
                    else if (op == "send") await ProcessSimulatedGiftAsync(rev);
                    else await ProcessRelayEventAsync(rev, true);
                }
                // stale reports whether the run version moved during processing.
                return new { sent = true, stale = version != _runVersion, testRun = _testRun, note = "Processed is not proof of execution; inspect observations for game_execution." };
            }
            finally { _testTransport.Value = null; }
        }
        /// <summary>
        /// Non-gift events go to the relay path. Gifts take the relay path when a relay monitor
        /// exists, otherwise a synthetic Webcast message. The previous transport label is restored
        /// rather than cleared, because the scenario loop calls this while its own label is set.
        /// </summary>
        private async Task ProcessSimulatedGiftAsync(TikTokRelayMonitor.RelayEvent ev)
        {
            if (ev.Type != "gift") { await ProcessRelayEventAsync(ev, true); return; }
            string? previous = _testTransport.Value;
            try
            {
                // Validation intentionally exercises the PublicInteractions path. Only use synthetic Webcast replay when that path is unavailable.
                if (_relayMonitor != null) { _testTransport.Value = "simulation_relay"; await ProcessRelayEventAsync(ev, true); return; }
                // The synthetic Webcast bytes reuse the event's MsgId as the message id and the
                // armed run as the room.
                _testTransport.Value = "simulation_webcast"; await ProcessWebcastGiftAsync(GiftWireSimulation.Webcast(ev), ev.MsgId, "test:" + _testRun, true);
            }
            finally { _testTransport.Value = previous; }
        }
        /// <summary>
        /// Parses the protobuf gift, builds the string fields for dispatch, and settles the gift
        /// under source "simulation" or "webcast".
        /// </summary>
        private async Task ProcessWebcastGiftAsync(byte[] bytes, long messageId, string room, bool simulation = false)
        {
            var giftMsg = WebcastGiftMessage.Parser.ParseFrom(bytes);
            // Only simulated gifts are bounded: a repeat count of 0 or 1001 is rejected, 1 through
            // 1000 pass.
            if (simulation && (giftMsg.RepeatCount < 1 || giftMsg.RepeatCount > 1000)) throw new ArgumentException("Repeat count outside test limit");
            // Never let dashboard simulation turn a user's capture toggle into a customer-data retention control.
            if (!simulation) CaptureGift("webcast_gift", new { bytes = Convert.ToBase64String(bytes), messageId });
            // The gift id comes from the nested Gift when its Id is positive, otherwise from the
            // message's own GiftId. Numbers are formatted with the invariant culture so the
            // dispatched strings do not depend on the user's locale.
            var fields = new Dictionary<string, string> { ["gift_name"] = giftMsg.Gift?.Name ?? "Unknown Gift", ["gift_id"] = (giftMsg.Gift?.Id > 0 ? giftMsg.Gift.Id : giftMsg.GiftId).ToString(System.Globalization.CultureInfo.InvariantCulture), ["diamond_count"] = (giftMsg.Gift?.DiamondCount ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) };
            AddTikTokUserFields(fields, giftMsg.User);
            // Lets downstream consumers of the fields tell test gifts from real ones.
            if (simulation) fields["simulation"] = "true";
            await DispatchSettledGiftAsync(TikTokGiftSettlement.FromWebcast(giftMsg, messageId, room), fields, simulation ? "simulation" : "webcast");
        }
        /// <summary>
        /// Links an execution id to the current audit context. TryAdd keeps duplicates from being
        /// queued twice, and the oldest ids are evicted once more than 4096 are held; for example,
        /// adding the 4097th id drops the first.
        /// </summary>
        private void TrackExecution(string? id) { var context = _auditContext.Value; if (context == null || string.IsNullOrEmpty(id)) return; if (_executionContexts.TryAdd(id, context)) _executionOrder.Enqueue(id); while (_executionOrder.Count > 4096 && _executionOrder.TryDequeue(out string? old)) _executionContexts.TryRemove(old, out _); }
        private void OnGameExecution(string id, string state, string? info)
        {
            // Removing the entry means each id is reported once; unknown, repeated or evicted ids
            // are ignored.
            if (!_executionContexts.TryRemove(id, out var context)) return;
            var payload = new { execution_id = id, state, info, executed = state == "executed" };
            ObserveTest("game_execution", payload);
            // The audit entry uses the context captured when the execution was tracked, not
            // whatever run is current now.
            _eventAudit?.Add(context.Token, context.Run, context.Event, context.Game, context.Slug, "game_execution", context.Simulation, payload);
        }
        /// <summary>
        /// Saves when a save callback exists and there is either no draft predicate or a pending
        /// draft; otherwise reports success without saving.
        /// </summary>
        private Task<bool> SaveWorkspaceDraftIfNeededAsync() => _saveWorkspace != null && (_workspaceHasDraft?.Invoke() ?? true) ? _saveWorkspace() : Task.FromResult(true);
        private async Task WorkspacePrimaryActionAsync()
        {
            if (_workspaceBusy || !HasGameWorkspace) return;
            // Steps 0 and 1 advance the wizard; from step 2 on the same button starts or stops the
            // game.
            if (_gameWorkspace!.CurrentStep >= 2) await StartOrStopWorkspaceGameAsync();
            else await MoveWorkspaceStepAsync(1);
        }
        private async Task MoveWorkspaceStepAsync(int direction)
        {
            if (_workspaceBusy || !HasGameWorkspace) return;
            _workspaceBusy = true;
            _workspaceBusyText = L.T("Saving...");
            SetWorkspaceNavigationEnabled(false);
            UpdateWorkspaceStatus(null, EventArgs.Empty);
            try
            {
                // Backward navigation is display-only. Advancing persists the draft.
                if (direction > 0 && (_workspaceHasDraft?.Invoke() ?? true) && _saveWorkspace != null && !await _saveWorkspace()) return;
                // Rechecked after the await, since the workspace may have been disposed while
                // saving.
                if (HasGameWorkspace) _gameWorkspace!.SelectStep(_gameWorkspace.CurrentStep + direction);
            }
            catch (Exception ex)
            {
                Logger.Error("[Workspace] Save failed: " + ex.Message);
                LauncherDialog.Show(this, ex.Message, L.T("Error"));
            }
            finally { _workspaceBusy = false; SetWorkspaceNavigationEnabled(true); UpdateWorkspaceStatus(null, EventArgs.Empty); }
        }
        /// <summary>
        /// Saves without changing the step. The save result is ignored and only an exception is
        /// shown to the user.
        /// </summary>
        private async Task SaveWorkspaceInPlaceAsync()
        {
            if (_workspaceBusy || !HasGameWorkspace || _saveWorkspace == null) return;
            _workspaceBusy = true;
            _workspaceBusyText = L.T("Saving...");
            var workspace = _gameWorkspace!;
            workspace.SettingsHost.Enabled = false;
            SetWorkspaceNavigationEnabled(false);
            UpdateWorkspaceStatus(null, EventArgs.Empty);
            try { await _saveWorkspace(); }
            catch (Exception ex) { LauncherDialog.Show(this, ex.Message, L.T("Error")); }
            finally
            {
                _workspaceBusy = false;
                // The workspace may be disposed during the save, so the settings host is
                // re-enabled only if it still exists.
                if (!workspace.IsDisposed) workspace.SettingsHost.Enabled = true;
                SetWorkspaceNavigationEnabled(true);
                UpdateWorkspaceStatus(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Makes the feed header a drag handle that resizes the embedded feed, but only while a
        /// workspace is mounted.
        /// </summary>
        private void ConfigureEmbeddedFeed(Label header)
        {
            _feedHeader = header;
            header.VisibleChanged += (_, _) => header.Cursor = HasGameWorkspace ? Cursors.SizeNS : Cursors.Default;
            int startY = 0, startHeight = 0; bool dragging = false;
            // Records the screen Y and panel height at press; capturing the mouse keeps move
            // events arriving when the pointer leaves the header.
            header.MouseDown += (_, e) => { if (!HasGameWorkspace || e.Button != MouseButtons.Left) return; startY = Cursor.Position.Y; startHeight = _pnlMonitorLogPanel!.Height; dragging = true; header.Capture = true; };
            header.MouseMove += (_, _) =>
            {
                if (!dragging) return;
                _embeddedFeedCollapsed = false;
                // Dragging up grows the feed: start height 300 at Y 500, pointer at Y 450 gives
                // 350. The result is clamped between 180 and the body height (at least 180).
                _embeddedFeedHeight = Math.Clamp(startHeight + startY - Cursor.Position.Y, 180, Math.Max(180, _pnlMonitorBody!.Height));
                ApplyMonitorBodyLayout();
            };
            header.MouseUp += (_, _) => { dragging = false; header.Capture = false; };
            // Losing capture by any route, not just a mouse-up, ends the drag.
            header.MouseCaptureChanged += (_, _) => { if (!header.Capture) dragging = false; };
        }
        /// <summary>
        /// True while the workspace, monitor panel or address panel is showing.
        /// </summary>
        internal bool DeferLauncherUpdates => HasGameWorkspace || (_pnlMonitor?.Visible ?? false) || (_pnlAddress?.Visible ?? false);
        private bool HasGameWorkspace => _gameWorkspace is { IsDisposed: false };
        /// <summary>
        /// Stores the save and draft callbacks, embeds the settings form, configures the monitor
        /// panel for the right-hand layout, hides the library view and starts the status timer.
        /// </summary>
        private void MountGameWorkspace(Form settings, Control footer, Func<Task<bool>> save, Func<bool>? hasDraft = null)
        {
            _saveWorkspace = save;
            _workspaceHasDraft = hasDraft;
            var workspace = new EmbeddedGameWorkspace((_selectedGame?.Title ?? "") + " · " + L.T("Game Setup"));
            _gameWorkspace = workspace;
            workspace.BackButton.Click += async (_, _) => await LeaveGameWorkspaceAsync();
            // The monitor panel is visible only on the Live tab; switching to setup steps 0 or 1
            // notifies the setup-step callback.
            workspace.TabChanged += () => { _pnlMonitor!.Visible = workspace.LiveSelected; if (workspace.LiveSelected) ApplyMonitorFrameLayout(); else if (workspace.CurrentStep < 2) _workspaceSetupStep?.Invoke(workspace.CurrentStep); UpdateWorkspaceStatus(null, EventArgs.Empty); };
            // A Form must stop being top-level before WinForms allows adding it to another
            // control's Controls.
            settings.TopLevel = false; settings.FormBorderStyle = FormBorderStyle.None; settings.ShowInTaskbar = false; settings.MinimumSize = Size.Empty; settings.Dock = DockStyle.Fill; workspace.SettingsHost.Controls.Add(settings);
            _pnlMonitor!.Dock = DockStyle.Fill;
            _monitorRightOnly = true; _embeddedFeedCollapsed = false; _embeddedFeedHeight = int.MaxValue;
            if (TryGetSavedTikTokTarget(out string embeddedUsername, out _)) SetMonitorTargetText(embeddedUsername);
            _lblTargetAddress!.Visible = true;
            _txtMonitorTarget!.Visible = true;
            if (_monitorApply != null) _monitorApply.Visible = true;
            if (_monitorBack != null) _monitorBack.Visible = false;
            if (_monitorSetup != null) _monitorSetup.Visible = false;
            workspace.AddFooter(footer);
            _libraryHomeView!.Parent!.Controls.Add(workspace);
            workspace.BringToFront();
            _libraryHomeView.Visible = false;
            settings.Show();
            WorkspaceButtonStyle.ApplyTree(workspace);
            LoadGameIconIntoAsync(_selectedGame?.Icon, workspace.GameCover, workspace.GameInitial, "workspace-start");
            workspace.SelectLive(false);
            ApplyMonitorRightOnlyLayout();
            // Removing before adding keeps repeated mounts from attaching the tick handler twice.
            _workspaceStatusTimer.Tick -= UpdateWorkspaceStatus;
            _workspaceStatusTimer.Tick += UpdateWorkspaceStatus;
            _workspaceStatusTimer.Start();
            UpdateWorkspaceStatus(null, EventArgs.Empty);
        }
        private void UpdateWorkspaceStatus(object? sender, EventArgs e)
        {
            if (!HasGameWorkspace || _workspaceStart == null || _workspaceStart.IsDisposed) return;
            // The game counts as running only when it is ready and a run token exists.
            bool running = _workspaceGameReady && _runCts != null;
            _gameWorkspace!.SetGameRunning(running);
            int step = _gameWorkspace.CurrentStep;
            _workspaceStart.Enabled = !_workspaceBusy;
            // Step 0 shows "Next", step 1 shows "Next: Start Game", and later steps show Start or
            // Stop; busy text overrides all of them.
            _workspaceStart.Text = _workspaceBusy ? _workspaceBusyText : step switch { 0 => L.T("Next"), 1 => L.T("Next") + ": " + L.T("Start Game"), _ => running ? L.T("Stop Game") : L.T("▶ Start Game") };
            // While the game runs on step 2 the button uses the blue style instead of the yellow
            // primary.
            bool restart = step == 2 && running;
            SetWorkspaceActionColor(_workspaceStart, !restart);
            if (_workspaceCopy != null) { _workspaceCopy.Visible = false; _workspaceCopy.Enabled = !_workspaceBusy; }
            if (_workspaceSave != null) { _workspaceSave.Visible = step < 2; _workspaceSave.Enabled = !_workspaceBusy; }
            if (_workspacePrevious != null) { _workspacePrevious.Visible = step > 0; _workspacePrevious.Enabled = !_workspaceBusy; }
            if (_workspaceHint != null) _workspaceHint.Text = _workspaceBusy ? _workspaceBusyText : step switch { 0 => L.T("Next") + " → " + L.T("Overlay"), 1 => L.T("Copy Link") + " → TikTok LIVE Studio → " + L.T("Next"), _ => running ? L.T("Game running") : L.T("Game not started") };
            // Steps 0 and 1 prefix the hint with the save state; with no draft predicate it always
            // reads "Saved".
            if (step < 2 && !_workspaceBusy && _workspaceHint != null) _workspaceHint.Text = L.T((_workspaceHasDraft?.Invoke() ?? false) ? "Unsaved changes" : "Saved") + "  ·  " + _workspaceHint.Text;
            // Step 3 mirrors the live connection label's text and color; every other case resets
            // the hint color.
            if (step == 3 && _workspaceHint != null && _lblLiveConnectionStatus != null) { _workspaceHint.Text = _lblLiveConnectionStatus.Text; _workspaceHint.ForeColor = _lblLiveConnectionStatus.ForeColor; }
            else if (_workspaceHint != null) _workspaceHint.ForeColor = System.Drawing.Color.FromArgb(190, 197, 214);
            if (_gameWorkspace != null) _gameWorkspace.BackButton.Enabled = !_workspaceBusy;
        }
        private static void SetWorkspaceActionColor(Button button, bool primary)
        {
            Color back = primary ? Color.FromArgb(248, 201, 84) : EmbeddedGameWorkspace.SelectedBlue;
            Color fore = primary ? Color.FromArgb(28, 25, 19) : Color.White;
            // Skips restyling when the colors are unchanged, since this runs on every timer tick.
            if (button.BackColor == back && button.ForeColor == fore) return;
            button.BackColor = back;
            button.ForeColor = fore;
            WorkspaceButtonStyle.Apply(button);
        }
        /// <summary>
        /// Saves first; a failed save stops here. A running game is stopped, otherwise the game is
        /// started. The preserve-on-stop flag is set only for the duration of this call.
        /// </summary>
        private async Task StartOrStopWorkspaceGameAsync()
        {
            if (_workspaceBusy || !HasGameWorkspace || _saveWorkspace == null) return;
            _workspaceBusy = true;
            _workspaceBusyText = L.T("Saving...");
            var workspace = _gameWorkspace!;
            workspace.SettingsHost.Enabled = false;
            SetWorkspaceNavigationEnabled(false);
            UpdateWorkspaceStatus(null, EventArgs.Empty);
            try
            {
                if (!await _saveWorkspace()) return;
                _preserveWorkspaceOnStop = true;
                if (_workspaceGameReady && _runCts != null)
                {
                    StopCurrentRun(true);
                    await PrepareSelectedGameGiftToolsContextAsync();
                }
                else
                {
                    _workspaceBusyText = L.T("Starting...");
                    UpdateWorkspaceStatus(null, EventArgs.Empty);
                    await StartCurrentGameFromLibraryAsync();
                    // If starting left no launch configuration and the workspace still exists, the
                    // gift tools context is prepared again.
                    if (HasGameWorkspace && _activeLaunchCfg == null) await PrepareSelectedGameGiftToolsContextAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[Workspace] Start/stop failed: " + ex.Message);
                LauncherDialog.Show(this, ex.Message, L.T("Error"));
            }
            finally
            {
                _preserveWorkspaceOnStop = false;
                _workspaceBusy = false;
                if (!workspace.IsDisposed) workspace.SettingsHost.Enabled = true;
                SetWorkspaceNavigationEnabled(true);
                UpdateWorkspaceStatus(null, EventArgs.Empty);
            }
        }
        private void SetWorkspaceNavigationEnabled(bool enabled)
        {
            // Disables the whole panel that holds the library navigation button.
            var navigationPanel = ((Control?)_navLibrary)?.Parent;
            if (navigationPanel != null) navigationPanel.Enabled = enabled;
        }
        private async Task LeaveGameWorkspaceAsync()
        {
            // _workspaceClosing guards against a second Back click while a confirmation dialog is
            // open.
            if (_workspaceBusy || _workspaceClosing || !HasGameWorkspace) return;
            _workspaceClosing = true;
            _workspaceBusy = true;
            _workspaceBusyText = L.T("Saving...");
            _gameWorkspace!.SettingsHost.Enabled = false;
            SetWorkspaceNavigationEnabled(false);
            UpdateWorkspaceStatus(null, EventArgs.Empty);
            // A display Back must never silently stop the game or discard a newly dragged/settings change without consent.
            try
            {
                // The stop confirmation appears only when a game is running; cancelling returns
                // and finally restores the controls.
                if (_runCts != null && _workspaceGameReady && !LauncherDialog.Confirm(this, L.T("Stop Game") + "?", L.T("Back to Games"), "Stop Game", "Cancel")) return;
                // Without a draft predicate there is no discard prompt.
                if ((_workspaceHasDraft?.Invoke() ?? false) && !LauncherDialog.Confirm(this, L.T("Discard unsaved changes and return to the game library?"), L.T("Back to Games"), "OK", "Cancel")) return;
                StopRunAndReturnToLibrary();
            }
            finally
            {
                _workspaceClosing = false;
                _workspaceBusy = false;
                // Returning to the library may have removed the workspace, hence the check.
                if (HasGameWorkspace) _gameWorkspace!.SettingsHost.Enabled = true;
                SetWorkspaceNavigationEnabled(true);
                UpdateWorkspaceStatus(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Clears the workspace fields first so HasGameWorkspace is false, stops the timer,
        /// reverses the monitor changes made on mount, then disposes the workspace and shows the
        /// library again.
        /// </summary>
        private void DetachGameWorkspace()
        {
            if (!HasGameWorkspace) return;
            var workspace = _gameWorkspace!;
            _gameWorkspace = null; _saveWorkspace = null; _workspaceHasDraft = null;
            _workspaceStatusTimer.Stop(); _workspaceStart = null; _workspaceHint = null; _workspaceCopy = null; _workspaceSave = null; _workspaceSetupStep = null; _workspacePrevious = null;
            _pnlMonitor!.Parent = _mainContainer;
            _pnlMonitor.Visible = false;
            _lblTargetAddress!.Visible = false;
            _txtMonitorTarget!.Visible = false;
            if (_monitorApply != null) _monitorApply.Visible = false;
            if (_monitorBack != null) _monitorBack.Visible = true;
            if (_monitorSetup != null) _monitorSetup.Visible = true;
            workspace.Dispose();
            if (!_libraryHomeView!.IsDisposed) { _libraryHomeView.Visible = true; _libraryHomeView.BringToFront(); }
        }
        /// <summary>
        /// The media cache gets its own client with a 15-second timeout; the shared _http client
        /// times out after 5 seconds.
        /// </summary>
        private static readonly PublicMediaCache MediaCache = new PublicMediaCache(System.IO.Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Launcher", "public-media"), new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Lock object for the icon cache, whose keys are matched without regard to case.
        /// </summary>
        private static readonly object GameIconCacheGate = new();
        private static readonly Dictionary<string, Image> GameIconCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Config is stored under the roaming application data folder, while captures and media use
        /// local application data.
        /// </summary>
        private static readonly string _configPath = Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenneRen", "config.json");
        private const decimal DefaultSubscriptionRecurringPrice = 19.99m;
        /// <summary>
        /// Preset event types the user may choose from, each with an id, display name and
        /// description.
        /// </summary>
        private static readonly PresetEventChoice[] AllowedPresetEventChoices = new[]
        {
            new PresetEventChoice("gift", "Gift", "A specific TikTok gift triggers this effect."),
            new PresetEventChoice("likes_by_person", "Likes By Person", "Triggers each time a viewer accumulates this many likes. Extra likes carry over."),
            new PresetEventChoice("follow", "Follow", "A viewer follows the host."),
            new PresetEventChoice("viewer_join", "Viewer Join", "A viewer enters the broadcast."),
            new PresetEventChoice("chat", "Chat", "A chat message triggers the effect. Leave text empty to allow any chat."),
            new PresetEventChoice("share", "Share", "A viewer shares the livestream."),
        };
        private static readonly Color SubscriptionCardFillStart = Color.FromArgb(108, 78, 18);
        private static readonly Color SubscriptionCardFillEnd = Color.FromArgb(50, 36, 14);
        private static readonly Color DiscordTrialPanelBack = Color.FromArgb(25, 27, 36);
        private static readonly Color DiscordTrialFillStart = Color.FromArgb(33, 38, 57);
        private static readonly Color DiscordTrialFillEnd = Color.FromArgb(25, 27, 36);

        // Feed event colors.
        private static readonly Color ColorChat = Color.FromArgb(200, 200, 200);
        private static readonly Color ColorLike = Color.FromArgb(255, 100, 120);
        private static readonly Color ColorGift = Color.FromArgb(255, 200, 50);
        private static readonly Color ColorSocial = Color.FromArgb(100, 220, 100);
        private static readonly Color ColorMember = Color.FromArgb(130, 180, 255);
        private static readonly Color ColorSystem = Color.FromArgb(150, 150, 160);
        private static readonly Color ColorError = Color.FromArgb(255, 80, 80);

        /// <summary>
        /// Reading is lenient (any name casing, comments, trailing commas), so files written with
        /// the camelCase options below read back correctly.
        /// </summary>
        private static readonly JsonSerializerOptions _giftJson = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        private static readonly JsonSerializerOptions _giftJsonWrite = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        /// <summary>
        /// Names of the gift overlay filters.
        /// </summary>
        private static readonly string[] GiftOverlayFilterNames = { "all", "positive", "negative" };
    }
}

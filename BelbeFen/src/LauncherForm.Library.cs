/*
 * Runs looping video previews on library game cards, each in a WebView2 that plays a locally
 * cached file. It also drives the sidebar LIVE room card and its connection lifecycle, signs room
 * connections, and provides a staging-only test control and gift capture. StartLibraryPreviews
 * creates the cancellation source and a 100 ms timer, and the download loop fills
 * _libraryPreviewFiles. Each update pass then creates, moves, plays or pauses views for visible
 * cards, up to 16 at a time. Messages posted from each page feed the ready, playing and failure
 * sets, and DisposeCardPreviewViews clears all of this state. On the room side, _roomVersion and
 * _roomCts together let IsCurrentRoom tell stale async work apart from the current connection.
 */
using FenneRen.Middleware;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// True only while the grid is a LibraryScrollPanel reporting a scroll in progress; any
        /// other grid type counts as not scrolling.
        /// </summary>
        private bool LibraryIsScrolling =>
            _libraryGrid is LibraryScrollPanel panel && panel.IsScrolling;
        /// <summary>
        /// Visibility changes at once, but a script is sent only when the playing set changes and
        /// the core exists. Add or Remove returns false when the id is already in the wanted state,
        /// so repeated calls with the same flag send nothing. The script targets the video element
        /// v from BuildLibraryPreviewHtml. Script failures are logged here, so nothing escapes this
        /// async void method.
        /// </summary>
        private async void SetLibraryPreviewPlayback(int id, WebView2 view, bool play)
        {
            if (view.IsDisposed) return;
            view.Visible = play;
            if (!(play ? _libraryPreviewPlaying.Add(id) : _libraryPreviewPlaying.Remove(id)) || view.CoreWebView2 is null) return;
            try { await view.CoreWebView2.ExecuteScriptAsync(play ? "v.play().catch(()=>{});" : "v.pause();"); }
            catch (Exception ex) { Logger.Debug("[LibraryPreview] playback_state_failed " + ex.GetType().Name); }
        }
        /// <summary>
        /// Pauses and hides every preview, iterating a snapshot of the view dictionary.
        /// </summary>
        private void SuspendLibraryPreviewsForScroll()
        {
            foreach (var preview in _libraryPreviewViews.ToArray()) SetLibraryPreviewPlayback(preview.Key, preview.Value, false);
        }
        private void StartLibraryPreviews()
        {
            // A non-null cancellation source means previews are already running, so repeated calls
            // do nothing until DisposeCardPreviewViews resets the field.
            if (_libraryPreviewCancellation != null || IsDisposed)
                return;

            var cancellation = new CancellationTokenSource();
            _libraryPreviewCancellation = cancellation;
            _libraryPreviewTimer = new System.Windows.Forms.Timer { Interval = 100 };
            // Ticks run on the UI thread, and the _updatingLibraryPreviews flag inside the update
            // method stops overlapping passes when a tick arrives during an await.
            _libraryPreviewTimer.Tick += async (_, _) => await UpdateVisibleLibraryPreviewsAsync();
            _libraryPreviewTimer.Start();
            // Runs in the background; the method handles its own exceptions.
            _ = DownloadLibraryPreviewsAsync(cancellation.Token);
        }

        /// <summary>
        /// Cache maintenance comes first, given the non-empty normalised URLs of the current cards.
        /// Cancellation there ends the whole run, while other failures are only logged and
        /// downloads still go ahead. Files are then fetched one card at a time, in snapshot order.
        /// </summary>
        private async Task DownloadLibraryPreviewsAsync(CancellationToken token)
        {
            var cards = _libraryCardMediaByGameId.Values.ToArray();
            try { await LibraryPreviewCache.RemoveObsoleteAsync(cards.Select(media => NormalizePreviewVideoUrl(media.Game.PreviewVideoUrl)).Where(url => url.Length > 0), token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception ex) { Logger.Debug("[LibraryPreview] cache_maintenance_failed " + ex.GetType().Name); }

            foreach (var media in cards)
            {
                if (token.IsCancellationRequested || IsDisposed)
                    return;

                var previewVideoUrl = NormalizePreviewVideoUrl(media.Game.PreviewVideoUrl);
                if (previewVideoUrl.Length == 0)
                    continue;

                try
                {
                    var file = await LibraryPreviewCache.DownloadAsync(previewVideoUrl, token);
                    // Any of these conditions stops the remaining downloads, not just this card's.
                    if (token.IsCancellationRequested || IsDisposed || media.Card.IsDisposed)
                        break;

                    // The file is recorded under the game id and an update runs straight away, so
                    // a visible card can get its player before the next tick. If a pass is already
                    // running, that update returns immediately and the timer picks the file up
                    // later.
                    _libraryPreviewFiles[GetLibraryGameId(media.Game)] = file;
                    await UpdateVisibleLibraryPreviewsAsync();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A failed download is only logged, and the loop moves on to the next card.
                    Logger.Debug(
                        $"[LibraryPreview] download_failed game={GetLibraryGameId(media.Game)} error={ex.GetType().Name}");
                }
            }
        }

        /// <summary>
        /// First applies the form- and card-level checks. The icon's screen rectangle is then
        /// clipped by each ancestor's client area, and any positive area left counts as visible.
        /// Example: an icon spanning screen y 900 to 980 inside a parent ending at y 920 keeps a
        /// height of 20, so it is visible. If the parent ends at 900, the height is 0 and it is
        /// not.
        /// </summary>
        private bool IsPreviewVisible(LibraryGameCardMedia media)
        {
            if (IsDisposed || !Visible || WindowState == FormWindowState.Minimized ||
                !IsLibraryHomeVisible() || !_libraryGrid.Enabled || !media.Card.Visible || media.Card.IsDisposed)
                return false;

            var iconBounds = media.Card.RectangleToScreen(media.Icon.Bounds);
            for (var parent = media.Card.Parent; parent != null; parent = parent.Parent)
                iconBounds.Intersect(parent.RectangleToScreen(parent.ClientRectangle));
            return iconBounds.Width > 0 && iconBounds.Height > 0;
        }

        /// <summary>
        /// For each card in a snapshot, an existing view has its bounds synced to the icon. It is
        /// then played or paused if ready, or only shown or hidden if still loading. A new view is
        /// created only for a visible card that has a downloaded file and no recorded failure.
        /// </summary>
        private async Task UpdateVisibleLibraryPreviewsAsync()
        {
            if (_updatingLibraryPreviews || _libraryPreviewCancellation == null || LibraryIsScrolling)
                return;

            _updatingLibraryPreviews = true;
            // The token is captured once, because DisposeCardPreviewViews nulls the field during
            // awaits; every later check uses this copy.
            var token = _libraryPreviewCancellation.Token;
            try
            {
                foreach (var media in _libraryCardMediaByGameId.Values.ToArray())
                {
                    // A scroll that starts mid-pass abandons the rest, and the timer resumes work
                    // once scrolling stops.
                    if (token.IsCancellationRequested || LibraryIsScrolling)
                        return;

                    var id = GetLibraryGameId(media.Game);
                    var visible = IsPreviewVisible(media);
                    if (_libraryPreviewViews.TryGetValue(id, out var view))
                    {
                        view.Bounds = media.Icon.Bounds;
                        if (_libraryPreviewReady.Contains(id)) SetLibraryPreviewPlayback(id, view, visible);
                        else view.Visible = visible;
                        continue;
                    }
                    if (!visible || _libraryPreviewFailures.Contains(id) ||
                        !_libraryPreviewFiles.TryGetValue(id, out var file))
                        continue;

                    // When 16 views exist, the first view whose card is known but not visible is
                    // evicted. If all 16 are visible, this card gets no view on this pass. Cast to
                    // int? makes FirstOrDefault return null rather than 0 when nothing matches, so
                    // id 0 stays usable.
                    if (_libraryPreviewViews.Count >= 16)
                    {
                        var offscreen = _libraryPreviewViews.Keys.Where(key =>
                        {
                            return _libraryCardMediaByGameId.TryGetValue(key, out var other) &&
                                   !IsPreviewVisible(other);
                        }).Cast<int?>().FirstOrDefault();
                        if (!offscreen.HasValue)
                            continue;

                        RemoveLibraryPreview(offscreen.Value, _libraryCardMediaByGameId[offscreen.Value]);
                    }

                    var webView = new WebView2
                    {
                        Bounds = media.Icon.Bounds,
                        TabStop = false,
                        DefaultBackgroundColor = Color.FromArgb(12, 14, 22),
                        Visible = true
                    };
                    // The view is registered and added before the initialisation awaits, so later
                    // passes find it and do not create a second one for this card. SendToBack
                    // keeps it under the icon and overlays until the page reports ready.
                    _libraryPreviewViews[id] = webView;
                    media.Card.Controls.Add(webView);
                    webView.SendToBack();
                    try
                    {
                        // One environment is created on first use and shared by all preview views.
                        _monitorWebViewEnvironment ??= await CreateMonitorWebViewEnvironmentAsync();
                        if (token.IsCancellationRequested || webView.IsDisposed)
                            return;

                        // A timeout after 15 seconds throws TimeoutException, which reaches the
                        // general catch and marks this game as failed.
                        await webView.EnsureCoreWebView2Async(_monitorWebViewEnvironment).WaitAsync(TimeSpan.FromSeconds(15), token);
                        if (token.IsCancellationRequested || webView.IsDisposed)
                            return;

                        var core = webView.CoreWebView2;
                        core.Settings.AreDefaultContextMenusEnabled = false;
                        core.Settings.AreDevToolsEnabled = false;
                        core.Settings.IsStatusBarEnabled = false;
                        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                        // Maps the cache folder to a virtual host, so the page loads the file
                        // through the https URL built in BuildLibraryPreviewHtml.
                        core.SetVirtualHostNameToFolderMapping(
                            "preview.dramevik.invalid",
                            LibraryPreviewCache.DirectoryPath,
                            CoreWebView2HostResourceAccessKind.DenyCors);
                        // Marking every new-window request as handled stops the page from opening
                        // windows.
                        core.NewWindowRequested += (_, e) => e.Handled = true;
                        core.WebMessageReceived += (_, e) =>
                        {
                            // Messages can arrive after teardown, so they are ignored once the
                            // token, the view or the card is gone.
                            if (token.IsCancellationRequested || webView.IsDisposed || media.Card.IsDisposed)
                                return;
                            try
                            {
                                var message = e.TryGetWebMessageAsString();
                                // select forwards a click to the card. wheel:N forwards N to the
                                // scroll panel, so scrolling over a preview still scrolls the
                                // grid; for example, wheel:-120 queues -120.
                                if (message == "select")
                                    media.Select?.Invoke();
                                else if (message.StartsWith("wheel:", StringComparison.Ordinal) &&
                                         int.TryParse(message.AsSpan(6), out var delta) &&
                                         _libraryGrid is LibraryScrollPanel scroller)
                                    scroller.QueueScroll(delta);
                                else if (message == "ready")
                                {
                                    // The id is put in the playing set before the call. A true
                                    // flag then finds it already there and sends no script, since
                                    // the page is already playing. A false flag removes it and
                                    // sends a pause.
                                    _libraryPreviewReady.Add(id);
                                    _libraryPreviewPlaying.Add(id);
                                    SetLibraryPreviewPlayback(id, webView, !LibraryIsScrolling && IsPreviewVisible(media));
                                    // The now-playing view covers the icon, and the overlays are
                                    // raised back above it.
                                    webView.BringToFront();
                                    foreach (var overlay in media.Overlays)
                                        overlay.BringToFront();
                                }
                                else if (message == "error")
                                {
                                    // Because the failure is recorded, no new view is created for
                                    // this game until DisposeCardPreviewViews clears the set.
                                    _libraryPreviewFailures.Add(id);
                                    RemoveLibraryPreview(id, media);
                                }
                            }
                            catch (Exception ex) { Logger.Debug("[LibraryPreview] message_failed " + ex.GetType().Name); }
                        };
                        // Only the file name is passed; it is JSON-encoded into the script as a
                        // string literal.
                        core.NavigateToString(BuildLibraryPreviewHtml(Path.GetFileName(file)));
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // After cancellation, an error just ends the pass without marking the game
                        // as failed.
                        if (token.IsCancellationRequested)
                            return;
                        _libraryPreviewFailures.Add(id);
                        RemoveLibraryPreview(id, media);
                        Logger.Debug($"[LibraryPreview] player_failed game={id} error={ex.GetType().Name}");
                    }
                }
            }
            finally
            {
                // Runs on every early return as well, so a later pass can start.
                _updatingLibraryPreviews = false;
            }
        }

        /// <summary>
        /// Drops the id from the ready and playing sets and disposes its view if there is one. It
        /// then restores the placeholder: the icon when it has an image, otherwise the initial.
        /// Failures and downloaded files are left as they are.
        /// </summary>
        private void RemoveLibraryPreview(int id, LibraryGameCardMedia media)
        {
            _libraryPreviewReady.Remove(id);
            _libraryPreviewPlaying.Remove(id);
            if (_libraryPreviewViews.Remove(id, out var webView))
                webView.Dispose();
            if (!media.Card.IsDisposed)
            {
                media.Icon.Visible = media.Icon.Image != null;
                media.Initial.Visible = media.Icon.Image is null;
            }
        }

        private void DisposeCardPreviewViews()
        {
            // Cancelling before disposing lets in-flight downloads and message handlers see the
            // cancellation. Nulling the fields lets StartLibraryPreviews run again.
            _libraryPreviewCancellation?.Cancel();
            _libraryPreviewCancellation?.Dispose();
            _libraryPreviewCancellation = null;
            _libraryPreviewTimer?.Stop();
            _libraryPreviewTimer?.Dispose();
            _libraryPreviewTimer = null;

            foreach (var webView in _libraryPreviewViews.Values.ToArray())
                webView.Dispose();
            _libraryPreviewViews.Clear();
            _libraryPreviewReady.Clear();
            _libraryPreviewPlaying.Clear();
            // Clearing files and failures means a restart looks up file paths again and gives
            // failed games another try.
            _libraryPreviewFiles.Clear();
            _libraryPreviewFailures.Clear();
        }

        /// <summary>
        /// Builds a page with a muted, looping video filling the card; pointer-events none sends
        /// clicks to the document. The page posts ready once on the first playing event, and error
        /// on a media error or on a play() rejection other than AbortError. Wheel deltas in line
        /// mode are multiplied by 20, so 3 lines become 60. The listener is non-passive so
        /// preventDefault works. In the $$ raw string, double braces interpolate and single braces
        /// stay literal.
        /// </summary>
        private static string BuildLibraryPreviewHtml(string file) => $$"""
            <!doctype html><html><head><meta charset="utf-8"><style>
            html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#0c0e16;cursor:pointer}
            video{display:block;width:100%;height:100%;object-fit:cover;pointer-events:none}
            </style></head><body><video id="v" autoplay muted loop playsinline></video><script>
            const v=document.getElementById('v');
            const send=m=>chrome.webview.postMessage(m);
            // Hidden or paused previews can legitimately wait indefinitely for their first frame.
            // Initialization is bounded in the host; only actual media errors disable a preview.
            v.addEventListener('playing',()=>send('ready'),{once:true});
            v.addEventListener('error',()=>send('error'));
            document.addEventListener('click',()=>send('select'));
            document.addEventListener('wheel',e=>{e.preventDefault();send('wheel:'+Math.round(e.deltaY*(e.deltaMode===1?20:1)))},{passive:false});
            v.src='https://preview.dramevik.invalid/'+{{System.Text.Json.JsonSerializer.Serialize(file)}};
            v.play().catch(e=>{if(e.name!=='AbortError')send('error');});
            </script></body></html>
            """;
        /// <summary>
        /// Asks the account service to sign a connection for the room, the HWID and the normalised
        /// handle. Because &amp;&amp; binds tighter than ||, the first check refuses a missing
        /// result, or one with neither a payload nor a URL. For the one provider value tested,
        /// credentials also need an absolute wss URL, a non-blank cookie, both frames, and an
        /// ordinally equal room id. Malformed base64 in any field also yields null.
        /// </summary>
        private async Task<TikTokSocketMonitor.SignedConnect?> SignRoomAsync(
            string handle, string roomId, CancellationToken ct)
        {
            var (signed, error) = await _accountService.SignTikTokConnectionAsync(
                roomId, _runtimeService.GetHwid(), WebcastFrames.NormaliseHandle(handle), ct);
            if (signed == null || string.IsNullOrEmpty(signed.PayloadB64) && string.IsNullOrEmpty(signed.WsUrl))
            { Logger.Debug("[Socket] Signing refused: " + (error ?? "no payload")); return null; }
            if (signed.Provider == "tiktools" && (!Uri.TryCreate(signed.WsUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != "wss" || string.IsNullOrWhiteSpace(signed.Cookie) || string.IsNullOrEmpty(signed.EnterFrame) ||
                string.IsNullOrEmpty(signed.HeartbeatFrame) || !string.Equals(signed.RoomId, roomId, StringComparison.Ordinal)))
            { Logger.Debug("[Socket] Provider returned incomplete WebSocket credentials."); return null; }
            try
            {
                // A missing payload becomes an empty byte array, and missing cookie, URL and user
                // agent become empty strings. Absent frames stay null.
                return new TikTokSocketMonitor.SignedConnect(
                    string.IsNullOrEmpty(signed.PayloadB64) ? Array.Empty<byte>() : Convert.FromBase64String(signed.PayloadB64), signed.Cookie ?? "",
                    signed.WsUrl ?? "", signed.SignUserAgent ?? "",
                    signed.EnterFrame is null ? null : Convert.FromBase64String(signed.EnterFrame),
                    signed.HeartbeatFrame is null ? null : Convert.FromBase64String(signed.HeartbeatFrame));
            }
            catch (FormatException) { Logger.Debug("[Socket] Signing returned a malformed payload."); return null; }
        }
        private void ShowRoomAudioPanel()
        {
            // Does nothing when the panel is missing or has no parent to return to.
            if (_speechPanel?.Parent is not { } parent) return;
            using var dialog = new Form
            {
                Text = L.T("Speech settings"), ClientSize = new Size(540, 480),
                StartPosition = FormStartPosition.CenterParent, BackColor = _speechPanel.BackColor, AutoScroll = true
            };
            // The shared panel moves into the modal dialog, and finally puts it back even if
            // ShowDialog throws. This runs before the using disposes the dialog, so the panel is
            // not disposed along with it.
            try { dialog.Controls.Add(_speechPanel); dialog.ShowDialog(this); }
            finally { parent.Controls.Add(_speechPanel); }
        }
        /// <summary>
        /// Builds the room button inside a top-docked host panel, with a hint label docked at the
        /// bottom. Clicking the hint acts like clicking the button, which opens the target prompt.
        /// </summary>
        private Control CreateRoomCard()
        {
            _roomCard = new Button
            {
                Name = "SidebarLiveRoom", Dock = DockStyle.Fill, Height = 86, FlatStyle = FlatStyle.Flat,
                Font = Theme.BodyFont, TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 2, 4, 2), Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(31, 37, 49)
            };
            _roomCard.FlatAppearance.BorderSize = 0;
            _roomCard.Click += (_, _) => PromptForTikTokLiveTargetBeforeStart(string.Empty, out _);

            // Blinks the setup dot every 750 ms, but only while no handle is saved and the card is
            // visible. The timer is disposed together with the button.
            var indicator = new System.Windows.Forms.Timer { Interval = 750 };
            var showDot = true;
            indicator.Tick += (_, _) =>
            {
                if (_savedRoomHandle.Length > 0 || !_roomCard.Visible) return;
                showDot = !showDot;
                RefreshRoomCard(showDot);
            };
            _roomCard.Disposed += (_, _) => indicator.Dispose();
            var host = new Panel
            {
                Dock = DockStyle.Top, Height = _roomCard.Height, BackColor = _roomCard.BackColor
            };
            var hintFont = new Font(Theme.BodyFont.FontFamily, 8.5f);
            _roomHint = new Label
            {
                Dock = DockStyle.Bottom, Font = hintFont, ForeColor = Color.FromArgb(185, 194, 207),
                BackColor = host.BackColor, Padding = new Padding(8, 0, 4, 4), UseMnemonic = false,
                Cursor = Cursors.Hand, Visible = false
            };
            _roomHint.Click += (_, _) => _roomCard.PerformClick();
            // The hint font is created here, so it is disposed together with the label.
            _roomHint.Disposed += (_, _) => hintFont.Dispose();
            host.Controls.Add(_roomCard);
            host.Controls.Add(_roomHint);
            host.Resize += (_, _) => UpdateRoomHintLayout();
            indicator.Start();
            RefreshRoomCard();
            return host;
        }

        /// <summary>
        /// Sets the host height to 86 logical pixels, scaled to device units, plus the hint height.
        /// The hint is measured with word wrap at the host width minus its horizontal padding (at
        /// least 1), then its vertical padding is added. Example: a host 200 wide with padding 8
        /// and 4 measures at 188 and adds 4. An empty hint gives height 0 and is hidden.
        /// </summary>
        private void UpdateRoomHintLayout()
        {
            if (_roomHint?.Parent is not Panel host || host.ClientSize.Width <= 0) return;
            var hasHint = _roomHint.Text.Length > 0;
            var hintHeight = hasHint
                ? TextRenderer.MeasureText(_roomHint.Text, _roomHint.Font,
                    new Size(Math.Max(1, host.ClientSize.Width - _roomHint.Padding.Horizontal), int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + _roomHint.Padding.Vertical
                : 0;
            _roomHint.Height = hintHeight; _roomHint.Visible = hasHint;
            host.Height = LogicalToDeviceUnits(86) + hintHeight;
        }

        /// <summary>
        /// Chooses the status in priority order: setup when no handle is saved, then the
        /// subscription prompt, then connected, then waiting or failed with a retry countdown, then
        /// saved or connecting. When setup is needed, the dot alternates with a full-width space.
        /// </summary>
        private void RefreshRoomCard(bool showDot = true)
        {
            if (_roomCard is null || _roomCard.IsDisposed) return;
            string status;
            var color = Color.FromArgb(248, 201, 84);
            var needsSetup = _savedRoomHandle.Length == 0;
            if (needsSetup)
                status = (showDot ? "● " : "\u3000") + L.T("Set LIVE account");
            else if (_roomMembershipDenied || _roomLocallyIneligible)
                status = L.T("Subscribe to Pro");
            else if (_liveConnectionState is LiveConnectionState.Connected or
                     LiveConnectionState.Reconnecting)
            {
                status = "● " + L.T("Connected");
                color = Color.FromArgb(91, 217, 146);
            }
            else if (_liveConnectionState is LiveConnectionState.Waiting or LiveConnectionState.Failed)
            {
                // The countdown is rounded up with a minimum of 1: 2.1 seconds left shows 3, and a
                // check time already passed shows 1.
                var seconds = Math.Max(1, (int)Math.Ceiling((_nextRoomCheck - DateTime.UtcNow).TotalSeconds));
                status = (_confirmedOffline ? L.T("Not live yet") : L.T("● Connection failed"))
                    + "\n" + L.F("Retry in {0}s", seconds);
                color = Color.FromArgb(255, 163, 93);
            }
            else status = _liveConnectionState == LiveConnectionState.Idle
                ? L.T("Saved") : L.T("Connecting...");
            _roomCard.Text = (needsSetup ? "TikTok LIVE" : "@" + _savedRoomHandle + "  ✎")
                + "\n" + status;
            _roomCard.ForeColor = color;

            if (_roomHint != null)
            {
                // A hint appears only for a saved handle that is waiting, or failed while
                // confirmed offline. Layout is recomputed only when the text actually changes.
                var hint = !needsSetup && (_liveConnectionState == LiveConnectionState.Waiting ||
                    (_liveConnectionState == LiveConnectionState.Failed && _confirmedOffline))
                    ? L.T(LiveDetectionHint) : "";
                if (_roomHint.Text != hint)
                {
                    _roomHint.Text = hint;
                    UpdateRoomHintLayout();
                }
            }
        }
        /// <summary>
        /// Async room work calls this with the version it started under. It turns false as soon as
        /// EndSidebarRoom bumps the version or clears _roomCts.
        /// </summary>
        private bool IsCurrentRoom(int version, CancellationToken token) =>
            !IsDisposed && !Disposing && !token.IsCancellationRequested &&
            version == _roomVersion && _roomCts != null;
        private void EndSidebarRoom()
        {
            if (_roomCts != null)
            {
                // The version is bumped and _roomCts cleared before Cancel, so code reacting to
                // the cancellation already sees itself as stale.
                _roomVersion++;
                var cancellation = _roomCts;
                _roomCts = null;
                cancellation.Cancel();
                StopMonitorWebView();
                cancellation.Dispose();
                _viewerLikes.Clear();
            }
            // Refreshes the card even when no room was active.
            RefreshRoomCard(true);
        }
        private void ReconcileSidebarRoom()
        {
            string target; string mode;
            var parsed = TryGetSavedTikTokTarget(out target, out mode);
            // An empty target is passed when no saved target parses. Eligibility needs a signed-in
            // account with Pro membership.
            ApplySidebarRoom(parsed ? target : "", HasSignedInAccount() && AccountHasProMembership());
        }
        internal void ApplySidebarRoom(string target, bool eligible)
        {
            _savedRoomHandle = ExtractTikTokHandle(target);
            _roomLocallyIneligible = !eligible;
            RefreshRoomCard();
            if (_savedRoomHandle.Length == 0 || !eligible || _roomMembershipDenied) { EndSidebarRoom(); return; }
            // A running connection is kept when its monitored handle matches the saved one,
            // ignoring case.
            if (_roomCts != null && string.Equals(_monitorHandle, _savedRoomHandle, StringComparison.OrdinalIgnoreCase))
                return;
            EndSidebarRoom();
            _confirmedOffline = false;
            _roomCts = new CancellationTokenSource();
            // Each restart gets a fresh token source and a new version, which ConnectRoomAsync
            // checks through IsCurrentRoom.
            _ = ConnectRoomAsync(target, ++_roomVersion, _roomCts.Token);
            // If a started game run is active, live-room reporting for the new target starts under
            // the run's own version and token.
            if (_workspaceGameReady && _workspaceStartedGame != null && _runCts != null)
            {
                _ = ReportCurrentLiveRoomLoopAsync(
                    _workspaceStartedGame, target, _runtimeService.GetHwid(), _runVersion, _runCts.Token);
            }
        }
        /// <summary>
        /// Keeps only the 300 most recent observations, dropping the oldest first.
        /// </summary>
        private void ObserveTest(string stage, object? detail) { _testObservations.Enqueue(new { at = DateTime.UtcNow, stage, detail }); while (_testObservations.Count > 300) _testObservations.TryDequeue(out _); }
        private void InitializeTestControl()
        {
            // The test control is created only in the staging environment with an API base URL on
            // one specific host; otherwise it stays null.
            if (_runtimeService.Config.Environment != "staging" ||
                !Uri.TryCreate(_runtimeService.Config.ApiBaseUrl, UriKind.Absolute, out var host) ||
                host.Host != "testwww.launcher.example") return;
            // Each request is marshalled to the UI thread with BeginInvoke, and its task completes
            // with the handler's result or exception. It fails at once if the form is disposed or
            // has no handle. RunContinuationsAsynchronously keeps awaiting code from running
            // inline inside SetResult.
            _testControl = new(request => { var done = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously); if (IsDisposed || !IsHandleCreated) { done.SetException(new InvalidOperationException("Launcher unavailable")); return done.Task; } BeginInvoke(async () => { try { done.SetResult(await HandleTestRequest(request)); } catch (Exception ex) { done.SetException(ex); } }); return done.Task; }, "staging.json");
        }
        private void CaptureGift(string format, object message)
        {
            lock (_captureGate)
            {
                // Captures only while the test control exists, before _captureUntil, with fewer
                // than 1000 records and a capture file set.
                if (_testControl == null || DateTime.UtcNow >= _captureUntil || _captureCount >= 1000 ||
                    _captureFile is null) return;
                try
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(new { format, capturedAt = DateTime.UtcNow, message }) + "\n";
                    // Each message is one JSON line. Lines over 262144 characters are skipped and
                    // not counted.
                    if (json.Length > 262144) return;
                    File.AppendAllText(_captureFile, json); _captureCount++;
                }
                catch { _captureUntil = DateTime.MinValue; }
            }
        }
    }
}

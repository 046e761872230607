/*
 * Connects the launcher to a TikTok live stream and turns incoming stream events into log lines,
 * speech, telemetry, game commands and broadcasts. Events arrive on two paths: DevTools WebSocket
 * frames from the monitor WebView2, which are decoded from base64 and then from protobuf in
 * ProcessWebcastFrame, and relay events handled by ProcessRelayEventAsync, which also takes
 * simulated gifts from SimulateQuickGiftAsync. Both paths check run and room state (the run
 * version, the cancellation token, _roomCts, _runCts, _livePresence and the known room ids), so a
 * late callback from an earlier room does nothing. Gifts go through _giftSettlement, which decides
 * how much to credit before anything is broadcast. Other events are dropped when _seenMessages has
 * already seen their message id. ConnectRoomAsync starts the monitor and the live-check poller,
 * and ReportCurrentLiveRoomLoopAsync re-reports the monitored target every five minutes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Google.Protobuf;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Builds a themed checkbox whose starting state comes from getter and whose every later
        /// change is passed to setter.
        /// </summary>
        private CheckBox CreateFilterButton(string label, Color accentColor, Func<bool> getter, Action<bool> setter)
        {
            CheckBox check = new()
            {
                Text = L.T(label),
                Checked = getter(),
                AutoSize = true,
                Margin = new Padding(0, 4, 18, 0),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Font = Theme.BodyFont,
                Cursor = Cursors.Hand
            };
            // The handler reads check.Checked when the event fires, so setter gets the state after
            // the change, including changes made in code.
            check.CheckedChanged += (_, _) => setter(check.Checked);
            return check;
        }

        /// <summary>
        /// Turns on the DevTools Network domain for the monitor WebView2 and subscribes to
        /// webSocketFrameReceived, so each WebSocket frame the page receives reaches OnWSFrame.
        /// CoreWebView2 must already be initialized, because it is dereferenced at once.
        /// </summary>
        private async Task AttachMonitorNetworkReceiverAsync(int runVersion, CancellationToken cancellationToken)
        {
            await _webViewMonitor.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            // The await can finish after a room switch. Returning here keeps a stale call from
            // replacing the newer room's receiver fields.
            if (!IsCurrentRoom(runVersion, cancellationToken)) return;
            // Removes any earlier subscription first, so old handlers do not process frames a
            // second time.
            DetachWebSocketReceiver();
            CoreWebView2DevToolsProtocolEventReceiver receiver =
                _webViewMonitor.CoreWebView2.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived");
            // The field is set before the handler is attached, so the handler's ReferenceEquals
            // check can tell whether this receiver is still the active one.
            _wsFrameReceiver = receiver;
            _wsFrameHandler = (sender, args) =>
            {
                // A CDP event can already be queued on WebView2's thread when the
                // launcher switches rooms. Reject it before parsing and guard the
                // instance itself against that already-dispatched callback.
                if (IsCurrentRoom(runVersion, cancellationToken) && ReferenceEquals(receiver, _wsFrameReceiver))
                {
                    OnWSFrame(sender, args);
                }
            };
            receiver.DevToolsProtocolEventReceived += _wsFrameHandler;
        }

        /// <summary>
        /// Returns true only when the server monitor started for the room that is still current.
        /// The live-check poller is started in every path that gets past the room checks, including
        /// a false start result or an ordinary exception. A cancellation exception is the one case
        /// that does not start it.
        /// </summary>
        private async Task<bool> ConnectRoomAsync(string address, int runVersion, CancellationToken cancellationToken)
        {
            if (!IsCurrentRoom(runVersion, cancellationToken)) return false;
            SetLiveConnectionStatus(LiveConnectionState.Connecting);
            Logger.Debug("[Live] Initializing monitor: " + address);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                _monitorHandle = ExtractTikTokHandle(BuildTikTokLiveUrl(address));
                bool serverStarted = await TryStartServerMonitorAsync(_monitorHandle, runVersion, cancellationToken);
                // Checked again after the await, because the room may have changed while the
                // server was starting.
                if (!IsCurrentRoom(runVersion, cancellationToken)) return false;
                StartLiveCheckPoller(runVersion, cancellationToken);
                // The poller has already been started by this point, so stream status keeps being
                // checked even when the server monitor did not start.
                if (!serverStarted) return false;
                Logger.Debug("[Live] Capture started.");
                TrackLauncherFunnel("launcher_monitor_started", new { handle = ExtractTikTokHandle(address) });
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal result of a room switch, so it returns false without
                // logging and without setting the Failed status.
                return false;
            }
            catch (Exception ex)
            {
                // A failure from an old room is dropped silently, so it cannot set the current
                // room's status to Failed.
                if (!IsCurrentRoom(runVersion, cancellationToken)) return false;
                Logger.Error("[Live] Monitor failed to start: " + ex.Message);
                StartLiveCheckPoller(runVersion, cancellationToken);
                SetLiveConnectionStatus(LiveConnectionState.Failed);
                TrackLauncherFunnel("launcher_monitor_failed", new { error = ex.Message });
                return false;
            }
        }

        private static string BuildTikTokLiveUrl(string address)
        {
            return address.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? address
                : "https://www.tiktok.com/" + address + "/live";
        }

        private static string ExtractTikTokHandle(string address)
        {
            string value = (address ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value)) return "";
            if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            {
                foreach (string segment in uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (segment.StartsWith("@", StringComparison.Ordinal) && segment.Length > 1)
                    {
                        return segment[1..];
                    }
                }
                return "";
            }
            value = value.Trim('/');
            if (value.StartsWith("@", StringComparison.Ordinal)) value = value[1..];
            return !value.Contains('/') && !value.Contains('\\') && !value.Contains(' ') ? value : "";
        }

        /// <summary>
        /// Sends the monitor's current target to the account service. A failed result is logged as
        /// a warning, and an exception is caught and recorded with Logger.Problem, so no failure
        /// reaches the reporting loop.
        /// </summary>
        private async Task ReportCurrentLiveRoomAsync(LauncherStartGameInfo game, string monitorTarget, string hwid)
        {
            try
            {
                // Keep the account endpoint synchronized with the stream monitor's
                // actual target instead of the user's first typed spelling.
                string liveUrl = BuildTikTokLiveUrl(monitorTarget);
                string handle = ExtractTikTokHandle(liveUrl);
                LauncherCommandResult result = await _accountService.ReportLiveRoomAsync(
                    GetLaunchGameId(game),
                    game.Slug ?? "",
                    liveUrl,
                    handle,
                    handle,
                    "",
                    "",
                    hwid
                );
                if (!result.Ok)
                {
                    Logger.Warn("[Launcher] Live room telemetry failed", new { result.Error, gameId = GetLaunchGameId(game), liveUrl });
                    return;
                }
                // The funnel event is recorded only after the service accepts the report.
                TrackLauncherFunnel("launcher_tiktok_target_reported", new { handle, liveUrl }, GetLaunchGameId(game), game.Slug);
            }
            catch (Exception ex)
            {
                Logger.Problem("live_room_report_failed", "[Launcher] Live room telemetry could not be delivered.", ex, new { gameId = GetLaunchGameId(game), game.Slug, operation = "report_live_room" }, true);
            }
        }

        /// <summary>
        /// Reports once right away, then again every five minutes. The loop stops when the run is
        /// no longer current, when the token is cancelled, or when _monitorSessionVersion moves
        /// past the value saved at the start.
        /// </summary>
        private async Task ReportCurrentLiveRoomLoopAsync(
            LauncherStartGameInfo game,
            string monitorTarget,
            string hwid,
            int runVersion,
            CancellationToken cancellationToken)
        {
            // The target/account state can legitimately change while the game
            // runs. Reporting only once would leave telemetry attached to an
            // old or empty TikTok room.
            int monitorSession = _monitorSessionVersion;
            while (IsCurrentRun(runVersion, cancellationToken) && monitorSession == _monitorSessionVersion)
            {
                await ReportCurrentLiveRoomAsync(game, monitorTarget, hwid);
                try
                {
                    // Cancelling the delay ends the loop instead of sending the exception to the
                    // caller.
                    await Task.Delay(TimeSpan.FromMinutes(5), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Opens the gift mapping dialog unless the config key for it holds "1". This method only
        /// reads that flag and never writes it.
        /// </summary>
        private void MaybeOpenGiftMappingOnFirstLaunch(int runVersion, CancellationToken cancellationToken)
        {
            Dictionary<string, string> config = LoadConfig();
            string opened_key = GiftMappingOpenedConfigKey();
            if (config.TryGetValue(opened_key, out string? opened) && opened == "1") return;
            // BeginInvoke posts the work to the UI thread to run later, so the run is checked
            // again inside, because it may have ended before the posted action runs.
            BeginInvoke(new Action(() =>
            {
                if (IsCurrentRun(runVersion, cancellationToken))
                {
                    ShowGiftMappingDialog(false);
                }
            }));
        }

        // TikTok-LiveConnector pattern: every inbound WebSocket frame from the live
        // room is a protobuf PushFrame whose Payload is a webcast Response carrying
        // Messages (chat/gift/like/social/member).
        private void OnWSFrame(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (_roomCts is null) return; // no active run, drop frames
            try
            {
                string json = e.ParameterObjectAsJson;
                // A cheap substring test skips events without a payload before any JSON is parsed.
                // Text in response.payloadData that is not valid base64 is dropped at the
                // FormatException catch.
                if (!json.Contains("payloadData")) return;
                using JsonDocument doc = JsonDocument.Parse(json);
                System.Text.Json.JsonElement root = doc.RootElement;
                // GetProperty throws when the property is missing, and that exception is caught
                // and logged by the outer catch.
                root = root.GetProperty("response");
                root = root.GetProperty("payloadData");
                string? b64 = root.GetString();
                if (string.IsNullOrEmpty(b64)) return;
                byte[] raw;
                try { raw = Convert.FromBase64String(b64); }
                catch (FormatException) { return; }
                ProcessWebcastFrame(raw);
            }
            catch (Exception ex)
            {
                // While the form is being torn down, errors are ignored instead of being written
                // to controls that are going away.
                if (IsDisposed || Disposing) return;
                Logger.Problem(
                    "webcast_dispatch_failed",
                    "[Live] Failed to decode or dispatch a webcast frame.",
                    ex);
                LogMessage(
                    "[Live] An incoming event could not be processed; diagnostics recorded.",
                    ColorSystem, true);
            }
        }

        /// <summary>
        /// Returns the key that scopes gift settlement. It is "creator:&lt;handle&gt;" when no room
        /// id is known, and "creator:unknown" if _monitorHandle is null. Otherwise it is
        /// "room:&lt;id&gt;", and the creator scope is first promoted into it. For example, handle
        /// "abc" and room "123" call PromoteRoom("creator:abc", "room:123") and return "room:123".
        /// This runs on every gift that has a room id, so PromoteRoom is called again and again for
        /// the same pair.
        /// </summary>
        private string GiftRoomScope(string? room)
        {
            string legacy = "creator:" + (_monitorHandle ?? "unknown");
            if (string.IsNullOrWhiteSpace(room)) return legacy;
            string webcast = "room:" + room;
            // One physical stream cannot support two independent identity
            // namespaces. If the WSS-only path receives the authoritative
            // room id after the relay path emitted the same chains, adopt
            // the storage namespace and drop only the never-consumed seeds.
            _giftSettlement.PromoteRoom(legacy, webcast);
            return webcast;
        }

        private void DispatchSettledGift(
            TikTokGiftSettlement.Input input,
            Dictionary<string, string> data,
            string source)
        {
            // The task is discarded, so an exception inside the async method is never observed by
            // this caller.
            _ = DispatchSettledGiftAsync(input, data, source);
        }

        private async Task DispatchSettledGiftAsync(
            TikTokGiftSettlement.Input input,
            Dictionary<string, string> data,
            string source)
        {
            // Settle returns Previous, Credit and Reason. Credit, not input.Count, is the amount
            // applied below.
            TikTokGiftSettlement.Result settlement = _giftSettlement.Settle(input);
            Logger.Debug("[GiftSettlement] " + System.Text.Json.JsonSerializer.Serialize(new
            {
                source,
                input.Room,
                input.User,
                input.Gift,
                input.GroupId,
                input.MessageId,
                input.Count,
                settlement.Previous,
                settlement.Credit,
                input.RepeatEnd,
                settlement.Reason
            }));
            // These two reasons stop processing with a warning. Any other reason goes on to the
            // credit check.
            switch (settlement.Reason)
            {
                case "invalid_count":
                case "missing_chain_identity":
                    Logger.Warn("[GiftSettlement] Gift could not be settled", new
                    {
                        code = "gift_settlement_invalid",
                        source,
                        input,
                        reason = settlement.Reason
                    });
                    return;
            }
            // When the credit is zero or negative, nothing is logged, spoken or broadcast.
            if (settlement.Credit <= 0) return;
            // The repeat_count that is broadcast is replaced by the settled credit, written in the
            // invariant culture.
            data["repeat_count"] = settlement.Credit.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // data must already contain diamond_count, or the indexer throws. A value that cannot
            // be parsed counts as 0, and a negative value is raised to 0. For example, a credit of
            // 5 with diamond_count "10" gives 50 diamonds. Using decimal avoids int overflow, and
            // the value passed to speech is capped at int.MaxValue.
            int.TryParse(data["diamond_count"], out int gem);
            decimal diamonds = (decimal)settlement.Credit * Math.Max(0, gem);

            LogMessage($"[Gift] {data["user"]} sent {data["gift_name"]} x{settlement.Credit}, worth {diamonds} diamonds", ColorGift, _showGift);
            MaybeSpeakLiveEvent(
                SpeechEvents.Gift,
                data["user"],
                $"{data["gift_name"]} × {settlement.Credit}",
                data.GetValueOrDefault("unique_id", ""),
                (int)Math.Min(int.MaxValue, diamonds));
            // Simulated gifts do not count toward the first-event telemetry.
            if (source != "simulation") TrackFirstTikTokEvent("gift", new { gift = data["gift_name"], settled = settlement.Credit, diamonds = data["diamond_count"] });
            await BroadcastEvent("gift", data);
        }

        /// <summary>
        /// Parses a PushFrame, unwraps its payload with WebcastFrames.Payload, parses that as a
        /// WebcastResponse, and handles each message by its Method name. Malformed protobuf at
        /// either level is dropped without logging.
        /// </summary>
        internal void ProcessWebcastFrame(byte[] rawBytes)
        {
            // The CDP receiver callback is asynchronous. A disconnection or app
            // shutdown can still be queued while settlement/window objects are
            // being replaced; no consumer work may mutate the new run.
            if (IsDisposed || Disposing || _roomCts is null) return;
            // A frame is dropped when _livePresence is 1, which the log line treats as an ended
            // stream, or when both room ids are known and differ.
            string? frameRoom = Volatile.Read(ref _currentLiveRoomId);
            string? relayRoom = _socketMonitor?.RoomId;
            if (Volatile.Read(ref _livePresence) == 1
                || (frameRoom is not null && relayRoom is not null && frameRoom != relayRoom))
            {
                Logger.Debug("[Live] Dropped a frame from the ended stream.");
                return;
            }
            try
            {
                TikTokLive.PushFrame frame;
                try
                {
                    frame = TikTokLive.PushFrame.Parser.ParseFrom(rawBytes);
                }
                catch (InvalidProtocolBufferException)
                {
                    return;
                }
                if (frame.Payload is null || frame.Payload.Length == 0) return;

                // Only a frame that parses and has a payload counts as transport activity. These
                // flags are set before the inner parse, so a frame whose inner response fails
                // still marks the connection as alive.
                _lastWsFrameAt = DateTime.UtcNow;
                _monitorConnected = true;
                MarkTransportConnected();
                byte[] inner = WebcastFrames.Payload(frame);
                TikTokLive.WebcastResponse resp;
                try
                {
                    resp = TikTokLive.WebcastResponse.Parser.ParseFrom(inner);
                }
                catch (InvalidProtocolBufferException)
                {
                    return;
                }

                // A late callback from an old launcher session must not emit work.
                // Re-check the current run first.
                if (!_workspaceGameReady || _runCts is null) return;

                foreach (TikTokLive.Message msg in resp.Messages)
                {
                    // Gift messages skip the id check and go to settlement with their message id.
                    // Every other message is handled only the first time _seenMessages sees its
                    // MsgId.
                    if (msg.Method == "WebcastGiftMessage" || _seenMessages.IsNew(msg.MsgId))
                    {
                    string type = msg.Method;
                    switch (type)
                    {
                        case "WebcastChatMessage":
                        {
                            MarkLiveEventReady();
                            var chat = TikTokLive.WebcastChatMessage.Parser.ParseFrom(msg.Payload);
                            string nick = TikTokDisplayName(chat.User);
                            string content = chat.Content ?? "";
                            LogMessage($"[Chat] {nick}: {content}", ColorChat, _showChat);
                            TrackFirstTikTokEvent("chat", new { len = content.Length });
                            MaybeSpeakChat(nick, content, chat.User?.DisplayId ?? "");
                            // A chat whose text exactly matches this literal also sends the
                            // DayunEffect game command, on top of the normal handling.
                            if (content == "大运")
                            {
                                SendGameCommand("DayunEffect");
                            }
                            var data = new Dictionary<string, string>
                            {
                                ["content"] = content
                            };
                            AddTikTokUserFields(data, chat.User);
                            // This method is synchronous, so the broadcast is started without
                            // being awaited, and the next message is handled while it runs.
                            BroadcastEvent("chat", data);
                            break;
                        }
                        case "WebcastLikeMessage":
                        {
                            MarkLiveEventReady();
                            var like = TikTokLive.WebcastLikeMessage.Parser.ParseFrom(msg.Payload);
                            string nick = TikTokDisplayName(like.User);
                            LogMessage($"[Like] {nick} liked x{like.Count}, total: {like.Total}", ColorLike, _showLike);
                            TrackFirstTikTokEvent("like", new { count = like.Count, total = like.Total });
                            if (like.Count > 0)
                            {
                                MaybeSpeakLiveEvent(
                                    SpeechEvents.Like,
                                    nick,
                                    like.Count.ToString(),
                                    like.User?.DisplayId ?? "",
                                    0);
                            }
                            var data = new Dictionary<string, string>
                            {
                                ["count"] = like.Count.ToString(),
                                ["total"] = like.Total.ToString()
                            };
                            // The like payload is scoped by the creator handle from
                            // _monitorHandle, not by a room id as gifts are.
                            data["live_room_scope"] = "creator:" + _monitorHandle;
                            AddTikTokUserFields(data, like.User);
                            BroadcastEvent("like", data);
                            break;
                        }
                        case "WebcastGiftMessage":
                        {
                            MarkLiveEventReady();
                            // The gift payload is copied to an array and handed off. The room id
                            // from the frame is preferred over the one from the relay when
                            // building the scope.
                            ProcessWebcastGiftAsync(msg.Payload.ToByteArray(), msg.MsgId, GiftRoomScope(frameRoom ?? relayRoom));
                            break;
                        }
                        case "WebcastSocialMessage":
                        {
                            MarkLiveEventReady();
                            var soc = TikTokLive.WebcastSocialMessage.Parser.ParseFrom(msg.Payload);
                            string nick = TikTokDisplayName(soc.User);
                            // Only action 1 (follow) and action 3 (share) are handled. Any other
                            // value is logged at debug level and skipped.
                            if (soc.Action != 1 && soc.Action != 3)
                            {
                                Logger.Debug($"[Live] Ignored unknown webcast social action={soc.Action}.");
                                break;
                            }
                            string action = soc.Action == 3 ? "share" : "follow";
                            if (action == "share")
                            {
                                LogMessage($"[Share] {nick} shared the stream", ColorSocial, _showSocial);
                            }
                            else
                            {
                                LogMessage($"[Follow] {nick} followed the host", ColorSocial, _showSocial);
                            }
                            if (action == "follow")
                            {
                                MaybeSpeakLiveEvent(SpeechEvents.Follow, nick, "", soc.User?.DisplayId ?? "", 0);
                            }
                            var data = new Dictionary<string, string>
                            {
                                ["action"] = action
                            };
                            AddTikTokUserFields(data, soc.User);
                            BroadcastEvent("social", data);
                            break;
                        }
                        case "WebcastMemberMessage":
                        {
                            MarkLiveEventReady();
                            var mem = TikTokLive.WebcastMemberMessage.Parser.ParseFrom(msg.Payload);
                            string nick = TikTokDisplayName(mem.User);
                            LogMessage($"[Join] {nick} joined, viewers: {mem.MemberCount}", ColorMember, _showMember);
                            MaybeSpeakLiveEvent(
                                SpeechEvents.Join,
                                nick,
                                "",
                                mem.User?.DisplayId ?? "",
                                0);
                            var data = new Dictionary<string, string>
                            {
                                ["member_count"] = mem.MemberCount.ToString()
                            };
                            AddTikTokUserFields(data, mem.User);
                            BroadcastEvent("member", data);
                            break;
                        }
                    }
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed || Disposing) return;
                Logger.Problem(
                    "webcast_dispatch_failed",
                    "[Live] Failed to decode or dispatch a webcast frame.",
                    ex,
                    new { bytes = rawBytes.Length, channel = "protobuf" });
                LogMessage(
                    "[Live] An incoming event could not be processed; diagnostics recorded.",
                    ColorSystem, true);
            }
        }

        /// <summary>
        /// Sends one simulated gift through the same simulator and relay parser that real relay
        /// text uses. A name already seen in a real gift reuses that gift's id and diamond count.
        /// An unknown name uses id 0 and the given coins as its diamond count.
        /// </summary>
        private async Task SimulateQuickGiftAsync(string name, int coins)
        {
            bool known = _observedGiftMetadata.TryGetValue(name, out var metadata);
            var sender = new TikTokGiftSimulator.Sender("simulator:quick", "Simulator", "simulator", "");
            var gift = new TikTokGiftSimulator.Gift(
                known ? metadata.GiftId : 0,
                name,
                known ? metadata.DiamondCount : coins,
                true);

            // Every simulated click enters the real simulator and relay
            // parser. No click publishes balance state directly; a combo awaits
            // its coalescing window, just like one generated by TikTok.
            foreach (string relayMessage in _quickGiftSimulator.Click(sender, gift, Environment.TickCount64))
            {
                TikTokRelayMonitor.RelayEvent? relayEvent = TikTokRelayMonitor.Parse(relayMessage);
                if (relayEvent is not null)
                    await ProcessSimulatedGiftAsync(relayEvent);
            }

            // Waits three seconds and then flushes whatever the simulator still holds. If the form
            // closed during the wait, nothing is flushed.
            await Task.Delay(3000);
            if (IsDisposed || Disposing) return;
            foreach (string relayMessage in _quickGiftSimulator.Flush(Environment.TickCount64))
            {
                TikTokRelayMonitor.RelayEvent? relayEvent = TikTokRelayMonitor.Parse(relayMessage);
                if (relayEvent is not null)
                    await ProcessSimulatedGiftAsync(relayEvent);
            }
        }
        internal void ProcessRelayEvent(TikTokRelayMonitor.RelayEvent ev)
        {
            // Discarded task: a caller cannot await or observe this event's processing.
            _ = ProcessRelayEventAsync(ev);
        }

        /// <summary>
        /// When simulation is true, the method skips the _roomCts, ended-stream, room-mismatch and
        /// run-readiness checks, does not touch the transport flags, awaits its broadcasts, and
        /// settles gifts under "test:" plus _testRun.
        /// </summary>
        internal async Task ProcessRelayEventAsync(TikTokRelayMonitor.RelayEvent ev, bool simulation = false)
        {
            // The relay user fields carry this event's simulation flag.
            void AddTikTokUserFields(Dictionary<string, string> payload, TikTokRelayMonitor.RelayEvent relayEvent) =>
                LauncherForm.AddTikTokUserFields(payload, relayEvent, simulation);
            if (IsDisposed || Disposing || (!simulation && _roomCts is null)) return;
            string? relayFrameRoom = Volatile.Read(ref _currentLiveRoomId);
            // The relay path compares the frame room with the relay monitor's attached room, while
            // the webcast path uses _socketMonitor.RoomId.
            string? relayParserRoom = _relayMonitor?.AttachedRoomId;
            if (!simulation && (Volatile.Read(ref _livePresence) == 1
                || (relayFrameRoom is not null && relayParserRoom is not null && relayFrameRoom != relayParserRoom)))
            {
                Logger.Debug("[Live] Dropped relay event '" + ev.Type + "' from the ended stream.");
                return;
            }
            try
            {
                if (!simulation)
                {
                    _lastWsFrameAt = DateTime.UtcNow;
                    _monitorConnected = true;
                    MarkTransportConnected();
                }
                if (!simulation && (!_workspaceGameReady || _runCts is null)) return;

                // Unknown social actions return before the dedup check, so they never use up a
                // seen message id.
                if (ev.Type == "social" && ev.SocialAction is not (1 or 3))
                {
                    return;
                }
                // An id of 0 is treated as no id and is never deduplicated. Gifts are not
                // deduplicated here either.
                if (ev.Type != "gift" && ev.MsgId != 0 && !_seenMessages.IsNew(ev.MsgId))
                {
                    return;
                }
                // The last positive viewer count is kept, so events that carry 0 reuse it. For
                // example, a join with 0 that follows an event reporting 120 shows 120 viewers.
                if (ev.ViewerCount > 0) _relayViewerCount = ev.ViewerCount;
                int memberCount = ev.ViewerCount > 0 ? ev.ViewerCount : _relayViewerCount;
                string user = string.IsNullOrWhiteSpace(ev.Nickname) ? "unknown" : ev.Nickname;
                switch (ev.Type)
                {
                    case "chat":
                    {
                        MarkLiveEventReady(simulation);
                        string content = ev.Comment ?? "";
                        LogMessage($"[Chat] {user}: {content}", ColorChat, _showChat);
                        TrackFirstTikTokEvent("chat", new { len = content.Length });
                        MaybeSpeakChat(user, content, ev.UniqueId ?? "");
                        if (content == "大运")
                        {
                            SendGameCommand("DayunEffect");
                        }
                        var data = new Dictionary<string, string> { ["content"] = content };
                        AddTikTokUserFields(data, ev);
                        if (simulation) await BroadcastEvent("chat", data);
                        else BroadcastEvent("chat", data);
                        break;
                    }
                    case "like":
                    {
                        MarkLiveEventReady(simulation);
                        // When LikeCount is not positive, the count falls back to RepeatCount, and
                        // a negative value is raised to 0.
                        int heartCount = ev.LikeCount > 0 ? ev.LikeCount : Math.Max(0, ev.RepeatCount);
                        LogMessage($"[Like] {user} liked x{heartCount}", ColorLike, _showLike);
                        TrackFirstTikTokEvent("like", new { count = heartCount });
                        if (heartCount > 0)
                        {
                            MaybeSpeakLiveEvent(
                                SpeechEvents.Like,
                                user,
                                heartCount.ToString(),
                                ev.UniqueId ?? "",
                                0);
                        }
                        var data = new Dictionary<string, string> { ["count"] = heartCount.ToString() };
                        data["total"] = ev.TotalLikes.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // Scope the cumulative total to the monitored room
                        // (mirrors the webcast branch above).
                        data["live_room_scope"] = "creator:" + _monitorHandle;
                        AddTikTokUserFields(data, ev);
                        if (simulation) await BroadcastEvent("like", data);
                        else BroadcastEvent("like", data);
                        break;
                    }
                    case "gift":
                    {
                        MarkLiveEventReady(simulation);
                        if (!simulation)
                        {
                            CaptureGift("relay_gift", new { raw = ev.RawJson, ev });
                        }
                        if (!simulation && !string.IsNullOrWhiteSpace(ev.GiftName))
                        {
                            // Only real relay gifts write this cache, keyed by gift name. The
                            // middle value is 1 whenever GroupId is nonzero and GiftType
                            // otherwise. SimulateQuickGiftAsync reads the id and diamond count
                            // back from it.
                            _observedGiftMetadata[ev.GiftName] = (
                                ev.GiftId,
                                ev.GroupId != 0 ? 1 : ev.GiftType,
                                ev.DiamondCount);
                        }
                        var data = new Dictionary<string, string>
                        {
                            ["gift_name"] = string.IsNullOrWhiteSpace(ev.GiftName) ? "Unknown Gift" : ev.GiftName,
                            ["gift_id"] = ev.GiftId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            ["diamond_count"] = ev.DiamondCount.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        };
                        AddTikTokUserFields(data, ev);
                        // Simulated gifts settle under their own "test:" scope, apart from live
                        // state. Real gifts use the frame room first, then the relay parser's
                        // room, then the event's own RoomId, and fall back to the creator scope
                        // when none is known.
                        await DispatchSettledGiftAsync(
                            TikTokGiftSettlement.FromRelay(
                                ev,
                                simulation ? "test:" + _testRun : GiftRoomScope(relayFrameRoom ?? relayParserRoom ?? (string.IsNullOrWhiteSpace(ev.RoomId) ? null : ev.RoomId))),
                            data,
                            simulation ? "simulation" : "relay");
                        break;
                    }
                    case "social":
                    {
                        if (ev.SocialAction is not (1 or 3))
                        {
                            Logger.Debug($"[Live] Ignored unknown relay social action={ev.SocialAction}.");
                            return;
                        }
                        MarkLiveEventReady(simulation);
                        string action = ev.SocialAction == 3 ? "share" : "follow";
                        LogMessage(action == "share" ? $"[Share] {user} shared the stream" : $"[Follow] {user} followed the host", ColorSocial, _showSocial);
                        if (action == "follow")
                        {
                            MaybeSpeakLiveEvent(SpeechEvents.Follow, user, "", ev.UniqueId ?? "", 0);
                        }
                        var data = new Dictionary<string, string> { ["action"] = action };
                        AddTikTokUserFields(data, ev);
                        if (simulation) await BroadcastEvent("social", data);
                        else BroadcastEvent("social", data);
                        break;
                    }
                    // Both "member" and "join" events are broadcast as "member", and this
                    // broadcast is not awaited, even in simulation.
                    case "member":
                    case "join":
                    {
                        MarkLiveEventReady(simulation);
                        LogMessage($"[Join] {user} joined, viewers: {memberCount}", ColorMember, _showMember);
                        MaybeSpeakLiveEvent(SpeechEvents.Join, user, "", ev.UniqueId ?? "", 0);
                        var data = new Dictionary<string, string> { ["member_count"] = memberCount.ToString() };
                        AddTikTokUserFields(data, ev);
                        BroadcastEvent("member", data);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only at debug level, with no message shown to the user and no
                // check for disposal.
                Logger.Debug("[Live] Event dispatch error: " + ex.Message);
            }
        }
    }
}

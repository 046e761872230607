/*
 * Turns incoming live-stream events into payloads for connected game clients, matches them against
 * preset rules, runs a polled gift feed widget, and keeps small launcher settings in a JSON
 * key/value file. Event data arrives as string dictionaries keyed like "user_id" or "gift_name".
 * GameEventContext and PresetRuleMatchesEvent read those keys, and BroadcastPresetEffectAsync
 * sends a matched effect to the game session and then through the shared _dispatcher. The gift
 * widget is a WebView2 page fed batches through window.pushGifts by a timer-driven poll. Every
 * setting helper goes through LoadConfig and WriteConfig, so each save re-reads and rewrites the
 * whole file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net;
using FenneRen.Middleware;
using Microsoft.Web.WebView2.WinForms;

namespace BelbeFen
{
    public partial class LauncherForm
    {
        /// <summary>
        /// A game flagged by _activeGameIsRoblox never uses this protocol. Otherwise the active
        /// launch config, or the fallback when none is active, must name "game_event"
        /// (case-insensitive). A null config yields false because cfg?.EventProtocol is null.
        /// </summary>
        private bool CurrentGameUsesGameEventProtocol()
        {
            if (_activeGameIsRoblox)
                return false;
            LaunchConfig cfg = _activeLaunchCfg ?? _fallbackLaunchCfg;
            return string.Equals(cfg?.EventProtocol, "game_event", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Missing or null keys read as empty strings through GetPayloadValue, but data itself must
        /// be non-null.
        /// </summary>
        private static GameEventContext BuildGameEventContext(string eventName, Dictionary<string, string> data)
        {
            string kind = eventName ?? "";
            string user = GetPayloadValue(data, "user");
            string userId = GetPayloadValue(data, "user_id");
            string uniqueId = GetPayloadValue(data, "unique_id");
            // Picks the most specific identifier: user_id, then unique_id, then nickname, else
            // "unknown". Example: user_id " 42 " with unique_id "abc" gives "user_id:42", while
            // only a nickname "Ann" gives "nickname:Ann". Only the key uses trimmed values; User
            // keeps the raw text.
            string actorKey = !string.IsNullOrWhiteSpace(userId) ? "user_id:" + userId.Trim() :
                !string.IsNullOrWhiteSpace(uniqueId) ? "unique_id:" + uniqueId.Trim() :
                !string.IsNullOrWhiteSpace(user) ? "nickname:" + user.Trim() : "unknown";
            return new GameEventContext
            {
                Kind = kind,
                SourceEvent = kind,
                ActorKey = actorKey,
                User = string.IsNullOrWhiteSpace(user) ? "unknown" : user,
                UserId = userId,
                UniqueId = uniqueId,
                AvatarUrl = FirstPayloadValue(data, "avatar_url", "profile_picture_url"),
                Content = GetPayloadValue(data, "content"),
                GiftName = GetPayloadValue(data, "gift_name"),
                GiftId = GetPayloadValue(data, "gift_id"),
                RepeatCount = string.IsNullOrWhiteSpace(GetPayloadValue(data, "repeat_count")) ? "1" : GetPayloadValue(data, "repeat_count"),
                DiamondCount = GetPayloadValue(data, "diamond_count"),
                LikeCount = GetPayloadValue(data, "count"),
                LikeTotal = GetPayloadValue(data, "total"),
                SocialAction = GetPayloadValue(data, "action"),
                MemberCount = GetPayloadValue(data, "member_count"),
            };
        }

        // Report a received gift to the account service. Best-effort and fire-and-forget.
        private void ReportGiftToFeed(string giftName, Dictionary<string, string> data)
        {
            // A blank gift name reports nothing.
            if (string.IsNullOrWhiteSpace(giftName)) return;
            // int.TryParse writes 0 on failure. An unparsable repeat_count therefore becomes 0 and
            // is raised to 1 below, and an unparsable diamond_count stays 0.
            int repeat = 1, coins = 0;
            if (data.TryGetValue("repeat_count", out var repeatText)) int.TryParse(repeatText, out repeat);
            if (data.TryGetValue("diamond_count", out var diamondText)) int.TryParse(diamondText, out coins);
            if (repeat < 1) repeat = 1;
            if (coins < 0) coins = 0;
            // The hardware id is read on the calling thread, before the background task starts.
            string hwid = _runtimeService.GetHwid();
            Task.Run(async () =>
            {
                // The task is never awaited and any exception is swallowed, so a failed report is
                // invisible to the caller.
                try { await _accountService.ReportGiftAsync(hwid, giftName, coins, repeat); }
                catch { }
            });
        }

        /// <summary>
        /// This is async void, so callers cannot await it. It creates the browser, reuses or lazily
        /// creates the shared _monitorWebViewEnvironment, and sets _giftFeedViewReady only after
        /// the page is loaded.
        /// </summary>
        private async void InitGiftFeedWidget(Panel host)
        {
            try
            {
                _giftFeedView = new WebView2 { Dock = DockStyle.Fill };
                host.Controls.Add(_giftFeedView);
                if (_monitorWebViewEnvironment == null)
                    _monitorWebViewEnvironment = await CreateMonitorWebViewEnvironmentAsync();
                // CoreWebView2 is null until this completes, so the background colour and
                // navigation must come after it.
                await _giftFeedView.EnsureCoreWebView2Async(_monitorWebViewEnvironment);
                _giftFeedView.DefaultBackgroundColor = Color.FromArgb(11, 13, 18);
                // The page defines window.pushGifts, which PushGiftsToWidget later calls.
                _giftFeedView.CoreWebView2.NavigateToString(BuildGiftFeedHtml());
                _giftFeedViewReady = true;
            }
            catch (Exception ex)
            {
                Logger.Debug("[GiftFeed] widget init failed: " + ex.Message);
                // Like a library preview that fails, a feed browser that could not start is
                // removed, so no empty browser is left to paint.
                if (_giftFeedView != null) { host.Controls.Remove(_giftFeedView); _giftFeedView.Dispose(); _giftFeedView = null; }
            }

            // The timer starts even when the browser failed to start. Its ticks then return early,
            // because _giftFeedViewReady stays false.
            _giftFeedTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            // Only the first interval is 2000 ms; after each poll, _giftFeedSchedule sets the next
            // one.
            _giftFeedTimer.Tick += async (_, _) => await PollGiftFeedAsync();
            _giftFeedTimer.Start();
        }

        private async Task PollGiftFeedAsync()
        {
            // These early returns leave the timer running at its current interval.
            if (_giftFeedPolling || !_giftFeedViewReady || _currentAccountSettings == null)
                return;

            // The flag and the stopped timer keep polls from overlapping while the fetch is
            // awaited. The finally block undoes both.
            _giftFeedPolling = true;
            _giftFeedTimer?.Stop();
            bool succeeded = false;
            try
            {
                string hwid = _runtimeService.GetHwid();
                // Asks for events newer than the _giftFeedSince cursor, at most 40, which equals
                // the page's MAX row cap.
                var (feed, err) = await _accountService.FetchGiftFeedAsync(hwid, _giftFeedSince, 40);
                // This return still runs the finally block, with succeeded left false.
                if (err != null || feed == null) return;
                succeeded = true;
                if (feed.Events != null && feed.Events.Count > 0)
                    PushGiftsToWidget(feed.Events);
                // The cursor only moves forward. Example: with the cursor at 10, LatestId 25 moves
                // it to 25, while LatestId 5 leaves it at 10.
                if (feed.LatestId > _giftFeedSince)
                    _giftFeedSince = feed.LatestId;
            }
            catch
            {
                // transient network error — try again on the next tick
            }
            finally
            {
                _giftFeedPolling = false;
                // The schedule picks the next interval from whether this poll succeeded.
                int nextDelay = _giftFeedSchedule.Complete(succeeded);
                // The timer is not restarted once the form is disposing or disposed.
                if (!IsDisposed && !Disposing && _giftFeedTimer != null)
                {
                    _giftFeedTimer.Interval = nextDelay;
                    _giftFeedTimer.Start();
                }
            }
        }

        private void PushGiftsToWidget(List<GiftFeedEvent> events)
        {
            // A null browser or an empty batch does nothing.
            if (_giftFeedView?.CoreWebView2 == null || events.Count == 0) return;
            // JSON-encode the batch so names/icon URLs can't break out of the script.
            string json = JsonSerializer.Serialize(
                events.Select(e => new { name = e.GiftName ?? "", count = e.RepeatCount < 1 ? 1 : e.RepeatCount, icon = e.IconUrl ?? "" }));
            try
            {
                // The script task is discarded, and synchronous exceptions are swallowed, so a
                // failed push drops that batch.
                _ = _giftFeedView.CoreWebView2.ExecuteScriptAsync(
                    "window.pushGifts && window.pushGifts(" + json + ");");
            }
            catch { }
        }

        // Self-contained page: a capped list (oldest rows are trimmed as new ones arrive, so
        // the widget never grows) that animates each new gift in. window.pushGifts is the
        // callback the launcher invokes.
        private static string BuildGiftFeedHtml()
        {
            // The title text is HTML-encoded before it is spliced into the markup. In the script,
            // esc goes through textContent and also escapes quotes, so values can sit inside the
            // img src attribute. A count that does not parse shows as x1. Rows stack from the
            // bottom (justify-content:flex-end), and the loop in addOne removes the oldest first
            // child until at most MAX rows remain.
            return @"<!doctype html><html><head><meta charset=""utf-8"">
<style>
  html,body{margin:0;height:100%;background:#0b0d12;overflow:hidden;
    font-family:'Segoe UI',system-ui,sans-serif;-webkit-user-select:none;user-select:none;}
  #wrap{display:flex;flex-direction:column;height:100%;padding:4px 2px;box-sizing:border-box;}
  #title{color:#6b7080;font-size:10px;letter-spacing:.6px;text-transform:uppercase;padding:2px 6px 6px;flex:0 0 auto;}
  #list{flex:1 1 auto;overflow:hidden;display:flex;flex-direction:column;justify-content:flex-end;gap:5px;}
  .row{display:flex;align-items:center;gap:7px;background:#171a23;border:1px solid #23262f;
    border-radius:8px;padding:5px 7px;flex:0 0 auto;animation:slide .28s ease;}
  .row img{width:22px;height:22px;border-radius:5px;object-fit:cover;flex:0 0 auto;background:#23262f;}
  .row .ph{width:22px;height:22px;border-radius:5px;background:#23262f;flex:0 0 auto;}
  .row .nm{color:#e7e9f0;font-size:11px;font-weight:600;white-space:nowrap;overflow:hidden;
    text-overflow:ellipsis;flex:1 1 auto;}
  .row .ct{color:#ffcf3f;font-size:12px;font-weight:800;flex:0 0 auto;}
  @keyframes slide{from{opacity:0;transform:translateY(8px);}to{opacity:1;transform:none;}}
</style></head><body>
<div id=""wrap""><div id=""title"" dir=""auto"">" + WebUtility.HtmlEncode(L.T("Live Gifts")) + @"</div><div id=""list""></div></div>
<script>
  var MAX=40, list=document.getElementById('list');
  function esc(s){var d=document.createElement('div');d.textContent=String(s==null?'':s);return d.innerHTML.replace(/""/g,'&quot;').replace(/'/g,'&#39;');}
  function addOne(ev){
    var row=document.createElement('div');row.className='row';
    var name=(ev&&ev.name)||'', count=parseInt(ev&&ev.count,10)||1, icon=(ev&&ev.icon)||'';
    var media=icon?('<img src=""'+esc(icon)+'"" onerror=""this.style.display=\'none\'"">'):'<div class=""ph""></div>';
    row.innerHTML=media+'<span class=""nm"">'+esc(name)+'</span><span class=""ct"">x'+count+'</span>';
    list.appendChild(row);
    while(list.childNodes.length>MAX){list.removeChild(list.firstChild);}
  }
  window.pushGifts=function(arr){ if(!arr||!arr.length) return; for(var i=0;i<arr.length;i++){ addOne(arr[i]); } };
</script></body></html>";
        }

        // Broadcast an incoming event to the connected clients; returns the number of clients reached.
        private async Task<int> BroadcastGameEventAsync(GameEventContext context)
        {
            // With no dispatcher this returns 0. ConfigureAwait(false) means code after the await
            // may run off the UI thread.
            if (_dispatcher == null) return 0;
            return await _dispatcher.BroadcastAsync("game_event", context.ToPayload()).ConfigureAwait(false);
        }

        private static string GetPayloadValue(Dictionary<string, string> data, string key)
        {
            // A key mapped to null also reads as "".
            return data.TryGetValue(key, out string value) ? value ?? "" : "";
        }

        /// <summary>
        /// Returns the first non-blank value in argument order. Example: a blank avatar_url and a
        /// profile_picture_url of "x" give "x". It returns "" when all are blank.
        /// </summary>
        private static string FirstPayloadValue(Dictionary<string, string> data, params string[] keys)
        {
            foreach (string key in keys)
            {
                string value = GetPayloadValue(data, key);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            return "";
        }

        private static void AddIfNotBlank(Dictionary<string, string> payload, string key, string value)
        {
            // A blank value neither writes nor clears an existing entry.
            if (!string.IsNullOrWhiteSpace(value))
                payload[key] = value;
        }

        private static string TikTokDisplayName(TikTokLive.User user)
        {
            // A null user or a blank nickname gives "unknown".
            if (!string.IsNullOrWhiteSpace(user?.Nickname)) return user.Nickname;
            return "unknown";
        }

        private static void AddTikTokUserFields(Dictionary<string, string> payload, TikTokLive.User user)
        {
            // "user" is always written, even for a null user; the remaining fields need a non-null
            // user.
            payload["user"] = TikTokDisplayName(user);
            if (user == null) return;
            // An Id of 0 is treated as absent, so no user_id is written.
            if (user.Id != 0) payload["user_id"] = user.Id.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(user.DisplayId)) payload["unique_id"] = user.DisplayId;
            if (!string.IsNullOrWhiteSpace(user.SecUid)) payload["sec_uid"] = user.SecUid;
            TikTokUserFields.AddAvatar(payload, TikTokUserFields.Avatar(user));
        }

        private async Task BroadcastPresetEffectAsync(
            GiftPresetRule rule,
            GiftEffectDef effect,
            string sourceEvent,
            Dictionary<string, string> sourceData,
            string effectLabel = null)
        {
            // The run and room versions are captured before any await. If either changes while a
            // send is pending, the later steps below are skipped.
            int runVersion = _runVersion;
            int roomVersion = _roomVersion;
            // Keys are case-insensitive, so copied keys cannot appear twice with different casing.
            var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["effect_id"] = effect.Id,
                ["effect_label"] = string.IsNullOrWhiteSpace(effectLabel) ? DefaultEffectLabel(effect) : effectLabel.Trim(),
                ["polarity"] = EffectivePresetEffectPolarity(rule, effect),
                ["preset_id"] = rule.Id,
                ["preset_event_type"] = rule.EventType,
                ["preset_event_key"] = rule.EventKey,
                ["source_event"] = sourceEvent,
                ["repeat_count"] = sourceData.TryGetValue("repeat_count", out string repeat) ? repeat : "1",
            };
            // Quantity fields are added only when the effect declares quantity support. The rule's
            // configured quantity is resolved through the effect.
            if (effect.Quantity?.Supported == true)
            {
                payload["effect_quantity"] = effect.Quantity.Resolve(rule.EffectQuantity).ToString(CultureInfo.InvariantCulture);
                payload["effect_quantity_protocol"] = "absolute_v1";
            }
            // Identity and gift fields are copied only when present in the source event.
            if (sourceData.TryGetValue("user", out string user)) payload["user"] = user;
            if (sourceData.TryGetValue("user_id", out string userId)) payload["user_id"] = userId;
            if (sourceData.TryGetValue("unique_id", out string uniqueId)) payload["unique_id"] = uniqueId;
            if (sourceData.TryGetValue("sec_uid", out string secUid)) payload["sec_uid"] = secUid;
            if (sourceData.TryGetValue("avatar_url", out string avatarUrl)) payload["avatar_url"] = avatarUrl;
            if (sourceData.TryGetValue("profile_picture_url", out string profilePictureUrl)) payload["profile_picture_url"] = profilePictureUrl;
            if (sourceData.TryGetValue("gift_name", out string giftName)) payload["gift_name"] = giftName;
            if (sourceData.TryGetValue("diamond_count", out string diamondCount)) payload["diamond_count"] = diamondCount;
            if (sourceData.TryGetValue("trigger_diamond_count", out string triggerCoins)) payload["trigger_diamond_count"] = triggerCoins;

            // A source_event_id already on the event is reused, so every effect fired by one event
            // shares it. Otherwise a new GUID is used, formatted as 32 hex digits.
            string sourceId = sourceData.TryGetValue("source_event_id", out string existingSourceId)
                ? existingSourceId : Guid.NewGuid().ToString("N");
            payload["source_event_id"] = sourceId;
            // event_id is the uppercase 64-character hex SHA-256 of "sourceId|ruleId|effectId".
            // The same event, rule and effect always give the same id, while two rules firing on
            // one event get different ids.
            payload["event_id"] = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(sourceId + "|" + rule.Id + "|" + effect.Id)));


            // Local audio plays before any version check, so it plays even if the run changes
            // during the sends.
            PlayPresetLocalAudio(rule);
            // Forwarding to the active game session comes before the version check and before the
            // dispatcher broadcast. Its failures are caught inside the called method.
            await SendRobloxPresetEffectIfActiveAsync(payload);
            if (runVersion != _runVersion || roomVersion != _roomVersion)
                return;
            int sentClients = 0;
            if (_dispatcher != null)
            {
                // The local copy keeps both sends on the same dispatcher, even if _dispatcher is
                // replaced during an await.
                MessageDispatcher dispatcher = _dispatcher;
                // The event id is recorded before the broadcast is sent.
                TrackExecution(payload["event_id"]);
                sentClients = await dispatcher.BroadcastAsync("preset_effect", payload);
                // The audit payload is passed as a lambda, so it is built only if AuditEvent uses
                // it.
                AuditEvent("effect_dispatched", () => new {
                    preset = rule.Id,
                    action = effect.Id,
                    event_id = payload["event_id"],
                    clients = sentClients,
                    kind = "preset_effect",
                    compatibility_echo = false
                });
                // Checked again between the two sends, so the compatibility echo is skipped after
                // a run or room change.
                if (runVersion != _runVersion || roomVersion != _roomVersion)
                    return;
                // A plain "command" message carries only the effect id. Its event id gets a
                // ":compat" suffix so it never equals the preset_effect id.
                await dispatcher.BroadcastAsync("command", new Dictionary<string, string>
                {
                    ["action"] = effect.Id,
                    ["event_id"] = payload["event_id"] + ":compat",
                    ["source_event_id"] = sourceId,
                    ["compatibility_echo"] = "true"
                }).ConfigureAwait(false);
            }
            // This log line is written even when there is no dispatcher.
            Logger.Debug($"[Presets] {PresetEventLabel(rule)} -> {effect.Id}");
        }

        private async Task SendRobloxPresetEffectIfActiveAsync(Dictionary<string, string> payload)
        {
            // Runs only when the game is flagged by _activeGameIsRoblox, a session exists and the
            // game id is positive.
            if (!_activeGameIsRoblox || _activeRobloxSession == null || _activeGameId <= 0)
                return;

            try
            {
                var result = await _accountService.SendRobloxPresetEffectAsync(
                    _activeGameId,
                    _runtimeService.GetHwid(),
                    payload
                ).ConfigureAwait(false);
                AuditEvent("roblox_enqueue", () => new { ok = result.Ok, event_id = GetPayloadValue(payload, "event_id"), effect_id = GetPayloadValue(payload, "effect_id"), degraded = false });
                // A failure without an error message is audited but not logged.
                if (!result.Ok && !string.IsNullOrWhiteSpace(result.Error))
                    Logger.Warn($"[Roblox] Effect enqueue failed: {result.Error}");
            }
            catch (Exception ex)
            {
                AuditEvent("roblox_enqueue_failed", () => new { class_name = ex.GetType().Name });
                Logger.Warn($"[Roblox] Effect enqueue failed: {ex.Message}");
            }
        }


        private static bool PresetRuleMatchesEvent(GiftPresetRule rule, string eventName, Dictionary<string, string> data)
        {
            // The rule's event type is normalized first. Each branch below then checks both the
            // incoming event name and the rule's EventConfig. Unknown types fall through to false.
            string eventType = NormalizePresetEventType(rule.EventType);
            if (string.Equals(eventType, "gift", StringComparison.OrdinalIgnoreCase))
            {
                // Gift names match exactly (ordinal) after both sides pass through
                // NormalizePresetComparableText.
                return string.Equals(eventName, "gift", StringComparison.OrdinalIgnoreCase) &&
                    data.TryGetValue("gift_name", out string giftName) &&
                    string.Equals(NormalizePresetComparableText(giftName), NormalizePresetComparableText(GetPresetConfigValue(rule.EventConfig, "gift_name")), StringComparison.Ordinal);
            }
            if (string.Equals(eventType, "min_max_coins", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(eventName, "gift", StringComparison.OrdinalIgnoreCase)) return false;
                // A missing or unparsable diamond_count counts as 0 coins.
                int coins = data.TryGetValue("diamond_count", out string rawCoins) && int.TryParse(rawCoins, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedCoins) ? parsedCoins : 0;
                int min = Math.Max(0, GetPresetConfigInt(rule.EventConfig, "min", 0));
                // min is floored at 0, and max is raised to at least min. Example: min 10 with max
                // 5 matches only 10 coins; min 10 with max 50 matches "12".
                int max = Math.Max(min, GetPresetConfigInt(rule.EventConfig, "max", min));
                return coins >= min && coins <= max;
            }
            // likes_by_person never matches through this method.
            if (string.Equals(eventType, "likes_by_person", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(eventType, "all_likes", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(eventName, "like", StringComparison.OrdinalIgnoreCase)) return false;
                // Compares the running like total, not this event's count, against a threshold of
                // at least 1. A configured total of 0 therefore acts as 1.
                long likes = data.TryGetValue("total", out string rawLikes) && long.TryParse(rawLikes, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedLikes) ? parsedLikes : 0;
                return likes >= Math.Max(1, GetPresetConfigInt(rule.EventConfig, "total", 1));
            }
            if (string.Equals(eventType, "follow", StringComparison.OrdinalIgnoreCase))
                return string.Equals(eventName, "social", StringComparison.OrdinalIgnoreCase) && data.TryGetValue("action", out string action) && string.Equals(action, "follow", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(eventType, "share", StringComparison.OrdinalIgnoreCase))
                return string.Equals(eventName, "social", StringComparison.OrdinalIgnoreCase) && data.TryGetValue("action", out string action) && string.Equals(action, "share", StringComparison.OrdinalIgnoreCase);
            // Every member event matches, with no further filter.
            if (string.Equals(eventType, "viewer_join", StringComparison.OrdinalIgnoreCase))
                return string.Equals(eventName, "member", StringComparison.OrdinalIgnoreCase);
            if (string.Equals(eventType, "chat", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(eventName, "chat", StringComparison.OrdinalIgnoreCase)) return false;
                string content = NormalizePresetComparableText(GetPresetConfigValue(rule.EventConfig, "content"));
                // A blank configured content matches any chat message. Otherwise the normalized
                // message must equal it exactly.
                return string.IsNullOrWhiteSpace(content) || (data.TryGetValue("content", out string actual) && string.Equals(NormalizePresetComparableText(actual), content, StringComparison.Ordinal));
            }
            return false;
        }

        private bool ShowStagingTestContent => IsStagingLauncherConfig() && _stagingTestContentEnabled;

        /// <summary>
        /// Returns an empty dictionary when the file is missing, unreadable, or holds invalid JSON
        /// or JSON null. Each call reads the file again, with no caching.
        /// </summary>
        private static Dictionary<string, string> LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_configPath)) ?? new();
            }
            catch { }
            return new();
        }

        private static void SaveConfig(string key, string value)
        {
            // Read-modify-write of the whole file. Exceptions from WriteConfig are not caught
            // here.
            var cfg = LoadConfig();
            cfg[key] = value;
            WriteConfig(cfg);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close is blocked while the workspace is busy.
            if (_workspaceBusy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                return;
            }
            MaybeOfferCouponBeforeExit(e);
            base.OnFormClosing(e);
        }

        private void MaybeOfferCouponBeforeExit(FormClosingEventArgs e)
        {
            // _exitOfferActive blocks re-entry while the dialog is open. An already-cancelled
            // close or a pending reset skips the offer.
            if (e.Cancel || _exitOfferActive || LauncherReset.IsPending)
                return;
            if (e.CloseReason != CloseReason.UserClosing)
                return;

            // Requires a promo with a non-blank coupon code.
            ExitPromoInfo promo = UpdateService.LatestExitPromo;
            if (promo == null || string.IsNullOrWhiteSpace(promo.CouponCode))
                return;

            // Only signed-in users.
            string hwid = _runtimeService.GetHwid();
            LauncherSessionData session = _accountService.LoadSession(hwid);
            string sessionToken = session?.SessionToken ?? "";
            // Only a session with a non-blank token counts as signed in.
            if (string.IsNullOrWhiteSpace(sessionToken))
                return;

            // Membership already active → nothing to top up.
            if (AccountHasProMembership())
                return;

            // At most once per calendar day across launches.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Dictionary<string, string> cfg = LoadConfig();
            if (cfg.TryGetValue(ExitOfferShownConfigKey, out string shownDate) && shownDate == today)
                return;

            _exitOfferActive = true;
            try
            {
                // The date is saved before the dialog is shown, so dismissing the offer also uses
                // up that day.
                SaveConfig(ExitOfferShownConfigKey, today);
                DialogResult choice = ExitOfferDialog.ShowOffer(this, promo.CouponCode.Trim(), promo.Message);
                if (choice == DialogResult.Yes)
                {
                    // Choosing Yes cancels the close and starts checkout without awaiting it.
                    e.Cancel = true;
                    OpenMembershipCheckoutFromLauncherAsync(true, false);
                }
            }
            finally
            {
                _exitOfferActive = false;
            }
        }

        private static string ExternalLinkConfirmConfigKey(string reminderType)
        {
            // Reminder types are server-controlled; keep the config key filesystem/config-safe
            // and stable instead of trusting arbitrary text.
            string safe = new string((reminderType ?? string.Empty).Trim().ToLowerInvariant()
                .Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            if (string.IsNullOrWhiteSpace(safe)) safe = "unknown";
            return "external_link_confirm_suppressed_" + safe;
        }

        private static bool IsExternalLinkReminderSuppressed(string reminderType)
        {
            Dictionary<string, string> cfg = LoadConfig();
            // Only the exact stored string "1" counts as suppressed.
            return cfg.TryGetValue(ExternalLinkConfirmConfigKey(reminderType), out string value) && string.Equals(value, "1", StringComparison.Ordinal);
        }

        private static void SaveExternalLinkReminderSuppressed(string reminderType)
        {
            SaveConfig(ExternalLinkConfirmConfigKey(reminderType), "1");
        }

        private static void WriteConfig(Dictionary<string, string> cfg)
        {
            // Creates the config directory if needed, then overwrites the file with the full
            // dictionary. I/O exceptions propagate to the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);
            File.WriteAllText(_configPath, JsonSerializer.Serialize(cfg));
        }

        private static string PresetSimulatorUsersConfigKey()
        {
            return "preset_simulator_user_profiles";
        }

        private static string PresetSimulatorSelectedUserConfigKey()
        {
            return "preset_simulator_selected_user";
        }

        private static string LegacyPresetSimulatorUserConfigKey()
        {
            // The legacy key holds a single profile object, not a list.
            return "preset_simulator_user_profile";
        }

        private static string BuildPresetSimulatorUserId(string rawUserId)
        {
            // The prefix is stripped first so it is never doubled. A value that already has the
            // prefix comes back with it once, and a blank value gives "".
            string value = StripPresetSimulatorUserIdPrefix(rawUserId);
            return string.IsNullOrWhiteSpace(value) ? "" : PresetSimulatorUserIdPrefix + value.Trim();
        }

        private static string StripPresetSimulatorUserIdPrefix(string rawUserId)
        {
            // The value is trimmed, then one leading prefix is removed, matched
            // case-insensitively.
            string value = (rawUserId ?? "").Trim();
            if (!value.StartsWith(PresetSimulatorUserIdPrefix, StringComparison.OrdinalIgnoreCase))
                return value;
            return value.Substring(PresetSimulatorUserIdPrefix.Length);
        }

        private static bool IsPresetSimulatorUserProfileConfigured(PresetSimulatorUserProfile profile)
        {
            // The nickname and the raw id are required; the avatar is optional.
            return profile != null &&
                !string.IsNullOrWhiteSpace(profile.Nickname) &&
                !string.IsNullOrWhiteSpace(profile.RawUserId);
        }

        private static PresetSimulatorUserProfile NormalizePresetSimulatorUserProfile(PresetSimulatorUserProfile profile)
        {
            // A null profile gives an all-empty profile, which
            // IsPresetSimulatorUserProfileConfigured rejects.
            return new PresetSimulatorUserProfile
            {
                Nickname = (profile?.Nickname ?? "").Trim(),
                Avatar = (profile?.Avatar ?? "").Trim(),
                RawUserId = StripPresetSimulatorUserIdPrefix(profile?.RawUserId ?? "")
            };
        }

        private static List<PresetSimulatorUserProfile> NormalizePresetSimulatorUserProfiles(IEnumerable<PresetSimulatorUserProfile> profiles)
        {
            var result = new List<PresetSimulatorUserProfile>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null sequence is treated as empty.
            foreach (PresetSimulatorUserProfile profile in profiles ?? Enumerable.Empty<PresetSimulatorUserProfile>())
            {
                PresetSimulatorUserProfile value = NormalizePresetSimulatorUserProfile(profile);
                // Drops unconfigured profiles and case-insensitive duplicate raw ids, keeping the
                // first. The list stops at PresetSimulatorMaxUsers entries.
                if (!IsPresetSimulatorUserProfileConfigured(value) || !seen.Add(value.RawUserId))
                    continue;
                result.Add(value);
                if (result.Count >= PresetSimulatorMaxUsers)
                    break;
            }
            return result;
        }

        private static List<PresetSimulatorUserProfile> LoadPresetSimulatorUserProfiles()
        {
            try
            {
                Dictionary<string, string> cfg = LoadConfig();
                // The list key takes priority. The legacy single-profile key is read only when the
                // list key is missing or blank, and it is not migrated here.
                if (cfg.TryGetValue(PresetSimulatorUsersConfigKey(), out string profilesJson) &&
                    !string.IsNullOrWhiteSpace(profilesJson))
                {
                    return NormalizePresetSimulatorUserProfiles(JsonSerializer.Deserialize<List<PresetSimulatorUserProfile>>(profilesJson));
                }
                if (cfg.TryGetValue(LegacyPresetSimulatorUserConfigKey(), out string profileJson) &&
                    !string.IsNullOrWhiteSpace(profileJson))
                {
                    PresetSimulatorUserProfile legacy = NormalizePresetSimulatorUserProfile(JsonSerializer.Deserialize<PresetSimulatorUserProfile>(profileJson));
                    return IsPresetSimulatorUserProfileConfigured(legacy) ? new List<PresetSimulatorUserProfile> { legacy } : new List<PresetSimulatorUserProfile>();
                }
            }
            catch
            {
            }
            return new List<PresetSimulatorUserProfile>();
        }

        private static string LoadPresetSimulatorSelectedUserId()
        {
            Dictionary<string, string> cfg = LoadConfig();
            // The stored id is returned without the prefix, and a missing key gives "".
            return cfg.TryGetValue(PresetSimulatorSelectedUserConfigKey(), out string value)
                ? StripPresetSimulatorUserIdPrefix(value)
                : "";
        }

        private static void SavePresetSimulatorSelectedUser(PresetSimulatorUserProfile profile)
        {
            // profile must be non-null. The id is stored without the prefix, matching what
            // LoadPresetSimulatorSelectedUserId returns.
            SaveConfig(
                PresetSimulatorSelectedUserConfigKey(),
                StripPresetSimulatorUserIdPrefix(profile.RawUserId));
        }

        private static void SavePresetSimulatorUserProfiles(List<PresetSimulatorUserProfile> simulatorUserProfiles)
        {
            // Normalizing before saving keeps the stored list in the same form the loader
            // produces.
            simulatorUserProfiles = NormalizePresetSimulatorUserProfiles(simulatorUserProfiles);
            SaveConfig(
                PresetSimulatorUsersConfigKey(),
                JsonSerializer.Serialize(simulatorUserProfiles));
        }

        private string GiftMappingOpenedConfigKey()
        {
            // The key is scoped to the active account and game.
            return $"gift_mapping_opened_{GetActiveAccountKey()}_{GetActiveGameKey()}";
        }


        private string LegacyPresetLocalAudioConfigKey(string presetId)
        {
            // The preset id goes through MakeSafeFileName before it joins the account- and
            // game-scoped key.
            return $"preset_audio_{GetActiveAccountKey()}_{GetActiveGameKey()}_{MakeSafeFileName(presetId)}";
        }

        private string LoadLegacyPresetLocalAudioPath(string presetId)
        {
            // A blank preset id returns "" without reading the config.
            if (string.IsNullOrWhiteSpace(presetId))
                return "";
            Dictionary<string, string> cfg = LoadConfig();
            return cfg.TryGetValue(LegacyPresetLocalAudioConfigKey(presetId), out string value)
                ? value.Trim()
                : "";
        }

        private void PlayPresetLocalAudio(GiftPresetRule rule)
        {
            // A blank path after normalization means the rule has no local sound.
            string path = NormalizePresetText(rule.LocalAudioPath);
            if (string.IsNullOrWhiteSpace(path))
                return;

            // Playback problems are reported through the callback and logged with the preset id,
            // not thrown.
            _localTriggerAudioService.Play(path, ClampPresetAudioVolume(rule.LocalAudioVolume), null, null, (message, diagnostics) =>
                Logger.Warn($"[PresetAudio] {message}", new { source = "preset", preset = rule.Id, diagnostics }));
        }

        private static int ClampPresetAudioVolume(int volume)
        {
            // A negative volume means the default is used, then the value is clamped to 0–100.
            // Example: -1 gives DefaultAudioVolumePercent, and 150 gives 100.
            return Math.Clamp(volume < 0 ? DefaultAudioVolumePercent : volume, 0, 100);
        }

        private static bool PresetRuleHasAction(GiftPresetRule rule, ISet<string> validEffectIds = null)
        {
            // With a validEffectIds set, an effect id outside the set does not count. A rule with
            // such an id but a local audio path still has an action.
            bool hasEffect = !string.IsNullOrWhiteSpace(rule.EffectId) && (validEffectIds == null || validEffectIds.Contains(rule.EffectId));
            bool hasLocalAudio = !string.IsNullOrWhiteSpace(rule.LocalAudioPath);
            return hasEffect || hasLocalAudio;
        }

        /// <summary>
        /// Tries in order: the session's positive user id, then its lowercased email, then the last
        /// 16 characters of the hardware id. Example: a 40-character id keeps its final 16. The
        /// fallback is "device" for a blank hardware id or any exception.
        /// </summary>
        private string GetActiveAccountKey()
        {
            try
            {
                LauncherSessionData session = _accountService.LoadSession(_runtimeService.GetHwid());
                if (session?.User != null)
                {
                    if (session.User.Id > 0)
                        return "user_" + session.User.Id.ToString(CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(session.User.Email))
                        return "email_" + MakeSafeFileName(session.User.Email.ToLowerInvariant());
                }
                string hwid = _runtimeService.GetHwid();
                if (!string.IsNullOrWhiteSpace(hwid))
                {
                    string shortHwid = hwid.Length > 16 ? hwid[^16..] : hwid;
                    return "device_" + MakeSafeFileName(shortHwid);
                }
            }
            catch
            {
            }
            return "device";
        }
    }
}

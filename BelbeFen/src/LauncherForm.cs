/*
 * Holds the launcher window's UI and runtime state, and routes live-stream events such as chat,
 * gifts and likes into the running game. BroadcastEvent is the entry point: it snapshots the run
 * and room counters, records audit stages, waits for a game dispatcher, applies the saved preset
 * rules and then sends the event. Preset rules go through ApplyPresetRulesAsync, which may already
 * deliver effects over the game_event protocol. Otherwise the raw event goes over game_event or
 * the legacy dispatcher. Every await is followed by a check of _runVersion and _roomVersion, so
 * events from a superseded run or room are dropped rather than delivered late.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Collections.Concurrent;
using System.Threading.Channels;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Concentus.Enums;
using Concentus.Structs;
using System.Windows.Forms;
using FenneRen.Middleware;
using BelbeFen;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    // -- Panels --
    private Panel _mainContainer = null!;
    private Panel _pnlVerify = null!, _pnlLibrary = null!, _pnlAddress = null!, _pnlMonitor = null!, _pnlLoading = null!;
    private Label _lblLoadingStatus = null!;
    private Button _btnSessionRetry = null!;
    private Panel _pnlLoadingProgressTrack = null!, _pnlLoadingProgressFill = null!;
    private Panel _launcherUpdateOverlay = null!;
    private const string DiscordInviteUrl = "https://discord.gg/exampleinvite";
    private const string DiscordTrialTitle = "Claim 24h Pro in Discord";
    private const string DiscordTrialCompactTitle = "Claim 24h Pro Trial";
    private const string DiscordTrialBody =
        "Discord #welcome: click 24h Pro Trial.\r\nThen enter the same DrameVik email. New accounts can claim within 7 days.";
    private const string SubscriptionRenewalPriceText = "then $19.99 / month";
    private const int SubscriptionFeatureLabelWidth = 286;
    private readonly LauncherAccountService _accountService;
    private Panel _libraryHeroCard = null!, _libraryHomeView = null!, _libraryAccountView = null!, _librarySubscriptionView = null!, _libraryTutorialView = null!;
    private FlowLayoutPanel _libraryGrid = null!;
    /// <summary>
    /// Library refresh bookkeeping; its updates are made elsewhere in the class.
    /// </summary>
    private int _libraryRefreshVersion;
    private int _libraryRefreshInFlight;
    private DateTimeOffset? _lastLibraryRefreshAt;
    private string? _lastLibraryRefreshSession;
    private List<LauncherGameItem>? _renderedLibraryGames;
    private string _renderedLibraryScope = "empty";
    private BouncingTextLabel _lblLibraryStatus = null!;
    private Label _lblLibraryCount = null!, _lblHeroTitle = null!, _lblHeroStatus = null!, _lblHeroWebBadge = null!, _lblHeroExpires = null!, _lblHeroDescription = null!;
    private PictureBox _picHeroIcon = null!;
    private Label _lblHeroInitial = null!;
    private Panel? _giftFeedPanel;
    private WebView2? _giftFeedView;
    private bool _giftFeedViewReady;
    private System.Windows.Forms.Timer? _giftFeedTimer;
    private long _giftFeedSince;
    private bool _giftFeedPolling;
    private Action? _resetAuthPanelToLogin;
    private Label _lblAccountSummary = null!, _lblAccountPanelEmail = null!, _lblAccountPanelUser = null!, _lblAccountPanelSession = null!, _lblAccountPanelMembership = null!, _lblAccountPanelAccess = null!, _lblAccountBilling = null!, _lblAccountLastPayment = null!;
    private CheckBox _chkAccountNewGameEmails = null!, _chkAccountProductUpdateEmails = null!, _chkTtsChat = null!;
    private Label _lblTtsStatus = null!;
    private TrackBar _trkTtsVolume = null!;
    private Label _lblTtsVolumeValue = null!;
    private Button _navLibrary = null!, _navAccount = null!, _navSubscription = null!, _navTutorial = null!;
    private Button _navReportIssue = null!;
    private Button _btnLibraryRefresh = null!, _btnLibrarySetup = null!, _btnLibraryStart = null!;
    private Button _btnAccountCancelSubscription = null!;
    private Label _lblSidebarPlanBadge = null!;
    private const int LibraryCardColumns = 5;
    private const int LibraryCardGap = 18;
    private const int LibraryCardMinWidth = 250;
    private const int LibraryCardMaxWidth = 342;
    private WebView2 _webViewMonitor = null!;
    private CoreWebView2Environment? _monitorWebViewEnvironment;
    private bool _monitorWebViewDiagnosticsAttached;
    private bool _monitorWebViewRecoveryInProgress;
    private bool _monitorRightOnly;
    private System.Windows.Forms.Timer _liveCheckTimer = null!;
    private bool _monitorConnected;
    private bool _liveCheckBusy;
    private int _liveCheckCount = 0;
    private const bool _showMonitorAddressRow = false;
    private const int SocketStaleSeconds = 60;
    private const int LiveRoomCheckSeconds = 3;
    private const int ConnectedRoomCheckSeconds = 30;
    private DateTime _nextConnectedRoomLookup;
    private int _reconnectStrikes;
    private int _wrongRoomTicks;
    private bool _relaySuspended;
    private RichTextBox _rtbMonitorLog = null!;
    private BouncingTextLabel _lblLiveConnectionStatus = null!;
    private LiveConnectionState _liveConnectionState = LiveConnectionState.Waiting;
    private int _livePresence;
    private string? _currentLiveRoomId;
    private Panel _pnlMonitorBody = null!;
    private Panel _pnlMonitorLogPanel = null!, _pnlMonitorTopBar = null!;
    private Button _btnMonitorRightOnly = null!;
    private Label _lblTargetAddress = null!;
    private TextBox _txtMonitorTarget = null!;
    private Button _monitorApply = null!, _monitorBack = null!, _monitorSetup = null!;
    private bool _embeddedFeedCollapsed;
    private Label _feedHeader = null!;

    // -- Runtime state --
    private LaunchConfig? _activeLaunchCfg;
    private IReadOnlyDictionary<string, byte[]>? _activePackageFiles;
    private string? _activePackageRoot;
    private string? _activeGameSlug;
    /// <summary>
    /// A value of zero or below means no non-Roblox game is active, and BroadcastEvent and
    /// WaitForGameDispatcherAsync then drop events.
    /// </summary>
    private int _activeGameId;
    private LauncherGameItem? _selectedGame;
    private int _selectedGameId;
    private LauncherMembershipData? _currentMembership;
    private LauncherSubscriptionOfferData? _currentSubscriptionOffer;
    private LauncherSubscriptionData? _currentSubscription;
    private LauncherBillingData? _currentBilling;
    private LauncherAccountSettingsData? _currentAccountSettings;
    private LauncherFreeGameData? _currentFreeGame;
    private GameLauncher? _gameLauncher;
    private int _authFlowVersion;
    private bool _accountHeartbeatBusy;
    private int? _expiredSessionUserId;
    private float _authBackgroundPhase;

    /// <summary>
    /// Bumped when a game run changes; async paths capture it first and compare it after each await
    /// to drop stale work.
    /// </summary>
    private volatile int _runVersion;

    /// <summary>
    /// Pipe dispatcher to game clients; while null, legacy sends and game commands become no-ops.
    /// </summary>
    private MessageDispatcher? _dispatcher;
    private PipeServer? _pipeServer;
    private bool _giftToolsPreparing;
    /// <summary>
    /// Roblox games skip the dispatcher wait in BroadcastEvent and never take the legacy gift
    /// mapping path.
    /// </summary>
    private bool _activeGameIsRoblox;
    private LauncherRobloxSessionData? _activeRobloxSession;
    private bool _subscriptionCheckoutBusy;
    private bool _subscriptionCancelBusy;
    private bool _accountNotificationBusy;
    private bool _accountNotificationUiLoading;
    private CancellationTokenSource? _runCts;
    private CoreWebView2DevToolsProtocolEventReceiver? _wsFrameReceiver;
    private EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? _wsFrameHandler;
    private bool _reportedFirstTikTokEvent;
    private bool _reportedFirstTikTokChat;
    private bool _reportedFirstTikTokGift;
    private bool _reportedFirstTikTokLike;
    /// <summary>
    /// Latches after the first non-simulated event that reached at least one client, so the funnel
    /// event is sent once.
    /// </summary>
    private bool _reportedGameEffectSent;
    private GiftEffectsFile? _presetRuntimeEffects;
    private GiftMappingFile? _presetRuntimeMapping;
    private Task<List<GiftCatalogItem>>? _giftCatalogLoadTask;
    private List<GiftCatalogItem>? _giftCatalogCache;

    /// <summary>
    /// Prefixes the current version with "v", so a version of 2.4.1 shows as v2.4.1.
    /// </summary>
    static string LauncherVersionText => "v" + UpdateService.CurrentVersion;

    static string GenerateSessionSecret() => NativeMethods.GenerateSessionSecret();

    /// <summary>
    /// With no dispatcher the command is silently dropped and an already completed task is
    /// returned.
    /// </summary>
    Task SendGameCommand(string action) =>
        _dispatcher == null ? Task.CompletedTask : _dispatcher.BroadcastCommandAsync(action);
    /// <summary>
    /// Music and sfx both get the fixed master percentage, formatted with the invariant culture.
    /// Per-slot volumes travel as one JSON string inside the string payload.
    /// </summary>
    Task SendGameAudioSettingsCommand() => _dispatcher == null ? Task.CompletedTask :
        _dispatcher.BroadcastAsync("command", new Dictionary<string, string>
        {
            ["action"] = "audio_settings",
            ["music_volume"] = GameAudioMasterVolumePercent.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["sfx_volume"] = GameAudioMasterVolumePercent.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["slot_volumes"] = JsonSerializer.Serialize(LoadGameAudioSlotVolumes(), _giftJsonWrite)
        });

    private const int DefaultAudioVolumePercent = 100;
    private EventAuditQueue? _eventAudit;
    private Form? _simDlg;
    private Form? _giftMapDlg;
    private bool _giftMapLoading;

    private bool _stagingTestContentEnabled;
    /// <summary>
    /// Fixed master level sent for both music and sfx in SendGameAudioSettingsCommand.
    /// </summary>
    private const int GameAudioMasterVolumePercent = 100;
    private const string ExitOfferShownConfigKey = "exit_offer_last_shown_date";
    private bool _exitOfferActive;
    private UpdateStatusCard? _updateStatusCard;
    private const string StagingSaveAsDefaultPassword = "<staging-password>";

    // Window sizing
    private Size? _sizeBeforeCompactMonitor;
    private FormWindowState? _stateBeforeCompactMonitor;
    private const int FullMinWidth = 1180;
    private const int FullMinHeight = 720;
    private const int CompactMonitorMinWidth = 720;
    private const int CompactMonitorMinHeight = 520;
    private const int CompactMonitorWidth = 780;
    private const int CompactMonitorHeight = 760;
    private bool? _librarySetupAllowed;
    private CancellationTokenSource? _libraryRefreshCancellation;
    private int _monitorSessionVersion;
    private DateTimeOffset? _membershipWatchStarted;
    private string? _membershipWatchSession;
    private bool _membershipWatchLifetime;
    private bool _membershipCheckBusy;
    private int? _purchaseGameId;
    private const string NextBillingLabel = "Next billing:";
    private MembershipView _membershipView;
    private int? _monitorStartingRun;
    private int _transportAttemptVersion;
    private TikTokSocketMonitor? _socketMonitor;
    private TikTokRelayMonitor? _relayMonitor;
    private const int RelaySilenceTimeoutSeconds = 180;
    private const string TikTokTargetLocalStorageText = "Saved on this device.";
    private int _relayViewerCount;
    private bool _mappingDiskWarningShown;
    private CancellationTokenSource? _libraryPreviewCancellation;
    private System.Windows.Forms.Timer? _libraryPreviewTimer;
    private bool _updatingLibraryPreviews;

    private readonly Func<string, CancellationToken, Task<string>> _resolveRoom;
    private readonly Func<string, string, CancellationToken, Task<TikTokSocketMonitor.SignedConnect>> _signRoom;
    private CancellationTokenSource? _roomCts;
    /// <summary>
    /// Room counterpart of _runVersion; a room change also invalidates in-flight event dispatch.
    /// </summary>
    private volatile int _roomVersion;
    private Panel? _speechPanel;
    private Button? _roomCard;
    private Label? _roomHint;
    private const string LiveDetectionHint = "Just went live? Detection may take a minute.";
    private DateTime _nextRoomCheck;
    private bool _confirmedOffline;
    private bool _roomMembershipDenied;
    private string? _deniedRoomSession;
    private bool _roomLocallyIneligible;
    private LauncherTestControl? _testControl;
    private DateTime _captureUntil;
    private int _captureCount;
    private string? _captureFile;
    private EmbeddedGameWorkspace? _gameWorkspace;
    private Func<Task<bool>>? _saveWorkspace;
    private Func<bool>? _workspaceHasDraft;
    private bool _workspaceBusy;
    private bool _preserveWorkspaceOnStop;
    private bool _workspaceClosing;
    private Button? _workspaceStart;
    private Label? _workspaceHint;
    private Button? _workspaceCopy;
    private Button? _workspacePrevious;
    private Button? _workspaceSave;
    private Action<int>? _workspaceSetupStep;
    /// <summary>
    /// Gate for BroadcastEvent: until the workspace reports the game ready, every event returns 0
    /// before any audit is written.
    /// </summary>
    private bool _workspaceGameReady;
    private LauncherStartGameInfo? _workspaceStartedGame;

    /// <summary>
    /// Takes the detail as a factory, so the payload is built only when an audit context exists. In
    /// a simulation the factory runs once for ObserveTest and again for the audit queue. Exceptions
    /// are swallowed, so auditing cannot break dispatch.
    /// </summary>
    void AuditEvent(string stage, Func<object> detail)
    {
        try
        {
            var x = _auditContext.Value;
            if (x?.Simulation == true) ObserveTest(stage, detail());
            if (x is not null) _eventAudit?.Add(x.Token, x.Run, x.Event, x.Game, x.Slug, stage, x.Simulation, detail());
        }
        catch { }
    }

    /// <summary>
    /// Copies only the listed keys that are present. A null value becomes empty and each value is
    /// cut to 256 characters, so a 300-character chat message keeps its first 256.
    /// </summary>
    static Dictionary<string, string> AuditPayload(Dictionary<string, string> data) =>
        new[] { "source_event_id", "user_id", "unique_id", "content", "gift_name", "gift_id", "repeat_count", "diamond_count", "count", "total", "action", "live_room_scope" }
            .Where(data.ContainsKey)
            .ToDictionary(k => k, k => (data[k] ?? "")[..Math.Min((data[k] ?? "").Length, 256)]);

    /// <summary>
    /// Returns how many game clients received the event, or 0 when it was skipped, queued with no
    /// clients, or failed.
    /// </summary>
    async Task<int> BroadcastEvent(string eventName, Dictionary<string, string> data)
    {
        if (!_workspaceGameReady) return 0;
        // Captured before any await; compared again after the dispatcher wait and after preset
        // rules.
        var runVersion = _runVersion;
        var roomVersion = _roomVersion;
        // The run id joins the instance id and the run counter. Each call gets a fresh event GUID,
        // and the presence of a "simulation" key marks the event as simulated.
        _auditContext.Value = new(_auditAccountToken, _auditInstance + ":" + runVersion, Guid.NewGuid().ToString("N"), _activeGameId, _activeGameSlug ?? "", data.ContainsKey("simulation"));
        var auditStarted = Stopwatch.GetTimestamp();
        // Transport label precedence: a test override, then the relay monitor, then the direct
        // socket, otherwise the browser.
        try { AuditEvent("received", () => new { eventName, sourceTransport = _testTransport.Value ?? (_relayMonitor is not null ? "tik.tools" : _socketMonitor is not null ? "direct_socket" : "browser"), launcherVersion = LauncherVersionText, payload = AuditPayload(data) }); } catch { }
        if (!_activeGameIsRoblox && _activeGameId <= 0)
        {
            AuditEvent("skipped", () => new { reason = "no_active_game" });
            return 0;
        }
        // The dispatcher wait is only needed for non-Roblox games; a false result means the run
        // changed or no dispatcher appeared in time.
        if (!_activeGameIsRoblox && !await WaitForGameDispatcherAsync(eventName))
        {
            AuditEvent("skipped", () => new { reason = "dispatcher_unavailable" });
            return 0;
        }
        if (runVersion != _runVersion || roomVersion != _roomVersion)
        {
            AuditEvent("skipped", () => new { reason = "run_changed" });
            return 0;
        }
        try
        {
            // Fills missing ids in the caller's dictionary. A source id of "abc" yields event_id
            // "abc:raw".
            if (!data.ContainsKey("source_event_id"))
            {
                data["source_event_id"] = Guid.NewGuid().ToString("N");
            }
            if (!data.ContainsKey("event_id"))
            {
                data["event_id"] = data["source_event_id"] + ":raw";
            }
            var context = BuildGameEventContext(eventName, data);
            var gameEventProtocol = CurrentGameUsesGameEventProtocol();
            var presetEffectResult = await ApplyPresetRulesAsync(eventName, data, context, gameEventProtocol);
            // Preset rules awaited network sends, so the run or room may have changed meanwhile;
            // the raw event is then discarded.
            if (runVersion != _runVersion || roomVersion != _roomVersion)
            {
                return 0;
            }
            // Gifts with a non-blank name go to the overlay service; simulated gifts are kept out
            // of the gift feed.
            if (string.Equals(eventName, "gift", StringComparison.OrdinalIgnoreCase) &&
                data.TryGetValue("gift_name", out var giftName) && !string.IsNullOrWhiteSpace(giftName))
            {
                data.TryGetValue("user", out var user);
                _giftOverlayService.NotifyGift(giftName, user);
                if (!data.ContainsKey("simulation")) { ReportGiftToFeed(giftName, data); }
            }
            int count;
            // When preset rules already sent effects over game_event, those clients are counted
            // and the raw context is not broadcast again. Otherwise the raw context is sent.
            if (gameEventProtocol)
            {
                if (presetEffectResult.Sent)
                {
                    count = presetEffectResult.GameEventClientCount;
                }
                else
                {
                    count = await BroadcastGameEventAsync(context).ConfigureAwait(false);
                }
            }
            else
            {
                // Legacy protocol forwards the event name and data unchanged; with no dispatcher
                // the count is 0.
                count = _dispatcher == null
                    ? 0
                    : await _dispatcher.BroadcastAsync(eventName, data);
            }
            // A zero count is only logged, since no game client is on the pipe yet.
            if (count > 0)
            {
                Logger.Debug($"[Bridge] Broadcast sent: {(gameEventProtocol ? "game_event" : eventName)} -> {count} client(s)");
                if (!_reportedGameEffectSent && !data.ContainsKey("simulation"))
                {
                    _reportedGameEffectSent = true;
                    TrackLauncherFunnel("launcher_game_effect_sent", new
                    {
                        delivery = eventName,
                        clientCount = count,
                        protocol = gameEventProtocol ? "game_event" : eventName
                    });
                }
            }
            else
            {
                Logger.Debug($"[Bridge] Broadcast queued: {(gameEventProtocol ? "game_event" : eventName)} - no game clients on pipe yet");
            }
            // Completion is audited with the elapsed time from the timestamp taken before the
            // first audit stage.
            AuditEvent("dispatch_completed", () => new { clientCount = count, protocol = gameEventProtocol ? "game_event" : "legacy", durationMs = Stopwatch.GetElapsedTime(auditStarted).TotalMilliseconds, partialFailure = false });
            return count;
        }
        catch (Exception ex)
        {
            // Failures are audited, logged and shown in the monitor log; the caller gets 0 instead
            // of an exception.
            AuditEvent("dispatch_failed", () => new { errorCode = ex.GetType().Name, durationMs = Stopwatch.GetElapsedTime(auditStarted).TotalMilliseconds });
            Logger.Error("[Bridge] Event dispatch exception", new { eventName, error = DiagnosticContext.ExceptionDetails(ex) });
            LogMessage("[Bridge] Broadcast failed: " + eventName + " - " + ex.Message, ColorError);
            return 0;
        }
    }

    /// <summary>
    /// Polls up to 40 times at 50 ms, about two seconds, for a dispatcher to exist. Returns false
    /// early when the run or room changes or no game is active, and true immediately for Roblox.
    /// </summary>
    async Task<bool> WaitForGameDispatcherAsync(string eventName)
    {
        var runVersion = _runVersion;
        var roomVersion = _roomVersion;
        const int MaxWaitAttempts = 40;
        for (int attempt = 0; attempt < MaxWaitAttempts; attempt++)
        {
            if (runVersion != _runVersion || roomVersion != _roomVersion)
            {
                return false;
            }
            if (_activeGameIsRoblox)
            {
                return true;
            }
            if (_activeGameId <= 0)
            {
                return false;
            }
            if (_dispatcher != null)
            {
                return true;
            }
            await Task.Delay(50).ConfigureAwait(false);
        }
        // The drop warning is throttled to one per five seconds through
        // _lastDispatcherUnavailableWarningUtc.
        if (_activeGameId > 0 && !_activeGameIsRoblox && _dispatcher == null)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastDispatcherUnavailableWarningUtc).TotalSeconds >= 5)
            {
                _lastDispatcherUnavailableWarningUtc = now;
                Logger.Debug($"[Bridge] Dispatcher unavailable after waiting; event dropped during game session transition: {eventName}");
            }
        }
        // Rechecks every condition after the last delay, so a dispatcher that appeared during the
        // final wait still counts.
        return roomVersion == _roomVersion && runVersion == _runVersion && (_activeGameIsRoblox || _dispatcher != null);
    }

    /// <summary>
    /// Sent is true only when at least one effect went out over the game_event protocol; the count
    /// sums the clients reached by those sends.
    /// </summary>
    async Task<(bool Sent, int GameEventClientCount)> ApplyPresetRulesAsync(
        string eventName,
        Dictionary<string, string> data,
        GameEventContext context,
        bool gameEventProtocol)
    {
        var runVersion = _runVersion;
        var roomVersion = _roomVersion;
        if (eventName == null) return (false, 0);
        // Commands and preset effects are excluded, so effects sent by rules can never trigger
        // rules again.
        if (string.Equals(eventName, "command", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eventName, "preset_effect", StringComparison.OrdinalIgnoreCase))
        {
            return (false, 0);
        }

        if (!TryLoadPresetRuntimeConfig(out var fileEffects, out var mapping))
        {
            AuditEvent("rules_skipped", () => new { reason = "configuration_unavailable" });
            return (false, 0);
        }
        // No effects file or an empty rule list means there is nothing to apply.
        if (fileEffects == null || mapping.Presets.Count == 0)
        {
            AuditEvent("rules_skipped", () => new { reason = "no_rules" });
            return (false, 0);
        }

        // Indexes effects by id, ignoring case; blank ids are dropped, and for duplicate ids the
        // first entry wins.
        var effectsById = fileEffects.Effects
            .Where(e => !string.IsNullOrWhiteSpace(e.Id))
            .GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var routeGiftPresetEffects = CurrentGameUsesPresetEffectsForGifts();
        var sentGameEventEffect = false;
        var gameEventClientCount = 0;

        // Rules are normalized before matching; the loop stops as soon as the run or room changes.
        foreach (var rule in mapping.Presets.Select(NormalizePresetRule))
        {
            if (runVersion != _runVersion || roomVersion != _roomVersion) break;

            LauncherForm.GiftEffectDef effect = null!;
            // A rule counts as having an effect only when its effect id is non-blank and present
            // in the index; otherwise it can at most play local audio.
            var hasEffect = !string.IsNullOrWhiteSpace(rule.EffectId) && effectsById.TryGetValue(rule.EffectId, out effect!);
            // For non-Roblox games on the legacy protocol that do not route gift effects through
            // presets, a matching gift rule only plays its local audio here; no effect is sent.
            if (string.Equals(rule.EventType, "gift", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(eventName, "gift", StringComparison.OrdinalIgnoreCase) &&
                !_activeGameIsRoblox && !gameEventProtocol && !routeGiftPresetEffects)
            {
                var legacyMatch = PresetRuleMatchesEvent(rule, eventName, data);
                AuditEvent("rule_evaluated", () => new { ruleId = rule.Id, eventType = rule.EventType, effectId = rule.EffectId, resultCount = legacyMatch, conditions = rule.EventConfig.ToDictionary(x => x.Key, x => x.Value), mappingMode = "legacy_game_mapping", coalesced = false });
                if (legacyMatch)
                {
                    PlayPresetLocalAudio(rule);
                }
                continue;
            }
            object? likeAudit = null;
            int triggerCount;
            // Likes are counted per viewer toward the rule's "count" threshold, minimum 1. The
            // viewer key is "id:" plus user_id unless that is blank or "0", else "handle:" plus
            // the lowercased unique_id, else empty. Scopes start with "simulation:" or "live:" so
            // test likes never add to live totals.
            if (rule.EventType == "likes_by_person")
            {
                // Only like events feed this rule, and it is skipped when it has neither an effect
                // nor local audio.
                if (eventName != "like" || (!hasEffect && string.IsNullOrWhiteSpace(rule.LocalAudioPath))) continue;
                var uid = data.TryGetValue("user_id", out var id) && !string.IsNullOrWhiteSpace(id) && id != "0" ? "id:" + id : data.TryGetValue("unique_id", out var handle) && !string.IsNullOrWhiteSpace(handle) ? "handle:" + handle.ToLowerInvariant() : "";
                var likeCount = data.TryGetValue("count", out var likeCountText) && int.TryParse(likeCountText, out var parsed) ? parsed : 0;
                var result = _viewerLikes.AddDetailed((data.ContainsKey("simulation") ? "simulation:" : "live:") + GetPayloadValue(data, "live_room_scope"), rule.Id, uid, likeCount, Math.Max(1, GetPresetConfigInt(rule.EventConfig, "count", 1)));
                triggerCount = result.Triggers; likeAudit = result;
            }
            else triggerCount = PresetRuleMatchesEvent(rule, eventName, data) ? 1 : 0;
            try { AuditEvent("rule_evaluated", () => new { ruleId = rule.Id, eventType = rule.EventType, conditions = rule.EventConfig.Take(12).ToDictionary(x => x.Key, x => x.Value), effectId = rule.EffectId, effectResolved = hasEffect, effectType = effect == null ? "" : EffectLabel(mapping.EffectLabelOverrides, effect), effectPolarity = effect == null ? "" : EffectivePresetEffectPolarity(rule, effect), resultCount = triggerCount, coalesced = likeAudit, hasLocalAudio = !string.IsNullOrWhiteSpace(rule.LocalAudioPath) }); } catch { }
            for (var triggerIndex = 0; triggerIndex < triggerCount; triggerIndex++)
            {
                if (runVersion != _runVersion || roomVersion != _roomVersion) break;
                // Each trigger gets its own copy of the data. For like rules the source id gains a
                // suffix, so source "abc" gives "abc:likes:0", "abc:likes:1" and so on.
                var effectData = new Dictionary<string, string>(data);
                if (rule.EventType == "likes_by_person") effectData["source_event_id"] = GetPayloadValue(data, "source_event_id") + ":likes:" + triggerIndex;
                if (hasEffect && effect != null)
                {
                    // Marks the caller's dictionary, not the per-trigger copy, so BroadcastEvent's
                    // data shows an effect was applied.
                    data["preset_effect_applied"] = "true";
                    // On game_event the local audio plays before the send and the clients reached
                    // add to the total. The legacy branch passes the event name and per-trigger
                    // copy to BroadcastPresetEffectAsync.
                    if (gameEventProtocol)
                    {
                        PlayPresetLocalAudio(rule);
                        var effectLabel = QuantityEffectLabel(mapping.EffectLabelOverrides, effect, rule);
                        var sentClients = await BroadcastGameEventAsync(
                            context.WithPresetEffect(rule, effect, effectLabel));
                        gameEventClientCount += sentClients;
                        AuditEvent("effect_dispatched", () => new { ruleId = rule.Id, effectId = effect.Id, logicalIndex = triggerIndex, resultCount = sentClients, protocol = "game_event", partialFailure = false });
                        sentGameEventEffect = true;
                        Logger.Debug($"[Presets] {PresetEventLabel(rule)} -> {effect.Id} (game_event)");
                    }
                    else
                    {
                        var effectLabel = QuantityEffectLabel(mapping.EffectLabelOverrides, effect, rule);
                        await BroadcastPresetEffectAsync(rule, effect, eventName, effectData, effectLabel);
                    }
                }
                else
                {
                    // Rules without a resolvable effect still play their local audio for each
                    // trigger.
                    PlayPresetLocalAudio(rule);
                }
                // Yields after every 32 triggers, so a large like burst does not hold the caller
                // for the whole run.
                if (triggerIndex % 32 == 31) await Task.Yield();
            }
        }
        return (sentGameEventEffect, gameEventClientCount);
    }

    bool CurrentGameUsesPresetEffectsForGifts()
    {
        // A missing config or unset flag counts as false.
        return (_activeLaunchCfg ?? _fallbackLaunchCfg)?.PresetEffectsForGifts == true;
    }

    /// <summary>
    /// Overwrites the user fields of a simulated event with the chosen profile. avatar_url is
    /// always set, but profile_picture_url only when the avatar is non-blank.
    /// </summary>
    private static void ApplyPresetSimulationUser(
        Dictionary<string, string> data,
        PresetSimulatorUserProfile profile)
    {
        data["user"] = profile.DisplayName;
        data["user_id"] = BuildPresetSimulatorUserId(profile.RawUserId);
        data["unique_id"] = profile.UniqueId;
        data["avatar_url"] = profile.Avatar;
        if (!string.IsNullOrWhiteSpace(profile.Avatar))
        {
            data["profile_picture_url"] = profile.Avatar;
        }
    }

    /// <summary>
    /// Prefix for simulated user ids built by BuildPresetSimulatorUserId.
    /// </summary>
    const string PresetSimulatorUserIdPrefix = "launcher-sim:";
    const int PresetSimulatorMaxUsers = 5;
}

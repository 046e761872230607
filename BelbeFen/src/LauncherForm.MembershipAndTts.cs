/*
 * Turns the signed-in account, membership, subscription and billing state into the launcher's
 * labels, badges, buttons and status card, and controls the chat-to-speech service from saved
 * settings. Most answers are rebuilt on each call from the _current* membership fields and a
 * session loaded through _accountService, and then shown through the WinForms controls. Speech
 * settings go from a config store (LoadConfig/SaveConfig) into _speechPolicy and _ttsService.
 * UpdateTtsUi is the main refresh path: it redraws badges, account labels, the cancel button and
 * the subscription card. Funnel events are sent fire-and-forget, with per-session flags so each
 * "first seen" event is reported only once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using FenneRen.Middleware;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Builds a file-name-friendly key for the current game, trying in order the active slug,
        /// the active id, the selected game's slug, the selected id, and finally the configured
        /// GameId. For example, with no active slug and _activeGameId 42 the result is "game_42".
        /// Invariant culture keeps the digits free of locale grouping.
        /// </summary>
        string GetActiveGameKey()
        {
            if (!string.IsNullOrWhiteSpace(_activeGameSlug))
                return MakeSafeFileName(_activeGameSlug);
            if (_activeGameId > 0)
                return "game_" + _activeGameId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(_selectedGame?.Slug))
                return MakeSafeFileName(_selectedGame.Slug);
            if (_selectedGameId > 0)
                return "game_" + _selectedGameId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return "game_" + _runtimeService.Config.GameId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A selected id of zero or less means nothing is selected, so the configured GameId is
        /// used instead.
        /// </summary>
        int GetSelectedGameId()
        {
            if (_selectedGameId <= 0)
                return _runtimeService.Config.GameId;
            return _selectedGameId;
        }

        /// <summary>
        /// Library entries can carry GameId 0, in which case the item's own Id stands in for it.
        /// </summary>
        static int GetLibraryGameId(LauncherGameItem game)
        {
            if (game.GameId == 0)
                return game.Id;
            return game.GameId;
        }

        static int GetLaunchGameId(LauncherStartGameInfo game)
        {
            if (game.Id == 0)
                return 0;
            return game.Id;
        }

        static string EmailDomain(string email)
        {
            string value = (email ?? "").Trim();
            int at = value.LastIndexOf('@');
            if (at < 0 || at >= value.Length - 1)
                return "";
            return value.Substring(at + 1).ToLowerInvariant();
        }

        /// <summary>
        /// Fills any missing game id or slug from the active game first, then from the selected
        /// game. The payload always carries the launcher version and the visible panel. Exceptions
        /// thrown while building the payload or starting the report are swallowed, so a failed
        /// report does not interrupt the caller. The returned task is not awaited.
        /// </summary>
        void TrackLauncherFunnel(string eventType, object detail = null, int? gameId = null, string gameSlug = null)
        {
            try
            {
                int resolvedGameId = gameId ?? (_activeGameId > 0 ? _activeGameId : GetSelectedGameId());
                string resolvedGameSlug = gameSlug ?? (!string.IsNullOrWhiteSpace(_activeGameSlug) ? _activeGameSlug : _selectedGame?.Slug ?? "");
                var payload = new Dictionary<string, object>
                {
                    ["launcher_version"] = LauncherVersionText,
                    ["game_id"] = resolvedGameId,
                    ["game_slug"] = resolvedGameSlug,
                    ["panel"] = CurrentPanelName()
                };
                // The "detail" key is left out entirely when no detail is given.
                if (detail != null)
                    payload["detail"] = detail;
                _accountService.ReportFunnelEventAsync(eventType, _runtimeService.GetHwid(), payload);
            }
            catch { }
        }

        /// <summary>
        /// Panels are checked in a fixed order and the first visible one wins, so if two are
        /// visible at once the earlier one in this list is reported.
        /// </summary>
        string CurrentPanelName()
        {
            if (_pnlLibrary != null && _pnlLibrary.Visible) return "Library";
            if (_pnlVerify != null && _pnlVerify.Visible) return "Verify";
            if (_pnlMonitor != null && _pnlMonitor.Visible) return "Monitor";
            if (_pnlLoading != null && _pnlLoading.Visible) return "Loading";
            if (_pnlAddress != null && _pnlAddress.Visible) return "Address";
            return "Unknown";
        }

        /// <summary>
        /// Clears every once-per-session marker, so the next TikTok events are reported as "first"
        /// again.
        /// </summary>
        void ResetTikTokFunnelFlags()
        {
            _reportedFirstTikTokEvent = false;
            _reportedFirstTikTokChat = false;
            _reportedFirstTikTokGift = false;
            _reportedFirstTikTokLike = false;
            _reportedGameEffectSent = false;
        }

        /// <summary>
        /// The generic first-event report fires on the first call of any type. After it, at most
        /// one type-specific report fires per call, for "chat", "gift" or "like" the first time
        /// each is seen. Other event types only ever trigger the generic one.
        /// </summary>
        void TrackFirstTikTokEvent(string eventType, object detail = null)
        {
            if (!_reportedFirstTikTokEvent)
            {
                _reportedFirstTikTokEvent = true;
                TrackLauncherFunnel("launcher_tiktok_first_event_seen", detail);
            }
            if (eventType == "chat" && !_reportedFirstTikTokChat)
            {
                _reportedFirstTikTokChat = true;
                TrackLauncherFunnel("launcher_tiktok_first_chat_seen", detail);
            }
            else if (eventType == "gift" && !_reportedFirstTikTokGift)
            {
                _reportedFirstTikTokGift = true;
                TrackLauncherFunnel("launcher_tiktok_first_gift_seen", detail);
            }
            else if (eventType == "like" && !_reportedFirstTikTokLike)
            {
                _reportedFirstTikTokLike = true;
                TrackLauncherFunnel("launcher_tiktok_first_like_seen", detail);
            }
        }

        /// <summary>
        /// A null game yields false, because comparing a null AccessSource to the literal never
        /// matches.
        /// </summary>
        static bool IsWeeklyFreeAccess(LauncherGameItem game)
        {
            return string.Equals(game?.AccessSource, "weekly_free", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsNewReleaseFreeAccess(LauncherGameItem game)
        {
            return string.Equals(game?.AccessSource, "new_release_free", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A badge shows if either the access source says weekly free or the item's flag equals 1.
        /// A null game makes the flag comparison null, which is not equal to 1.
        /// </summary>
        static bool IsWeeklyFreeBadge(LauncherGameItem game)
        {
            return IsWeeklyFreeAccess(game) || game?.IsWeeklyFree == 1;
        }

        static bool IsNewReleaseFreeBadge(LauncherGameItem game)
        {
            return IsNewReleaseFreeAccess(game) || game?.IsNewReleaseFree == 1;
        }

        /// <summary>
        /// Loads the session from storage on every call, keyed by hardware id. It counts as signed
        /// in only when there is both a user and a non-blank token.
        /// </summary>
        bool HasSignedInAccount()
        {
            LauncherSessionData session = _accountService.LoadSession(_runtimeService.GetHwid());
            return session?.User != null && !string.IsNullOrWhiteSpace(session.SessionToken);
        }

        /// <summary>
        /// TTS needs the global feature switch and a signed-in account. It does not depend on the
        /// membership plan.
        /// </summary>
        bool AccountHasTts()
        {
            return LauncherTextToSpeechService.FeatureEnabled && HasSignedInAccount();
        }

        /// <summary>
        /// A missing membership or plan code is treated as "free". Trimming and lower-casing make "
        /// PRO " match "pro".
        /// </summary>
        string CurrentPlanCode()
        {
            return (_currentMembership?.PlanCode ?? "free").Trim().ToLowerInvariant();
        }

        bool AccountHasProMembership()
        {
            string plan = CurrentPlanCode();
            return plan == "pro" || plan == "ultra";
        }

        /// <summary>
        /// Trial status applies only on top of a pro or ultra plan, and is shown by either the
        /// IsTrial flag or a "trial" source type.
        /// </summary>
        bool AccountHasTrialMembership()
        {
            return AccountHasProMembership() && (_currentMembership?.IsTrial == true ||
                string.Equals(_currentMembership?.SourceType, "trial", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Checks are ordered so lifetime wins over trial, and trial wins over plain Pro. A
        /// lifetime source shows "Lifetime" even when the plan code is free.
        /// </summary>
        string CurrentPlanDisplayName()
        {
            if (AccountHasLifetimeMembership())
                return L.T("Lifetime");
            if (AccountHasTrialMembership())
                return L.T("Pro Trial");
            return AccountHasProMembership() ? L.T("Pro") : L.T("Free");
        }

        bool AccountHasLifetimeMembership()
        {
            return string.Equals(_currentMembership?.SourceType, "lifetime", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Apart from the lifetime text, results start with " | " so they can be appended to
        /// another status line. TrimAccountStatusFragment strips that prefix when they stand alone.
        /// The result is empty when there is no period end, or when the plan is neither trial nor
        /// pro.
        /// </summary>
        string MembershipPeriodDisplayText()
        {
            if (AccountHasLifetimeMembership())
                return L.T("Lifetime access - no expiry");
            string periodValue = (_currentMembership?.CurrentPeriodEnd ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(periodValue))
                return string.Empty;
            if (AccountHasTrialMembership())
                return L.F(" | Trial ends: {0} UTC", periodValue);
            if (!AccountHasProMembership())
                return string.Empty;
            return L.F(" | Valid until: {0} UTC", periodValue);
        }

        /// <summary>
        /// Active means a saved subscription (Id above zero) with status "active". A
        /// cancel-at-period-end subscription does not count as active.
        /// </summary>
        static bool IsActivePaidSubscription(LauncherSubscriptionData subscription)
        {
            return subscription != null &&
                   subscription.Id > 0 &&
                   string.Equals(subscription.Status, "active", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsRenewalAlreadyCancelled(LauncherSubscriptionData subscription)
        {
            return subscription != null &&
                   string.Equals(subscription.Status, "cancel_at_period_end", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The cancelled-renewal state is checked before the active state. For a cancelled renewal,
        /// the end date comes from CurrentPeriodEnd, falling back to NextBillingAt. Lifetime
        /// accounts show no renewal text.
        /// </summary>
        string SubscriptionRenewalDisplayText()
        {
            if (AccountHasLifetimeMembership())
                return string.Empty;

            if (IsRenewalAlreadyCancelled(_currentSubscription))
            {
                string endAt = (_currentSubscription?.CurrentPeriodEnd ?? _currentSubscription?.NextBillingAt ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(endAt)
                    ? L.T(" | Renewal cancelled")
                    : L.F(" | Renewal cancelled, access until: {0} UTC", endAt);
            }

            if (IsActivePaidSubscription(_currentSubscription))
            {
                string nextAt = (_currentSubscription?.NextBillingAt ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(nextAt)
                    ? L.T(" | Auto-renewal active")
                    : L.F(" | Next billing: {0} UTC", nextAt);
            }
            return string.Empty;
        }

        /// <summary>
        /// Removes any run of leading pipes along with the spaces around them, so " | Valid until:
        /// X UTC" becomes "Valid until: X UTC" and "| | x" becomes "x".
        /// </summary>
        static string TrimAccountStatusFragment(string text)
        {
            string value = (text ?? string.Empty).Trim();
            while (value.StartsWith("|", StringComparison.Ordinal))
                value = value.Substring(1).Trim();
            return value;
        }

        /// <summary>
        /// The billing record's status is preferred over the subscription's, and "none" is the
        /// default. A blank or "none" status falls back to describing the latest checkout order.
        /// Any unrecognized status is shown through AccountStatusText.Format.
        /// </summary>
        string BillingDisplayText()
        {
            if (AccountHasLifetimeMembership())
                return L.T("One payment. No renewal.");
            string status = (_currentBilling?.Status ?? _currentSubscription?.Status ?? "none").Trim();
            if (string.IsNullOrWhiteSpace(status) || status.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                string latestOrderStatus = (_currentBilling?.LatestOrderStatus ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(latestOrderStatus)
                    ? L.T("Billing: No paid subscription")
                    : L.F("Billing: latest checkout {0}", AccountStatusText.Format(latestOrderStatus));
            }

            // For both the end date and the next billing date, values from the billing record are
            // used before those from the subscription.
            if (status.Equals("cancel_at_period_end", StringComparison.OrdinalIgnoreCase))
            {
                string endAt = (_currentBilling?.CurrentPeriodEnd ?? _currentSubscription?.CurrentPeriodEnd ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(endAt)
                    ? L.T("Billing: renewal cancelled")
                    : L.F("Billing: renewal cancelled, access until {0} UTC", endAt);
            }

            if (status.Equals("active", StringComparison.OrdinalIgnoreCase))
            {
                string nextAt = (_currentBilling?.NextBillingAt ?? _currentSubscription?.NextBillingAt ?? string.Empty).Trim();
                return string.IsNullOrWhiteSpace(nextAt)
                    ? L.T("Billing: active subscription")
                    : L.F("Billing: active subscription | Next billing: {0} UTC", nextAt);
            }

            return L.F("Billing: {0}", AccountStatusText.Format(status));
        }

        /// <summary>
        /// A recorded payment with a status is described first. Otherwise the latest checkout
        /// status, with its order number if there is one, is described. Otherwise the result is
        /// "none".
        /// </summary>
        string LastPaymentDisplayText()
        {
            LauncherLastPaymentData lastPayment = _currentBilling?.LastPayment;
            if (lastPayment != null && !string.IsNullOrWhiteSpace(lastPayment.Status))
            {
                // A positive amount is printed with up to two decimals before the currency: 9.5
                // and "USD" give "9.5 USD". A zero amount leaves only the currency. The payment
                // time prefers PaidAt over CreatedAt.
                string amount = lastPayment.Amount > 0 ? $"{lastPayment.Amount:0.##} {lastPayment.Currency}".Trim() : (lastPayment.Currency ?? string.Empty).Trim();
                string when = (lastPayment.PaidAt ?? lastPayment.CreatedAt ?? string.Empty).Trim();
                // Blank parts are dropped before joining, so a payment with no amount, currency or
                // time produces the shorter status-only message.
                string detail = string.Join(" | ", new[] { amount, when }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(AccountStatusText.Ltr));
                return string.IsNullOrWhiteSpace(detail)
                    ? L.F("Last payment: {0}", AccountStatusText.Format(lastPayment.Status))
                    : L.F("Last payment: {0} | {1} UTC", AccountStatusText.Format(lastPayment.Status), detail);
            }
            string latestOrderStatus = (_currentBilling?.LatestOrderStatus ?? string.Empty).Trim();
            string latestOrderNo = (_currentBilling?.LatestOrderNo ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(latestOrderStatus))
            {
                if (!string.IsNullOrWhiteSpace(latestOrderNo))
                    return L.F("Last payment: none | latest checkout {0} ({1})", AccountStatusText.Format(latestOrderStatus), latestOrderNo);
                return L.F("Last payment: none | latest checkout {0}", AccountStatusText.Format(latestOrderStatus));
            }
            return L.T("Last payment: none");
        }

        /// <summary>
        /// The button is shown for an active or already-cancelled renewal, but can be clicked only
        /// while the subscription is active and no cancel request is in progress. The "Renewal
        /// Cancelled" text takes priority over the busy text.
        /// </summary>
        void UpdateAccountCancelSubscriptionButton()
        {
            if (_btnAccountCancelSubscription == null)
                return;
            bool active = IsActivePaidSubscription(_currentSubscription);
            bool cancelled = IsRenewalAlreadyCancelled(_currentSubscription);
            _btnAccountCancelSubscription.Visible = active || cancelled;
            _btnAccountCancelSubscription.Enabled = active && !_subscriptionCancelBusy;
            _btnAccountCancelSubscription.Text = cancelled
                ? L.T("Renewal Cancelled")
                : _subscriptionCancelBusy ? L.T("Cancelling...") : L.T("Cancel Renewal");
            _btnAccountCancelSubscription.BackColor = active ? Color.FromArgb(94, 54, 64) : Color.FromArgb(48, 52, 68);
            _btnAccountCancelSubscription.ForeColor = active ? Color.White : Color.FromArgb(180, 185, 205);
        }

        /// <summary>
        /// The trial prompt needs a signed-in, non-pro account and an offer that explicitly marks
        /// the trial as available. A missing offer hides it.
        /// </summary>
        bool ShouldShowDiscordTrialPrompt()
        {
            return HasSignedInAccount() &&
                   !AccountHasProMembership() &&
                   _currentSubscriptionOffer?.DiscordTrialAvailable == true;
        }

        void UpdateDiscordTrialPrompt()
        {
            UpdateSubscriptionStatusCard();
        }

        void UpdateSubscriptionOfferDisplay(LauncherSubscriptionOfferData offer)
        {
            UpdateSubscriptionStatusCard();
        }

        /// <summary>
        /// The price comes from the checkout's unit price if it is positive, otherwise from the
        /// offer's recurring price if that is positive, otherwise from a fixed 19.99. For example,
        /// a checkout price of 0 with an offer price of 24.5 shows "$24.50/month".
        /// </summary>
        string BuildMembershipCheckoutPriceText(LauncherMembershipCheckoutData checkout)
        {
            decimal unitPrice = checkout.UnitPrice > 0
                ? checkout.UnitPrice
                : _currentSubscriptionOffer != null && _currentSubscriptionOffer.RecurringPrice > 0 ? _currentSubscriptionOffer.RecurringPrice : 19.99m;
            return L.F("This subscription is ${0:0.00}/month.", unitPrice);
        }

        /// <summary>
        /// Gathers every membership flag and text into one MembershipPresentation and hands it to
        /// the view. It does nothing when the view has not been created. The price shown uses the
        /// offer's recurring price, or 19.99 when there is none.
        /// </summary>
        void UpdateSubscriptionStatusCard()
        {
            if (_membershipView == null)
                return;

            bool lifetime = AccountHasLifetimeMembership();
            bool pro = AccountHasProMembership();
            bool trial = AccountHasTrialMembership();
            bool active = IsActivePaidSubscription(_currentSubscription);
            bool cancelledRenewal = IsRenewalAlreadyCancelled(_currentSubscription);
            decimal recurringPrice = _currentSubscriptionOffer != null && _currentSubscriptionOffer.RecurringPrice > 0
                ? _currentSubscriptionOffer.RecurringPrice
                : 19.99m;
            string priceText = $"${recurringPrice:0.00} / month";
            string cycleText = pro && !trial
                ? L.T("Monthly membership")
                : L.T("Billed monthly. Renews until canceled.");
            LauncherSubscriptionOfferData offer = _currentSubscriptionOffer;
            string accessText = TrimAccountStatusFragment(MembershipPeriodDisplayText());
            // For a paid, non-trial, non-lifetime subscription that is active, the next payment
            // date replaces the period-end text.
            if (active && !trial && !lifetime)
            {
                accessText = string.IsNullOrWhiteSpace(_currentSubscription.NextBillingAt)
                    ? L.T("Next payment: check Account Actions")
                    : L.F("Next payment: {0} UTC", AccountStatusText.Ltr(_currentSubscription.NextBillingAt));
            }
            // Priority runs trial, then cancelled renewal, then active renewal, then no renewal.
            string renewalText = trial
                ? L.T("Trial access ends on the date above.")
                : cancelledRenewal
                    ? L.T("No further monthly renewal. Access remains until the period ends.")
                    : active
                        ? L.T("Renews automatically until canceled.")
                        : L.T("No active monthly renewal.");
            // The last argument flags a "past_due" billing status. A missing offer passes a
            // lifetime price of 0.
            _membershipView.Present(new MembershipPresentation(
                lifetime,
                pro,
                trial,
                active,
                cancelledRenewal,
                priceText,
                cycleText,
                accessText,
                renewalText,
                ShouldShowDiscordTrialPrompt(),
                offer?.LifetimePrice ?? 0,
                string.Equals(_currentBilling?.Status, "past_due", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Asks for confirmation through ConfirmAndOpenExternalUrl before opening the invite URL,
        /// and passes "discord" as its final tag.
        /// </summary>
        void OpenDiscordTrialInvite()
        {
            ConfirmAndOpenExternalUrl(DiscordInviteUrl, L.T("Open Discord"), L.T("Join the DrameVik Discord and claim your 24h Pro trial in #welcome."), L.T("Open Discord"), "discord");
        }

        /// <summary>
        /// An explicit value wins, and 0 means off. Without one, the legacy setting decides, and a
        /// missing legacy value counts as on. For example, (null, 0) gives false and (null, null)
        /// gives true.
        /// </summary>
        static bool NotificationPreferenceEnabled(int? value, int? legacy)
        {
            if (value.HasValue)
                return value.Value != 0;
            return !legacy.HasValue || legacy.Value != 0;
        }

        /// <summary>
        /// Both the new-games and product-update boxes fall back to the same legacy
        /// NotifyGameUpdates value when their own value is missing.
        /// </summary>
        void SetAccountEmailPreferencesChecked(LauncherAccountSettingsData settings)
        {
            int? legacy = settings?.NotifyGameUpdates;
            SetAccountEmailPreferencesChecked(
                NotificationPreferenceEnabled(settings?.NotifyNewGames, legacy),
                NotificationPreferenceEnabled(settings?.NotifyProductUpdates, legacy));
        }

        /// <summary>
        /// Returns early unless both check boxes exist. _accountNotificationUiLoading is true only
        /// while the boxes are being set in code, and finally resets it even if a setter throws.
        /// </summary>
        void SetAccountEmailPreferencesChecked(bool notifyNewGames, bool notifyProductUpdates)
        {
            if (_chkAccountNewGameEmails == null || _chkAccountProductUpdateEmails == null)
                return;
            _accountNotificationUiLoading = true;
            try
            {
                _chkAccountNewGameEmails.Checked = notifyNewGames;
                _chkAccountProductUpdateEmails.Checked = notifyProductUpdates;
            }
            finally
            {
                _accountNotificationUiLoading = false;
            }
        }

        bool AccountHasBasicOverlay()
        {
            return HasSignedInAccount();
        }

        bool AccountHasCustomOverlay()
        {
            return HasSignedInAccount();
        }

        bool CurrentSelectedGameOwned()
        {
            return _selectedGame != null && _selectedGame.Owned != 0;
        }

        bool CurrentGameHasFullToolAccess()
        {
            return HasSignedInAccount();
        }

        bool CurrentGameHasBasicOverlay()
        {
            return CurrentGameHasFullToolAccess();
        }

        bool CurrentGameHasCustomOverlay()
        {
            return CurrentGameHasFullToolAccess();
        }

        /// <summary>
        /// Accounts without custom overlay access, which currently means accounts that are not
        /// signed in, get GiftOverlayOptions.Default instead of their own options.
        /// </summary>
        GiftOverlayOptions EffectiveGiftOverlayOptions(GiftOverlayOptions options)
        {
            return CurrentGameHasCustomOverlay() ? options : GiftOverlayOptions.Default;
        }

        /// <summary>
        /// A missing "tts_preferences" entry is read as "{}" and passed through Normalize. A JSON
        /// null or any exception during loading yields the fixed default preference set. The result
        /// is always pushed to the policy and the TTS service afterwards.
        /// </summary>
        private void LoadSpeechPreferences()
        {
            try
            {
                var config = LoadConfig();
                _speechPreferences = System.Text.Json.JsonSerializer.Deserialize<SpeechPreferences>(config.GetValueOrDefault("tts_preferences", "{}"))?.Normalize() ?? new SpeechPreferences(0, true, 3, 200, true, true, true, 0, 20, 30, "", "", "");
            }
            catch { _speechPreferences = new SpeechPreferences(0, true, 3, 200, true, true, true, 0, 20, 30, "", "", ""); }
            ApplySpeechPreferences();
        }

        private void ApplySpeechPreferences()
        {
            _speechPolicy.Configure(_speechPreferences);
            _ttsService.ConfigurePlayback(_speechPreferences.Rate, _speechPreferences.QueueLimit, _speechPreferences.QueueAgeSeconds);
        }

        /// <summary>
        /// Nothing changes unless the dialog returns OK. New settings are saved first, then the
        /// queue is emptied so speech queued under the old settings is dropped, and then the new
        /// settings are applied.
        /// </summary>
        private void ShowSpeechSettings()
        {
            using var dialog = new SpeechSettingsDialog(_speechPreferences);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _speechPreferences = dialog.Result;
            SaveConfig("tts_preferences", System.Text.Json.JsonSerializer.Serialize(_speechPreferences));
            _ttsService.Clear();
            ApplySpeechPreferences();
        }

        /// <summary>
        /// Each event kind is read from its own "tts_read_&lt;kind&gt;" flag. Chat defaults to on
        /// and the other kinds default to off when no value is stored.
        /// </summary>
        void ApplyTtsEventSelection()
        {
            var events = SpeechEvents.None;
            foreach (var kind in new[] { SpeechEvents.Chat, SpeechEvents.Like, SpeechEvents.Gift, SpeechEvents.Follow, SpeechEvents.Join })
                if (ReadConfigFlag("tts_read_" + kind.ToString().ToLowerInvariant(), kind == SpeechEvents.Chat)) events |= kind;
            _ttsService.SetEvents(events);
        }

        /// <summary>
        /// Reloads event selection, speech preferences and volume from config on every call. The
        /// service runs only when the account allows TTS and the user has it on. When it is off,
        /// the queue is cleared so nothing left over is spoken later.
        /// </summary>
        void ApplyTtsStateToService()
        {
            bool accountCanUseTts = AccountHasTts();
            bool enabledByUser = ReadConfigFlag("tts_chat_enabled", true);
            ApplyTtsEventSelection();
            LoadSpeechPreferences();
            _ttsService.SetVolumePercent(ReadConfigInt("tts_volume", 100, 0, 100));
            _ttsService.Enabled = accountCanUseTts && enabledByUser;
            if (!_ttsService.Enabled)
                _ttsService.Clear();
            UpdateTtsUi();
        }

        /// <summary>
        /// Refreshes the membership badges, account labels, cancel button and subscription card as
        /// well as the TTS controls, so it also serves as the general account refresh after
        /// membership data changes.
        /// </summary>
        void UpdateTtsUi()
        {
            bool accountCanUseTts = AccountHasTts();
            bool enabledByUser = ReadConfigFlag("tts_chat_enabled", true);
            string planName = CurrentPlanDisplayName();
            UpdateMembershipBadges();

            if (_lblAccountPanelMembership != null)
            {
                string summaryText = AccountHasProMembership() ? L.T("All games unlocked") : L.T("FREE");
                string accessText = MembershipPeriodDisplayText();
                string renewalText = SubscriptionRenewalDisplayText();
                _lblAccountPanelMembership.Text = L.F("Membership: {0}", planName);
                if (_lblAccountPanelAccess != null)
                {
                    // Joins the summary, access and renewal fragments with their leading pipes
                    // removed, skipping empty ones, for example "All games unlocked | Valid until:
                    // X UTC".
                    string accessSummary = string.Join(" | ",
                        new[] { summaryText, TrimAccountStatusFragment(accessText), TrimAccountStatusFragment(renewalText) }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                    _lblAccountPanelAccess.Text = L.F("Access: {0}", accessSummary);
                }
            }
            UpdateAccountCancelSubscriptionButton();
            UpdateDiscordTrialPrompt();

            if (_chkTtsChat != null)
            {
                // The handler is detached while Checked is set in code. Otherwise
                // OnTtsChatCheckedChanged would save the flag and call ApplyTtsStateToService,
                // which calls back into this method.
                _chkTtsChat.CheckedChanged -= OnTtsChatCheckedChanged;
                _chkTtsChat.Enabled = true;
                _chkTtsChat.Checked = accountCanUseTts && enabledByUser;
                _chkTtsChat.Text = L.T("Chat to Speech");
                _chkTtsChat.ForeColor = accountCanUseTts ? Color.White : Color.FromArgb(232, 225, 248);
                _chkTtsChat.BackColor = Color.FromArgb(20, 23, 34);
                _chkTtsChat.CheckedChanged += OnTtsChatCheckedChanged;
            }
            if (_lblTtsStatus != null)
            {
                _lblTtsStatus.ForeColor = accountCanUseTts
                    ? (enabledByUser ? Color.FromArgb(100, 220, 140) : Color.FromArgb(180, 185, 205))
                    : Color.FromArgb(155, 160, 176);
                _lblTtsStatus.Text = accountCanUseTts
                    ? (enabledByUser ? L.T("Reads selected live events aloud.") : L.T("Turn on to read selected live events aloud."))
                    : L.T("Sign in to use Chat to Speech.");
            }
            if (_trkTtsVolume != null && _lblTtsVolumeValue != null)
            {
                int volume = ReadConfigInt("tts_volume", 100, 0, 100);
                // Detached for the same reason, so setting Value in code does not rewrite the
                // config or the service volume.
                _trkTtsVolume.ValueChanged -= OnTtsVolumeChanged;
                _trkTtsVolume.Value = volume;
                _trkTtsVolume.Enabled = accountCanUseTts;
                _trkTtsVolume.ValueChanged += OnTtsVolumeChanged;
                _lblTtsVolumeValue.Text = $"{volume}%";
                _lblTtsVolumeValue.ForeColor = accountCanUseTts ? Color.FromArgb(210, 220, 245) : Color.FromArgb(130, 136, 154);
            }
        }

        /// <summary>
        /// The report-issue entry is shown only to signed-in pro members. The subscription nav item
        /// is invalidated so it repaints with the new plan state.
        /// </summary>
        void UpdateMembershipBadges()
        {
            bool proMember = AccountHasProMembership();
            if (_navReportIssue != null)
                _navReportIssue.Visible = HasSignedInAccount() && proMember;
            string sidebarPlanText = AccountHasTrialMembership() ? "PRO TRIAL" : proMember ? "PRO MEMBERSHIP" : L.T("FREE");
            var sidebarPlanBadge = proMember ? Color.FromArgb(18, 20, 28) : Color.FromArgb(35, 38, 50);
            var sidebarPlanText_color = proMember ? Color.FromArgb(255, 220, 112) : Color.FromArgb(160, 166, 184);
            if (_lblSidebarPlanBadge != null)
            {
                _lblSidebarPlanBadge.Text = sidebarPlanText;
                _lblSidebarPlanBadge.BackColor = sidebarPlanBadge;
                _lblSidebarPlanBadge.ForeColor = sidebarPlanText_color;
                _lblSidebarPlanBadge.TextAlign = proMember ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleCenter;
                _lblSidebarPlanBadge.Padding = proMember ? new Padding(8, 0, 0, 0) : Padding.Empty;
            }
            if (_navSubscription != null)
                _navSubscription.Invalidate();
        }

        /// <summary>
        /// Without TTS access the box is forced back to unchecked, with the handler detached so the
        /// revert does not re-enter this method. Nothing is saved in that case.
        /// </summary>
        void OnTtsChatCheckedChanged(object sender, EventArgs e)
        {
            if (!AccountHasTts())
            {
                _chkTtsChat.CheckedChanged -= OnTtsChatCheckedChanged;
                _chkTtsChat.Checked = false;
                _chkTtsChat.CheckedChanged += OnTtsChatCheckedChanged;
                return;
            }
            SaveConfigFlag("tts_chat_enabled", _chkTtsChat.Checked);
            ApplyTtsStateToService();
        }

        /// <summary>
        /// Updates the label, the live service volume and the saved "tts_volume" value on each
        /// slider move.
        /// </summary>
        void OnTtsVolumeChanged(object sender, EventArgs e)
        {
            if (_trkTtsVolume == null || _lblTtsVolumeValue == null)
                return;
            int volume = _trkTtsVolume.Value;
            _lblTtsVolumeValue.Text = $"{volume}%";
            _ttsService.SetVolumePercent(volume);
            SaveConfig("tts_volume", volume.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Checking the box in code raises OnTtsChatCheckedChanged, which saves the flag and
        /// enables the service before the test phrase is queued. The test ends early with a dialog
        /// when there is no account access or no voice.
        /// </summary>
        void TestTtsVoice()
        {
            if (!AccountHasTts())
            {
                LauncherDialog.Show(this, L.T("Sign in to use Chat to Speech."), L.T("Chat to Speech"));
                return;
            }
            if (!_ttsService.Available)
            {
                LauncherDialog.Show(this, _ttsService.LastError ?? L.T("Windows voice is not available."), L.T("TTS Error"));
                return;
            }
            if (!_chkTtsChat.Checked)
                _chkTtsChat.Checked = true;
            _ttsService.Enqueue("DrameVik chat to speech is working.");
            LogMessage("[TTS] Test voice queued.", ColorSystem, true);
        }

        void ClearTtsQueue()
        {
            _ttsService.Clear();
            LogMessage("[TTS] Speech queue cleared.", ColorSystem, true);
        }

        /// <summary>
        /// Only the exact stored string "1" counts as true. Any other stored value, including
        /// "true", reads as false. The default applies only when the key is absent.
        /// </summary>
        static bool ReadConfigFlag(string key, bool defaultValue)
        {
            var cfg = LoadConfig();
            if (!cfg.TryGetValue(key, out string raw))
                return defaultValue;
            return string.Equals(raw, "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Stored values and the default are both clamped, so "150" with a range of 0–100 gives
        /// 100. Unparsable text falls back to the clamped default.
        /// </summary>
        static int ReadConfigInt(string key, int defaultValue, int min, int max)
        {
            var cfg = LoadConfig();
            if (cfg.TryGetValue(key, out string raw) &&
                int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out int value))
            {
                return Math.Clamp(value, min, max);
            }
            return Math.Clamp(defaultValue, min, max);
        }

        /// <summary>
        /// Writes "1" or "0", the same encoding ReadConfigFlag expects.
        /// </summary>
        static void SaveConfigFlag(string key, bool value)
        {
            SaveConfig(key, value ? "1" : "0");
        }

        /// <summary>
        /// Parameterless constructor that chains to the two-delegate overload with both delegates
        /// null. The casts select that overload.
        /// </summary>
        public LauncherForm()
            : this((Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<string>>)null,
                   (Func<string, string, System.Threading.CancellationToken, System.Threading.Tasks.Task<TikTokSocketMonitor.SignedConnect>>)null)
        {
        }
    }
}

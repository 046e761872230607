/*
 * Builds the launcher's membership, account and library views and keeps them in step with session
 * and game state. The subscription view passes its membership actions to the view as callbacks and
 * starts a poll timer that re-checks membership status. The timer slows down after the first
 * minute and gives up after five minutes. A custom-painted Discord trial banner opens the invite
 * when clicked. The TikTok live target is checked and rewritten into one standard live URL before
 * it is saved to config and pushed to the monitor and the sidebar. The account summary, hero card
 * and library grid layout are rebuilt from the current session and the selected game.
 */
using FenneRen.Middleware;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BelbeFen {
public partial class LauncherForm : Form {
    private Panel CreateSubscriptionView() {
        // The view gets six callbacks: two checkout calls that differ only in their second flag, a
        // status check, a cancel, a jump to the Games library section, and the Discord invite.
        _membershipView = new MembershipView(async () => await OpenMembershipCheckoutFromLauncherAsync(false, false),
            async () => await OpenMembershipCheckoutFromLauncherAsync(false, true), async () => await CheckMembershipStatusAsync(), async () => await CancelMembershipFromLauncherAsync(),
            () => ShowLibrarySection("Games"), OpenDiscordTrialInvite);
        // Each tick does nothing unless a membership watch has recorded a start time, so the timer
        // only matters while a watch is running.
        _membershipPollTimer.Tick += async (_, __) => {
            if (_membershipWatchStarted is not DateTimeOffset startedAt)
                return;
            // The watch ends after five minutes without confirmation, and the user is told not to
            // pay again so they do not make a second payment.
            if (DateTimeOffset.UtcNow - startedAt >= TimeSpan.FromMinutes(5)) {
                StopMembershipWatch();
                _membershipView?.SetRefreshStatus(L.T("Not confirmed yet. Refresh again or contact support; do not pay again."), false);
                return;
            }
            // The poll interval is chosen from the elapsed time. At 40 seconds the next tick comes
            // 5000 ms later, and at two minutes it comes 15000 ms later.
            _membershipPollTimer.Interval = DateTimeOffset.UtcNow - startedAt < TimeSpan.FromMinutes(1) ? 5000 : 15000;
            await CheckMembershipStatusAsync();
        };
        // Re-checks status whenever the form regains focus while a watch runs or the membership
        // view is shown, so a payment finished in the browser is picked up on return.
        Activated += async (_, __) => { if (_membershipWatchStarted.HasValue || _membershipView.Visible) await CheckMembershipStatusAsync(); };
        // The timer belongs to this form and is disposed with it.
        FormClosed += (_, __) => _membershipPollTimer.Dispose();
        _membershipView.Visible = false;
        UpdateSubscriptionStatusCard();
        return _membershipView;
    }

    /// <summary>
    /// The banner starts hidden, and the whole panel is the click target, not only the painted
    /// button area.
    /// </summary>
    private Panel CreateDiscordTrialBanner(bool compact) {
        var panel = new Panel {
            BackColor = DiscordTrialPanelBack,
            Cursor = Cursors.Hand,
            Visible = false
        };
        panel.Paint += (_, e) => DrawDiscordTrialBanner(e.Graphics, panel.ClientRectangle, compact);
        panel.MouseClick += (_, __) => OpenDiscordTrialInvite();
        return panel;
    }

    /// <summary>
    /// In compact mode the button is 70 px wide and 12 px in from the right edge, at y 8 and 16 px
    /// shorter than the bounds. For 300x40 bounds at the origin that gives (218, 8, 70, 24).
    /// Otherwise the button is 124x30, 18 px in from the right and ending 12 px above the bottom.
    /// </summary>
    private static Rectangle GetDiscordTrialButtonBounds(Rectangle bounds, bool compact) {
        if (compact)
            return new Rectangle(Math.Max(0, bounds.Right - 82), 8, 70, Math.Max(1, bounds.Height - 16));
        int width = 124;
        return new Rectangle(bounds.Right - width - 18, bounds.Bottom - 42, width, 30);
    }

    /// <summary>
    /// Paints in order: background clear, rounded gradient body, border, gold button, then the
    /// title or body text and the button label on top.
    /// </summary>
    private static void DrawDiscordTrialBanner(Graphics graphics, Rectangle bounds, bool compact) {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(DiscordTrialPanelBack);
        // One pixel is taken off the width and height so the border stroke stays inside the client
        // area.
        using (var path = Theme.RoundedPath(new RectangleF(bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1), compact ? 8 : 12))
        using (var fill = new LinearGradientBrush(bounds, DiscordTrialFillStart, DiscordTrialFillEnd, 0f))
        using (var border = new Pen(Color.FromArgb(75, 85, 135), 1.2f)) {
            graphics.FillPath(fill, path);
            graphics.DrawPath(border, path);
            var button = GetDiscordTrialButtonBounds(bounds, compact);
            using (var buttonPath = Theme.RoundedPath(new RectangleF(button.X, button.Y, button.Width, button.Height), compact ? 6 : 8))
            using (var buttonFill = new LinearGradientBrush(button, Color.FromArgb(190, 132, 24), Color.FromArgb(255, 218, 94), 0f))
                graphics.FillPath(buttonFill, buttonPath);
            using (var titleFont = new Font(UiTypography.FamilyName, compact ? 8.7f : 10.3f, FontStyle.Bold))
            using (var bodyFont = new Font(UiTypography.FamilyName, 8.2f))
            using (var buttonFont = new Font(UiTypography.FamilyName, 8.5f, FontStyle.Bold)) {
                if (compact) {
                    // The compact title runs from 12 px inside the left edge to 6 px before the
                    // button, with a minimum width of 1.
                    var textBounds = new Rectangle(bounds.Left + 12, bounds.Top, Math.Max(1, button.Left - bounds.Left - 18), bounds.Height);
                    DrawTrialText(graphics, DiscordTrialCompactTitle, titleFont, Color.White, textBounds, StringAlignment.Near, StringAlignment.Center, false);
                } else {
                    var titleBounds = new Rectangle(bounds.Left + 18, bounds.Top + 14, bounds.Width - 36, 24);
                    // The body fills the space from 45 px below the top to 6 px above the button.
                    // With a height of 130 the button top is 88, so the body height is 88 - 51 =
                    // 37.
                    var bodyBounds = new Rectangle(bounds.Left + 18, bounds.Top + 45, bounds.Width - 36, Math.Max(1, button.Top - bounds.Top - 51));
                    DrawTrialText(graphics, DiscordTrialTitle, titleFont, Color.White, titleBounds, StringAlignment.Near, StringAlignment.Center, false);
                    DrawTrialText(graphics, DiscordTrialBody, bodyFont, Color.FromArgb(205, 212, 238), bodyBounds, StringAlignment.Near, StringAlignment.Near, true);
                }
                DrawTrialText(graphics, compact ? "Join" : "Open Discord", buttonFont, Color.FromArgb(25, 18, 4), button, StringAlignment.Center, StringAlignment.Center, false);
            }
        }
    }

    /// <summary>
    /// Callers pass untranslated text because localization happens here through L.T. Wrapped text
    /// trims at word boundaries with an ellipsis, and single-line text uses NoWrap with a character
    /// ellipsis.
    /// </summary>
    private static void DrawTrialText(Graphics graphics, string text, Font font, Color color, Rectangle bounds, StringAlignment alignment, StringAlignment lineAlignment, bool wrap) {
        using (var brush = new SolidBrush(color))
        using (var format = new StringFormat {
            Alignment = alignment,
            LineAlignment = lineAlignment,
            Trimming = wrap ? StringTrimming.EllipsisWord : StringTrimming.EllipsisCharacter,
            FormatFlags = wrap ? 0 : StringFormatFlags.NoWrap
        }) {
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            graphics.DrawString(L.T(text), font, brush, bounds, format);
        }
    }

    /// <summary>
    /// A missing "address" config entry is treated as empty text, so normalization fails with the
    /// "please enter" error.
    /// </summary>
    private bool TryGetSavedTikTokTarget(out string normalized, out string error) {
        LoadConfig().TryGetValue("address", out var saved);
        return TryNormalizeTikTokTarget(saved ?? "", out normalized, out error);
    }

    /// <summary>
    /// Modal dialog prefilled with the saved address. It returns true only after Save has both
    /// validated and saved the target, and it passes that normalized URL back out.
    /// </summary>
    private bool PromptForTikTokLiveTargetBeforeStart(string validationError, out string normalized) {
        normalized = "";
        LoadConfig().TryGetValue("address", out var saved);
        using var prompt = new Form {
            Text = L.T("Live Room Settings"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(520, 238),
            BackColor = Color.FromArgb(18, 20, 28)
        };
        var info = new Label {
            Text = L.T("Save your TikTok LIVE URL before starting the game."),
            Location = new Point(28, 24), Size = new Size(464, 34),
            ForeColor = Color.FromArgb(225, 230, 248), Font = new Font(UiTypography.FamilyName, 10, FontStyle.Bold)
        };
        AddPromptLabel(prompt, L.T("TikTok LIVE URL"), 28, 68);
        var input = CreatePromptTextBox("@username or https://www.tiktok.com/@username/live", 28, 96, false);
        input.Size = new Size(464, 32);
        input.Text = saved ?? "";
        // When a validation error was passed in, it is placed before the example text so the user
        // sees why the prompt appeared.
        var status = new Label {
            Text = string.IsNullOrWhiteSpace(validationError) ? L.T("Example: @dramevik or https://www.tiktok.com/@dramevik/live") : L.F("{0} Example: @dramevik or https://www.tiktok.com/@dramevik/live", validationError),
            Location = new Point(28, 136), Size = new Size(464, 42),
            ForeColor = Color.FromArgb(255, 178, 105), Font = new Font(UiTypography.FamilyName, 9f)
        };
        var save = CreatePromptButton(L.T("Save"), 242, 190, Color.FromArgb(114, 137, 218));
        save.Size = new Size(148, 34);
        var cancel = CreatePromptButton(L.T("Cancel"), 406, 190, Color.FromArgb(48, 52, 68));
        cancel.DialogResult = DialogResult.Cancel;
        string result = "";
        // If the input is invalid the dialog stays open, shows the error in red and selects the
        // input for retyping. Only a successful save closes it with OK.
        save.Click += (_, __) => {
            if (!SaveTikTokTargetFromPrompt(input.Text, out result, out var promptError)) {
                status.Text = L.F("{0} Example: @dramevik or https://www.tiktok.com/@dramevik/live", promptError);
                status.ForeColor = Color.FromArgb(255, 120, 120);
                input.Focus();
                input.SelectAll();
                return;
            }
            prompt.DialogResult = DialogResult.OK;
            prompt.Close();
        };
        prompt.Controls.AddRange(new Control[] { info, input, status, save, cancel });
        // Enter runs the same validated save, and Escape cancels.
        prompt.AcceptButton = save;
        prompt.CancelButton = cancel;
        prompt.Shown += (_, __) => {
            input.Focus();
            input.SelectAll();
        };
        // The result variable is filled by the Save handler's closure, so it holds a value only
        // when the dialog returns OK.
        if (prompt.ShowDialog(this) != DialogResult.OK) return false;
        normalized = result;
        return true;
    }

    /// <summary>
    /// The order is validate, then persist to config, then update the monitor text, then reconcile
    /// the sidebar room. On invalid input none of these side effects happen.
    /// </summary>
    private bool SaveTikTokTargetFromPrompt(string? input, out string normalized, out string error) {
        if (!TryNormalizeTikTokTarget(input, out normalized, out error)) return false;
        SaveConfig("address", normalized);
        SetMonitorTargetText(normalized);
        ReconcileSidebarRoom();
        return true;
    }

    private static bool TryNormalizeTikTokTarget(string? input, out string normalized, out string error) {
        normalized = "";
        error = "";
        var value = (input ?? "").Trim();
        if (string.IsNullOrWhiteSpace(value)) {
            error = "Please enter the streamer TikTok name or live URL.";
            return false;
        }
        // The scheme prefix is checked without regard to case. A URL host must be tiktok.com or
        // one of its subdomains, and the path must contain "/@".
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                !(uri.Host.Equals("tiktok.com", StringComparison.OrdinalIgnoreCase) ||
                  uri.Host.EndsWith(".tiktok.com", StringComparison.OrdinalIgnoreCase)) ||
                !uri.AbsolutePath.Contains("/@", StringComparison.OrdinalIgnoreCase)) {
                error = "The URL must be a TikTok Live URL containing @username.";
                return false;
            }
            value = ExtractTikTokHandle(uri.AbsoluteUri);
        }
        // TrimStart removes every leading '@', so "@@user" becomes "user".
        var handle = value.TrimStart('@');
        // The handle must be 2 to 24 letters, digits, dots or underscores. Spaces, slashes or
        // query text left over cause a failure.
        if (!Regex.IsMatch(handle, "^[a-zA-Z0-9._]{2,24}$")) {
            error = "The TikTok name should look like @username, without spaces or extra text.";
            return false;
        }
        normalized = "https://www.tiktok.com/@" + handle + "/live";
        return true;
    }

    private Label CreateAccountSectionTitle(string text,
                                            int x,
                                            int y,
                                            int width) {
        return new Label {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, 24),
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font(UiTypography.FamilyName, 10.5F, FontStyle.Bold)
        };
    }

    private Panel CreateAccountDivider(int x,
                                       int y,
                                       int width) {
        return new Panel {
            Location = new Point(x, y),
            Size = new Size(width, 1),
            BackColor = Color.FromArgb(46, 50, 68)
        };
    }

    private Label CreateAccountInfoValueLabel(string label,
                                              int x,
                                              int y,
                                              int width) {
        return new Label {
            Text = label + ":",
            Location = new Point(x, y),
            Size = new Size(width, 28),
            ForeColor = Color.FromArgb(205, 210, 225),
            BackColor = Color.Transparent,
            Font = new Font(UiTypography.FamilyName, 9.4F)
        };
    }

    /// <summary>
    /// Plain dark card whose 1 px border is redrawn inside its bounds on every paint.
    /// </summary>
    private Panel CreateLibraryCard() {
        var card = new Panel { BackColor = Color.FromArgb(25, 27, 36) };
        card.Paint += (_, e) => {
            using (var pen = new Pen(Color.FromArgb(42, 46, 62), 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        return card;
    }

    /// <summary>
    /// The session token is stored before the user check, so a session without a user still sets
    /// the audit token while the view shows signed-out text.
    /// </summary>
    private void UpdateAccountSummary(LauncherSessionData session) {
        _auditAccountToken = session?.SessionToken ?? "";
        if (session?.User == null) {
            _lblAccountSummary.Text = L.T("Not signed in");
            // The account panel labels exist only once the panel has been built, so the email
            // label acts as the guard for the group. The access label is checked on its own.
            if (_lblAccountPanelEmail != null) {
                _lblAccountPanelEmail.Text = L.T("Email: Not signed in");
                _lblAccountPanelUser.Text = L.T("Account: -");
                _lblAccountPanelSession.Text = L.T("Launcher session: inactive");
                _lblAccountPanelMembership.Text = L.T("Membership: -");
                if (_lblAccountPanelAccess != null) _lblAccountPanelAccess.Text = L.T("Access: -");
                _lblAccountBilling.Text = L.T("Billing: -");
                _lblAccountLastPayment.Text = L.T("Last payment: -");
            }
            // Signing out clears the cached subscription, billing and settings, ends the sidebar
            // room and resets both email preferences to checked.
            _currentSubscription = null;
            _currentBilling = null;
            _currentAccountSettings = null;
            EndSidebarRoom();
            SetAccountEmailPreferencesChecked(true, true);
            UpdateAccountCancelSubscriptionButton();
            UpdateDiscordTrialPrompt();
            if (_lblSidebarPlanBadge != null)
                _lblSidebarPlanBadge.Visible = false;
            return;
        }

        _lblAccountSummary.Text = L.F("{0}\r\nSession active", session.User.Email);
        if (_lblSidebarPlanBadge != null)
            _lblSidebarPlanBadge.Visible = true;
        if (_lblAccountPanelEmail != null) {
            _lblAccountPanelEmail.Text = L.F("Email: {0}", session.User.Email);
            _lblAccountPanelUser.Text = L.T("Account: Email login");
            _lblAccountPanelSession.Text = L.F("Launcher session: active until {0}", AccountStatusText.Ltr(session.ExpiresAt));
            _lblAccountBilling.Text = BillingDisplayText();
            _lblAccountLastPayment.Text = LastPaymentDisplayText();
            // Uses the cached account settings, which may still be null here after a fresh
            // sign-in.
            SetAccountEmailPreferencesChecked(_currentAccountSettings);
        }
        UpdateDiscordTrialPrompt();
    }

    /// <summary>
    /// A null game keeps the previous selection fields but still renders fallback text. Status
    /// precedence is external first, then owned, which splits into weekly free, new release free or
    /// plain owned, and finally locked.
    /// </summary>
    private void UpdateCurrentGameHero(LauncherGameItem game,
                                       bool owned) {
        if (game != null) {
            _selectedGame = game;
            _selectedGameId = GetLibraryGameId(game);
        }
        var displayTitle = DisplayGameTitle(game);
        _lblHeroTitle.Text = L.T(displayTitle);
        bool isWeeklyFree = IsWeeklyFreeAccess(game);
        bool isNewReleaseFree = IsNewReleaseFreeAccess(game);
        bool external = IsExternalGame(game);
        _lblHeroStatus.Text = external ? L.T("VISIT") : owned ? isWeeklyFree ? L.T("WEEKLY FREE") : isNewReleaseFree ? L.T("NEW RELEASE FREE") : L.T("OWNED")
                                                                    : L.T("LOCKED");
        _lblHeroStatus.BackColor = external ? Color.FromArgb(182, 135, 34) : owned
                                        ? isWeeklyFree ? Color.FromArgb(18, 162, 210)
                                                       : isNewReleaseFree ? Color.FromArgb(186, 128, 28) : Color.FromArgb(35, 135, 92)
                                        : Color.FromArgb(124, 62, 72);
        // Badges whose text matches the status pill are removed so the hero does not show the same
        // word twice. Only the first remaining badge is displayed.
        var badges = BuildLauncherGameBadges(game, owned)
            .Where(badge => !string.Equals(badge.Text, _lblHeroStatus.Text, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (badges.Count > 0) {
            var firstBadge = badges[0];
            _lblHeroWebBadge.Text = firstBadge.Text;
            _lblHeroWebBadge.BackColor = firstBadge.BackColor;
            _lblHeroWebBadge.ForeColor = firstBadge.ForeColor;
            _lblHeroWebBadge.Width = MeasureLibraryBadgeWidth(firstBadge.Text);
            _lblHeroWebBadge.Visible = true;
        } else {
            _lblHeroWebBadge.Visible = false;
        }
        _lblHeroExpires.Text = external ? L.T("Opens in your browser")
                                : owned ? ""
                                : L.T("Included with Pro · One membership, all games");
        // Owned games get empty text here, which hides the line.
        _lblHeroExpires.Visible = !string.IsNullOrWhiteSpace(_lblHeroExpires.Text);
        _lblHeroDescription.Text = string.IsNullOrWhiteSpace(game?.Description)
            ? L.T("Current launcher package. Entitlement is checked online before game start.")
            : game.Description;
        // Takes the first character of the title in upper case, or an empty string when the title
        // is empty.
        _lblHeroInitial.Text = displayTitle.Substring(0, Math.Min(1, displayTitle.Length)).ToUpperInvariant();
        LoadGameIconIntoAsync(game?.Icon, _picHeroIcon, _lblHeroInitial, "hero");

        // Setup is allowed only for owned, non-external games. The start button always uses its
        // active colors, and its shimmer is off for external games.
        bool canSetup = owned && !external;
        bool canPlay = true;
        _btnLibrarySetup.Enabled = canSetup;
        _btnLibrarySetup.BackColor = canSetup ? Color.FromArgb(42, 39, 62) : Color.FromArgb(70, 73, 88);
        _btnLibrarySetup.ForeColor = canSetup ? Color.White : Color.FromArgb(150, 155, 170);
        _btnLibraryStart.Text = external ? L.T("Visit Game") : "▶ " + LibrarySetupActionText;
        if (_btnLibraryStart is UnlockShimmerButton primaryButton)
            primaryButton.ShimmerEnabled = !external;
        _btnLibraryStart.BackColor = canPlay ? Color.FromArgb(248, 201, 84) : Color.FromArgb(70, 73, 88);
        _btnLibraryStart.ForeColor = canPlay ? Color.FromArgb(28, 25, 19) : Color.FromArgb(150, 155, 170);
        _libraryHeroCard.PerformLayout();
    }

    /// <summary>
    /// Absolute http or https URLs are returned in normalized form. Root-relative paths resolve to
    /// the first public asset URL. Anything else, including empty input, gives "".
    /// </summary>
    private string NormalizePreviewVideoUrl(string? previewVideoUrl) {
        var value = (previewVideoUrl ?? "").Trim();
        if (value.Length == 0) return "";
        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri) &&
            (string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))) {
            return absoluteUri.ToString();
        }
        if (value.StartsWith("/", StringComparison.Ordinal)) {
            return ResolvePublicAssetUrls(value).FirstOrDefault() ?? "";
        }
        return "";
    }

    /// <summary>
    /// Before the grid exists or has a width, the maximum card width is used. Otherwise the
    /// available width, minus padding, scrollbar and 4 px, is divided by the minimum width to get
    /// the number of columns, capped by LibraryCardColumns and never below 1. One gap per column is
    /// subtracted and the result is clamped to the min/max range. For example, 939 px available
    /// with a 300 px minimum gives 3 columns.
    /// </summary>
    private int GetLibraryGridCardWidth() {
        if (_libraryGrid == null || _libraryGrid.IsDisposed || _libraryGrid.ClientSize.Width <= 0)
            return LibraryCardMaxWidth;
        var available = Math.Max(1, _libraryGrid.ClientSize.Width - _libraryGrid.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
        var columns = Math.Max(1, Math.Min(LibraryCardColumns, available / LibraryCardMinWidth));
        var rawWidth = (available - LibraryCardGap * columns) / columns;
        return Math.Max(LibraryCardMinWidth, Math.Min(LibraryCardMaxWidth, rawWidth));
    }

    /// <summary>
    /// Each card is given the shared width, with the gap as its right and bottom margin so the flow
    /// layout spaces cards evenly. Width is only reassigned when it differs, which avoids needless
    /// resize events.
    /// </summary>
    private void LayoutLibraryGridCards() {
        if (_libraryGrid == null || _libraryGrid.IsDisposed) return;
        var cardWidth = GetLibraryGridCardWidth();
        foreach (Control ctrl in _libraryGrid.Controls) {
            if (ctrl.Width != cardWidth) ctrl.Width = cardWidth;
            ctrl.Margin = new Padding(0, 0, LibraryCardGap, LibraryCardGap);
            ctrl.PerformLayout();
        }
    }
}
}

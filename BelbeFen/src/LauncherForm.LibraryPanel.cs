/*
 * Builds the launcher's library screen: a sidebar with navigation, an account footer, a
 * report-issue entry and a gift feed, beside a content area holding a games home view (header,
 * hero card, scrolling card grid) plus account, subscription and tutorial views. Layout handlers
 * on the header and hero card recompute positions and widths on every resize, so the fixed
 * coordinates set at creation are only starting points. Library reloads all pass through
 * RefreshAccountLibraryAsync, which cancels any earlier reload and counts the ones still running.
 * RefreshLibraryIfStaleAsync reads that count and a per-session one-minute window to skip needless
 * reloads.
 */
using System.Net.Http;
using System.Linq;
using System.IO.Pipes;
using System.Text.Json;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Security.Cryptography;
using FenneRen.Middleware;

namespace BelbeFen;

public partial class LauncherForm : Form
{

    /// <summary>
    /// Creates the whole library control tree once and adds it, hidden, to _mainContainer, so
    /// _mainContainer must already exist when this runs.
    /// </summary>
    private void InitLibraryPanel()
    {
        _pnlLibrary = new Panel
        {
            Dock = DockStyle.Fill,
            Visible = false,
            BackColor = Color.FromArgb(16, 17, 23)
        };

        var sidebar = new Panel
        {
            Dock = DockStyle.Left,
            Width = 220,
            BackColor = Color.FromArgb(11, 13, 18),
            Padding = new Padding(18, 20, 18, 18)
        };

        var brand = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(11, 13, 18) };
        // The brand strip has no child controls; the logo is redrawn through DrawAuthLogo on every
        // Paint.
        brand.Paint += (_, e) => DrawAuthLogo(e.Graphics, brand.ClientRectangle, 17, true);
        var lblVer = new Label { Text = L.F("Launcher {0}", LauncherVersionText), Dock = DockStyle.Top, Height = 24,
            ForeColor = Color.FromArgb(105, 110, 128), Font = new Font(UiTypography.FamilyName, 8.2f),
            TextAlign = ContentAlignment.MiddleLeft };

        _navLibrary = CreateLibraryNavButton(L.T("Games"), true);
        // The section is switched first and the reload is throttled, so clicking Games repeatedly
        // within a minute does not refetch the library.
        _navLibrary.Click += async (_, __) => { ShowLibrarySection("Games"); await RefreshLibraryIfStaleAsync(); };
        _navAccount = CreateLibraryNavButton(L.T("Account"), false);
        _navAccount.Click += (_, __) => ShowLibrarySection("Account");
        _navSubscription = CreateLibraryNavButton(L.T("Subscription"), false, true);
        // Clearing _purchaseGameId and the membership game context means that opening Subscription
        // from the sidebar is never tied to a game; the null-conditional skips the context call
        // while _membershipView is still null.
        _navSubscription.Click += (_, __) => { _purchaseGameId = null; _membershipView?.SetGameContext(null); ShowLibrarySection("Subscription"); };
        _navTutorial = CreateLibraryNavButton(L.T("Tutorial"), false);
        _navTutorial.Click += (_, __) => ShowLibrarySection("Tutorial");

        var spacer = new Panel { Dock = DockStyle.Top, Height = 18 };
        // The footer children use absolute positions inside its 198 px height: logout at 18–56,
        // plan badge at 66–92, account summary at 98–148 and the language button from 160.
        var sidebarFooter = new Panel { Dock = DockStyle.Bottom, Height = 198, BackColor = Color.FromArgb(11, 13, 18) };
        var btnLogout = CreateLibraryNavButton(L.T("Sign Out"), false);
        btnLogout.Dock = DockStyle.None;
        btnLogout.Location = new Point(0, 18);
        btnLogout.Size = new Size(184, 38);
        btnLogout.Click += (_, __) => SwitchAccountToLogin();
        _lblSidebarPlanBadge = new Label
        {
            Location = new Point(0, 66),
            Size = new Size(184, 26),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(160, 166, 184),
            BackColor = Color.FromArgb(35, 38, 50),
            Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold),
            Text = L.T("FREE")
        };
        _lblAccountSummary = new Label
        {
            Location = new Point(0, 98), Size = new Size(184, 50),
            ForeColor = Color.FromArgb(150, 155, 170),
            Font = new Font(UiTypography.FamilyName, 8.5f),
            TextAlign = ContentAlignment.BottomLeft,
            Text = L.T("Not signed in")
        };
        sidebarFooter.Controls.AddRange(new Control[] { btnLogout, _lblSidebarPlanBadge, _lblAccountSummary });
        var btnLang = LanguagePicker.CreateButton(null);
        btnLang.Location = new Point(0, 160);
        sidebarFooter.Controls.Add(btnLang);

        _giftFeedPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(11, 13, 18) };
        var feedbackNav = _navReportIssue = CreateLibraryNavButton("", false);
        // Visibility is decided once, at build time, from the sign-in and Pro checks; nothing in
        // this method updates it later.
        feedbackNav.Visible = HasSignedInAccount() && AccountHasProMembership();
        feedbackNav.AccessibleName = L.T("Report an issue · Earn Pro");
        // The button is created with empty text, so this handler draws the whole caption itself:
        // first in the normal colour, then the trailing part again in gold.
        feedbackNav.Paint += (_, e) =>
        {
            // Text area leaves an 18 px inset on the left and 6 px on the right.
            var textBounds = new Rectangle(18, 0, feedbackNav.Width - 18 - 6, feedbackNav.Height);
            var fullText = L.T("Report issue");
            var highlightedText = L.F("({0})", L.T("Earn Pro"));
            var wholeText = fullText + " " + highlightedText;
            var textFlags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            float textSize = feedbackNav.Font.Size;
            using (var textMeasureFont = new Font(feedbackNav.Font.FontFamily, textSize, feedbackNav.Font.Style))
            {
                var measuredWidth = TextRenderer.MeasureText(wholeText, textMeasureFont,
                    Size.Empty, textFlags).Width;
                if (measuredWidth > textBounds.Width) textSize *= textBounds.Width / (float)measuredWidth;
            }
            using var textFont = new Font(feedbackNav.Font.FontFamily, Math.Max(7f, textSize), feedbackNav.Font.Style);
            if (L.RightToLeft) textFlags |= TextFormatFlags.RightToLeft | TextFormatFlags.Right;
            // The width of the prefix plus its space marks where the highlighted part begins, and
            // it is used for the clip rectangle below.
            var normalPrefixWidth = TextRenderer.MeasureText(fullText + " ", textFont,
                Size.Empty, textFlags).Width;
            TextRenderer.DrawText(e.Graphics, wholeText, textFont, textBounds,
                feedbackNav.ForeColor, textFlags);
            var previousClip = e.Graphics.Save();
            // In right-to-left layout the trailing text sits at the left side of the area, so the
            // clip starts at the left edge instead of after the prefix; the width is clamped at 0
            // when the prefix fills the area.
            e.Graphics.SetClip(new Rectangle(L.RightToLeft ? textBounds.Left : textBounds.Left + normalPrefixWidth,
                textBounds.Top,
                Math.Max(0, textBounds.Width - normalPrefixWidth), textBounds.Height));
            // PreserveGraphicsClipping makes TextRenderer respect the clip set above, so the
            // second, gold pass only recolours the highlighted part over the first pass.
            TextRenderer.DrawText(e.Graphics, wholeText, textFont, textBounds,
                Color.FromArgb(255, 215, 107), textFlags | TextFormatFlags.PreserveGraphicsClipping);
            // Restoring the saved state removes the clip so that later painting on this Graphics
            // is not cut off.
            e.Graphics.Restore(previousClip);
        };
        feedbackNav.Click += (_, __) => ShowProductFeedback(_selectedGame, "");

        // Docking is applied from the last control in the collection backward, so the visual
        // stacking is the reverse of this list; the Fill gift feed is docked last and takes
        // whatever height remains.
        sidebar.Controls.AddRange(new Control[] {
            _giftFeedPanel, sidebarFooter, feedbackNav, _navTutorial, _navLibrary, _navSubscription, _navAccount,
            spacer, CreateRoomCard(), lblVer, brand
        });
        // The gift feed widget is filled only after its panel is already placed in the sidebar.
        InitGiftFeedWidget(_giftFeedPanel);

        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 17, 23), Padding = new Padding(24, 20, 24, 22) };
        var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.FromArgb(16, 17, 23) };
        var title = new Label { Text = L.T("Games"), Location = new Point(0, 3), AutoSize = true,
            ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 18f, FontStyle.Bold) };
        _lblLibraryCount = new Label { Text = L.T("Loading games..."), Location = new Point(3, 35), AutoSize = true,
            ForeColor = Color.FromArgb(135, 140, 155), Font = new Font(UiTypography.FamilyName, 8.8f) };
        _lblLibraryStatus = new BouncingTextLabel
        {
            Text = string.Empty,
            Size = new Size(340, 38),
            ForeColor = Color.FromArgb(185, 192, 214),
            Font = new Font(UiTypography.FamilyName, 11f, FontStyle.Bold),
            AutoAnimateLoadingText = true
        };
        _btnLibraryRefresh = CreateLibraryActionButton(L.T("Refresh"), Color.FromArgb(35, 38, 50),
            Color.White, false);
        _btnLibraryRefresh.Size = new Size(106, 36);
        _btnLibraryRefresh.Click += async (_, __) => await RefreshAccountLibraryAsync();
        header.Controls.AddRange(new Control[] { title, _lblLibraryCount, _lblLibraryStatus, _btnLibraryRefresh });
        header.Layout += (_, __) =>
        {
            // The count label moves down if the title grows taller, and the header grows to keep 6
            // px below it, with a minimum of 58.
            _lblLibraryCount.Top = Math.Max(35, title.Bottom + 2);
            header.Height = Math.Max(58, _lblLibraryCount.Bottom + 6);
            _btnLibraryRefresh.Location = new Point(header.Width - _btnLibraryRefresh.Width,
                (header.Height - _btnLibraryRefresh.Height) / 2);
            var refreshLeft = _btnLibraryRefresh.Left - 16;
            var leftTextRight = Math.Max(title.Right, _lblLibraryCount.Right) + 24;
            // Status width is the gap between the left texts and the refresh button, clamped to
            // 0–340. For example, refreshLeft 600 and leftTextRight 400 give 200, while an overlap
            // gives 0 and the label is hidden in practice.
            _lblLibraryStatus.Width = Math.Min(340, Math.Max(0, refreshLeft - leftTextRight));
            _lblLibraryStatus.Location = new Point(refreshLeft - _lblLibraryStatus.Width,
                (header.Height - _lblLibraryStatus.Height) / 2);
        };

        // Hero card children get fixed starting positions here; the Layout handler below stretches
        // their widths to the card.
        _libraryHeroCard = CreateLibraryCard();
        _libraryHeroCard.Dock = DockStyle.Top;
        _libraryHeroCard.Height = 224;
        _libraryHeroCard.Padding = new Padding(22);
        _picHeroIcon = new CoverPictureBox
        {
            Location = new Point(22, 24),
            Size = new Size(260, 146),
            BackColor = Color.FromArgb(50, 55, 78),
            BorderColor = Color.FromArgb(110, 125, 210),
            BorderWidth = 2
        };
        _lblHeroInitial = new Label
        {
            Location = _picHeroIcon.Location,
            Size = _picHeroIcon.Size,
            BackColor = Color.FromArgb(50, 55, 78),
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 34f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        _lblHeroTitle = new Label
        {
            Location = new Point(306, 22),
            Size = new Size(520, 34),
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 18f, FontStyle.Bold)
        };
        _lblHeroStatus = new Label
        {
            Location = new Point(308, 62),
            Size = new Size(150, 28),
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(80, 85, 100)
        };
        _lblHeroWebBadge = CreateLibraryBadgeLabel(L.T("NEW"), Color.FromArgb(186, 128, 28), Color.FromArgb(255, 245, 210));
        _lblHeroWebBadge.Location = new Point(472, 65);
        _lblHeroWebBadge.Visible = false;
        _lblHeroExpires = new Label
        {
            Location = new Point(472, 67),
            Size = new Size(300, 20),
            ForeColor = Color.FromArgb(170, 175, 190),
            Font = new Font(UiTypography.FamilyName, 9f)
        };
        _lblHeroDescription = new Label
        {
            Location = new Point(308, 100),
            Size = new Size(520, 48),
            ForeColor = Color.FromArgb(175, 180, 195),
            Font = new Font(UiTypography.FamilyName, 9f)
        };
        _btnLibrarySetup = CreateLibraryActionButton(L.T("⚙ Setup"), Color.FromArgb(42, 39, 62), Color.White, false);
        _btnLibrarySetup.Size = new Size(150, 44);
        _btnLibrarySetup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _btnLibrarySetup.Visible = false;
        _btnLibrarySetup.Click += async (_, __) => await OpenSelectedGameGiftToolsAsync();
        _btnLibraryStart = CreateLibraryActionButton("▶ " + LibrarySetupActionText,
            Color.FromArgb(248, 201, 84), Color.FromArgb(28, 25, 19), true);
        _btnLibraryStart.Size = new Size(260, 54);
        _btnLibraryStart.Font = new Font(UiTypography.FamilyName, 13f, FontStyle.Bold);
        _btnLibraryStart.FlatAppearance.BorderSize = 0;
        _btnLibraryStart.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 218, 118);
        _btnLibraryStart.FlatAppearance.MouseDownBackColor = Color.FromArgb(232, 181, 62);
        _btnLibraryStart.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        // External games launch directly from this button; every other case, including no selected
        // game, opens the gift tools, the same action as the Setup button.
        _btnLibraryStart.Click += async (_, __) =>
        {
            if (_selectedGame != null && IsExternalGame(_selectedGame))
                await StartCurrentGameFromLibraryAsync();
            else
                await OpenSelectedGameGiftToolsAsync();
        };
        _libraryHeroCard.Controls.AddRange(new Control[] { _picHeroIcon, _lblHeroInitial, _lblHeroTitle, _lblHeroStatus, _lblHeroWebBadge, _lblHeroExpires, _lblHeroDescription, _btnLibrarySetup, _btnLibraryStart });
        _libraryHeroCard.Layout += (_, __) =>
        {
            // Text width is the card width right of the description's left edge, less a 28 px
            // margin, never below 260. For example, a 900 px card with the description at 308
            // gives 564.
            var textWidth = Math.Max(260, _libraryHeroCard.Width - _lblHeroDescription.Left - 28);
            _lblHeroInitial.Bounds = _picHeroIcon.Bounds;
            _btnLibrarySetup.Location = new Point(_lblHeroDescription.Left, 154);
            // Setup and Start share one position at the top, left of the description column, so
            // only one of them is meant to be visible at a time.
            _btnLibraryStart.Location = new Point(_lblHeroDescription.Left, 154);
            // Start is at least 320 px wide, or its text width plus 40 if larger, but never wider
            // than textWidth; on a narrow card textWidth wins even below 320.
            _btnLibraryStart.Width = Math.Min(textWidth,
                Math.Max(320, TextRenderer.MeasureText(_btnLibraryStart.Text, _btnLibraryStart.Font).Width + 40));
            _lblHeroTitle.Width = textWidth;
            _lblHeroWebBadge.Location = new Point(_lblHeroStatus.Right + 12, 65);
            // The expiry label is placed after the NEW badge only while the badge is visible;
            // otherwise it follows the status pill directly.
            _lblHeroExpires.Location = _lblHeroWebBadge.Visible
                ? new Point(_lblHeroWebBadge.Right + 12, 67)
                : new Point(_lblHeroStatus.Right + 14, 67);
            _lblHeroExpires.Width = Math.Max(180, textWidth - (_lblHeroExpires.Left - _lblHeroDescription.Left));
            _lblHeroDescription.Width = textWidth;
        };

        var gridPad = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 17, 23), Padding = new Padding(0, LibraryCardGap, 0, 0) };
        var gridViewport = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 17, 23) };
        // The grid's scroll activity pauses card previews while scrolling, and any size change
        // re-lays out the cards.
        _libraryGrid = new LibraryScrollPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            BackColor = Color.FromArgb(16, 17, 23),
            Padding = new Padding(0, 0, 8, 0)
        };
        ((LibraryScrollPanel)_libraryGrid).ScrollActivity += (_, __) => SuspendLibraryPreviewsForScroll();
        _libraryGrid.SizeChanged += (_, __) => LayoutLibraryGridCards();
        gridViewport.Controls.Add(_libraryGrid);
        gridPad.Controls.Add(gridViewport);

        // Fill grid added first and the two top-docked panels after it, so the header ends up
        // above the hero card and the grid fills the rest.
        _libraryHomeView = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 17, 23) };
        _libraryHomeView.Controls.Add(gridPad);
        _libraryHomeView.Controls.Add(_libraryHeroCard);
        _libraryHomeView.Controls.Add(header);

        _libraryAccountView = CreateAccountView();
        _librarySubscriptionView = CreateSubscriptionView();
        _libraryTutorialView = CreateTutorialView();

        // All four views dock Fill in the same content panel; which one is shown is left to
        // ShowLibrarySection, called at the end with Games.
        content.Controls.Add(_libraryTutorialView);
        content.Controls.Add(_librarySubscriptionView);
        content.Controls.Add(_libraryAccountView);
        content.Controls.Add(_libraryHomeView);

        // Reverse docking order again: the sidebar is docked left first, then the 2 px edge line
        // beside it, and the content fills the remainder.
        var edge = new Panel { Dock = DockStyle.Left, Width = 2, BackColor = Color.FromArgb(34, 39, 58) };
        _pnlLibrary.Controls.Add(content);
        _pnlLibrary.Controls.Add(edge);
        _pnlLibrary.Controls.Add(sidebar);
        _mainContainer.Controls.Add(_pnlLibrary);
        ShowLibrarySection("Games");
    }

    private async Task RefreshLibraryIfStaleAsync()
    {
        // Skips when any reload is still running or the form is disposed, so a stale check never
        // stacks a second reload on a running one.
        if (_libraryRefreshInFlight > 0 || IsDisposed) return;
        var session = _accountService.LoadSession(_runtimeService.GetHwid());
        if (string.IsNullOrWhiteSpace(session?.SessionToken)) return;
        // One-minute window per session token. For example, a reload 45 seconds after the last one
        // with the same token is skipped, one 65 seconds after goes ahead, and a different token
        // reloads at once.
        if (_lastLibraryRefreshSession == session.SessionToken &&
            _lastLibraryRefreshAt.HasValue &&
            DateTimeOffset.UtcNow - _lastLibraryRefreshAt.Value < TimeSpan.FromMinutes(1))
            return;
        await RefreshAccountLibraryAsync();
    }

    /// <summary>
    /// Three states from the nullable flag: false shows the unlock prompt, null shows the checking
    /// text, and true shows setup. The doubled ampersand is needed because a button treats a single
    /// &amp; as a mnemonic prefix.
    /// </summary>
    private string LibrarySetupActionText =>
        _librarySetupAllowed == false ? L.T("Unlock game")
        : _librarySetupAllowed != true ? L.T("Checking access...") : L.T("Setup && Play");

    private async Task RefreshAccountLibraryAsync(bool quiet = false)
    {
        // The new source is stored before the old one is cancelled, so any code that compares
        // against _libraryRefreshCancellation already sees the newer reload as current.
        var previousCancellation = _libraryRefreshCancellation;
        using var cancellation = new CancellationTokenSource();
        _libraryRefreshCancellation = cancellation;
        previousCancellation?.Cancel();
        // A counter rather than a flag, because overlapping reloads can each be in flight; the
        // stale check proceeds only at zero.
        _libraryRefreshInFlight++;
        try
        {
            await RefreshAccountLibraryCoreAsync(quiet, cancellation.Token);
        }
        finally
        {
            _libraryRefreshInFlight--;
            // Only clears the field if no newer reload has replaced this source; the source itself
            // is disposed by the using declaration when the method exits.
            if (ReferenceEquals(_libraryRefreshCancellation, cancellation)) _libraryRefreshCancellation = null;
        }
    }
}

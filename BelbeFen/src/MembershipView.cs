/*
 * Builds a single column of labels and buttons once, in the constructor, then rewrites their text
 * and visibility whenever Present receives a MembershipPresentation. SetGameContext changes the
 * title and SetRefreshStatus changes the status line under Refresh status. Every button runs a
 * delegate the form supplies, wrapped so the button is disabled while the task runs. Back and
 * trial invite are plain Actions, so they are adapted to already-completed tasks. The constructor
 * ends by applying a default game context and presentation, so every control starts in a defined
 * state before the form first calls Present.
 */
namespace BelbeFen;

/// <summary>
/// The library's Subscription section: the plan the account has (from MembershipPresentation),
/// the monthly and lifetime purchase actions, a status refresh, renewal cancellation, the Discord
/// trial invite and the way back to the games. The form owns the actions; this view only shows
/// state and calls them.
/// </summary>
internal sealed class MembershipView : Panel
{
    private readonly Label _title;
    private readonly Label _plan;
    private readonly Label _price;
    private readonly Label _priceDetail;
    private readonly Label _period;
    private readonly Label _renewal;
    private readonly Label _overdue;
    private readonly Label _refreshStatus;
    private readonly Button _subscribe;
    private readonly Button _lifetime;
    private readonly Button _refresh;
    private readonly Button _cancelRenewal;
    private readonly Button _trialInvite;
    private readonly Button _back;
    /// <summary>
    /// Null means no game, which gives the plain "Subscription" title.
    /// </summary>
    private string? _gameTitle;

    public MembershipView(
        Func<Task> openCheckout,
        Func<Task> openLifetimeCheckout,
        Func<Task> refreshStatus,
        Func<Task> cancelRenewal,
        Action backToGames,
        Action openTrialInvite)
    {
        Dock = DockStyle.Fill;
        // The panel scrolls when the column grows taller than the visible area.
        AutoScroll = true;
        BackColor = Color.FromArgb(16, 17, 23);
        Padding = new Padding(32, 24, 32, 24);

        // AutoSize on a top-docked column lets its height follow its content. WrapContents false
        // keeps every control in one top-down column.
        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = BackColor
        };
        // A maximum width of 640 with height 0 makes long texts wrap at 640 px and grow in height
        // instead.
        Label Text(float size, FontStyle style, Color color) => new()
        {
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            ForeColor = color,
            Font = new Font(UiTypography.FamilyName, size, style),
            Margin = new Padding(0, 4, 0, 4)
        };
        Button Action(string text, Color back, Color fore, Func<Task> run)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = false,
                Size = new Size(260, 40),
                BackColor = back,
                ForeColor = fore,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                Margin = new Padding(0, 8, 0, 0)
            };
            button.FlatAppearance.BorderSize = 0;
            // The button stays disabled while its action runs, so a second click cannot start a
            // second checkout or cancellation.
            button.Click += async (_, _) =>
            {
                button.Enabled = false;
                // The finally re-enables the button even when run throws, but skips a button that
                // was disposed while the task ran.
                try { await run(); }
                finally { if (!button.IsDisposed) button.Enabled = true; }
            };
            return button;
        }

        _title = Text(18f, FontStyle.Bold, Color.White);
        _plan = Text(11f, FontStyle.Bold, Color.FromArgb(248, 201, 84));
        _price = Text(14f, FontStyle.Bold, Color.White);
        _priceDetail = Text(9.5f, FontStyle.Regular, Color.FromArgb(185, 192, 214));
        _period = Text(9.5f, FontStyle.Regular, Color.FromArgb(185, 192, 214));
        _renewal = Text(9.5f, FontStyle.Regular, Color.FromArgb(185, 192, 214));
        _overdue = Text(9.5f, FontStyle.Bold, Color.FromArgb(248, 113, 113));
        // This text never changes; Present only shows or hides it.
        _overdue.Text = L.T("Your last payment did not go through. Update your payment to keep Pro.");
        _refreshStatus = Text(9f, FontStyle.Regular, Color.FromArgb(155, 160, 178));
        _subscribe = Action(L.T("Subscribe to Pro"), Color.FromArgb(248, 201, 84), Color.FromArgb(28, 25, 19), openCheckout);
        _lifetime = Action(L.T("Get lifetime access"), Color.FromArgb(114, 137, 218), Color.White, openLifetimeCheckout);
        _refresh = Action(L.T("Refresh status"), Color.FromArgb(35, 38, 50), Color.White, refreshStatus);
        _cancelRenewal = Action(L.T("Cancel Renewal"), Color.FromArgb(94, 54, 64), Color.White, cancelRenewal);
        // These two synchronous callbacks are adapted to Func<Task> so they share the same button
        // factory.
        _trialInvite = Action(L.T("Claim a 24h Pro trial on Discord"), Color.FromArgb(88, 101, 242), Color.White, () => { openTrialInvite(); return Task.CompletedTask; });
        _back = Action(L.T("Back to Games"), Color.FromArgb(35, 38, 50), Color.White, () => { backToGames(); return Task.CompletedTask; });

        // The order of this array is the order on screen, top to bottom: the trial invite sits
        // between the two purchase buttons and Refresh status.
        column.Controls.AddRange(new Control[]
        {
            _title, _plan, _price, _priceDetail, _period, _renewal, _overdue,
            _subscribe, _lifetime, _trialInvite, _refresh, _refreshStatus, _cancelRenewal, _back
        });
        Controls.Add(column);
        SetGameContext(null);
        Present(new MembershipPresentation(false, false, false, false, false, "", "", "", "", false));
    }

    /// <summary>The game the user wants to unlock, shown in the title; null for none.</summary>
    public void SetGameContext(string? gameTitle)
    {
        // A title made only of whitespace counts as no game.
        _gameTitle = string.IsNullOrWhiteSpace(gameTitle) ? null : gameTitle;
        _title.Text = _gameTitle == null ? L.T("Subscription") : L.F("Unlock {0} with Pro", _gameTitle);
    }

    /// <summary>The line under Refresh status: a payment check's progress or result.</summary>
    public void SetRefreshStatus(string text, bool success)
    {
        // Success shows green; progress messages and failures share the same grey.
        _refreshStatus.ForeColor = success ? Color.FromArgb(74, 222, 128) : Color.FromArgb(155, 160, 178);
        _refreshStatus.Text = text;
    }

    public void Present(MembershipPresentation state)
    {
        // The plan name is chosen by priority: Lifetime, then Trial, then HasAccess, else FREE. A
        // trial account that also has access therefore shows "Pro trial".
        _plan.Text = state.Lifetime ? L.T("Lifetime")
            : state.Trial ? L.T("Pro trial")
            : state.HasAccess ? L.T("Pro") : L.T("FREE");
        // A lifetime plan hides the price, price detail and renewal lines, but the period line is
        // still shown.
        _price.Text = state.Lifetime ? "" : state.Price;
        _priceDetail.Text = state.Lifetime ? "" : state.PriceDetail;
        _period.Text = state.Period;
        _renewal.Text = state.Lifetime ? "" : state.Renewal;
        _overdue.Visible = state.PaymentOverdue;
        // Buying is offered to anyone without a running paid plan; a trial can still subscribe.
        _subscribe.Visible = !state.Lifetime && (!state.HasAccess || state.Trial || !state.Recurring);
        // The lifetime button appears only when the price is above zero, and its label then
        // carries the price with two decimals.
        _lifetime.Visible = !state.Lifetime && state.LifetimePrice > 0;
        if (_lifetime.Visible) _lifetime.Text = L.F("Get lifetime access (${0:0.00})", state.LifetimePrice);
        // Only a recurring plan that is neither cancelled, lifetime nor a trial offers
        // cancellation.
        _cancelRenewal.Visible = state.Recurring && !state.Cancelled && !state.Lifetime && !state.Trial;
        // The invite is offered only when the presentation allows it and the account has no access
        // yet.
        _trialInvite.Visible = state.TrialInvite && !state.HasAccess;
    }
}

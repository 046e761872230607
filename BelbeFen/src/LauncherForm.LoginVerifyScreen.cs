/*
 * Builds and runs the account card on the launcher's verify panel: a single card holds every
 * control for sign-in, registration and password reset, and SwitchMode shows, hides and
 * repositions them for the current AuthMode. Submissions from the button or the Enter key go
 * through OnSubmit's validators into OnLogin, OnRegister or OnResetPassword, which call
 * _accountService and report through lblStatus. The methods share currentMode, codeCountdown with
 * its one-second timer, and _authFlowVersion, a counter that every mode switch and request raises
 * so that a reply arriving after the user has moved on is dropped. BuildLoginVerifyScreen must run
 * first, because every other method here uses the controls it creates.
 */
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using FenneRen.Middleware;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    /// <summary>
    /// Creates the card and every child control once, wires their events, and ends by calling
    /// SwitchMode(Login) to set the first layout. Positions given here are provisional for many
    /// controls, because SwitchMode sets them again for each mode.
    /// </summary>
    private void BuildLoginVerifyScreen()
    {
        _pnlVerify.BackColor = Theme.Background;
        _pnlVerify.Dock = DockStyle.Fill;
        // The handler reads the card field when it fires, not when it is attached, so it can be
        // registered before card is assigned below. Each panel resize rebuilds the card's clip
        // region as a 14-pixel rounded rectangle of its current size.
        _pnlVerify.Resize += (_, _) =>
        {
            using var path = Theme.RoundedPath(new RectangleF(0, 0, card.Width, card.Height), 14);
            card.Region = new Region(path);
        };
        _pnlVerify.Layout += (_, _) =>
        {
            // Centers the card on every layout pass. SwitchMode triggers this through
            // PerformLayout, so a card whose height changed is re-centered as well.
            card.Location = new Point(
                (_pnlVerify.Width - card.Width) / 2,
                (_pnlVerify.Height - card.Height) / 2);
            _pnlVerify.Invalidate();
        };
        _pnlVerify.Paint += (_, e) => DrawVerifyBackdrop(e.Graphics, _pnlVerify.ClientRectangle);
        // Detaches _lblVerify from the panel before the card is added.
        _pnlVerify.Controls.Remove(_lblVerify);

        card = new Panel
        {
            Location = new Point(0, 0),
            Size = new Size(500, 480),
            BackColor = Theme.Surface,
        };
        _pnlVerify.Controls.Add(card);

        logoWrap = new Panel
        {
            Location = new Point(178, 40),
            Size = new Size(144, 144)
        };
        logoWrap.Paint += (_, e) => DrawAuthLogo(e.Graphics, logoWrap.ClientRectangle, 15f, false);
        card.Controls.Add(logoWrap);

        var divider = new Panel
        {
            Location = new Point(216, 186),
            Size = new Size(68, 2),
            BackColor = Theme.Accent
        };
        card.Controls.Add(divider);

        lblTitle = new Label
        {
            Text = L.T("Welcome Back"),
            ForeColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 25, FontStyle.Bold),
            Location = new Point(0, 204),
            Size = new Size(500, 44),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false
        };
        card.Controls.Add(lblTitle);

        lblHint = new Label
        {
            Text = L.T("Sign in to your account and continue your journey"),
            ForeColor = Theme.TextSecondary,
            Font = new Font("Segoe UI", 10.5f),
            Location = new Point(0, 248),
            Size = new Size(500, 30),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false
        };
        card.Controls.Add(lblHint);

        (lblEmail, txtEmail, var emailField) = AddInput(card, "Email", 360, 168, placeholder: "you@example.com");
        // The Send Code button sits at x 322 on the email row and is realigned to txtEmail's top
        // and height by SwitchMode.
        btnSendCode = new Button
        {
            Text = L.T("Send Code"),
            FlatStyle = FlatStyle.Flat,
            ForeColor = Color.FromArgb(200, 210, 230),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Location = new Point(322, 244),
            Size = new Size(108, 40),
            Cursor = Cursors.Hand,
            Visible = true,
            TabStop = true
        };
        btnSendCode.FlatAppearance.BorderSize = 0;
        // The button is disabled before the request is awaited, so repeated clicks cannot send
        // several codes at once.
        btnSendCode.Click += async (_, _) => await OnSendCodeClicked();
        // Only the disabled state is custom-drawn: a dark fill, a one-pixel border and centered
        // single-line text in the same light colour as the enabled text. This keeps the "Resend
        // (Ns)" countdown readable while the button cannot be clicked. The enabled button keeps
        // the normal flat rendering.
        btnSendCode.Paint += (_, e) =>
        {
            if (btnSendCode.Enabled)
                return;
            using var background = new SolidBrush(Color.FromArgb(35, 38, 50));
            e.Graphics.FillRectangle(background, btnSendCode.ClientRectangle);
            using var border = new Pen(Color.FromArgb(75, 84, 108));
            e.Graphics.DrawRectangle(border, 0, 0, btnSendCode.Width - 1, btnSendCode.Height - 1);
            TextRenderer.DrawText(e.Graphics, btnSendCode.Text, btnSendCode.Font, btnSendCode.ClientRectangle, Color.FromArgb(200, 210, 230), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        };
        card.Controls.Add(btnSendCode);
        (lblCode, txtCode, _) = AddInput(card, "Verification Code", 360, 244, placeholder: "6-digit code");

        lblPassword = new Label
        {
            Text = L.T("Password"),
            ForeColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            AutoSize = true
        };
        card.Controls.Add(lblPassword);

        // The text box, the eye button and the button's hover and pressed colours all use this one
        // background, so the button does not flash a different colour inside the field.
        var passwordBackground = Theme.Surface;
        passwordField = new Panel
        {
            BackColor = Theme.Surface,
            BorderStyle = BorderStyle.None
        };
        card.Controls.Add(passwordField);

        txtPassword = new TextBox
        {
            PlaceholderText = L.T("At least 8 characters"),
            ForeColor = Theme.TextPrimary,
            BackColor = passwordBackground,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 11),
            Location = new Point(2, 0),
            Width = 316,
            UseSystemPasswordChar = true
        };
        passwordField.Controls.Add(txtPassword);

        btnTogglePassword = new Button
        {
            Text = "",
            AccessibleName = L.T("Show password"),
            FlatStyle = FlatStyle.Flat,
            BackColor = passwordBackground,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(155, 164, 183),
            Location = new Point(270, 0),
            Size = new Size(42, 40),
            TabStop = false
        };
        btnTogglePassword.FlatAppearance.BorderSize = 0;
        btnTogglePassword.FlatAppearance.MouseDownBackColor = passwordBackground;
        btnTogglePassword.FlatAppearance.MouseOverBackColor = passwordBackground;
        // hidden holds the state before the flip. Both password boxes toggle together, and the
        // accessible name describes the next action: once the text is shown, the name becomes
        // "Hide password".
        btnTogglePassword.Click += (_, _) =>
        {
            var hidden = txtPassword.UseSystemPasswordChar;
            txtPassword.UseSystemPasswordChar = !hidden;
            txtConfirm.UseSystemPasswordChar = !hidden;
            btnTogglePassword.AccessibleName = hidden ? L.T("Hide password") : L.T("Show password");
            btnTogglePassword.Invalidate();
        };
        // Draws the eye icon centered in the button, and its look depends on
        // txtPassword.UseSystemPasswordChar. That is why the click handler calls Invalidate after
        // flipping it.
        btnTogglePassword.Paint += (_, e) =>
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var centerX = btnTogglePassword.ClientSize.Width / 2f;
            var centerY = btnTogglePassword.ClientSize.Height / 2f;
            using var pen = new Pen(Color.FromArgb(155, 164, 183), 1.4f);
            using (var eye = new System.Drawing.Drawing2D.GraphicsPath())
            {
                // Two Bezier curves run from 8 pixels left of center to 8 pixels right, one
                // bulging 7 pixels up and one 7 pixels down, which together form an almond
                // outline. A 4-pixel circle marks the pupil.
                eye.AddBezier(centerX - 8f, centerY, centerX - 4f, centerY - 7f, centerX + 4f, centerY - 7f, centerX + 8f, centerY);
                eye.AddBezier(centerX + 8f, centerY, centerX + 4f, centerY + 7f, centerX - 4f, centerY + 7f, centerX - 8f, centerY);
                graphics.DrawPath(pen, eye);
            }
            graphics.DrawEllipse(pen, centerX - 2f, centerY - 2f, 4f, 4f);
            // The diagonal slash, drawn from bottom-left to top-right, appears only while the
            // password is shown as plain text.
            if (!txtPassword.UseSystemPasswordChar)
                graphics.DrawLine(pen, centerX - 8f, centerY + 7f, centerX + 8f, centerY - 7f);
        };
        passwordField.Controls.Add(btnTogglePassword);

        lblConfirm = new Label
        {
            Text = L.T("Confirm Password"),
            ForeColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            AutoSize = true
        };
        card.Controls.Add(lblConfirm);

        txtConfirm = new TextBox
        {
            PlaceholderText = L.T("Repeat your password"),
            ForeColor = Theme.TextPrimary,
            BackColor = Theme.Surface2,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 11),
            Size = new Size(360, 36),
            UseSystemPasswordChar = true
        };
        card.Controls.Add(txtConfirm);

        chkRemember = new CheckBox
        {
            Text = L.T("Remember me"),
            ForeColor = Theme.TextSecondary,
            Font = new Font("Segoe UI", 9.5f),
            AutoSize = false
        };
        card.Controls.Add(chkRemember);

        linkRight = new LinkLabel
        {
            Text = L.T("Forgot password?"),
            LinkColor = Theme.TextSecondary,
            ActiveLinkColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 9.5f),
            TextAlign = ContentAlignment.MiddleRight,
            AutoSize = false
        };
        // Opens reset mode straight from the login layout. The link is visible only in Login.
        linkRight.LinkClicked += (_, _) => SwitchMode(AuthMode.ResetPassword);
        card.Controls.Add(linkRight);

        chkTerms = new CheckBox
        {
            ForeColor = Theme.TextSecondary,
            Font = new Font("Segoe UI", 9f),
            AutoSize = false,
            Size = new Size(360, 64)
        };
        card.Controls.Add(chkTerms);

        linkAgreement = new LinkLabel
        {
            Text = L.T("I am over 13, and I have read and agree to the Terms of the Services and Privacy Policy."),
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 9f),
            AutoSize = false,
            Size = new Size(330, 54)
        };
        // chkTerms has no text of its own. This link label sits beside it at x 96 and carries the
        // agreement wording, and clicking it opens AuthTermsUrl.
        linkAgreement.LinkClicked += (_, _) => OpenWebsite(AuthTermsUrl);
        card.Controls.Add(linkAgreement);

        chkNotify = new CheckBox
        {
            Text = L.T("Keep me informed about special offers and activities from FenneRen via email."),
            ForeColor = Theme.TextSecondary,
            Font = new Font("Segoe UI", 9f),
            AutoSize = false,
            Size = new Size(360, 54)
        };
        card.Controls.Add(chkNotify);

        // The source label is placed 40 pixels above the combo (y 420) and is not repositioned by
        // SwitchMode, which puts cmbSource back at this same y of 460.
        var sourceTop = 460;
        var sourceLabel = new Label
        {
            Text = L.T("Tell us where you heard about us. (Optional)"),
            ForeColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 9.5f),
            Location = new Point(60, sourceTop - 40),
            Size = new Size(360, 22),
            AutoSize = false
        };
        card.Controls.Add(sourceLabel);
        cmbSource = new ComboBox
        {
            BackColor = Theme.Surface2,
            ForeColor = Theme.TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10),
            Location = new Point(70, sourceTop),
            Size = new Size(360, 36),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Index 0 is a placeholder. The order of the remaining items must match the switch in
        // SelectedAcquisitionSource, which maps indexes to fixed English values whatever text is
        // shown.
        cmbSource.Items.AddRange([L.T("Please Select"), "Google", "itch.io", "YouTube", "Friend", L.T("Other")]);
        cmbSource.SelectedIndex = 0;
        card.Controls.Add(cmbSource);
        // The label follows the combo's visibility through currentMode. SwitchMode assigns
        // currentMode before it sets cmbSource.Visible, so the label sees the new mode when this
        // event fires.
        cmbSource.VisibleChanged += (_, _) => sourceLabel.Visible = currentMode == AuthMode.Register;

        lblStatus = new Label
        {
            Text = "",
            ForeColor = Color.FromArgb(248, 113, 113),
            Font = new Font("Segoe UI", 9),
            Location = new Point(70, 340),
            Size = new Size(360, 22),
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
        card.Controls.Add(lblStatus);

        btnSubmit = new Button
        {
            Text = L.T("Sign In"),
            BackColor = Theme.Accent,
            ForeColor = Theme.TextPrimary,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            Location = new Point(70, 372),
            Size = new Size(360, 42),
            Cursor = Cursors.Hand,
        };
        btnSubmit.FlatAppearance.BorderSize = 0;
        // The async lambda lets the click return to the message loop while OnSubmit awaits the
        // service.
        btnSubmit.Click += async (_, _) => await OnSubmit();
        card.Controls.Add(btnSubmit);

        linkLeft = new LinkLabel
        {
            Text = L.T("Don't have an account? Sign Up"),
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 10),
            Location = new Point(90, 414),
            Size = new Size(320, 28),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false
        };
        // From Login this opens Register. From Register, where the same link reads "Already have
        // an account? Sign In", it returns to Login.
        linkLeft.LinkClicked += (_, _) => SwitchMode(currentMode == AuthMode.Login ? AuthMode.Register : AuthMode.Login);
        card.Controls.Add(linkLeft);

        linkBack = new LinkLabel
        {
            Text = L.T("Already have an account? Sign In"),
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.TextPrimary,
            Font = new Font("Segoe UI", 10),
            Location = new Point(90, 540),
            Size = new Size(320, 28),
            TextAlign = ContentAlignment.MiddleCenter,
            Visible = false
        };
        linkBack.LinkClicked += (_, _) => SwitchMode(AuthMode.Login);
        card.Controls.Add(linkBack);

        lblVersion = new Label
        {
            Location = new Point(0, card.Height - 32),
            Size = new Size(card.Width, 26),
            ForeColor = Color.FromArgb(75, 75, 75),
            Font = new Font("Segoe UI", 8.5f),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = false
        };
        card.Controls.Add(lblVersion);

        // A WinForms timer raises Tick on the UI thread, so the handler can change the button
        // directly. Each tick takes one second off codeCountdown. Starting from 60, the text reads
        // "Resend (59s)" after the first tick, and after the sixtieth tick the count reaches 0,
        // the timer stops and the button is enabled again.
        sendCodeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        sendCodeTimer.Tick += (_, _) =>
        {
            codeCountdown--;
            if (codeCountdown <= 0)
            {
                sendCodeTimer.Stop();
                btnSendCode.Enabled = true;
                btnSendCode.Text = L.T("Send Code");
            }
            else
            {
                btnSendCode.Text = L.F("Resend ({0}s)", codeCountdown);
            }
        };

        _pnlVerify.Controls.Add(card);
        // Enter submits from the email, password and confirm boxes. The code box has no such
        // handler.
        txtEmail.KeyDown += async (_, e) => await OnKeyDown(e);
        txtPassword.KeyDown += async (_, e) => await OnKeyDown(e);
        txtConfirm.KeyDown += async (_, e) => await OnKeyDown(e);
        // Pins the language button 20 pixels from the right edge and 12 from the top, never left
        // of x 8. For example, a 900-pixel-wide panel and a 100-pixel button give x 780. The
        // Layout handler below repeats this after resizes.
        loginLanguage = CreateLoginLanguageButton();
        loginLanguage.Location = new Point(Math.Max(8, _pnlVerify.ClientSize.Width - loginLanguage.Width - 20), 12);
        loginLanguage.TabIndex = 0;
        _pnlVerify.Controls.Add(loginLanguage);
        loginLanguage.BringToFront();

        _pnlVerify.Layout += (_, _) =>
        {
            loginLanguage.Location = new Point(Math.Max(8, _pnlVerify.ClientSize.Width - loginLanguage.Width - 20), 12);
        };

        SwitchMode(AuthMode.Login);
    }

    /// <summary>
    /// Returns the card to a fresh Login state, keeping only the email text. The countdown and
    /// timer are cleared first, so the later SwitchMode and SetBusy calls, which enable Send Code
    /// only when codeCountdown is 0 or less, see no running countdown.
    /// </summary>
    private void ResetAuthForm()
    {
        codeCountdown = 0;
        sendCodeTimer.Stop();
        btnSendCode.Text = L.T("Send Code");
        txtCode.Text = "";
        txtPassword.Text = "";
        txtConfirm.Text = "";
        cmbSource.SelectedIndex = 0;
        lblStatus.Text = "";
        SwitchMode(AuthMode.Login);
        SetBusy(false, L.T("Sign In"));
    }

    private async Task OnSendCodeClicked()
    {
        var email = txtEmail.Text.Trim();
        if (!email.Contains('@') || email.Length < 5)
        {
            ShowError(L.T("Please enter a valid email address."));
            return;
        }

        btnSendCode.Enabled = false;
        ShowSuccess(L.T("Sending code..."));
        // The current flow number is captured without being raised. If SwitchMode or a submit
        // raises it during the await, this reply is ignored, and SwitchMode has already restored
        // the button's enabled state.
        var authFlow = _authFlowVersion;

        try
        {
            if (!(await _accountService.SendCodeAsync(email)).Ok)
            {
                if (authFlow != _authFlowVersion)
                    return;
                ShowError(L.T("Failed to send code."));
                btnSendCode.Enabled = true;
            }
            else
            {
                if (authFlow != _authFlowVersion)
                    return;
                // A successful send starts the 60-second lockout shown on the button. The timer
                // counts it down and re-enables the button at zero.
                codeCountdown = 60;
                btnSendCode.Text = L.F("Resend ({0}s)", codeCountdown);
                sendCodeTimer.Start();
                ShowSuccess(L.T("Code sent. Please check your email."));
            }
        }
        catch (Exception ex)
        {
            if (authFlow == _authFlowVersion)
            {
                // After an exception the button becomes usable again only if no countdown is
                // running.
                btnSendCode.Enabled = codeCountdown <= 0;
                ShowError(L.F("Failed to send code: {0}", ex.Message));
            }
        }
    }

    /// <summary>
    /// Applies a mode to the whole card: text, sizes, positions, visibility and enabled state.
    /// Raising _authFlowVersion makes any request still in flight discard its reply when it
    /// returns.
    /// </summary>
    private void SwitchMode(AuthMode mode)
    {
        currentMode = mode;
        _authFlowVersion++;
        lblStatus.Text = "";

        var isLogin = mode == AuthMode.Login;
        var isRegister = mode == AuthMode.Register;
        var isReset = mode == AuthMode.ResetPassword;
        // The card height is 480 for Login, 734 for Register and 600 for Reset. The rounded region
        // is rebuilt right away for the new size, and the card is centered with the offset clamped
        // at 0 when the panel is smaller than the card.
        card.Size = new Size(500, isLogin ? 480 : isRegister ? 734 : 600);
        using (var cardPath = Theme.RoundedPath(new RectangleF(0, 0, card.Width, card.Height), 14))
            card.Region = new Region(cardPath);
        card.Location = new Point(Math.Max(0, (_pnlVerify.Width - card.Width) / 2), Math.Max(0, (_pnlVerify.Height - card.Height) / 2));
        lblTitle.Text = isLogin ? L.T("Welcome Back") : isRegister ? L.T("Create Account") : L.T("Reset Password");
        lblHint.Text = isLogin ? L.T("Sign in to your account and continue your journey")
            : isRegister ? L.T("Create your account and start playing instantly")
            : L.T("Use your registered email. No sign-in required.");
        // The last argument is 360 in Login and 244 in the other modes, in which btnSendCode (108
        // wide at x 322) is shown on the same row.
        SetInputRow(lblEmail, txtEmail, 168, isLogin ? 360 : 244);
        btnSendCode.Location = new Point(322, txtEmail.Top);
        btnSendCode.Size = new Size(108, txtEmail.Height);
        SetInputRow(lblCode, txtCode, 244, isLogin ? 360 : 360);
        lblPassword.Text = isReset ? L.T("New Password") : L.T("Password");
        txtPassword.PlaceholderText = isReset ? L.T("At least 8 characters") : isLogin ? L.T("Enter your password") : L.T("At least 8 characters");
        SetInputRow(lblPassword, txtPassword, isLogin ? 244 : 320, 360);
        // The password text box is hosted in passwordField so the eye button can sit inside the
        // same strip. The strip takes the text box's position and is 360 wide, with height
        // PreferredHeight + 2.
        passwordField.Bounds = new Rectangle(txtPassword.Left, txtPassword.Top, 360, txtPassword.PreferredHeight + 2);
        txtPassword.Location = new Point(2, 0);
        // In Login the text box is narrowed by 34 pixels to make space for the 42-pixel eye button
        // pinned at the strip's right edge. In the other modes the button is hidden and only 4
        // pixels are taken off.
        txtPassword.Width = passwordField.ClientSize.Width - (isLogin ? 34 : 4);
        btnTogglePassword.Bounds = new Rectangle(passwordField.ClientSize.Width - 42, 0, 42, passwordField.ClientSize.Height);
        btnTogglePassword.Visible = isLogin;
        btnTogglePassword.TabStop = false;
        SetInputRow(lblConfirm, txtConfirm, isRegister ? 396 : 396, 360);
        txtConfirm.PlaceholderText = isReset ? L.T("Repeat new password") : L.T("Repeat your password");

        // The Remember me and Forgot password row always sits at y 306. Only Login shows it, and
        // there it lies between the password row at 244 and the status line at 340.
        chkRemember.Location = new Point(70, 306);
        chkRemember.Size = new Size(220, 24);
        linkRight.Location = new Point(302, 306);
        linkRight.Size = new Size(128, 24);

        cmbSource.Location = new Point(70, 460);
        chkTerms.Location = new Point(70, 502);
        linkAgreement.Location = new Point(96, 502);
        chkNotify.Location = new Point(70, 530);

        // Status, submit and the bottom link move together per mode: 340/372/414 in Login,
        // 568/602/656 in Register and 458/492/544 in Reset.
        lblStatus.Location = new Point(70, isLogin ? 340 : isRegister ? 568 : 458);
        btnSubmit.Location = new Point(70, isLogin ? 372 : isRegister ? 602 : 492);
        linkLeft.Location = new Point(90, isLogin ? 414 : isRegister ? 656 : 544);
        linkLeft.Size = new Size(320, 28);
        linkBack.Location = new Point(90, isReset ? 540 : 612);
        linkBack.Size = new Size(320, 28);
        lblVersion.Location = new Point(0, card.Height - 32);

        lblCode.Visible = !isLogin;
        txtCode.Visible = !isLogin;
        btnSendCode.Visible = !isLogin;
        lblConfirm.Visible = !isLogin;
        txtConfirm.Visible = !isLogin;
        chkRemember.Visible = isLogin;
        chkTerms.Visible = isRegister;
        linkAgreement.Visible = isRegister;
        chkNotify.Visible = isRegister;
        cmbSource.Visible = isRegister;
        linkRight.Visible = isLogin;
        linkLeft.Visible = isLogin || isRegister;
        linkBack.Visible = isReset;
        linkLeft.Text = isLogin ? L.T("Don't have an account? Sign Up") : L.T("Already have an account? Sign In");

        btnSubmit.Text = isLogin ? L.T("Sign In") : isRegister ? L.T("Create Account") : L.T("Reset Password");
        btnSubmit.Enabled = true;
        // Send Code stays disabled while a countdown from an earlier send is still running, even
        // across mode switches.
        btnSendCode.Enabled = codeCountdown <= 0;
        linkLeft.Enabled = true;
        linkRight.Enabled = true;
        linkBack.Enabled = true;

        txtEmail.Focus();
        // Forces a layout pass, so the panel's Layout handlers re-center the card and re-pin the
        // language button for the new size.
        _pnlVerify.PerformLayout();
    }

    /// <summary>
    /// Locks the card's actions while a request runs and shows a mode-specific progress caption.
    /// Passing busy as false restores submitText, and Send Code is re-enabled only if there is no
    /// running countdown.
    /// </summary>
    private void SetBusy(bool busy, string submitText)
    {
        btnSubmit.Enabled = !busy;
        btnSendCode.Enabled = !busy && codeCountdown <= 0;
        linkLeft.Enabled = !busy;
        linkRight.Enabled = !busy;
        linkBack.Enabled = !busy;
        btnSubmit.Text = busy
            ? (currentMode == AuthMode.Login ? L.T("Signing in...") : currentMode == AuthMode.Register ? L.T("Creating account...") : L.T("Resetting..."))
            : submitText;
    }

    /// <summary>
    /// Status messages share one label, and only the colour tells them apart: red for errors, green
    /// for progress and success.
    /// </summary>
    private void ShowError(string message)
    {
        lblStatus.ForeColor = Color.FromArgb(248, 113, 113);
        lblStatus.Text = L.T(message);
    }

    private void ShowSuccess(string message)
    {
        lblStatus.ForeColor = Color.FromArgb(74, 222, 128);
        lblStatus.Text = L.T(message);
    }

    /// <summary>
    /// Trims the email and requires an '@' and a length of at least 5. On failure it shows the
    /// error and returns false, and callers stop at once.
    /// </summary>
    private bool ValidateEmail(out string email)
    {
        email = txtEmail.Text.Trim();
        if (!email.Contains('@') || email.Length < 5)
        {
            ShowError(L.T("Please enter a valid email address."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Sign-in only checks that the password is not blank. Length rules apply to new passwords
    /// alone.
    /// </summary>
    private bool ValidatePassword(out string password)
    {
        password = txtPassword.Text;
        if (string.IsNullOrWhiteSpace(password))
        {
            ShowError(L.T("Please enter your password."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// The length check runs first, so a 7-character password reports the length error even when
    /// the confirmation does not match. The comparison uses the untrimmed text and is exact.
    /// </summary>
    private bool ValidateNewPassword(out string password)
    {
        password = txtPassword.Text;
        if (password.Length < 8)
        {
            ShowError(L.T("Password must be at least 8 characters."));
            return false;
        }
        if (password != txtConfirm.Text)
        {
            ShowError(L.T("Passwords do not match."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts any trimmed code of at least 4 characters. The service decides whether it is
    /// correct.
    /// </summary>
    private bool ValidateCode(out string code)
    {
        code = txtCode.Text.Trim();
        if (code.Length < 4)
        {
            ShowError(L.T("Please enter the verification code."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the value sent with registration. The fixed strings do not depend on the localized
    /// combo text, and index 0 ("Please Select") or any other unlisted index gives null, so no
    /// source is sent.
    /// </summary>
    private static string? SelectedAcquisitionSource(LauncherForm form)
    {
        return form.cmbSource.SelectedIndex switch
        {
            1 => "Google",
            2 => "itch.io",
            3 => "YouTube",
            4 => "Friend",
            5 => "Other",
            _ => null,
        };
    }

    private async Task OnKeyDown(KeyEventArgs e)
    {
        // SuppressKeyPress keeps the Enter key from reaching the text box after the submit starts.
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            await OnSubmit();
            return;
        }
    }

    /// <summary>
    /// Sends each mode to its handler once its input passes. Login needs only the email and
    /// password. Register and Reset check the code first and then the new password, stopping at the
    /// first error because of the || short-circuit, and Register also requires the terms box to be
    /// ticked.
    /// </summary>
    private async Task OnSubmit()
    {
        if (!ValidateEmail(out var email)) return;

        if (currentMode == AuthMode.Login)
        {
            if (!ValidatePassword(out var password)) return;
            await OnLogin(email, password);
            return;
        }

        if (!ValidateCode(out var code) || !ValidateNewPassword(out var resetPassword)) return;
        if (currentMode == AuthMode.Register)
        {
            if (!chkTerms.Checked)
            {
                ShowError(L.T("Please agree to the Terms and Privacy Policy."));
                return;
            }
            await OnRegister(email, resetPassword, code);
            return;
        }

        await OnResetPassword(email, resetPassword, code);
    }

    /// <summary>
    /// submitText captures the button caption before SetBusy replaces it, so the finally block can
    /// restore it. The finally only restores the buttons if no later mode switch or request has
    /// raised the flow number in the meantime.
    /// </summary>
    private async Task OnLogin(string email, string password)
    {
        var submitText = btnSubmit.Text;
        SetBusy(true, submitText);
        ShowSuccess(L.T("Signing in..."));
        var authFlow = ++_authFlowVersion;
        try
        {
            // The device id from _runtimeService is sent along with the credentials to LoginAsync.
            var hwid = _runtimeService.GetHwid();
            TrackLauncherFunnel("launcher_login_started", new { email_domain = EmailDomain(email) });
            var (session, error) = await _accountService.LoginAsync(email, password, hwid);
            if (authFlow != _authFlowVersion) return;
            // A null session means the sign-in failed, and the error text from the service is
            // shown when one is given.
            if (session == null)
            {
                TrackLauncherFunnel("launcher_login_failed", new { error = error ?? "Login failed" });
                ShowError(error ?? L.T("Login failed."));
                return;
            }

            if (chkRemember.Checked)
                SaveConfig("account_email", email);
            // If an earlier session expired for a different user, that user's current run is
            // stopped without notifying the server before the new user's library is shown. A
            // missing User counts as different. The marker is cleared in every successful case.
            if (_expiredSessionUserId.HasValue
                && _expiredSessionUserId.Value != session.User?.Id)
            {
                StopCurrentRun(skipServerNotify: true);
            }
            _expiredSessionUserId = null;
            Logger.Info("[Launcher] Account login OK", new { email = session.User?.Email ?? email });
            TrackLauncherFunnel("launcher_login_success", new { user_id = session.User?.Id ?? 0 });
            // After a successful sign-in it goes to the library's Games section and then awaits a
            // refresh of the account's library.
            ShowPanel("Library");
            ShowLibrarySection("Games");
            await RefreshAccountLibraryAsync(false);
        }
        catch (Exception ex)
        {
            if (authFlow == _authFlowVersion)
            {
                TrackLauncherFunnel("launcher_login_failed", new { error = ex.Message });
                ShowError(L.F("Login failed: {0}", ex.Message));
            }
        }
        finally
        {
            if (authFlow == _authFlowVersion)
                SetBusy(false, submitText);
        }
    }

    private async Task OnRegister(string email, string password, string code)
    {
        var submitText = btnSubmit.Text;
        SetBusy(true, submitText);
        ShowSuccess(L.T("Creating account..."));
        var authFlow = ++_authFlowVersion;
        try
        {
            TrackLauncherFunnel("launcher_register_started", new { email_domain = EmailDomain(email) });
            // chkNotify supplies the email opt-in, and SelectedAcquisitionSource supplies the
            // optional source, which is null when none was chosen.
            var result = await _accountService.RegisterAsync(email, password, code, chkNotify.Checked, SelectedAcquisitionSource(this));
            if (authFlow != _authFlowVersion) return;
            if (!result.Ok)
            {
                TrackLauncherFunnel("launcher_register_failed", new { error = result.Error ?? "Registration failed" });
                ShowError(result.Error ?? L.T("Registration failed."));
                return;
            }

            TrackLauncherFunnel("launcher_register_success", new { email_domain = EmailDomain(email) });
            SaveConfig("account_email", email);
            // After a successful registration the user is signed in with the same credentials.
            // SwitchMode and OnLogin each raise _authFlowVersion, so this method's own finally no
            // longer matches and leaves the busy state to OnLogin.
            SwitchMode(AuthMode.Login);
            txtPassword.Text = password;
            chkRemember.Checked = true;
            ShowSuccess(L.T("Account created. Signing in..."));
            await OnLogin(email, password);
        }
        catch (Exception ex)
        {
            if (authFlow == _authFlowVersion)
            {
                TrackLauncherFunnel("launcher_register_failed", new { error = ex.Message });
                ShowError(L.F("Registration failed: {0}", ex.Message));
            }
        }
        finally
        {
            if (authFlow == _authFlowVersion)
                SetBusy(false, submitText);
        }
    }

    private async Task OnResetPassword(string email, string password, string code)
    {
        var submitText = btnSubmit.Text;
        SetBusy(true, submitText);
        ShowSuccess(L.T("Resetting password..."));
        // Uses the same flow-number guard as sign-in, so a reset reply that arrives after the user
        // has switched mode is dropped.
        var resetFlow = ++_authFlowVersion;
        try
        {
            var result = await _accountService.ResetPasswordAsync(email, code, password);
            if (resetFlow != _authFlowVersion) return;
            if (!result.Ok)
            {
                ShowError(result.Error ?? L.T("Password reset failed."));
                return;
            }

            // The email is saved and the secret fields are cleared before the switch to Login, so
            // only the email remains for signing in with the new password.
            SaveConfig("account_email", email);
            txtPassword.Text = "";
            txtConfirm.Text = "";
            txtCode.Text = "";
            SwitchMode(AuthMode.Login);
            ShowSuccess(L.T("Password reset. Sign in with your new password."));
        }
        catch (Exception ex)
        {
            if (resetFlow == _authFlowVersion)
                ShowError(L.F("Password reset failed: {0}", ex.Message));
        }
        finally
        {
            if (resetFlow == _authFlowVersion)
                SetBusy(false, submitText);
        }
    }
}

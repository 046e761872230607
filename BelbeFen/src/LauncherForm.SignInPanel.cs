/*
 * Builds the launcher's startup loading screen and its sign-in, registration and password-reset
 * screen, and switches which full-window panel is shown. Each screen is a backdrop-painted panel
 * holding a centered card. The auth card's controls are stacked by one layout routine that reruns
 * whenever the mode changes between login, register and reset. Submitting runs the matching async
 * account call; a login switches to the loading panel, then enters the workspace or returns to the
 * auth panel. The shared _authFlowVersion counter is bumped before each login or session check, so
 * a finished login can tell whether a newer flow has started before it switches panels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using FenneRen.Middleware;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Paints a soft radial glow: a gradient from centerColor at the middle of the size-by-size
        /// circle to the same color at zero alpha on its edge, so the glow fades out with no
        /// visible rim.
        /// </summary>
        private static void FillGlow(Graphics graphics, Color centerColor, float x, float y, float size)
        {
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(x, y, size, size);
                using (var brush = new PathGradientBrush(path)
                {
                    CenterColor = centerColor,
                    SurroundColors = new[] { Color.FromArgb(0, centerColor) }
                })
                {
                    graphics.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Draws the two-word logo with the first word in white and the second in cyan, as if it
        /// were one word. The words are centered horizontally in bounds, or start at its left edge
        /// when alignLeft is set, and are centered vertically on the font's line height.
        /// </summary>
        private static void DrawAuthLogo(Graphics graphics, Rectangle bounds, float fontSize = 15f, bool alignLeft = false)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            using (var font = new Font(UiTypography.FamilyName,
                fontSize,
                FontStyle.Bold))
            using (var firstBrush = new SolidBrush(Color.White))
            using (var secondBrush = new SolidBrush(Color.FromArgb(0, 210, 255)))
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // NoClip keeps glyph overhangs from being cut off at the measured box edges.
                format.FormatFlags |= StringFormatFlags.NoClip;
                // GenericTypographic measures without the default GDI+ padding, so the two widths
                // add up to the real ink width and the words can sit flush.
                var firstSize = graphics.MeasureString("Nova", font, bounds.Width, format);
                var secondSize = graphics.MeasureString("Arcade", font, bounds.Width, format);
                // Subtracting 1 matches the one-pixel overlap used when the second word is drawn.
                // For example, with widths 60 and 80 in a 420-wide box, logoWidth is 139 and x is
                // Left + 140.5.
                var logoWidth = firstSize.Width + secondSize.Width - 1f;
                var x = alignLeft ? bounds.Left : bounds.Left + (bounds.Width - logoWidth) / 2f;
                // Vertical centering uses the font's line height rather than the measured text
                // height, then lifts the text one pixel.
                var y = bounds.Top + (bounds.Height - font.GetHeight(graphics)) / 2f - 1f;
                graphics.DrawString("Nova", font, firstBrush, x, y, format);
                graphics.DrawString("Arcade", font, secondBrush, x + firstSize.Width - 1f, y, format);
            }
        }

        /// <summary>
        /// Creates the hidden full-window loading panel: a fixed 420x255 card with the large logo,
        /// a status label, the launcher version, a progress track and a Retry button for the
        /// session check.
        /// </summary>
        private void InitLoadingPanel()
        {
            _pnlLoading = new Panel { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(16, 17, 23) };
            Theme.EnableDoubleBuffer(_pnlLoading);
            // The backdrop is repainted over the whole client area on every paint, and double
            // buffering keeps this from flickering.
            _pnlLoading.Paint += (_, e) => PaintLauncherBackdrop(e.Graphics, _pnlLoading.ClientRectangle);

            var card = CreateLibraryCard();
            card.Size = new Size(420, 255);
            // Recenters the card on each layout pass, so it stays in the middle when the window is
            // resized.
            _pnlLoading.Layout += (_, _) =>
            {
                card.Location = new Point((_pnlLoading.Width - card.Width) / 2, (_pnlLoading.Height - card.Height) / 2);
            };

            var logoWrap = new Panel
            {
                Location = new Point(0, 28),
                Size = new Size(420, 48),
                BackColor = Color.FromArgb(25, 27, 36)
            };
            // Uses the larger 28pt logo size here; the auth card passes 15pt.
            logoWrap.Paint += (_, e) => DrawAuthLogo(e.Graphics, logoWrap.ClientRectangle, 28f);

            _lblLoadingStatus = new Label
            {
                Text = L.T("Initializing..."),
                ForeColor = Color.FromArgb(205, 210, 225),
                Font = new Font(UiTypography.FamilyName, 10f),
                Location = new Point(0, 92),
                Size = new Size(420, 28),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var lblStatusSub = new Label
            {
                Text = L.F("Launcher {0}", LauncherVersionText),
                ForeColor = Color.FromArgb(105, 110, 128),
                Font = new Font(UiTypography.FamilyName, 8.5f),
                Location = new Point(0, 126),
                Size = new Size(420, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };

            _pnlLoadingProgressTrack = new Panel
            {
                Location = new Point(70, 168),
                Size = new Size(280, 8),
                BackColor = Color.FromArgb(43, 46, 60),
                Visible = false
            };

            // The fill is a child of the track and starts with zero width, so the bar shows as
            // empty until its width is changed.
            _pnlLoadingProgressFill = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(0, 8),
                BackColor = Color.FromArgb(35, 184, 238)
            };

            _pnlLoadingProgressTrack.Controls.Add(_pnlLoadingProgressFill);

            // Created hidden and disabled, so the loading card shows only status text until
            // something elsewhere reveals the button.
            _btnSessionRetry = new Button();
            _btnSessionRetry.Text = L.T("Retry");
            _btnSessionRetry.Bounds = new Rectangle(110, 184, 200, 40);
            _btnSessionRetry.Visible = false;
            _btnSessionRetry.Enabled = false;
            _btnSessionRetry.FlatStyle = FlatStyle.Flat;
            _btnSessionRetry.BackColor = Color.FromArgb(103, 125, 212);
            _btnSessionRetry.ForeColor = Color.White;
            _btnSessionRetry.Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold);
            _btnSessionRetry.Cursor = Cursors.Hand;
            _btnSessionRetry.Click += async (_, _) =>
            {
                // Takes a new flow version before the check starts. A login that is still awaiting
                // then sees a version different from its own and leaves the panels alone.
                var version = ++_authFlowVersion;
                await VerifyStartupSessionAsync(version);
            };

            card.Controls.Add(_btnSessionRetry);
            card.Controls.AddRange(new Control[] { logoWrap, _lblLoadingStatus, lblStatusSub, _pnlLoadingProgressTrack });

            _pnlLoading.Controls.Add(card);
            _mainContainer.Controls.Add(_pnlLoading);
        }

        /// <summary>
        /// Shows exactly one of the named screens, except for two cases. When a game workspace
        /// exists, the library panel stays visible under "Monitor", and the monitor panel follows
        /// the workspace's live selection whatever name is passed. Names other than the five
        /// compared here hide every panel that has no workspace rule.
        /// </summary>
        private void ShowPanel(string name)
        {
            _pnlLoading.Visible = name == "Loading";
            _pnlVerify.Visible = name == "Verify";
            _pnlLibrary.Visible = name == "Library" || (name == "Monitor" && HasGameWorkspace);
            _pnlAddress.Visible = name == "Address";
            _pnlMonitor.Visible = HasGameWorkspace ? _gameWorkspace.LiveSelected : name == "Monitor";
            // The compact window is used only for the standalone monitor in server mode; any other
            // call restores the saved size.
            ApplyMonitorWindowSize(!HasGameWorkspace && name == "Monitor" && ServerModeEffective);
        }

        /// <summary>
        /// Switches the form between its normal size and a fixed compact monitor size. It saves the
        /// prior size and window state only once, so repeated compact calls cannot overwrite them.
        /// </summary>
        private void ApplyMonitorWindowSize(bool compact)
        {
            // Does nothing while minimized, because Size and WindowState changes would then apply
            // to the wrong window state.
            if (WindowState == FormWindowState.Minimized) return;
            if (compact)
            {
                // A saved size means the window is already compact; saving again would store the
                // compact size as the one to restore.
                if (_sizeBeforeCompactMonitor.HasValue) return;
                _stateBeforeCompactMonitor = WindowState;
                // When maximized, the form's current Size is the maximized size, so RestoreBounds
                // supplies the normal size to return to. Example: a window maximized from 1280x800
                // saves 1280x800 and the state Maximized.
                _sizeBeforeCompactMonitor = WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size;
                // The window must be in the Normal state before the compact Size takes effect.
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                MinimumSize = new Size(CompactMonitorMinWidth, CompactMonitorMinHeight);
                Size = new Size(CompactMonitorWidth, CompactMonitorHeight);
            }
            else if (_sizeBeforeCompactMonitor.HasValue)
            {
                var restoreSize = _sizeBeforeCompactMonitor.Value;
                // The full minimum size is restored before Size, so the minimum from compact mode
                // cannot clamp the restored size.
                MinimumSize = new Size(FullMinWidth, FullMinHeight);
                Size = restoreSize;
                // The saved state is put back after the size, so a window saved as maximized
                // becomes maximized again over the restored normal bounds. A saved Minimized state
                // is not reapplied.
                if (_stateBeforeCompactMonitor.HasValue && _stateBeforeCompactMonitor.Value != FormWindowState.Minimized)
                    WindowState = _stateBeforeCompactMonitor.Value;
                _sizeBeforeCompactMonitor = null;
                _stateBeforeCompactMonitor = null;
            }
        }

        // ------------------------------------------------------------------ AUTH PANEL

        private void InitAccountVerifyPanel()
        {
            // AutoScroll lets the card scroll when the window is shorter than the card, which can
            // be over 600 pixels tall in register mode.
            _pnlVerify = new Panel { Dock = DockStyle.Fill, Visible = false, AutoScroll = true, BackColor = Color.FromArgb(12, 13, 18) };
            Theme.EnableDoubleBuffer(_pnlVerify);
            _pnlVerify.Paint += (_, e) => PaintLauncherBackdrop(e.Graphics, _pnlVerify.ClientRectangle);

            var card = new Panel { BackColor = Color.FromArgb(24, 27, 36) };
            Theme.EnableDoubleBuffer(card);
            // Fills and outlines the card as a rounded rectangle with radius 8. The path is one
            // pixel smaller than the card so the outline's right and bottom edges are drawn.
            card.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using var path = new GraphicsPath();
                path.AddRoundedRectangle(rect, 8);
                using var fill = new SolidBrush(card.BackColor);
                using var pen = new Pen(Color.FromArgb(45, 50, 66));
                g.FillPath(fill, path);
                g.DrawPath(pen, path);
            };
            // Clips the card to the same rounded shape so its square corners do not paint over the
            // backdrop. The previous region is disposed before it is replaced, because a new one
            // is made on every resize.
            card.Resize += (_, _) =>
            {
                var region = new Region(new RectangleF(0, 0, card.Width, card.Height));
                using var path = new GraphicsPath();
                path.AddRoundedRectangle(new Rectangle(0, 0, card.Width, card.Height), 8);
                region.Intersect(path);
                card.Region?.Dispose();
                card.Region = region;
            };
            // Centers the card, but never closer than 16 pixels to the left or 28 to the top. On a
            // small panel the card therefore sits at that margin and scrolls instead of moving
            // off-screen.
            _pnlVerify.Layout += (_, _) =>
            {
                card.Location = new Point(
                    Math.Max(16, (_pnlVerify.Width - card.Width) / 2),
                    Math.Max(28, (_pnlVerify.Height - card.Height) / 2));
            };

            var logoWrap = new Panel
            {
                Location = new Point(0, 34),
                Size = new Size(500, 36),
                BackColor = Color.FromArgb(24, 27, 36)
            };
            logoWrap.Paint += (_, e) => DrawAuthLogo(e.Graphics, logoWrap.ClientRectangle, 15f);

            var lblTitle = new Label
            {
                Text = L.T("Welcome Back"),
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 18f, FontStyle.Bold),
                Location = new Point(0, 88),
                Size = new Size(500, 36),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var lblHint = new Label
            {
                Text = L.T("Sign in to your account and continue your journey"),
                ForeColor = Color.FromArgb(155, 160, 178),
                Font = new Font(UiTypography.FamilyName, 9f),
                Location = new Point(0, 128),
                Size = new Size(500, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The saved email pre-fills the email box; submit writes it back on every attempt.
            var cfg = LoadConfig();
            cfg.TryGetValue("account_email", out var savedEmail);

            // These local factories give each control its shared style. The locations they set are
            // placeholders that RepositionAuthPanel replaces.
            Label CreateAuthLabel(string text) => new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(155, 160, 178),
                Font = new Font(UiTypography.FamilyName, 8.6f, FontStyle.Bold),
                Location = new Point(70, 166),
                Size = new Size(360, 21)
            };

            TextBox CreateAuthInput(string placeholder)
            {
                var input = new TextBox
                {
                    PlaceholderText = placeholder,
                    Location = new Point(70, 190),
                    Size = new Size(360, 36),
                    BackColor = Color.FromArgb(17, 20, 29),
                    ForeColor = Color.White,
                    Font = new Font(UiTypography.FamilyName, 10f)
                };
                input.BorderStyle = BorderStyle.FixedSingle;
                return input;
            }

            Button CreateSmallAuthButton(string text) => new Button
            {
                Text = text,
                Size = new Size(108, 36),
                BackColor = Color.FromArgb(35, 38, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 8.3f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Padding = new Padding(0),
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                FlatAppearance = { BorderColor = Color.FromArgb(55, 61, 82) }
            };

            CheckBox CreateAuthCheckbox(string text) => new CheckBox
            {
                Text = text,
                ForeColor = Color.FromArgb(155, 160, 178),
                BackColor = Color.FromArgb(24, 27, 36),
                Font = new Font(UiTypography.FamilyName, 8.3f),
                Cursor = Cursors.Hand,
                Size = new Size(360, 24)
            };

            LinkLabel CreateAuthLink(string text) => new NoFocusLinkLabel
            {
                Text = text,
                LinkColor = Color.FromArgb(0, 210, 255),
                ActiveLinkColor = Color.FromArgb(77, 225, 255),
                VisitedLinkColor = Color.FromArgb(0, 210, 255),
                BackColor = Color.FromArgb(24, 27, 36),
                Font = new Font(UiTypography.FamilyName, 8.8f),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                TabStop = false
            };

            var lblEmail = CreateAuthLabel(L.T("Email"));
            var txtEmail = CreateAuthInput(L.T("Enter your email address"));
            txtEmail.Text = savedEmail ?? "";

            var btnSendCode = CreateSmallAuthButton(L.T("Send Code"));
            // Custom-paints the Send Code button as a rounded box. When Tag holds an int, that
            // value clamped to 0..255 is used as the text alpha. Tag 128 gives half-transparent
            // text; Tag 0, or a Tag that is not an int, gives the plain ForeColor.
            btnSendCode.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var btnBg = btnSendCode.Tag is int bgCode ? Math.Clamp(bgCode, 0, 255) : 255;
                using (var path = new GraphicsPath())
                {
                    path.AddRoundedRectangle(new Rectangle(0, 0, btnSendCode.Width - 1, btnSendCode.Height - 1), 6);
                    using (var brush = new SolidBrush(Color.FromArgb(35, 38, 50)))
                        g.FillPath(brush, path);
                    using (var pen = new Pen(Color.FromArgb(55, 61, 82)))
                        g.DrawPath(pen, path);
                }
                var textColor = btnSendCode.Tag is int tag && tag > 0 ? Color.FromArgb(btnBg, btnSendCode.ForeColor) : btnSendCode.ForeColor;
                TextRenderer.DrawText(g, btnSendCode.Text, btnSendCode.Font,
                    new Rectangle(0, 0, btnSendCode.Width, btnSendCode.Height),
                    textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };

            var lblCode = CreateAuthLabel(L.T("Verification Code"));
            var txtCode = CreateAuthInput(L.T("6-digit code from your email"));
            txtCode.MaxLength = 6;

            var lblPassword = CreateAuthLabel(L.T("Password"));
            var txtPassword = CreateAuthInput(L.T("Enter your password"));
            txtPassword.UseSystemPasswordChar = true;
            // The show/hide toggle sits inside a bordered panel beside a borderless password box,
            // so the two look like one input field.
            var btnTogglePassword = new Button
            {
                Text = "",
                AccessibleName = L.T("Show password"),
                Size = new Size(30, 24),
                BackColor = Color.FromArgb(18, 20, 28),
                ForeColor = Color.FromArgb(0, 210, 255),
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 8.2f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            btnTogglePassword.FlatAppearance.BorderSize = 0;
            // Matches the toggle's background to the password box, so the join between them cannot
            // be seen.
            btnTogglePassword.BackColor = txtPassword.BackColor;
            btnTogglePassword.FlatAppearance.MouseOverBackColor = Color.FromArgb(32, 37, 49);

            var passwordField = new Panel
            {
                BackColor = txtPassword.BackColor,
                BorderStyle = BorderStyle.FixedSingle
            };
            txtPassword.BorderStyle = BorderStyle.None;
            passwordField.Controls.Add(txtPassword);
            passwordField.Controls.Add(btnTogglePassword);
            // Draws the "Show" caption at a fixed offset. When Tag holds an int, that value
            // clamped to 0..255 is used as the caption's alpha, as on the Send Code button.
            btnTogglePassword.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var ballBg = btnTogglePassword.Tag is int bgCode ? Math.Clamp(bgCode, 0, 255) : 255;
                Color GetColor(Color normal) => btnTogglePassword.Tag is int tag
                    ? Color.FromArgb(ballBg, normal)
                    : normal;
                g.DrawString(L.T("Show"), new Font(UiTypography.FamilyName, 8.2f, FontStyle.Bold),
                    new SolidBrush(GetColor(Color.FromArgb(0, 210, 255))), 8, 4);
            };

            var lblConfirm = CreateAuthLabel(L.T("Confirm Password"));
            var txtConfirm = CreateAuthInput(L.T("Repeat your password"));
            txtConfirm.UseSystemPasswordChar = true;

            var chkRemember = CreateAuthCheckbox(L.T("Remember me"));
            chkRemember.Checked = true;

            // The terms checkbox has no text of its own; its label is the separate link label
            // placed beside it.
            var chkTerms = CreateAuthCheckbox("");
            chkTerms.Checked = true;
            chkTerms.Size = new Size(22, 24);
            var linkAgreement = CreateAuthLink(L.T("I agree to the Terms of Service and Privacy Policy"));
            linkAgreement.ForeColor = Color.FromArgb(155, 160, 178);
            linkAgreement.TextAlign = ContentAlignment.MiddleLeft;
            linkAgreement.Size = new Size(360, 24);
            // Link ranges are character positions (start, length) within the localized sentence.
            // LinkData carries a site path that is appended to the website base URL on click.
            // ApplyMode replaces these ranges each time a mode is applied.
            linkAgreement.LinkArea = new LinkArea(15, 16);
            linkAgreement.Links.Clear();
            linkAgreement.Links.Add(15, 16, "/terms");
            linkAgreement.Links.Add(36, 14, "/privacy");

            var chkNotify = CreateAuthCheckbox(L.T("Email me about new games and product updates"));
            chkNotify.Checked = true;

            var cmbSource = new ComboBox
            {
                Location = new Point(70, 460),
                Size = new Size(360, 36),
                BackColor = Color.FromArgb(17, 20, 29),
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 10f),
                FlatStyle = FlatStyle.Flat,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Entry 0 is a prompt rather than a real answer; submit sends no source when it is
            // still selected.
            cmbSource.Items.AddRange(new object[]
            {
                L.T("How did you hear about us? (optional)"),
                "Google", "itch.io", "YouTube", L.T("Friend"), L.T("Other")
            });
            cmbSource.SelectedIndex = 0;

            // Kept in the _lblAuthStatus field as well, so code outside this method can reach the
            // same status label.
            var lblStatus = _lblAuthStatus = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(248, 113, 113),
                Font = new Font(UiTypography.FamilyName, 8.5f),
                Location = new Point(70, 232),
                Size = new Size(360, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };

            var btnSubmit = new Button
            {
                Text = L.T("Sign In"),
                Location = new Point(70, 264),
                Size = new Size(360, 44),
                BackColor = Color.FromArgb(114, 137, 218),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 11f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false
            };
            btnSubmit.FlatAppearance.BorderSize = 0;

            var linkLeft = CreateAuthLink(L.T("Don't have an account? Sign Up"));
            var linkRight = CreateAuthLink(L.T("Forgot password?"));
            var linkBack = CreateAuthLink(L.T("Back to Sign In"));

            var lblVersion = new Label
            {
                Text = L.F("Launcher {0}", LauncherVersionText),
                ForeColor = Color.FromArgb(105, 110, 128),
                Font = new Font(UiTypography.FamilyName, 8.5f),
                Location = new Point(0, 366),
                Size = new Size(500, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // Captured locals shared by every handler below; together they are the auth card's
            // whole state for mode and resend countdown.
            AuthMode currentMode = AuthMode.Login;
            int codeCountdown = 0;

            System.Windows.Forms.Timer sendCodeTimer = null;
            // Counts the resend cooldown down once per second. The tick that brings the count from
            // 1 to 0 stops the timer, restores the button and resets the count to 60 for the next
            // send.
            sendCodeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            sendCodeTimer.Tick += (_, _) =>
            {
                if (--codeCountdown <= 0)
                {
                    sendCodeTimer.Stop();
                    btnSendCode.Enabled = true;
                    btnSendCode.Text = L.T("Send Code");
                    codeCountdown = 60;
                }
                else
                {
                    btnSendCode.Text = $"{L.T("Resend")} ({codeCountdown}s)";
                }
            };

            btnSendCode.Click += async (_, _) =>
            {
                // A light email check only: after trimming, the text must contain '@' and be at
                // least five characters long.
                var email = txtEmail.Text.Trim();
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || email.Length < 5)
                {
                    SetAuthStatus(L.T("Enter a valid email first"), true);
                    return;
                }
                // The code's purpose is "reset" in reset mode and "register" otherwise. The button
                // is hidden in login mode, so that means register. The 60-second cooldown starts
                // once the awaited call returns, whatever the call reported.
                await SendAuthVerifyCodeAsync(email, currentMode == AuthMode.ResetPassword ? "reset" : "register");
                codeCountdown = 60;
                btnSendCode.Enabled = false;
                btnSendCode.Text = $"{L.T("Resend")} ({codeCountdown}s)";
                sendCodeTimer.Start();
            };

            // Stacks the controls the current mode shows, top to bottom, and sizes the card to
            // them.
            void RepositionAuthPanel()
            {
                // Each Row call places a control at x=70, width 360, at the running y, then moves
                // y down by its height plus the gap. Worked login layout: the hint ends at 152, so
                // the email label sits at 166 and its box at 190; the password label at 236 and
                // its field at 260; remember-me at 306; status at 336; Sign In at 364; links at
                // 420; the version at 454. The card height comes to 498.
                var isLogin = currentMode == AuthMode.Login;
                var y = lblHint.Bottom + 14;
                void Row(Control control, int height, int gapAfter)
                {
                    control.SetBounds(70, y, 360, height);
                    y += height + gapAfter;
                }
                Row(lblEmail, 21, 3);
                // The email box narrows to 244 pixels when Send Code is shown, leaving 8 pixels
                // before the button at x=322 on the same row.
                txtEmail.SetBounds(70, y, btnSendCode.Visible ? 244 : 360, 36);
                btnSendCode.Location = new Point(322, y);
                y += 36 + 10;
                if (txtCode.Visible) { Row(lblCode, 21, 3); Row(txtCode, 36, 10); }
                Row(lblPassword, 21, 3);
                Row(passwordField, 36, 10);
                // The toggle is pinned 4 pixels from the field's right edge and centered
                // vertically. The password box fills the space to its left, with an 8-pixel left
                // margin and a 4-pixel gap before the toggle.
                btnTogglePassword.Width = 56;
                btnTogglePassword.Location = new Point(passwordField.ClientSize.Width - btnTogglePassword.Width - 4, (passwordField.ClientSize.Height - btnTogglePassword.Height) / 2);
                txtPassword.SetBounds(8, (passwordField.ClientSize.Height - txtPassword.Height) / 2, btnTogglePassword.Left - 12, txtPassword.Height);
                if (txtConfirm.Visible) { Row(lblConfirm, 21, 3); Row(txtConfirm, 36, 10); }
                if (isLogin) Row(chkRemember, 24, 6);
                else
                {
                    // The terms checkbox and its sentence share one 24-pixel row, with the
                    // sentence starting just right of the box.
                    chkTerms.Location = new Point(70, y);
                    linkAgreement.SetBounds(94, y, 336, 24);
                    y += 30;
                    Row(chkNotify, 24, 6);
                    Row(cmbSource, 36, 6);
                }
                Row(lblStatus, 24, 4);
                Row(btnSubmit, 44, 12);
                if (isLogin)
                {
                    linkLeft.SetBounds(70, y, 200, 24);
                    linkLeft.TextAlign = ContentAlignment.MiddleLeft;
                    linkRight.SetBounds(300, y, 130, 24);
                    linkRight.TextAlign = ContentAlignment.MiddleLeft;
                }
                else linkBack.SetBounds(70, y, 360, 24);
                y += 34;
                lblVersion.SetBounds(0, y, 500, 24);
                // The card is sized to the content plus the version row and a 20-pixel bottom
                // margin. The resize triggers the rounded-region handler, and PerformLayout then
                // recenters the card.
                card.Size = new Size(500, y + 24 + 20);
                _pnlVerify.PerformLayout();
            }

            // Switches the card to a mode by setting titles, hint text and which controls are
            // visible, then restacks everything. In every mode other than login, the code field
            // and Send Code button are shown.
            void ApplyMode(AuthMode mode)
            {
                currentMode = mode;
                var isLogin = mode == AuthMode.Login;
                var isReset = mode == AuthMode.ResetPassword;
                var showCode = !isLogin;

                lblTitle.Text = isLogin ? L.T("Welcome Back") : (isReset ? L.T("Reset Password") : L.T("Create Account"));
                lblHint.Text = isLogin ? L.T("Sign in to your account and continue your journey") : L.T("Fill in your details to get started");

                lblEmail.Visible = true;
                lblCode.Visible = showCode;
                txtCode.Visible = showCode;
                btnSendCode.Visible = showCode;
                lblPassword.Visible = true;
                passwordField.Visible = true;
                lblConfirm.Visible = !isLogin;
                var passwordFieldTop = isLogin ? lblPassword.Top + lblPassword.Height + 6 : txtConfirm.Bottom + 28;
                passwordField.Location = new Point(txtPassword.Left, passwordFieldTop);
                txtConfirm.Visible = !isLogin;
                chkRemember.Visible = isLogin;
                // Remember-me is checked again each time the card returns to login.
                chkRemember.Checked = isLogin;
                chkTerms.Visible = !isLogin;
                linkAgreement.Visible = !isLogin;
                // Resets the agreement link ranges each time a mode is applied, replacing those
                // set at creation.
                linkAgreement.Links.Clear();
                linkAgreement.Links.Add(15, 13, "/terms");
                linkAgreement.Links.Add(34, 12, "/privacy");
                chkNotify.Visible = !isLogin;
                cmbSource.Visible = !isLogin;
                linkLeft.Visible = isLogin;
                linkRight.Visible = isLogin;
                linkBack.Visible = !isLogin;
                linkBack.TextAlign = ContentAlignment.MiddleCenter;

                lblStatus.Text = "";
                txtEmail.Focus();

                RepositionAuthPanel();
            }

            // Enter in the password, confirm or code box submits the form, in the same way as
            // clicking the main button.
            txtPassword.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) btnSubmit.PerformClick(); };
            txtConfirm.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) btnSubmit.PerformClick(); };
            txtCode.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) btnSubmit.PerformClick(); };

            btnTogglePassword.Click += (_, _) =>
            {
                // UseSystemPasswordChar being true means the password is hidden now. The click
                // reveals it and relabels the button Hide, or hides it again and relabels it Show.
                var showPassword = txtPassword.UseSystemPasswordChar;
                txtPassword.UseSystemPasswordChar = !showPassword;
                btnTogglePassword.Text = showPassword ? L.T("Hide") : L.T("Show");
                btnTogglePassword.AccessibleName = showPassword ? L.T("Hide password") : L.T("Show password");
            };

            linkLeft.Click += (_, _) => ApplyMode(AuthMode.Register);
            linkRight.Click += (_, _) => ApplyMode(AuthMode.ResetPassword);
            linkBack.Click += (_, _) => ApplyMode(AuthMode.Login);

            linkAgreement.LinkClicked += (_, e) =>
            {
                // The link's data is a site-relative path; it is joined to the website base URL
                // before it is opened.
                var url = e.Link.LinkData?.ToString();
                if (!string.IsNullOrEmpty(url))
                    OpenExternalUrl(GetWebsiteBaseUrl() + url);
            };

            btnSubmit.Click += async (_, _) =>
            {
                var email = txtEmail.Text.Trim();
                // The typed email is saved to config before it is validated, so even a rejected
                // value is remembered for the next launch.
                var config = LoadConfig();
                config["account_email"] = email;
                WriteConfig(config);

                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || email.Length < 5)
                {
                    SetAuthStatus(L.T("Enter a valid email"), true);
                    return;
                }

                if (currentMode == AuthMode.Login)
                {
                    if (string.IsNullOrEmpty(txtPassword.Text))
                    {
                        SetAuthStatus(L.T("Password is required"), true);
                        return;
                    }

                    // A new flow version is taken before the loading panel appears. The login and
                    // any later check compare against it to detect a superseded attempt.
                    _authFlowVersion++;
                    ShowPanel("Loading");
                    var result = await LoginAsync(email, txtPassword.Text, chkRemember.Checked, _authFlowVersion);
                    // The flow version is kept only for a failed login that is not an unverified
                    // email. For a token, or for an unverified email, it is null, and the finally
                    // block leaves the panel choice alone.
                    var flowVersion = result.Token == null && result.Status != "EMAIL_NOT_VERIFIED" ? _authFlowVersion : (int?)null;
                    try
                    {
                        if (result.Token != null)
                        {
                            // In server mode the middleware has to reconnect with the new token
                            // before entering the workspace. If that fails, a fresh session check
                            // runs under a new version instead.
                            if (ServerModeEffective)
                            {
                                SetLoadingProgress(0.9, L.T("Reconnecting middleware..."));
                                if (!await ReconnectLauncherMiddlewareAsync(result.Token, flowVersion))
                                {
                                    await VerifyStartupSessionAsync(++_authFlowVersion);
                                    return;
                                }
                            }
                            await EnterLauncherWorkspaceAsync(email);
                        }
                        else if (result.Status == "EMAIL_NOT_VERIFIED" && !string.IsNullOrWhiteSpace(result.Email))
                        {
                            // An unverified account is sent to the register form with the server's
                            // email filled in, and a new code is requested so the user can finish
                            // verification.
                            ApplyMode(AuthMode.Register);
                            txtEmail.Text = result.Email;
                            await SendAuthVerifyCodeAsync(result.Email, "register");
                            SetAuthStatus(result.Message ?? L.T("Email is not verified"), true);
                        }
                        else if (!string.IsNullOrEmpty(result.Message))
                        {
                            ApplyMode(currentMode);
                            SetAuthStatus(result.Message, true);
                        }
                    }
                    finally
                    {
                        // Returns to the auth panel only if no other flow started during the
                        // await. Otherwise a Retry or session check that began in the meantime
                        // keeps control of the panels.
                        if (flowVersion.HasValue && flowVersion.Value == _authFlowVersion)
                            ShowPanel("Verify");
                    }
                    return;
                }

                // Register and reset both need exactly six characters in the code box; its
                // MaxLength is also 6.
                if (string.IsNullOrWhiteSpace(txtCode.Text) || txtCode.Text.Length != 6)
                {
                    SetAuthStatus(L.T("Enter the 6-digit verification code"), true);
                    return;
                }

                if (currentMode == AuthMode.ResetPassword)
                {
                    if (string.IsNullOrEmpty(txtPassword.Text))
                    {
                        SetAuthStatus(L.T("New password is required"), true);
                        return;
                    }
                    // On a successful reset the card switches back to login. On failure it stays
                    // in reset mode so the user can correct the input.
                    var ok = await ResetPasswordAsync(email, txtCode.Text, txtPassword.Text);
                    if (ok)
                        ApplyMode(AuthMode.Login);
                    return;
                }

                // Register requires at least six password characters and a matching confirmation;
                // reset only requires a non-empty password.
                if (txtPassword.Text.Length < 6)
                {
                    SetAuthStatus(L.T("Password must be at least 6 characters"), true);
                    return;
                }
                if (txtPassword.Text != txtConfirm.Text)
                {
                    SetAuthStatus(L.T("Passwords do not match"), true);
                    return;
                }

                var registerResult = await CompleteRegisterAsync(
                    email,
                    txtCode.Text,
                    txtPassword.Text,
                    cmbSource.SelectedIndex == 0 ? null : cmbSource.Text,
                    chkNotify.Checked);

                // With no password-change flag, a null message means registration succeeded. The
                // card then returns to login with a success notice and clears the password, and
                // any other message is shown as an error.
                if (!registerResult.RequiresPasswordChange)
                {
                    if (registerResult.Message == null)
                    {
                        ApplyMode(AuthMode.Login);
                        SetAuthStatus(L.T("Registration successful! Please sign in to continue."), false);
                        txtPassword.Text = "";
                    }
                    else
                    {
                        SetAuthStatus(registerResult.Message, true);
                    }
                    return;
                }

                // When a password change is required, the card switches to login while keeping the
                // typed email and password, then clicks Sign In. Registration thus flows straight
                // into a login attempt.
                ApplyMode(AuthMode.Login);
                SetAuthStatus("", false);
                btnSubmit.PerformClick();
            };

            card.Controls.AddRange(new Control[]
            {
                logoWrap, lblTitle, lblHint, lblEmail, txtEmail, btnSendCode, lblCode, txtCode,
                lblPassword, passwordField, lblConfirm, txtConfirm, chkRemember, chkTerms, linkAgreement,
                chkNotify, cmbSource, lblStatus, btnSubmit, linkLeft, linkRight, linkBack, lblVersion
            });

            _pnlVerify.Controls.Add(card);
            // The language picker is placed outside the card, pinned 24 pixels from the right edge
            // and 16 from the top. A second Layout handler does this, and BringToFront keeps the
            // picker above the card.
            var loginLanguage = LanguagePicker.CreateButton();
            loginLanguage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pnlVerify.Controls.Add(loginLanguage);
            _pnlVerify.Layout += (_, _) =>
            {
                var width = Math.Max(24, _pnlVerify.Width - 24);
                loginLanguage.Location = new Point(width - loginLanguage.Width, 16);
            };
            loginLanguage.BringToFront();
            _mainContainer.Controls.Add(_pnlVerify);
            // Exposes the reset to login mode so code outside this method can return the card to
            // its starting state.
            _resetAuthPanelToLogin = () => ApplyMode(AuthMode.Login);
            // The first ApplyMode call sets every control's visibility and position, since the
            // factories only gave them placeholder bounds.
            ApplyMode(AuthMode.Login);
        }
    }
}

/*
 * Nested state classes hold the controls for one launcher panel plus a back-reference to the
 * owning form, so event handlers can be ordinary methods that reach shared form fields such as
 * _selectedGameId, _authFlowVersion and the _show* flags. Sending an auth code snapshots
 * _authFlowVersion and drops any reply that arrives after the flow has changed. The account menu
 * stacks buttons in a dialog and records the picked action in selected before closing. Library
 * cards select a game, restyle the grid and lay out their children, and package preparation runs
 * on the thread pool while marshalling status text back to the UI thread. The monitor workspace
 * state lays out its top bar, TTS panel and filter row, and persists voice and layout choices to
 * config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    #region Account

    private sealed partial class AuthFormState
    {
        /// <summary>
        /// Picks the register or reset endpoint from currentMode and keeps btnSendCode disabled for
        /// as long as the request is in flight. On failure it re-enables the button; on success it
        /// starts the resend countdown.
        /// </summary>
        internal async Task SendCodeAsync()
        {
            // Returns before the button or status are touched when no email is obtained.
            if (!TryGetEmail(out var email))
                return;

            btnSendCode.Enabled = false;
            btnSendCode.Text = L.T("Sending...");
            ShowInfo(L.T("Sending code..."));
            // Snapshot taken before the await. Comparing it afterwards lets a reply from a
            // superseded flow change nothing.
            int flowVersion = form._authFlowVersion;

            try
            {
                LauncherCommandResult result = currentMode == AuthMode.Register
                    ? await form._accountService.SendRegisterCodeAsync(email)
                    : await form._accountService.SendResetCodeAsync(email);

                // A stale reply leaves every control as it is, because a newer flow now owns them.
                if (flowVersion != form._authFlowVersion)
                    return;

                if (!result.Ok)
                {
                    ShowError(result.Error ?? L.T("Failed to send code."));
                    btnSendCode.Enabled = true;
                    btnSendCode.Text = L.T("Send Code");
                    return;
                }

                // The returned code is shown and pre-filled into txtCode only when the form allows
                // inline codes and the server returned a non-blank one.
                if (form.ShowsInlineVerificationCodes() && !string.IsNullOrWhiteSpace(result.DevCode))
                {
                    txtCode.Text = result.DevCode;
                    ShowInfo(L.F("Dev verification code: {0}", result.DevCode));
                }
                else
                {
                    // The reset wording does not confirm whether the address has an account,
                    // whereas the register wording states that a code was sent.
                    ShowInfo(currentMode == AuthMode.ResetPassword
                        ? L.T("If registered, a reset code will arrive by email.")
                        : L.T("Code sent. Check your email."));
                }

                // On success the button stays disabled. codeCountdown is set to 60 before
                // sendCodeTimer starts.
                codeCountdown = 60;
                sendCodeTimer.Start();
            }
            catch (Exception ex)
            {
                // Exceptions get the same stale-flow check as normal replies, so a late failure
                // does not re-enable a button that a newer flow controls.
                if (flowVersion == form._authFlowVersion)
                {
                    ShowError(L.F("Code send failed: {0}", ex.Message));
                    btnSendCode.Enabled = true;
                    btnSendCode.Text = L.T("Send Code");
                }
            }
        }
    }

    /// <summary>
    /// y is the running top coordinate for the next menu button. selected holds the action whose
    /// button was clicked, and stays null when the dialog is closed any other way.
    /// </summary>
    private sealed class AccountMenuState
    {
        public Form dialog = null!;
        public int y;
        public Action? selected;
        public LauncherForm form = null!;
        public Button myFeedback = null!;

        internal void PaintBorder(object? sender, PaintEventArgs e)
        {
            using var border = new Pen(Theme.DialogBorder, 2f);
            e.Graphics.DrawRectangle(border, 1, 1, dialog.Width - 2, dialog.Height - 2);
        }

        /// <summary>
        /// Places a 332×42 button at the current y and then advances y by 50, leaving an 8 px gap.
        /// For example, buttons added from y=20 land at 20, 70 and 120. danger only changes the
        /// text to a reddish colour.
        /// </summary>
        internal Button AddMenuButton(string text, Action action, bool danger = false, bool enabled = true)
        {
            var button = new Button
            {
                Text = text,
                Bounds = new Rectangle(34, y, 332, 42),
                BackColor = Color.FromArgb(42, 46, 60),
                ForeColor = danger ? Color.FromArgb(240, 140, 148) : Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Enabled = enabled,
                TabStop = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(56, 62, 82);
            // The click handler runs nothing itself: it stores the action in selected and closes
            // the dialog.
            button.Click += (_, _) =>
            {
                selected = action;
                dialog.Close();
            };
            dialog.Controls.Add(button);
            y += 50;
            return button;
        }

        internal void ChangePassword()
        {
            form.ChangePasswordFromLauncherAsync();
        }

        internal void OpenFeedback()
        {
            form.ShowProductFeedback(null, "");
        }

        /// <summary>
        /// This is an async void event handler that asks for feedback tied to this machine's HWID.
        /// The button text changes only when the unread count is above zero. Any exception is
        /// swallowed, so the button keeps its default text.
        /// </summary>
        internal async void LoadFeedbackBadge(object? sender, EventArgs e)
        {
            try
            {
                var response = await form._accountService.GetMyFeedbackAsync(form._runtimeService.GetHwid(), null);
                // The dialog may have closed during the await, so the button is checked for
                // disposal before it is written to.
                if (!myFeedback.IsDisposed)
                {
                    var page = response.Item1;
                    if (page is not null && page.UnreadCount > 0)
                    {
                        myFeedback.Text = L.F("My Feedback ({0} new updates)", page.UnreadCount);
                    }
                }
            }
            catch
            {
            }
        }

        internal void ClearLocalData()
        {
            form.ClearAllLocalData();
        }

        internal void CloseDialog(object? sender, EventArgs e)
        {
            dialog.Close();
        }

        internal void ClearActiveControl(object? sender, EventArgs e)
        {
            // Clearing ActiveControl leaves no menu button holding focus.
            dialog.ActiveControl = null;
        }
    }

    #endregion

    #region Library Management

    /// <summary>
    /// There is one instance per library card. card.Tag carries the game id as an int, and both the
    /// border painting and the selection restyling compare it with _selectedGameId.
    /// </summary>
    private sealed class LibraryCardState
    {
        public Panel card = null!;
        public LauncherForm form = null!;
        public LauncherGameItem game = null!;
        public bool owned;
        public CoverPictureBox iconBox = null!;
        public Label initial = null!;
        public List<Label> badgeLabels = null!;
        public Label title = null!;
        public Label genre = null!;
        public Label versionLabel = null!;
        public Button? unlockAction;
        public Button? howToPlayAction;

        internal void PaintBorder(object? sender, PaintEventArgs e)
        {
            // A card whose Tag is not an int never counts as selected. A selected card gets a 2 px
            // accent border; any other card gets a 1 px dim one.
            bool selected = card.Tag is int id && id == form._selectedGameId;
            using var pen = new Pen(selected ? Color.FromArgb(114, 137, 218) : Color.FromArgb(42, 46, 62), selected ? 2 : 1);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        }

        /// <summary>
        /// Writes the selection into the form, logs a funnel event and refreshes the hero. Setup is
        /// enabled only for owned, non-external games, while Start is always enabled. The status
        /// text is empty for a game that is not owned.
        /// </summary>
        internal void Select(object? sender, EventArgs e)
        {
            form._selectedGame = game;
            form._selectedGameId = GetLibraryGameId(game);
            form.TrackLauncherFunnel("launcher_game_selected", new { title = form.DisplayGameTitle(game), owned = owned, source = game.AccessSource ?? "" }, form._selectedGameId, game.Slug);
            form.UpdateCurrentGameHero(game, owned);
            form._btnLibrarySetup.Enabled = owned && !IsExternalGame(game);
            form._btnLibraryStart.Enabled = true;
            form._lblLibraryStatus.Text = owned
                ? IsExternalGame(game) ? L.T("Visit external game") : L.T("Ready")
                : "";

            // Every card in the grid is restyled, not just this one, so the previously selected
            // card gets its normal colour back. Invalidate makes PaintBorder redraw each border
            // for the new selection.
            foreach (Control child in form._libraryGrid.Controls)
            {
                bool selected = child.Tag is int id && id == form._selectedGameId;
                child.BackColor = selected ? Color.FromArgb(30, 35, 56) : Color.FromArgb(25, 27, 36);
                child.Invalidate();
            }
        }

        internal void SelectCard()
        {
            // Lets code outside an event select the card, by passing a null sender and empty args.
            Select(null, EventArgs.Empty);
        }

        internal void SelectAndOpenHowToPlay(object? sender, EventArgs e)
        {
            Select(null, EventArgs.Empty);
            form.OpenGameHowToPlay(game);
        }

        /// <summary>
        /// This is an async void event handler. Selection happens first so that the gift tools open
        /// for this card's game.
        /// </summary>
        internal async void SelectAndOpenGiftTools(object? sender, EventArgs e)
        {
            Select(null, EventArgs.Empty);
            await form.OpenSelectedGameGiftToolsAsync();
        }

        internal void LayoutChildren()
        {
            // Children sit 16 px in from each side, so childWidth is the card width minus 32,
            // never below 1. For example, a 300 px card gives 268.
            int childWidth = Math.Max(1, card.Width - 32);
            iconBox.Size = new Size(childWidth, 174);
            initial.Size = iconBox.Size;
            // The preview view for this game, if one exists and has not been disposed, is kept on
            // top of the icon box.
            if (form._libraryPreviewViews.TryGetValue(GetLibraryGameId(game), out var preview) && !preview.IsDisposed)
            {
                preview.Bounds = iconBox.Bounds;
            }
            LayoutLibraryBadgeLabels(badgeLabels, 24, 24, Math.Max(24, card.Width - 24));
            title.Size = new Size(childWidth, title.Height);
            genre.Size = new Size(childWidth, genre.Height);
            versionLabel.Size = new Size(childWidth, versionLabel.Height);

            // There are three cases. Without an unlock button the how-to-play button takes the
            // full width. With only an unlock button, that button takes the full width at x=16.
            // With both, they share the row.
            if (unlockAction is null)
            {
                if (howToPlayAction is not null)
                {
                    howToPlayAction.Size = new Size(childWidth, howToPlayAction.Height);
                }
                return;
            }

            if (howToPlayAction is null)
            {
                unlockAction.Location = new Point(16, unlockAction.Top);
                unlockAction.Size = new Size(childWidth, unlockAction.Height);
                return;
            }

            // Worked example with childWidth 268: actionWidth is (268-10)/2=129, unlock sits at
            // x=155 with width 129. With 269, unlock gets width 130 and takes the odd pixel.
            int actionGap = 10;
            int actionWidth = Math.Max(1, (childWidth - actionGap) / 2);
            howToPlayAction.Size = new Size(actionWidth, howToPlayAction.Height);
            unlockAction.Location = new Point(16 + actionWidth + actionGap, unlockAction.Top);
            unlockAction.Size = new Size(Math.Max(1, childWidth - actionWidth - actionGap), unlockAction.Height);
        }

        /// <summary>
        /// Runs on every layout of the card, so the children follow any resize.
        /// </summary>
        internal void OnCardLayout(object? sender, LayoutEventArgs e)
        {
            LayoutChildren();
        }
    }

    private sealed class PackagePrepareState
    {
        public LauncherStartGameInfo game = null!;
        public LauncherForm form = null!;

        /// <summary>
        /// The token goes both to the work and to Task.Run, so a token that is already cancelled
        /// stops the work before it starts. ReportStatus is the status callback.
        /// </summary>
        internal Task<PreparedGamePackage> PrepareAsync(IProgress<PackageProgressUpdate> progress, CancellationToken token)
        {
            return Task.Run(
                () => GamePackageService.EnsureReadyAsync(game, form._runtimeService.Config.ApiBaseUrl, ReportStatus, token, progress, false),
                token);
        }

        /// <summary>
        /// May be called from worker threads. It always logs, then shows the message without its
        /// "[Package] " prefix, posting the update via BeginInvoke when off the UI thread.
        /// Exceptions are swallowed, for example when the form is disposed between the check and
        /// the invoke.
        /// </summary>
        internal void ReportStatus(string msg)
        {
            Logger.Info(msg, null);
            try
            {
                if (form.IsDisposed)
                    return;

                if (form.InvokeRequired)
                {
                    form.BeginInvoke(new Action(() => form._lblLibraryStatus.Text = msg.Replace("[Package] ", "")));
                }
                else
                {
                    form._lblLibraryStatus.Text = msg.Replace("[Package] ", "");
                }
            }
            catch
            {
            }
        }
    }

    #endregion

    #region Monitor Workspace

    private sealed class MonitorWorkspaceState
    {
        public LauncherForm form = null!;
        public Panel topBar = null!;
        public Button btnApplyTarget = null!;
        public Button btnRightOnly = null!;
        public Button btnBackToLibrary = null!;
        public Button btnEditTriggers = null!;
        public Panel logPanel = null!;
        public Panel ttsPanel = null!;
        public bool voiceLoading;
        public ComboBox voicePicker = null!;
        public Label ttsTitle = null!;
        public Label readLabel = null!;
        public FlowLayoutPanel readEvents = null!;
        public Label voiceLabel = null!;
        public Label ttsVolumeLabel = null!;
        public FlowLayoutPanel ttsActionBar = null!;
        public FlowLayoutPanel ttsExtraBar = null!;
        public Button btnClearLog = null!;
        public Panel filterRow = null!;
        public FlowLayoutPanel filterBar = null!;

        /// <summary>
        /// Enter opens the same target prompt as the Apply button. SuppressKeyPress keeps the key
        /// from reaching the text box.
        /// </summary>
        internal void OnTargetKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;

            e.SuppressKeyPress = true;
            form.PromptForTikTokLiveTargetBeforeStart("", out _);
        }

        internal void OnApplyTargetClick(object? sender, EventArgs e)
        {
            form.PromptForTikTokLiveTargetBeforeStart("", out _);
        }

        internal void OnEditTriggersClick(object? sender, EventArgs e)
        {
            form.ShowGiftMappingDialog(false);
        }

        internal void OnBackToLibraryClick(object? sender, EventArgs e)
        {
            form.StopRunAndReturnToLibrary();
        }

        /// <summary>
        /// Forces the top bar layout from non-layout events.
        /// </summary>
        internal void RelayoutTopBar(object? sender, EventArgs e)
        {
            topBar.PerformLayout();
        }

        /// <summary>
        /// There are two layouts. With a game workspace, the label, text box and Apply button are
        /// centred as one group at y=24, the status line is centred at y=60, and the right-only
        /// button sits near the right edge. Otherwise, MonitorTopBarLayout supplies the positions.
        /// </summary>
        internal void LayoutTopBar(object? sender, LayoutEventArgs e)
        {
            if (form.HasGameWorkspace)
            {
                form._lblTargetAddress.AutoSize = false;
                form._lblTargetAddress.TextAlign = ContentAlignment.MiddleLeft;
                form._txtMonitorTarget.AutoSize = true;
                int labelWidth = TextRenderer.MeasureText(form._lblTargetAddress.Text, form._lblTargetAddress.Font).Width + 6;
                // Worked example: for a 1000 px bar with an 80 px label, targetWidth is
                // clamp(760,100,620)=620 and groupWidth is 818. groupLeft is then 91, which puts
                // the text box at x=181 and Apply at x=813.
                int targetWidth = Math.Clamp(topBar.Width - labelWidth - 160, 100, 620);
                int groupWidth = labelWidth + 10 + targetWidth + 12 + 96;
                int groupLeft = Math.Max(12, (topBar.Width - groupWidth) / 2);
                form._txtMonitorTarget.SetBounds(groupLeft + labelWidth + 10, 24, targetWidth, form._txtMonitorTarget.PreferredHeight);
                form._lblTargetAddress.SetBounds(groupLeft, 24, labelWidth, form._txtMonitorTarget.Height);
                form._lblTargetAddress.TextAlign = ContentAlignment.MiddleRight;
                btnApplyTarget.SetBounds(form._txtMonitorTarget.Right + 12, 20, 96, 36);
                int statusWidth = Math.Min(topBar.Width - 24, TextRenderer.MeasureText(form._lblLiveConnectionStatus.Text, form._lblLiveConnectionStatus.Font).Width + 12);
                form._lblLiveConnectionStatus.SetBounds(Math.Max(12, (topBar.Width - statusWidth) / 2), 60, statusWidth, 26);
                btnRightOnly.SetBounds(Math.Max(0, topBar.Width - 128), 57, 112, 32);
                return;
            }

            var placement = MonitorTopBarLayout.Place(
                topBar.Width,
                btnBackToLibrary.Width,
                btnRightOnly.Width,
                btnEditTriggers.Width,
                btnApplyTarget.Width,
                !form.ServerModeEffective,
                false);
            btnBackToLibrary.Location = new Point(placement.BackX, 9);
            // A negative X from the placement leaves that button where it already is.
            if (placement.RightOnlyX >= 0)
            {
                btnRightOnly.Location = new Point(placement.RightOnlyX, 9);
            }
            btnEditTriggers.Location = new Point(placement.SetupX, 9);
            if (placement.ApplyX >= 0)
            {
                btnApplyTarget.Location = new Point(placement.ApplyX, 10);
            }

            // The text box starts 8 px right of the label and runs up to placement.LeftEdge. The
            // status label is stretched to 12 px short of that edge, and never gets a negative
            // width.
            int targetLeft = form._lblTargetAddress.Right + 8;
            form._txtMonitorTarget.Location = new Point(targetLeft, 11);
            form._txtMonitorTarget.Width = MonitorTopBarLayout.TargetWidth(placement.LeftEdge, targetLeft);
            form._lblLiveConnectionStatus.Width = Math.Max(0, placement.LeftEdge - form._lblLiveConnectionStatus.Left - 12);
        }

        internal void PaintLogPanelBorder(object? sender, PaintEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(50, 55, 76), 1f);
            e.Graphics.DrawLine(pen, 0, 0, 0, logPanel.Height);
        }

        /// <summary>
        /// These accessor pairs read and write the form's event-type visibility flags directly, so
        /// any change is shared with the form.
        /// </summary>
        internal bool IsChatShown() => form._showChat;

        internal void SetChatShown(bool value) => form._showChat = value;

        internal bool IsLikeShown() => form._showLike;

        internal void SetLikeShown(bool value) => form._showLike = value;

        internal bool IsGiftShown() => form._showGift;

        internal void SetGiftShown(bool value) => form._showGift = value;

        internal bool IsSocialShown() => form._showSocial;

        internal void SetSocialShown(bool value) => form._showSocial = value;

        internal bool IsMemberShown() => form._showMember;

        internal void SetMemberShown(bool value) => form._showMember = value;

        internal void PaintTtsPanelBorder(object? sender, PaintEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(43, 50, 72), 1f);
            e.Graphics.DrawLine(pen, 0, 0, ttsPanel.Width, 0);
            e.Graphics.DrawLine(pen, 0, ttsPanel.Height - 1, ttsPanel.Width, ttsPanel.Height - 1);
        }

        internal void TestVoice()
        {
            form.TestTtsVoice();
        }

        internal void ClearQueue()
        {
            form.ClearTtsQueue();
        }

        internal void SkipCurrent()
        {
            form._ttsService.SkipCurrent();
        }

        internal void OnVoiceSelected(object? sender, EventArgs e)
        {
            // Changes made while voiceLoading is set come from LoadVoicesAsync and are ignored, so
            // they are neither re-saved nor re-applied.
            if (voiceLoading || voicePicker.SelectedItem is not SpeechVoiceOption voice)
                return;

            SaveConfig("tts_voice", voice.Id);
            form._ttsService.SelectVoice(voice.Id);
        }

        /// <summary>
        /// Appends the service's voices after the existing entries and then selects the saved
        /// voice. Index 0 is the fallback; the loop from 1 keeps the last entry whose Id matches.
        /// Whichever entry ends up selected, including index 0, is applied to the TTS service.
        /// </summary>
        internal async Task LoadVoicesAsync()
        {
            var voices = await form._ttsService.GetVoicesAsync();
            // The picker may have been disposed while the voices were being fetched.
            if (voicePicker.IsDisposed)
                return;

            voiceLoading = true;
            try
            {
                foreach (var voice in voices)
                {
                    voicePicker.Items.Add(voice);
                }

                var savedVoice = LoadConfig().GetValueOrDefault("tts_voice", "");
                voicePicker.SelectedIndex = 0;
                for (int i = 1; i < voicePicker.Items.Count; i++)
                {
                    if (((SpeechVoiceOption)voicePicker.Items[i]).Id == savedVoice)
                    {
                        voicePicker.SelectedIndex = i;
                    }
                }
                form._ttsService.SelectVoice(((SpeechVoiceOption)voicePicker.SelectedItem).Id);
            }
            finally
            {
                voiceLoading = false;
            }
        }

        internal async void OnVoicePickerDropDown(object? sender, EventArgs e)
        {
            // Voices load only while the picker still holds its single initial entry, so later
            // drop-downs do not append a second copy.
            if (voicePicker.Items.Count == 1)
            {
                await LoadVoicesAsync();
            }
        }

        /// <summary>
        /// Stacks everything at x=16 using fixed offsets, and only readEvents grows with its
        /// wrapped content. Example: if readEvents prefers a height of 60, voiceTop is 224, the
        /// action bar is at 378, the extra bar at 422, and the panel height becomes 474.
        /// </summary>
        internal void LayoutTtsPanel(object? sender, LayoutEventArgs e)
        {
            int contentWidth = Math.Max(180, ttsPanel.Width - 32);
            ttsTitle.SetBounds(16, 12, contentWidth, 30);
            ttsTitle.ForeColor = Color.White;
            form._chkTtsChat.SetBounds(16, 54, contentWidth, 32);
            form._lblTtsStatus.SetBounds(16, 90, contentWidth, 42);
            readLabel.SetBounds(16, 132, contentWidth, 22);

            int minEventsHeight = 32;
            var preferred = readEvents.GetPreferredSize(new Size(contentWidth, 0));
            int eventsHeight = Math.Max(minEventsHeight, preferred.Height);
            readEvents.SetBounds(16, 156, contentWidth, eventsHeight);

            int voiceTop = readEvents.Bottom + 8;
            voiceLabel.SetBounds(16, voiceTop, contentWidth, 24);
            voicePicker.SetBounds(16, voiceTop + 28, contentWidth, 32);
            ttsVolumeLabel.SetBounds(16, voiceTop + 78, contentWidth - 60, 24);
            form._lblTtsVolumeValue.SetBounds(ttsPanel.Width - 66, voiceTop + 78, 50, 24);
            // The volume track bar starts 4 px further left and is 8 px wider than the other rows.
            form._trkTtsVolume.SetBounds(12, voiceTop + 107, contentWidth + 8, 32);
            ttsActionBar.SetBounds(16, voiceTop + 154, contentWidth, 36);
            ttsExtraBar.SetBounds(16, ttsActionBar.Bottom + 8, contentWidth, 36);
            foreach (Control child in ttsExtraBar.Controls)
            {
                // Each button row holds two buttons of (contentWidth-8)/2, but no narrower than
                // 80.
                child.Width = Math.Max(80, (contentWidth - 8) / 2);
            }

            int panelHeight = ttsExtraBar.Bottom + 16;
            // Setting Height raises another layout, so it is assigned only when the value differs.
            if (ttsPanel.Height != panelHeight)
            {
                ttsPanel.Height = panelHeight;
            }

            foreach (Control child in ttsActionBar.Controls)
            {
                child.Width = Math.Max(80, (contentWidth - 8) / 2);
            }
        }

        internal void LayoutFilterRow(object? sender, LayoutEventArgs e)
        {
            // Estimates the number of wrapped rows from the total control width. Example: a 600 px
            // row with a 110 px Clear button leaves a 474 px bar. 700 px of chips gives 2 rows, a
            // row height of max(42,74)=74, and puts Clear at y=21.
            int clearWidth = Math.Max(110, TextRenderer.MeasureText(btnClearLog.Text, btnClearLog.Font).Width + 24);
            int barWidth = Math.Max(0, filterRow.Width - clearWidth - 16);
            int contentWidth = filterBar.Controls.Cast<Control>().Sum(c => c.Width + c.Margin.Horizontal) + filterBar.Padding.Horizontal;
            int rows = Math.Max(1, (int)Math.Ceiling((double)contentWidth / Math.Max(1, barWidth)));
            int rowHeight = Math.Max(42, rows * 32 + 10);
            filterBar.SetBounds(0, 0, barWidth, rowHeight);
            btnClearLog.SetBounds(Math.Max(0, filterRow.Width - clearWidth - 8), (rowHeight - 32) / 2, clearWidth, 32);
            if (filterRow.Height != rowHeight)
            {
                filterRow.Height = rowHeight;
            }
        }

        internal void OnMonitorBodyLayout(object? sender, LayoutEventArgs e)
        {
            form.ApplyMonitorBodyLayout();
        }

        internal void OnMonitorFrameLayout(object? sender, LayoutEventArgs e)
        {
            form.ApplyMonitorFrameLayout();
        }

        /// <summary>
        /// The toggled flag is saved before the layout is reapplied, so the config matches what is
        /// shown.
        /// </summary>
        internal void ToggleRightOnly(object? sender, EventArgs e)
        {
            form._monitorRightOnly = !form._monitorRightOnly;
            SaveConfigFlag("monitor_right_only", form._monitorRightOnly);
            form.ApplyMonitorRightOnlyLayout();
        }
    }

    #endregion
}

/*
 * Builds and lays out the launcher's live monitor view and starts its live connection. The view
 * has a top bar, a WebView2 browser area and a feed panel that holds the chat and gift log, event
 * filters and chat-to-speech controls. InitMonitorPanel creates the controls once and stores them
 * in form fields. It also gives a shared MonitorWorkspaceState the top-bar and filter-row controls
 * for its layout and click handlers. Layout runs from ApplyMonitorRightOnlyLayout to
 * ApplyMonitorFrameLayout to ApplyMonitorBodyLayout. TryStartServerMonitorAsync replaces any
 * socket or relay transport, trying a direct socket first and then a relay, and checks after each
 * await that its room run is still current.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    /// <summary>
    /// Must run once before any layout or connection method here is useful, since those methods
    /// return early while the fields it assigns are still null. The monitor panel starts hidden and
    /// is attached to _mainContainer only at the very end.
    /// </summary>
    void InitMonitorPanel()
    {
        _pnlMonitor = new Panel { Dock = DockStyle.Fill, Visible = false };

        // Not docked because ApplyMonitorFrameLayout sets its bounds directly, giving it 50 or 94
        // pixels of height.
        var topBar = new Panel { Dock = DockStyle.None, Height = 50, BackColor = Theme.TopBar };
        _lblTargetAddress = new Label { Text = L.T("TikTok Live URL"), ForeColor = Color.White, Font = Theme.SidebarFont, Location = new Point(20, 15), Size = new Size(92, 22), TextAlign = ContentAlignment.MiddleLeft };
        _txtMonitorTarget = new TextBox { Name = "txtMonitorTarget", PlaceholderText = L.T("@username or full TikTok Live URL"), Location = new Point(116, 11), Size = new Size(520, 28), BackColor = Color.FromArgb(35, 38, 50), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 9f), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        // Enter triggers the same prompt as the Save button, and SuppressKeyPress stops the
        // keystroke from reaching the text box.
        _txtMonitorTarget.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { PromptForTikTokLiveTargetBeforeStart("", out string _); e.SuppressKeyPress = true; } };
        var btnApplyTarget = CreateLibraryActionButton(L.T("Save"), Color.FromArgb(46, 65, 100), Color.White, false, false);
        btnApplyTarget.Size = new Size(78, 30);
        btnApplyTarget.Click += (_, _) => PromptForTikTokLiveTargetBeforeStart("", out _);
        var btnEditTriggers = CreateLibraryActionButton(L.T("Gift Setup"), Color.FromArgb(30, 150, 205), Color.White, false, false);
        btnEditTriggers.Size = new Size(132, 32);
        var btnRightOnly = CreateLibraryActionButton(L.T("Right Only"), Color.FromArgb(50, 45, 75), Color.FromArgb(185, 160, 255), false, false);
        btnRightOnly.Size = new Size(112, 32);
        var btnBackToLibrary = CreateLibraryActionButton(L.T("Back to Games"), Color.FromArgb(35, 38, 50), Color.White, false, false);
        btnBackToLibrary.Size = new Size(132, 32);
        btnBackToLibrary.Click += (_, _) => StopRunAndReturnToLibrary();
        _lblLiveConnectionStatus = new BouncingTextLabel { Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold), Location = new Point(20, 13), Height = 24, Text = L.T("● Live monitor idle"), ForeColor = Color.FromArgb(145, 150, 165), AlignRight = false };
        // The target label, text box and Save button are still added to the top bar but start
        // hidden. The button references are also kept in _monitorApply, _monitorBack and
        // _monitorSetup for use outside this method.
        _lblTargetAddress.Visible = false;
        _txtMonitorTarget.Visible = false;
        btnApplyTarget.Visible = false;
        _monitorApply = btnApplyTarget;
        _monitorBack = btnBackToLibrary;
        _monitorSetup = btnEditTriggers;
        _txtMonitorTarget.Font = new Font(UiTypography.FamilyName, 12f);
        _lblTargetAddress.Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold);
        btnApplyTarget.Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold);
        topBar.Controls.AddRange(new Control[] { _lblLiveConnectionStatus, _lblTargetAddress, _txtMonitorTarget, btnApplyTarget, btnEditTriggers, btnRightOnly, btnBackToLibrary });
        // One state object is shared by the top-bar, filter-row and voice handlers, so each
        // control it needs is assigned to it before its handlers can fire.
        var monitorState = new MonitorWorkspaceState { form = this, topBar = topBar, btnApplyTarget = btnApplyTarget, btnRightOnly = btnRightOnly, btnBackToLibrary = btnBackToLibrary, btnEditTriggers = btnEditTriggers };
        // A status text change can change the label's width, so the top bar is laid out again
        // whenever the text changes.
        _lblLiveConnectionStatus.TextChanged += monitorState.RelayoutTopBar;
        topBar.Layout += monitorState.LayoutTopBar;
        btnEditTriggers.Click += monitorState.OnEditTriggersClick;

        var logPanel = new Panel { Dock = DockStyle.Right, Width = 380, BackColor = Color.FromArgb(15, 17, 24) };
        // Draws a 2-pixel vertical separator along the left edge of the feed panel.
        logPanel.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(40, 45, 65), 2); e.Graphics.DrawLine(pen, 1, 0, 1, logPanel.Height); };

        var logHeader = new Label { Text = L.T("  Live Chat && Gift Feed"), Dock = DockStyle.Top, Height = 48, ForeColor = Color.White, BackColor = Color.FromArgb(19, 22, 32), Font = new Font(UiTypography.FamilyName, 12.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };

        var filterBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(19, 22, 32), Padding = new Padding(12, 5, 12, 5), WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        // Each filter button gets a getter and a setter over its own _show* field, so the button
        // can read and flip that flag itself.
        filterBar.Controls.Add(CreateFilterButton("Chat", ColorChat, () => _showChat, v => _showChat = v));
        filterBar.Controls.Add(CreateFilterButton("Like", ColorLike, () => _showLike, v => _showLike = v));
        filterBar.Controls.Add(CreateFilterButton("Gift", ColorGift, () => _showGift, v => _showGift = v));
        filterBar.Controls.Add(CreateFilterButton("Follow", ColorSocial, () => _showSocial, v => _showSocial = v));
        filterBar.Controls.Add(CreateFilterButton("Join", ColorMember, () => _showMember, v => _showMember = v));

        // TTS panel
        var ttsPanel = _speechPanel = new Panel { Dock = DockStyle.Top, Height = 350, BackColor = Color.FromArgb(20, 23, 34), Padding = new Padding(16, 10, 16, 10) };
        // Declared here and assigned further down, after every piece it hosts has been built.
        MonitorDashboardPanel dashboard;
        ttsPanel.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(58, 78, 122));
            e.Graphics.DrawLine(pen, 0, ttsPanel.Height - 1, ttsPanel.Width, ttsPanel.Height - 1);
        };
        var ttsTitle = new Label
        {
            Text = L.T("Chat to Speech"),
            Location = new Point(16, 10),
            Size = new Size(160, 24),
            ForeColor = Color.FromArgb(110, 185, 255),
            Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        _chkTtsChat = new CheckBox
        {
            Text = L.T("Chat TTS OFF"),
            Appearance = Appearance.Normal,
            AutoSize = false,
            Size = new Size(240, 34),
            Location = new Point(16, 44),
            ForeColor = Color.FromArgb(130, 135, 150),
            BackColor = Color.FromArgb(44, 46, 58),
            FlatStyle = FlatStyle.Flat,
            Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand
        };
        _chkTtsChat.FlatAppearance.BorderColor = Color.FromArgb(76, 84, 112);
        _chkTtsChat.FlatAppearance.BorderSize = 1;
        _chkTtsChat.CheckedChanged += OnTtsChatCheckedChanged;
        _lblTtsStatus = new Label
        {
            Text = L.T("Turn on to read live chat aloud."),
            Location = new Point(172, 40),
            Size = new Size(286, 42),
            ForeColor = Color.FromArgb(155, 160, 176),
            Font = new Font(UiTypography.FamilyName, 8.4f),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var ttsVolumeLabel = new Label
        {
            Text = L.T("Chat TTS Volume"),
            Location = new Point(16, 86),
            Size = new Size(118, 22),
            ForeColor = Color.FromArgb(178, 188, 218),
            Font = new Font(UiTypography.FamilyName, 8.3f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // The start value comes from ReadConfigInt with the tts_volume key, 100 as the default,
        // and 0 and 100 passed in, which matches the track's 0–100 range.
        _trkTtsVolume = new TrackBar
        {
            Location = new Point(136, 82),
            Size = new Size(178, 32),
            Minimum = 0,
            Maximum = 100,
            TickFrequency = 10,
            SmallChange = 5,
            LargeChange = 10,
            TickStyle = TickStyle.None,
            Value = ReadConfigInt("tts_volume", 100, 0, 100),
            BackColor = Color.FromArgb(20, 23, 34)
        };
        // Subscribed after Value is set in the initializer, so loading the saved volume does not
        // run OnTtsVolumeChanged.
        _trkTtsVolume.ValueChanged += OnTtsVolumeChanged;
        _lblTtsVolumeValue = new Label
        {
            Text = $"{_trkTtsVolume.Value}%",
            Location = new Point(318, 86),
            Size = new Size(42, 22),
            ForeColor = Color.FromArgb(210, 220, 245),
            Font = new Font(UiTypography.FamilyName, 8.3f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var ttsActionBar = new FlowLayoutPanel
        {
            Location = new Point(16, 136),
            Size = new Size(442, 38),
            BackColor = Color.Transparent,
            WrapContents = false,
            AutoSize = false
        };
        // Local factory for the flat panel buttons. The 8-pixel right margin spaces buttons inside
        // a flow panel, and each click just runs the supplied action.
        Button MakePanelButton(string text, int width, Action onClick, Color backColor, Color foreColor, Color borderColor)
        {
            var button = new Button
            {
                Text = L.T(text),
                Size = new Size(width, 32),
                Margin = new Padding(0, 0, 8, 0),
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 8.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                BackColor = backColor,
                ForeColor = foreColor,
                FlatAppearance = { BorderColor = borderColor, BorderSize = 1 }
            };
            button.Click += (_, _) => onClick();
            return button;
        }
        ttsActionBar.Controls.Add(MakePanelButton("Test Voice", 110, TestTtsVoice, Color.FromArgb(32, 48, 70), Color.FromArgb(125, 205, 255), Color.FromArgb(80, 135, 190)));
        ttsActionBar.Controls.Add(MakePanelButton("Clear Queue", 118, ClearTtsQueue, Color.FromArgb(32, 48, 70), Color.FromArgb(125, 205, 255), Color.FromArgb(80, 135, 190)));
        // Gets no size or position here; the ttsPanel Layout handler sets both.
        var ttsExtraBar = new FlowLayoutPanel
        {
            WrapContents = false,
            AutoSize = false
        };
        // The delegate is bound to the current _ttsService instance at this point, so that service
        // must already be set before InitMonitorPanel runs.
        ttsExtraBar.Controls.Add(MakePanelButton(
            "Skip current",
            110,
            _ttsService.SkipCurrent,
            Color.FromArgb(32, 48, 70),
            Color.White,
            Color.FromArgb(80, 135, 190)));
        ttsExtraBar.Controls.Add(MakePanelButton(
            "Speech settings",
            118,
            ShowSpeechSettings,
            Color.FromArgb(32, 48, 70),
            Color.White,
            Color.FromArgb(80, 135, 190)));
        ttsPanel.Controls.Add(ttsExtraBar);

        var voiceLabel = new Label { Text = L.T("Language"), ForeColor = Color.White, AutoSize = false };
        var voicePicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ForeColor = Color.White, BackColor = Color.FromArgb(32, 36, 49), DropDownWidth = 440 };
        // The first entry, with an empty id, stands for the system default. It is selected before
        // SelectedIndexChanged is attached, so no voice handler runs during setup.
        voicePicker.Items.Add(new SpeechVoiceOption(string.Empty, L.T("System default")));
        voicePicker.SelectedIndex = 0;
        monitorState.voicePicker = voicePicker;
        // BeginInvoke posts the handler to the message loop, so it runs after the selection change
        // has finished rather than inside it.
        voicePicker.SelectedIndexChanged += (_, _) => BeginInvoke(() => monitorState.OnVoiceSelected(null, EventArgs.Empty));
        // Voices load only once the panel has a window handle, and the returned task is discarded.
        ttsPanel.HandleCreated += (_, _) => _ = monitorState.LoadVoicesAsync();
        var readLabel = new Label { Text = L.T("Read aloud"), ForeColor = Color.White };
        var readEvents = new FlowLayoutPanel { Name = "TtsEventFilters", WrapContents = true, AutoSize = false, Margin = Padding.Empty };
        foreach (var kind in new[] { SpeechEvents.Chat, SpeechEvents.Like, SpeechEvents.Gift, SpeechEvents.Follow, SpeechEvents.Join })
        {
            // For example, SpeechEvents.Chat gives the key "tts_read_chat". Only Chat defaults to
            // checked when nothing is stored.
            var key = "tts_read_" + kind.ToString().ToLowerInvariant();
            var check = new CheckBox { Name = key, Text = L.T(kind.ToString()), AutoSize = true, ForeColor = Color.White, Margin = new Padding(0, 4, 14, 4), Checked = ReadConfigFlag(key, kind == SpeechEvents.Chat) };
            // Each toggle saves its own flag at once and then reapplies the whole event selection.
            check.CheckedChanged += (_, _) => { SaveConfigFlag(key, check.Checked); ApplyTtsEventSelection(); };
            readEvents.Controls.Add(check);
        }
        ttsPanel.Controls.Add(readLabel);
        ttsPanel.Controls.Add(readEvents);
        ttsPanel.Controls.AddRange(new Control[] { voiceLabel, voicePicker, ttsTitle, _chkTtsChat, _lblTtsStatus, ttsVolumeLabel, _trkTtsVolume, _lblTtsVolumeValue, ttsActionBar });
        // Positions the speech controls by hand on every layout pass, using fixed rows at y 40,
        // 86, 132, 172/178, 244 and 296 and a 16-pixel side margin.
        ttsPanel.Layout += (_, _) =>
        {
            // Worked example at a client width of 380: content is 348, so the checkbox is capped
            // at 280 wide. The status label gets max(80, 348 − 280 − 8) = 80 and starts at x 304.
            var content = Math.Max(100, ttsPanel.ClientSize.Width - 32);
            _chkTtsChat.Size = new Size(Math.Min(content, 280), 34);
            _lblTtsStatus.Size = new Size(Math.Max(80, content - _chkTtsChat.Width - 8), 42);
            _lblTtsStatus.Location = new Point(_chkTtsChat.Right + 8, 40);
            ttsVolumeLabel.Location = new Point(16, 86);
            var rightEdge = ttsPanel.ClientSize.Width - 16;
            // At width 380 the right edge is 364, so the 42-wide value label lands at max(190, 364
            // − 42 − 12) = 310.
            _lblTtsVolumeValue.Location = new Point(Math.Max(190, rightEdge - _lblTtsVolumeValue.Width - 12), 86);
            // valueX = max(136, 16 + 118 + 8) = 142 with the fixed label width.
            var valueX = Math.Max(136, ttsVolumeLabel.Location.X + ttsVolumeLabel.Width + 8);
            _trkTtsVolume.Location = new Point(valueX, 86);
            // The track fills the gap up to the value label, kept between 50 and 250. At width 380
            // this gives min(250, 310 − 12 − 142) = 156.
            _trkTtsVolume.Width = Math.Max(50, Math.Min(250, _lblTtsVolumeValue.Left - 12 - valueX));
            voiceLabel.Size = new Size(96, 24);
            voiceLabel.Location = new Point(ttsVolumeLabel.Left, 132);
            voicePicker.Size = new Size(Math.Max(200, ttsPanel.ClientSize.Width - 140), 28);
            voicePicker.Location = new Point(Math.Max(136, valueX), 132);
            readLabel.Size = new Size(112, 24);
            readLabel.Location = new Point(ttsVolumeLabel.Left, 178);
            // The event checkboxes wrap inside a fixed 64-pixel-high area at least 120 wide.
            readEvents.Size = new Size(Math.Max(120, ttsPanel.ClientSize.Width - readLabel.Width - 42), 64);
            readEvents.Location = new Point(Math.Max(136, readLabel.Right + 10), 172);
            ttsActionBar.Width = Math.Max(100, ttsPanel.ClientSize.Width - 32);
            ttsActionBar.Location = new Point(16, 244);
            ttsExtraBar.Width = ttsActionBar.Width;
            ttsExtraBar.Location = new Point(16, 296);
        };

        // Made with the same local factory, so it matches the speech buttons' style.
        var btnClearLog = MakePanelButton("Clear display", 110, ClearMonitorLog, Color.FromArgb(32, 48, 70), Color.FromArgb(210, 222, 240), Color.FromArgb(80, 105, 130));

        // Arrange filter bar + clear button into a single-row container
        var filterRow = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = filterBar.BackColor };
        // The filter bar is undocked and no longer auto-sizes, so LayoutFilterRow can place it
        // next to the clear button in one row.
        filterBar.Dock = DockStyle.None;
        filterBar.AutoSize = false;
        filterRow.Controls.Add(filterBar);
        filterRow.Controls.Add(btnClearLog);
        monitorState.filterRow = filterRow;
        monitorState.filterBar = filterBar;
        monitorState.btnClearLog = btnClearLog;
        filterRow.Layout += monitorState.LayoutFilterRow;

        _rtbMonitorLog = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(10, 12, 18),
            ForeColor = Color.FromArgb(220, 224, 235),
            Font = new Font(UiTypography.FamilyName, 11f),
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical
        };
        dashboard = new MonitorDashboardPanel { Dock = DockStyle.Fill };
        // WinForms docks from the last-added control first. Adding the controls in this order puts
        // the header at the top, the filter row under it and the log in the remaining space.
        dashboard.FeedHost.Controls.Add(_rtbMonitorLog);
        dashboard.FeedHost.Controls.Add(filterRow);
        dashboard.FeedHost.Controls.Add(logHeader);
        // Both branches add ttsPanel to SpeechHost, so _speechPanel always has a parent. When the
        // feature is off, the panel is only hidden.
        if (LauncherTextToSpeechService.FeatureEnabled)
        {
            dashboard.SpeechHost.Controls.Add(ttsPanel);
        }
        else
        {
            ttsPanel.Visible = false;
            dashboard.SpeechHost.Controls.Add(ttsPanel);
        }
        logPanel.Controls.Add(dashboard);
        ConfigureEmbeddedFeed(logHeader);

        // Not docked; ApplyMonitorBodyLayout gives the browser its bounds and visibility.
        _webViewMonitor = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.None, Visible = true };
        var pnlMonitorBody = new Panel { Dock = DockStyle.None, BackColor = Color.Black };
        pnlMonitorBody.Controls.Add(_webViewMonitor);
        pnlMonitorBody.Controls.Add(logPanel);
        // Any layout pass on the body reruns the browser and feed split.
        pnlMonitorBody.Layout += (_, _) => ApplyMonitorBodyLayout();
        _pnlMonitorBody = pnlMonitorBody;
        _pnlMonitorLogPanel = logPanel;
        _pnlMonitorTopBar = topBar;
        _btnMonitorRightOnly = btnRightOnly;
        _pnlMonitor.Layout += (_, _) => ApplyMonitorFrameLayout();
        _pnlMonitor.Controls.Add(pnlMonitorBody);
        _pnlMonitor.Controls.Add(topBar);

        // The right-only choice is stored under monitor_right_only. Each click flips it, saves it
        // at once and reapplies the layout.
        _monitorRightOnly = ReadConfigFlag("monitor_right_only", false);
        btnRightOnly.Click += (_, _) =>
        {
            _monitorRightOnly = !_monitorRightOnly;
            SaveConfigFlag("monitor_right_only", _monitorRightOnly);
            ApplyMonitorRightOnlyLayout();
        };
        // Applies the stored choice before the panel is first shown, and ApplyMonitorFrameLayout
        // then sizes everything to the current client area.
        ApplyMonitorRightOnlyLayout();

        ApplyMonitorFrameLayout();

        _mainContainer.Controls.Add(_pnlMonitor);
    }

    /// <summary>
    /// Does nothing until InitMonitorPanel has stored the feed panel, top bar, toggle button and
    /// browser. Because ServerModeEffective is always true here, the toggle is hidden and the
    /// browser-hidden branch runs.
    /// </summary>
    void ApplyMonitorRightOnlyLayout()
    {
        if (_pnlMonitorLogPanel == null || _pnlMonitorTopBar == null || _btnMonitorRightOnly == null || _webViewMonitor == null) return;
        var renderOnly = ServerModeEffective;
        _btnMonitorRightOnly.Visible = !renderOnly;
        _btnMonitorRightOnly.Text = _monitorRightOnly ? L.T("Show TikTok") : L.T("Right Only");
        _btnMonitorRightOnly.BackColor = _monitorRightOnly ? Color.FromArgb(30, 150, 205) : Color.FromArgb(50, 45, 75);
        _btnMonitorRightOnly.ForeColor = _monitorRightOnly ? Color.White : Color.FromArgb(185, 160, 255);
        _btnMonitorRightOnly.FlatAppearance.BorderColor = _monitorRightOnly ? Color.FromArgb(105, 205, 255) : Color.FromArgb(110, 85, 180);

        // Clearing Dock and Anchor leaves sizing entirely to the SetBounds calls in the layout
        // methods.
        _webViewMonitor.Dock = DockStyle.None;
        _pnlMonitorLogPanel.Dock = DockStyle.None;
        _pnlMonitorLogPanel.Anchor = AnchorStyles.None; // Disable anchoring to prevent resize stretching

        if (_monitorRightOnly || renderOnly)
        {
            _webViewMonitor.Visible = false;
            // _pnlMonitorBody is not part of the guard above, so the panel keeps its current width
            // if the body does not exist.
            _pnlMonitorLogPanel.Width = _pnlMonitorBody?.ClientSize.Width ?? _pnlMonitorLogPanel.Width;
        }
        else
        {
            _webViewMonitor.Visible = true;
            _pnlMonitorLogPanel.Width = 380;
        }
        // Reruns the frame and body layout at once, then forces a layout pass so the new widths
        // are applied.
        ApplyMonitorFrameLayout();
        _pnlMonitor.PerformLayout();
    }

    /// <summary>
    /// Splits the monitor panel into the top bar and the body. It skips zero-sized states such as a
    /// minimized window, so child bounds never collapse to nothing.
    /// </summary>
    void ApplyMonitorFrameLayout()
    {
        if (_pnlMonitor == null || _pnlMonitorTopBar == null || _pnlMonitorBody == null)
            return;
        var width = _pnlMonitor.ClientSize.Width;
        var height = _pnlMonitor.ClientSize.Height;
        if (width <= 0 || height <= 0)
            return;
        // The top bar is 94 pixels with a game workspace and 50 otherwise, capped at the available
        // height. At height 600 without a workspace this gives a 50-pixel bar and a 550-pixel
        // body.
        var topHeight = Math.Min(HasGameWorkspace ? 94 : 50, height);
        var bodyHeight = Math.Max(0, height - topHeight);
        _pnlMonitorTopBar.SetBounds(0, 0, width, topHeight);
        _pnlMonitorBody.SetBounds(0, topHeight, width, bodyHeight);
        // Keeps the top bar above the body in z-order.
        _pnlMonitorTopBar.BringToFront();
        ApplyMonitorBodyLayout();
    }

    /// <summary>
    /// Divides the body between the browser and the feed. In game-workspace mode it then moves the
    /// feed to the bottom and applies the collapsed state.
    /// </summary>
    void ApplyMonitorBodyLayout()
    {
        if (_pnlMonitorBody == null || _pnlMonitorLogPanel == null || _webViewMonitor == null)
            return;
        var width = _pnlMonitorBody.ClientSize.Width;
        var height = _pnlMonitorBody.ClientSize.Height;
        if (width <= 0 || height <= 0)
            return;

        if (_monitorRightOnly || ServerModeEffective)
        {
            _webViewMonitor.Visible = false;
            // The browser keeps zero width here, so the feed panel covers the whole body.
            _webViewMonitor.SetBounds(0, 0, 0, height);
            _pnlMonitorLogPanel.SetBounds(0, 0, width, height);
        }
        else
        {
            // The browser keeps at least 320 pixels and the feed takes up to 380 of the rest. At
            // width 1000 this gives 620 and 380, at 500 it gives 320 and 180, and at 300 the feed
            // width is 0.
            var logWidth = Math.Min(380, Math.Max(0, width - 320));
            var browserWidth = Math.Max(0, width - logWidth);
            _webViewMonitor.Visible = true;
            _webViewMonitor.SetBounds(0, 0, browserWidth, height);
            _pnlMonitorLogPanel.SetBounds(browserWidth, 0, logWidth, height);
        }

        if (HasGameWorkspace)
        {
            // A collapsed feed shrinks to at most 48 pixels, the log header's height. Otherwise it
            // uses _embeddedFeedHeight, capped at the body height, and sits against the bottom
            // edge.
            var feedHeight = _embeddedFeedCollapsed ? Math.Min(48, height) : Math.Min(height, _embeddedFeedHeight);
            _pnlMonitorLogPanel.Top = height - feedHeight;
            _pnlMonitorLogPanel.Height = feedHeight;
            // When collapsed, only the _feedHeader child stays visible.
            foreach (Control child in _pnlMonitorLogPanel.Controls)
                child.Visible = child == _feedHeader || !_embeddedFeedCollapsed;
        }
        // Restacks so the browser is at the back, the feed above it and the top bar on top.
        _webViewMonitor.SendToBack();
        _pnlMonitorLogPanel.BringToFront();
        _pnlMonitorTopBar?.BringToFront();
    }

    /// <summary>
    /// Safe to call before InitMonitorPanel has created the text box.
    /// </summary>
    void SetMonitorTargetText(string target) { if (_txtMonitorTarget != null) _txtMonitorTarget.Text = target; }

    /// <summary>
    /// Restarts the transport for the current room. It reads the run version and cancellation token
    /// before awaiting, so a room change made meanwhile makes the attempt give up through
    /// IsCurrentRoom.
    /// </summary>
    async Task ReconnectRoomAsync()
    {
        if (_roomCts == null) return;
        var handle = "@" + _monitorHandle;
        var roomVersion = _roomVersion;
        var cancellation = _roomCts.Token;
        // Shows Reconnecting if a connection had been made and Connecting otherwise.
        SetLiveConnectionStatus(_monitorConnected ? LiveConnectionState.Reconnecting : LiveConnectionState.Connecting);
        await TryStartServerMonitorAsync(ExtractTikTokHandle(handle), roomVersion, cancellation);
    }

    /// <summary>
    /// Returns false only when both the direct socket and the relay fail for a room run that is
    /// still current. A stale run, a duplicate start, success or a membership denial all return
    /// true.
    /// </summary>
    async Task<bool> TryStartServerMonitorAsync(string handle, int runVersion, CancellationToken cancellationToken)
    {
        if (!IsCurrentRoom(runVersion, cancellationToken)) return true;
        // Stops a second start for the same run while one is in progress. The finally block clears
        // the marker only if it still holds this run.
        if (_monitorStartingRun == runVersion) return true;
        _monitorStartingRun = runVersion;
        try
        {
            _transportAttemptVersion++;
            // The fields are cleared before the awaited disposals, so nothing reaches the old
            // transports while they shut down.
            var oldSocket = _socketMonitor;
            var oldRelay = _relayMonitor;
            _socketMonitor = null;
            _relayMonitor = null;
            DetachWebSocketReceiver();
            if (oldSocket != null) await oldSocket.DisposeAsync();
            if (oldRelay != null) await oldRelay.DisposeAsync();
            // Each await can outlast the room run, so the run is checked again before every next
            // step.
            if (!IsCurrentRoom(runVersion, cancellationToken)) return true;
            if (await TryStartSocketMonitorAsync(handle, runVersion, cancellationToken)) return true;
            if (!IsCurrentRoom(runVersion, cancellationToken)) return true;
            TrackLauncherFunnel("launcher_tiktok_phase", new { path = "direct", action = "fallback", success = false, reason = "direct_start_failed" });
            var relayResult = await StartRelayMonitorAsync(handle, runVersion, cancellationToken);
            if (!IsCurrentRoom(runVersion, cancellationToken)) return true;
            // Any relay result other than Failed counts as started, and the layout is refreshed
            // for it.
            if (relayResult != TikTokRelayMonitor.StartResult.Failed)
            {
                ApplyMonitorRightOnlyLayout();
                return true;
            }
            TrackLauncherFunnel("launcher_tiktok_phase", new { path = "tiktools_relay", action = "retry", success = false, reason = "relay_start_failed" });
            // Both direct and relay attempts failed, so the status is set to Failed and the caller
            // is told through false.
            _monitorConnected = false;
            _confirmedOffline = false;
            SetLiveConnectionStatus(LiveConnectionState.Failed);
            return false;
        }
        catch (LiveMembershipRequiredException)
        {
            // A membership denial stops the room itself, so the caller gets true and does not
            // retry.
            StopRoomForMembershipDenial(runVersion, cancellationToken);
            return true;
        }
        finally
        {
            if (_monitorStartingRun == runVersion) _monitorStartingRun = null;
        }
    }

    /// <summary>
    /// Always true, so the layout methods always hide the browser and give the feed the full width.
    /// </summary>
    bool ServerModeEffective => true;
}

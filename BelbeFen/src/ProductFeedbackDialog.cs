/*
 * Runs a Windows Forms dialog that collects an issue description and one to four videos or
 * screenshots. On submit it sends the text, attaches a generated diagnostic log, and uploads each
 * attachment with per-file progress. All the work happens in the constructor: its local functions
 * share captured state (the `files` list, the `busy` and `done` flags, the `receipt` id, the
 * cancellation source and the transfer-view flag), and the caller supplies the network steps as
 * delegates. A submit click runs these steps in order: validate, check the quota, prepare the log,
 * submit to get a receipt, reserve the quota, then upload each unfinished file. `LayoutCurrent`
 * recomputes row heights whenever the size, font, status text or quota text changes.
 */
namespace BelbeFen;

internal sealed class ProductFeedbackDialog : Form
{
    // Control.DeviceDpi and Form.DpiChanged came with .NET Framework 4.7 and Mono's Windows Forms
    // lacks both: the DPI is read from the screen, and nothing raises a change of it.
    private new int DeviceDpi => UiTypography.ScreenDpi;
    /// <summary>
    /// The accessors throw handlers away, so the `DpiChanged` subscription in the constructor never
    /// fires; relayout depends on the resize and font events instead.
    /// </summary>
    private new event EventHandler DpiChanged { add { } remove { } }

    /// <summary>
    /// Decides which files count toward the four-item cap, which are required before submitting,
    /// and which rows show a remove button. The match uses the lowercased extension, so any file
    /// with another extension (such as the diagnostic log, unless it has one of these extensions)
    /// is treated as non-visual.
    /// </summary>
    private static bool IsVisualAttachment(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp4" or ".webm" or ".png" or ".jpg" or ".jpeg";
    }

    /// <summary>
    /// `submit` gets (requestId, action, "bug", text) and returns a feedback id or an error.
    /// `upload` gets (receipt, row id, path, progress callback, token). `quotaRequest` gets
    /// (action, receipt, selections, token). `pickAttachments` and `confirmDiscard` replace the
    /// file dialog and the discard message box when given. When `upload` is null, both picking and
    /// submitting are blocked.
    /// </summary>
    internal ProductFeedbackDialog(string gameTitle, Func<string, string, string, string, Task<(long, string?)>> submit, Action? showInbox = null, Func<long, string, string, Action<FeedbackUploadProgress>, CancellationToken, Task>? upload = null, Func<string>? diagnosticFile = null, string initialMessage = "", Func<string[]?>? pickAttachments = null, Func<bool>? confirmDiscard = null, Func<string, long, FeedbackFileSelection[], CancellationToken, Task<FeedbackQuota>>? quotaRequest = null)
    {
        Text = L.T("Report an issue · Earn Pro");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(800, 880);
        MinimumSize = new Size(600, 680);
        BackColor = Color.FromArgb(23, 27, 39); ForeColor = Color.White;
        Font = new("Microsoft YaHei UI", 10);
        MinimizeBox = false;
        MaximizeBox = false;
        RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = L.RightToLeft;
        // Filled by `HelpLine` in creation order: rewards (root row 1), capture (row 4), privacy
        // (row 7). `LayoutCurrent` indexes `helpRows[0..2]` assuming exactly this order.
        var helpRows = new List<TableLayoutPanel>();
        // Each click opens a modal help dialog owned by this form; the dialog is disposed once it
        // closes.
        Button HelpButton(string text, FeedbackHelpTopic topic)
        {
            var button = new Button { Text = L.T(text), Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.LightSteelBlue };
            button.Click += (_, _) =>
            {
                using var dialog = new FeedbackHelpDialog(topic); dialog.ShowDialog(this);
            };
            return button;
        }
        // The label column takes the leftover width and the button column has a fixed width.
        // `LayoutCurrent` later overwrites both the width and the row height.
        TableLayoutPanel HelpLine(string text, string buttonText, FeedbackHelpTopic topic, int buttonWidth)
        {
            var line = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            line.ColumnStyles.Add(new(SizeType.Percent, 100));
            line.ColumnStyles.Add(new(SizeType.Absolute, buttonWidth));
            line.Controls.Add(new Label { Text = L.T(text), Dock = DockStyle.Fill, ForeColor = Color.LightSteelBlue, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            var button = HelpButton(buttonText, topic);
            button.Dock = DockStyle.None; button.Anchor = AnchorStyles.Right; button.Size = new(buttonWidth - 6, 36);
            line.Controls.Add(button, 1, 0);
            helpRows.Add(line);
            return line;
        }
        // Rows: 0 title, 1 reward help, 2 prompt, 3 message, 4 capture help, 5 picker and quota, 6
        // attachment list, 7 privacy help, 8 status box. Row 9, the compact help band, is appended
        // further down.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(24),
            ColumnCount = 1,
            RowCount = 9
        };
        foreach (var height in new[] { 48, 80, 38 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));     // Message owns growth.
        // Row 6 starts at zero height; it only gets space once files exist and `LayoutCurrent`
        // turns it into a percent row.
        foreach (var height in new[] { 48, 80, 0, 54, 48 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(new Label
        {
            Text = L.T("Report an issue, help us improve"), Dock = DockStyle.Fill,
            Font = new(Font.FontFamily, 17, FontStyle.Bold)
        }, 0, 0);
        root.Controls.Add(HelpLine("Help confirm or fix a real issue and earn 7 / 14 / 30 days of Pro.\nReports will be handled within one week.", "Reward rules", FeedbackHelpTopic.Rewards, 138), 0, 1);
        root.Controls.Add(new Label { Text = L.T("Describe the steps, time, expected result and what happened"), Dock = DockStyle.Fill }, 0, 2);
        // The 3000-character cap is enforced by the box itself. On submit, the trimmed text must
        // still be at least 5 characters long.
        var message = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.None, MaxLength = 3000,
            BackColor = Color.FromArgb(32, 38, 53), ForeColor = Color.White,
            PlaceholderText = L.T("Example: After clicking Start, Roblox opens but stays on Connecting."),
            AccessibleName = L.T("Issue description"), Text = initialMessage
        };
        root.Controls.Add(message, 0, 3);
        // Logs remain automatically attached; user-selected evidence is mandatory.
        root.Controls.Add(HelpLine("Video or screenshot (required)", "How to capture?", FeedbackHelpTopic.Capture, 160), 0, 4);
        var pick = new Button
        {
            Text = L.T("+ Add a video or screenshot (required)") + Environment.NewLine + L.T("1–4 files · Video ≤ 500 MB · Image ≤ 100 MB"),
            AccessibleName = L.T("+ Add a video or screenshot (required)"), Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat, Enabled = upload != null
        };
        var pickArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        pickArea.RowStyles.Add(new(SizeType.Absolute, 64));
        pickArea.RowStyles.Add(new(SizeType.Percent, 100));
        pickArea.Controls.Add(pick, 0, 0);
        var quotaLabel = new Label { Dock = DockStyle.Fill, ForeColor = Color.LightSteelBlue,
            Text = L.T("Checking upload allowance…"), AccessibleName = L.T("Upload allowance") };
        pickArea.Controls.Add(quotaLabel, 0, 1);
        root.Controls.Add(pickArea, 0, 5);
        // Only `fileRows` scrolls; the overall-progress label sits above it in its own fixed row,
        // so it stays visible.
        var attachmentScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, AccessibleName = L.T("Attachment upload progress") };
        // Long filenames must expand vertically rather than being clipped by the adaptive row.
        var fileRows = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new(0, 0, 18, 0) };
        fileRows.ColumnStyles.Add(new(SizeType.Percent, 100));
        var overall = new Label { Dock = DockStyle.Top, Height = 28, ForeColor = Color.LightSteelBlue };
        attachmentScroll.Controls.Add(fileRows);
        var attachmentSection = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        attachmentSection.RowStyles.Add(new(SizeType.Absolute, 28));
        attachmentSection.RowStyles.Add(new(SizeType.Percent, 100));
        overall.Dock = DockStyle.Fill;
        attachmentSection.Controls.Add(overall, 0, 0);
        attachmentSection.Controls.Add(attachmentScroll, 0, 1);
        root.Controls.Add(attachmentSection, 0, 6);
        var privacyRow = HelpLine("Diagnostic logs included automatically · Attachments deleted after 14 days", "Files & privacy", FeedbackHelpTopic.Privacy, 160);
        root.Controls.Add(privacyRow, 0, 7);
        var statusBox = new Panel
        {
            Dock = DockStyle.Fill, Padding = new(12, 8, 12, 8), Margin = new(3, 4, 3, 0), Visible = false,
            Name = "FeedbackStatusBox"
        };
        var statusTitle = new Label { Dock = DockStyle.Top, Height = 24, Font = new(Font, FontStyle.Bold) };
        var status = new Label { Text = "", Dock = DockStyle.Fill, ForeColor = Color.White };
        // The title is added last, so it docks to the top strip first and the Fill label takes the
        // rest of the box.
        statusBox.Controls.Add(status); statusBox.Controls.Add(statusTitle);
        root.Controls.Add(statusBox, 0, 8);
        // Read by the Paint handler below. `BarColor` sets it to the title color and invalidates
        // the box so the border repaints.
        var statusBorder = Color.IndianRed;
        // Borders communicate state without relying on color alone.
        statusBox.Paint += (_, e) =>
        {
            using var pen = new Pen(statusBorder, 2); e.Graphics.DrawRectangle(pen, 1, 1, statusBox.Width - 3, statusBox.Height - 3);
        };
        // Only "error" and "success" are recognised; any other kind (the code passes "info") gives
        // the blue "Uploading…" style.
        void BarColor(string kind)
        {
            var error = kind == "error"; var success = kind == "success";
            statusTitle.Text = L.T(error ? "Submission failed" : success ? "Uploaded" : "Uploading…");
            statusTitle.ForeColor = error ? Color.FromArgb(255, 185, 185) : success ? Color.FromArgb(151, 237, 187) : Color.FromArgb(164, 215, 255);
            statusBox.BackColor = error ? Color.FromArgb(63, 32, 40) : success ? Color.FromArgb(25, 57, 43) : Color.FromArgb(28, 47, 68);
            statusBorder = statusTitle.ForeColor; statusBox.Invalidate();
        }
        // The initial styling is error. The box stays hidden until status text appears, so the
        // first validation message shows in this style.
        BarColor("error");
        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty
        };
        for (var i = 0; i < 3; i++) actions.ColumnStyles.Add(new(SizeType.Percent, 33.333F));
        // Each button goes into the next free cell, so the call order below fixes the footer
        // order: submit, my feedback, close.
        Button Action(string text, int w)
        {
            var button = new Button { Text = text, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat };
            actions.Controls.Add(button); return button;
        }
        var send = Action(L.T("Submit feedback"), 130);
        send.BackColor = Color.FromArgb(249, 203, 83); send.ForeColor = Color.Black;
        var inbox = Action(L.T("My feedback"), 110);
        var close = Action(L.T("Close"), 80);
        // With no inbox callback the button is hidden; the click handler's null-conditional call
        // covers the same case.
        inbox.Visible = showInbox != null;
        // Footer buttons are reachable at every window size.
        var footer = new Panel
        {
            Dock = DockStyle.Bottom, Height = 72, Padding = new(24, 10, 24, 14), BackColor = BackColor,
            Name = "FeedbackFixedFooter"
        };
        footer.Controls.Add(actions);
        // Root fills this panel without scrollbars. Overflow is handled by shrinking rows and
        // switching to compact mode instead.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = false };
        scroll.Controls.Add(root); Controls.Add(scroll); Controls.Add(footer);
        // Holds both the user's visual attachments and the diagnostic log row. The list order is
        // the order uploads run in.
        var files = new List<AttachmentRow>();
        // `logPath` caches the generated log so it is built only once and deleted on close.
        // `transferView` collapses the picker and help rows once uploading starts.
        string? logPath = null; bool transferView = false;
        // The three full-width help buttons; their wrapped text sets the height of the compact
        // band.
        var helpButtons = helpRows.Select(r => (Button)r.GetControlFromPosition(1, 0)).ToArray();
        // Low-height layout replaces the help rows with compact actions.
        var compactHelp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        compactHelp.RowStyles.Add(new(SizeType.Percent, 100));
        for (var i = 0; i < 3; i++) compactHelp.ColumnStyles.Add(new(SizeType.Percent, 33.333F));
        compactHelp.Controls.Add(HelpButton("Reward rules", FeedbackHelpTopic.Rewards), 0, 0);
        compactHelp.Controls.Add(HelpButton("How to capture?", FeedbackHelpTopic.Capture), 1, 0);
        compactHelp.Controls.Add(HelpButton("Files & privacy", FeedbackHelpTopic.Privacy), 2, 0);
        // The compact band row starts at zero height and only grows when `LayoutCurrent` decides
        // the window is too short.
        root.RowCount = 10; root.RowStyles.Add(new(SizeType.Absolute, 0));
        root.Controls.Add(compactHelp, 0, 9);
        // `busy` is true while a submit runs. `done` is set once every file is uploaded. `receipt`
        // holds the feedback id from `submit`; once it is non-zero, the message, picker and remove
        // buttons stay locked.
        bool busy = false, done = false; long receipt = 0;
        // Replaced on the next submit once it has been cancelled, because a cancelled source
        // cannot be reset.
        var cancel = new CancellationTokenSource();
        // Makes a nested call return at once while a layout pass is running.
        bool sizing = false;
        void LayoutCurrent()
        {
            if (sizing) return;
            sizing = true;
            try
            {
                // Each pass starts from the full, non-compact layout and recomputes everything
                // from there.
                root.RowStyles[9].Height = 0; compactHelp.Visible = false; helpRows[0].Visible = true;
                // Takes the larger of the DPI ratio and the font growth. For example, at 144 DPI
                // with a 20 px font the scale is 1.5, so `Unit(24)` gives 36.
                var scale = Math.Max(DeviceDpi / 96F, Font.Height / 20F);
                int Unit(int value) => (int)Math.Ceiling(value * scale);
                footer.Height = Unit(76); footer.Padding = new(Unit(24), Unit(10), Unit(24), Unit(14));
                root.Padding = new(Unit(24), Unit(16), Unit(24), Unit(8));
                attachmentSection.RowStyles[0].Height = Math.Max(Unit(28), overall.Font.Height + Unit(8));
                fileRows.Padding = new(0, 0, SystemInformation.VerticalScrollBarWidth + Unit(4), 0);
                // Never below 400 px, so a narrow window does not produce zero or negative wrap
                // widths.
                int available = Math.Max(400, scroll.ClientSize.Width - root.Padding.Horizontal - 12);
                foreach (var row in helpRows)
                {
                    var button = (Button)row.GetControlFromPosition(1, 0)!;
                    var maxWidth = available / 2;
                    var preferred = 138;
                    var textWidth = TextRenderer.MeasureText(button.Text, button.Font).Width + 28;
                    // The button is wide enough for its text plus 28 px, at least 138 and at most
                    // half the width. For example, with 700 available and text 120 px wide:
                    // max(138, 148) = 148, which is below 350, so the width is 148.
                    var width = Math.Min(maxWidth, Math.Max(preferred, textWidth));
                    row.ColumnStyles[1].Width = width;
                    button.Size = new(width - 6, 44);
                    var rowIndex = root.GetRow(row);
                    // The row is as tall as the label wrapped into the space left beside the
                    // button, with a 56 px minimum.
                    root.RowStyles[rowIndex].Height = Math.Max(56, RequiredLabelHeight((Label)row.GetControlFromPosition(0, 0)!, available - width - 12));
                }
                root.RowStyles[0].Height = Math.Max(48, RequiredLabelHeight((Label)root.GetControlFromPosition(0, 0)!, available));
                root.RowStyles[2].Height = Math.Max(38, RequiredLabelHeight((Label)root.GetControlFromPosition(0, 2)!, available));
                statusBox.Visible = !string.IsNullOrEmpty(status.Text);
                statusTitle.Height = RequiredLabelHeight(statusTitle, available - 30);
                // Zero when there is no status. Otherwise the wrapped status height plus the title
                // height plus 24 px of padding and margin.
                root.RowStyles[8].Height = string.IsNullOrEmpty(status.Text) ? 0 : RequiredLabelHeight(status, available - 30) + statusTitle.Height + 24;
                root.RowStyles[6].SizeType = SizeType.Percent;
                // Rows 3 and 6 split the remaining height by percent. With no files the message
                // gets all of it; with files it is 35/65, or 20/80 while a status is shown.
                root.RowStyles[6].Height = files.Count == 0 ? 0 : string.IsNullOrEmpty(status.Text) ? 65 : 80;
                root.RowStyles[3].SizeType = SizeType.Percent;
                root.RowStyles[3].Height = files.Count == 0 ? 100 : string.IsNullOrEmpty(status.Text) ? 35 : 20;
                // Outside the transfer view, this keeps the height the help loop just set for this
                // row.
                root.RowStyles[4].Height = transferView ? 0 : root.RowStyles[4].Height;
                root.GetControlFromPosition(0, 4)!.Visible = !transferView;
                const int pickMinimum = 58;
                // The picker's two-line caption is wrapped to the width, plus 16 px, with a 58 px
                // minimum.
                var pickHeight = Math.Max(pickMinimum, TextRenderer.MeasureText(pick.Text, pick.Font, new(available - 16, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 16);
                pickArea.RowStyles[0].Height = pickHeight;
                root.RowStyles[5].Height = transferView ? 0 : pickHeight + RequiredLabelHeight(quotaLabel, available);
                pickArea.Visible = !transferView;
                root.RowStyles[7].Height = transferView ? 0 : root.RowStyles[7].Height;
                privacyRow.Visible = !transferView;
                // Only absolute rows are summed here. Whatever is left is what the percent rows
                // (message and attachments) would share.
                var fixedRowsHeight = root.RowStyles.Cast<RowStyle>().Where(r => r.SizeType == SizeType.Absolute).Sum(r => r.Height);
                var flexibleHeight = scroll.ClientSize.Height - (int)fixedRowsHeight - root.Padding.Vertical;
                // Hide repeated explanation labels before shrinking controls to unreadable sizes.
                var compact = flexibleHeight < Unit(180);
                foreach (var help in helpRows) ((Label)help.GetControlFromPosition(0, 0)!).Visible = true;
                root.GetControlFromPosition(0, 0)!.Visible = !compact;
                if (compact) root.RowStyles[0].Height = 0;
                // At low fixed heights show a compact help band; controls remain clickable.
                if (compact && !transferView)
                {
                    compactHelp.Visible = true; helpRows[0].Visible = false; root.RowStyles[1].Height = 0;
                    // The band is as tall as the tallest help button text wrapped into a third of
                    // the width (at least 80 px), plus 20.
                    root.RowStyles[9].Height = helpButtons.Max(b => TextRenderer.MeasureText(b.Text, b.Font, new(Math.Max(80, available / 3 - 16), int.MaxValue), TextFormatFlags.WordBreak).Height) + 20;
                    root.RowStyles[4].Height = root.RowStyles[7].Height = 0;
                    helpRows[1].Visible = helpRows[2].Visible = false;
                }
                // Root is laid out before the file rows are sized, which `Fit` then does using the
                // same available width.
                root.PerformLayout();
                // Relies on `fileRows.RowStyles` having one entry per file, in the same order;
                // `RenderFiles` rebuilds them that way.
                for (var i = 0; i < files.Count; i++)
                    fileRows.RowStyles[i].Height = files[i].Fit(available - 36, scale);
            }
            finally { sizing = false; }
        }
        // Any of these changes can alter wrapped heights, so each one reruns the full layout pass.
        scroll.Resize += (_, _) => LayoutCurrent();
        FontChanged += (_, _) => LayoutCurrent();
        DpiChanged += (_, _) => LayoutCurrent();
        status.TextChanged += (_, _) => LayoutCurrent();
        quotaLabel.TextChanged += (_, _) => LayoutCurrent();
        // Bytes become MB with one decimal, for example 52428800 → "50.0". The restore time line
        // is appended only when it parses as a date.
        void ShowQuota(FeedbackQuota quota)
        {
            quotaLabel.Text = L.F("24 hours: {0}/{1} files remaining · {2} MB remaining. Logs do not use this allowance.",
                quota.Remaining, quota.Limit, (quota.BytesRemaining / 1048576.0).ToString("0.0"));
            if (DateTimeOffset.TryParse(quota.NextRestoreAt, out var restore))
                quotaLabel.Text += Environment.NewLine + L.F("Next allowance returns: {0}", restore.ToLocalTime().ToString("g"));
        }
        // Runs once the form is shown, asking for "quota" with no receipt and no files. The
        // `IsDisposed` checks matter because the form can close during the await. Any failure just
        // becomes a retry hint.
        async void Loaded(object? _, EventArgs __)
        {
            if (quotaRequest == null) { quotaLabel.Text = ""; return; }
            try
            {
                var quota = await quotaRequest("quota", 0, [], CancellationToken.None);
                if (!IsDisposed) ShowQuota(quota);
            }
            catch
            {
                if (!IsDisposed) quotaLabel.Text = L.T("Could not check upload allowance. Please retry.");
            }
        }
        Shown += Loaded;
        // Calls the local function declared below to hide the empty attachment area and run the
        // first layout pass.
        UpdateFileLayout();
        // Includes every row, the diagnostic log too, sending its id, bare file name and size.
        FeedbackFileSelection[] Selections() => files.Select(f => new FeedbackFileSelection(f.Id, Path.GetFileName(f.Path), f.Bytes)).ToArray();
        // Called with "check" before a receipt exists and with "reserve" afterwards. A refusal
        // throws, and the send handler's general catch turns that into the visible failure
        // message.
        async Task CheckQuotaAsync(string action)
        {
            if (quotaRequest == null) return;
            var quota = await quotaRequest(action, receipt, Selections(), cancel.Token);
            ShowQuota(quota);
            if (!quota.Allowed)
                throw new InvalidOperationException(L.F("Not enough upload allowance. This selection can be uploaded after {0}. No files have been uploaded.",
                    Environment.NewLine + FormatQuotaTime(quota.ReadyAt) + Environment.NewLine).Replace(Environment.NewLine + ". ", "." + Environment.NewLine).Replace(Environment.NewLine + "。", "。" + Environment.NewLine));
        }
        void Overall()
        {
            // Totals cover every row, including the log, so the MB counts include it.
            var total = files.Sum(f => f.Bytes); var sent = files.Sum(f => f.Confirmed);
            overall.Text = L.F("Attachments: {0}/{1} complete · {2} / {3} MB", files.Count(f => f.Done), files.Count, (sent / 1048576.0).ToString("0.0"), (total / 1048576.0).ToString("0.0"));
        }
        void RenderFiles()
        {
            // Rebuilds all rows from `files` with a placeholder height of 90; the next
            // `LayoutCurrent` replaces it through `Fit`. Clearing the controls does not dispose
            // the row views, so they are reused.
            fileRows.SuspendLayout(); fileRows.Controls.Clear(); fileRows.RowStyles.Clear(); fileRows.RowCount = files.Count;
            for (var i = 0; i < files.Count; i++) { fileRows.RowStyles.Add(new(SizeType.Absolute, 90)); fileRows.Controls.Add(files[i].View, 0, i); }
            fileRows.ResumeLayout();
        }
        void AddFileRow(AttachmentRow row)
        {
            files.Add(row);
            // Diagnostic logs cannot be removed; only user evidence can.
            row.Remove.Visible = IsVisualAttachment(row.Path);
            row.Remove.Enabled = !busy && receipt == 0;
            row.Remove.Click += (_, _) =>
            {
                // Re-checks state at click time, because a row created earlier could still receive
                // clicks after a submit started.
                if (busy || receipt > 0 || done) return;
                // The row is taken out of the list and the table before its view is disposed, so
                // the rebuilt table never holds a disposed control.
                files.Remove(row); RenderFiles(); row.View.Dispose();
                UpdateFileLayout();
            };
        }
        void UpdateFileLayout()
        {
            overall.Visible = fileRows.Visible = files.Count > 0;
            Overall(); LayoutCurrent();
        }
        void AddPath(string path)
        {
            // Used only for the diagnostic log. The layout refresh is left to the send handler's
            // `UpdateFileLayout` call after the receipt step.
            AddFileRow(new AttachmentRow(path));
            RenderFiles();
        }
        // Builds the log on first use and caches the path. The send handler checks that
        // `diagnosticFile` is not null before calling this, and runs it via `Task.Run`.
        string LogPath() => logPath ??= diagnosticFile!();
        pick.Click += (_, _) =>
        {
            var paths = pickAttachments != null ? pickAttachments()
                : null;
            if (pickAttachments == null)
            {
                using var dialog = new OpenFileDialog { Multiselect = true, Filter = L.T("Videos and images|*.mp4;*.webm;*.png;*.jpg;*.jpeg") };
                paths = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileNames : null;
            }
            // Picking is refused while busy and once a receipt exists, because the submitted
            // feedback can no longer change its attachments.
            if (paths == null || paths.Length == 0 || busy || receipt > 0 || done) return;
            // Duplicate full paths are ignored while still enforcing the four-item cap.
            if (paths.Length is < 1 or > 4) { status.Text = L.T("Select 1–4 videos or screenshots."); return; }
            try
            {
                // Every chosen file must be a visual type and pass the size rule; one bad file
                // rejects the whole selection. Reading the length can throw, which the catch below
                // handles.
                if (paths.Any(p => !IsVisualAttachment(p) || !FeedbackAttachmentLimits.IsValidSize(p, new FileInfo(p).Length)))
                { status.Text = L.T("Select a non-empty video (up to 500 MB) or screenshot (up to 100 MB)."); return; }
                var existing = files.Select(f => Path.GetFullPath(f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Removes duplicates within the selection and against existing rows, comparing
                // full paths case-insensitively.
                var unique = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Where(p => !existing.Contains(p)).ToArray();
                // Counts existing visual files plus the new unique ones. For example, 3 attached
                // plus 2 new makes 5, so the selection is rejected.
                if (files.Count(f => IsVisualAttachment(f.Path)) + unique.Length > 4)
                { status.Text = L.T("Select 1–4 videos or screenshots."); return; }
                var rows = new List<AttachmentRow>();
                // All rows are built before any is added. If reading one file fails, `files` is
                // unchanged; the rows already built are disposed and the error rethrown to the
                // catch below.
                try { foreach (var path in unique) rows.Add(new AttachmentRow(path)); }
                catch { foreach (var row in rows) row.View.Dispose(); throw; }
                foreach (var row in rows) AddFileRow(row);
                RenderFiles(); UpdateFileLayout(); status.Text = "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { status.Text = L.T("Cannot read the attachments. Please select them again."); }
        };
        // Sent to `submit`; a retry reuses it until a receipt arrives, unless the message text has
        // changed.
        var requestId = Guid.NewGuid().ToString("N");
        string lastPayload = "";
        send.Click += async (_, _) =>
        {
            if (busy || done) return;
            var text = message.Text.Trim();
            if (text.Length < 5)
            { status.Text = L.T("Describe the issue in at least 5 characters."); return; }
            if (upload == null || !files.Any(f => IsVisualAttachment(f.Path)))
            { status.Text = L.T("Add at least one video or screenshot. Text or diagnostic logs alone cannot be submitted."); return; }
            const string action = "launcher";
            // The payload is only compared with the previous attempt, to decide whether a new
            // request id is needed.
            var payload = System.Text.Json.JsonSerializer.Serialize(new { action, message = text });
            // Submit retries resume; edited feedback deliberately starts a new request.
            if (receipt == 0 && lastPayload != payload)
            { requestId = Guid.NewGuid().ToString("N"); lastPayload = payload; }
            // A stop or a form close cancels this source, so a retry needs a fresh one.
            if (cancel.IsCancellationRequested)
            {
                cancel.Dispose();
                cancel = new CancellationTokenSource();
            }
            BarColor("info"); close.Text = L.T("Stop upload");
            // Editing, picking and removing are locked for the whole run; `finally` restores them
            // according to `receipt` and `done`.
            busy = true; send.Enabled = inbox.Enabled = message.Enabled = pick.Enabled = false;
            foreach (var row in files) row.Remove.Enabled = false;
            // Tracks the file currently uploading, so the catch blocks can mark that row paused or
            // failed.
            AttachmentRow? active = null;
            try
            {
                // Only the first attempt checks; after a receipt exists, retries go straight to
                // reserving.
                if (receipt == 0)
                    await CheckQuotaAsync("check");
                if (diagnosticFile == null) throw new IOException(L.T("Diagnostic logs could not be prepared. Please retry."));
                // The log is added once. A retry finds it already in `files` and skips generating
                // it again.
                if (!files.Any(f => f.Path == logPath))
                {
                    var diagnostics = await Task.Run(LogPath);
                    // If the form closed or the user stopped during generation, the file is
                    // deleted and the cache cleared; returning still runs `finally`.
                    if (IsDisposed || cancel.IsCancellationRequested) { try { File.Delete(diagnostics); } catch { } logPath = null; return; }
                    AddPath(diagnostics);
                }
                if (receipt == 0)
                {
                    (long id, string? error) = await submit(requestId, action, "bug", text);
                    // A failure here leaves `receipt` at 0, so the next retry sends the same
                    // request id if the text is unchanged.
                    if (error != null || id <= 0) throw new IOException(error ?? L.T("Submission failed"));
                    receipt = id;
                }
                // Reserves quota on every attempt, including retries, with the receipt and the
                // current list of files.
                await CheckQuotaAsync("reserve");
                transferView = true;
                UpdateFileLayout();
                if (upload != null)
                    foreach (var file in files.Where(f => !f.Done))
                    {
                        active = file;
                        file.SetState(L.T("Connecting…")); status.Text = L.F("Feedback #{0} saved. Uploading {1}", receipt, Path.GetFileName(file.Path));
                        var row = file; var id = receipt;
                        // The callback may arrive on another thread. It is marshalled with
                        // `BeginInvoke` when a handle exists, and dropped once the form or the
                        // row's view is disposed.
                        void Progress(FeedbackUploadProgress p)
                        {
                            if (InvokeRequired)
                            { if (IsHandleCreated) BeginInvoke(() => { if (IsDisposed || row.View.IsDisposed) return; row.Update(p); Overall(); }); }
                            else { if (IsDisposed || row.View.IsDisposed) return; row.Update(p); Overall(); }
                        }
                        await upload(id, row.Id, row.Path, Progress, cancel.Token);
                        // Once `upload` returns, the row is forced to complete with confirmed
                        // equal to total, whatever the last progress report said.
                        row.Update(new(row.Bytes, row.Bytes, true, 0)); Overall(); active = null;
                    }
                done = true; BarColor("success");
                status.Text = L.F("Feedback #{0} and attachments submitted. Check My feedback for review results.", receipt);
                send.Visible = false;
            }
            catch (OperationCanceledException)
            {
                active?.SetState(L.T("Paused — retry to resume")); BarColor("info"); status.Text = L.T("Upload stopped. Keep this window open and retry to resume incomplete files."); send.Text = L.T("Retry submission");
            }
            catch (Exception ex)
            {
                BarColor("error"); active?.SetState(L.T("Failed — retry to resume"));
                // The message depends on whether feedback was already saved; the exception text
                // goes on its own line.
                status.Text = (receipt > 0 ? L.F("Feedback #{0} saved, but some attachments are incomplete. Retry to continue.\n", receipt) : L.T("Submission failed. Your draft has been kept.\n")) + ex.Message;
                send.Text = L.T("Retry submission");
            }
            finally
            {
                // After a receipt the message and picker stay disabled. After success the send
                // button stays disabled (it is also hidden).
                busy = false; close.Text = L.T("Close"); inbox.Enabled = close.Enabled = true; send.Enabled = !done; pick.Enabled = message.Enabled = receipt == 0;
                foreach (var row in files) row.Remove.Enabled = receipt == 0 && !done;
            }
        };
        close.Click += (_, _) =>
        {
            // While busy, Close acts as Stop and only cancels; the handler's catch resets the
            // button text.
            if (busy) cancel.Cancel();
            else Close();
        };
        inbox.Click += (_, _) => showInbox?.Invoke();
        FormClosing += (_, e) =>
        {
            // Closing mid-upload is turned into a stop request, so the dialog stays open and can
            // resume.
            if (busy)
            {
                e.Cancel = true; cancel.Cancel();
                BarColor("info"); status.Text = L.T("Stopping upload. Keep this window open to resume.");
                return;
            }
            // Asks only when feedback was saved but some file is unfinished. `confirmDiscard`
            // replaces the message box when given, and the box's default button is No.
            if (receipt > 0 && !done && files.Any(f => !f.Done) && !(confirmDiscard?.Invoke() ?? MessageBox.Show(
                this, L.T("Some attachments are incomplete. Closing this window prevents resuming them here. Keep it open and use Retry submission to continue. Close anyway?"),
                L.T("Incomplete upload"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes))
                e.Cancel = true;
        };
        FormClosed += (_, _) =>
        {
            // Cancels any outstanding quota or upload calls, then deletes the cached log; errors
            // from the delete are ignored.
            cancel.Cancel(); cancel.Dispose();
            if (logPath != null)
                try { File.Delete(logPath); } catch { }
        };
    }
    /// <summary>
    /// Draws the bar itself: a dark background with a fill that is `Width * Value / 100` wide (for
    /// example, 25 on a 400 px bar fills 100 px). It turns green at 100.
    /// </summary>
    private sealed class AttachmentProgressBar : ProgressBar
    {
        internal AttachmentProgressBar() => SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(48, 55, 72));
            using var fill = new SolidBrush(Value == 100 ? Color.FromArgb(73, 181, 144) : Color.FromArgb(94, 177, 229));
            e.Graphics.FillRectangle(fill, 0, 0, Width * Value / 100, Height);
        }
    }
    /// <summary>
    /// One attachment: its upload id, size, confirmed bytes, completion state and the three-row
    /// view (name with remove button, details text, bar).
    /// </summary>
    private sealed class AttachmentRow
    {
        internal string Path { get; }
        internal string Id { get; }
        internal long Bytes { get; private set; }
        internal long Confirmed { get; private set; }
        internal bool Done { get; private set; }
        internal TableLayoutPanel View { get; }
        internal Button Remove { get; }
        private readonly Label details;
        private readonly Label filename;
        private readonly ProgressBar bar;
        private string state;
        /// <summary>
        /// Reads the file length immediately, which throws if the file is unreadable. Each row gets
        /// a fresh id, so re-adding a file starts a new upload id.
        /// </summary>
        internal AttachmentRow(string path)
        {
            Id = Guid.NewGuid().ToString("N"); state = L.T("Waiting");

            Path = path; Bytes = new FileInfo(path).Length;
            View = new()
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new(0, 2, 0, 6)
            };
            View.ColumnStyles.Add(new(SizeType.Percent, 100));
            View.RowStyles.Add(new(SizeType.Absolute, 34));
            View.RowStyles.Add(new(SizeType.Absolute, 24));
            View.RowStyles.Add(new(SizeType.Percent, 100));
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
            header.RowStyles.Add(new(SizeType.Percent, 100));
            header.ColumnStyles.Add(new(SizeType.Percent, 100));
            header.ColumnStyles.Add(new(SizeType.Absolute, 34));
            filename = new Label { Text = System.IO.Path.GetFileName(path), Dock = DockStyle.Fill, AutoEllipsis = false, TextAlign = ContentAlignment.MiddleLeft, Margin = new(3, 0, 3, 0) };
            header.Controls.Add(filename, 0, 0);
            Remove = new() { Text = "×", AccessibleName = L.T("Remove attachment") + ": " + System.IO.Path.GetFileName(path), Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, Margin = new(1), Padding = Padding.Empty, Font = new("Segoe UI", 10), TextAlign = ContentAlignment.MiddleCenter, UseCompatibleTextRendering = false };
            header.Controls.Add(Remove, 1, 0);
            View.Controls.Add(header, 0, 0);
            details = new()
            {
                Dock = DockStyle.Fill, ForeColor = Color.LightSteelBlue, AutoEllipsis = true
            };
            bar = new AttachmentProgressBar
            { Dock = DockStyle.Fill, Style = ProgressBarStyle.Continuous, AccessibleName = System.IO.Path.GetFileName(path) };
            View.Controls.Add(details, 0, 1); View.Controls.Add(bar, 0, 2); Render();
        }
        /// <summary>
        /// Ignored once done. A negative confirmed value keeps the previous count, and values are
        /// clamped to the total: 1200 of 1000 becomes 1000. The row is done only when the report
        /// says complete and confirmed equals total.
        /// </summary>
        internal void Update(FeedbackUploadProgress progress)
        {
            if (Done) return;
            Bytes = progress.TotalBytes;
            if (progress.ConfirmedBytes >= 0) Confirmed = Math.Clamp(progress.ConfirmedBytes, 0, Bytes);
            Done = progress.Complete && Confirmed == Bytes;
            // A positive retry attempt is shown as reconnecting, out of three.
            state = Done ? L.T("Uploaded") : progress.RetryAttempt > 0 ? L.F("Reconnecting ({0}/3)…", progress.RetryAttempt) : L.T("Uploading…");
            Render();
        }
        /// <summary>
        /// Once a row is done, pause or failure labels cannot overwrite "Uploaded".
        /// </summary>
        internal void SetState(string value)
        {
            if (!Done) { state = value; Render(); }
        }
        /// <summary>
        /// The filename wraps in the header width minus the remove column. At scale 1, a one-line
        /// name (26 + 8) gives 34, details give 24, and 32 more for the bar and margins makes 90,
        /// the placeholder height.
        /// </summary>
        internal int Fit(int width, float scale)
        {
            int Unit(int n) => (int)Math.Ceiling(n * scale);
            var nameHeight = TextRenderer.MeasureText(filename.Text, filename.Font, new(Math.Max(Unit(100), width - Unit(52)), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + Unit(8);
            View.RowStyles[0].Height = Math.Max(Unit(34), nameHeight);
            View.RowStyles[1].Height = Math.Max(Unit(24), details.Font.Height + Unit(6));
            ((TableLayoutPanel)filename.Parent!).ColumnStyles[1].Width = Unit(34);
            return (int)(View.RowStyles[0].Height + View.RowStyles[1].Height) + Unit(32);
        }
        private void Render()
        {
            // Capped at 99% until done, so the bar turns green only on confirmed completion. For
            // example, 999 of 1000 bytes shows 99. Zero bytes shows 0 and avoids dividing by zero.
            var pct = Done ? 100 : Bytes > 0 ? (int)Math.Min(99, Confirmed * 100 / Bytes) : 0;
            bar.Value = pct; bar.Invalidate();
            details.Text = L.F("{0} · {1}% · {2} / {3} MB", state, pct, (Confirmed / 1048576.0).ToString("0.0"), (Bytes / 1048576.0).ToString("0.0"));
            bar.AccessibleDescription = details.Text;
        }
    }

    /// <summary>
    /// Wraps at least 120 px wide and adds 16 px of padding, so very narrow widths still give a
    /// usable height.
    /// </summary>
    internal static int RequiredLabelHeight(Label label, int width) => TextRenderer.MeasureText(label.Text, label.Font, new(Math.Max(120, width), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 16;

    /// <summary>
    /// An unparseable time shows the localized "None"; otherwise it shows the local short date and
    /// time.
    /// </summary>
    internal static string FormatQuotaTime(string value)
    {
        if (!DateTimeOffset.TryParse(value, out var time)) return L.T("None");
        return time.ToLocalTime().ToString("g");
    }
}

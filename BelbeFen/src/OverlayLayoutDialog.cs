/*
 * A modal WinForms dialog that edits either an overlay group (name, color and layout) or one
 * gift's overlay appearance (visibility, label, display group and an optional layout override).
 * The constructor builds a two-column form on the left using the local helpers Row, Choice and
 * Number, and puts a WebView2 preview on the right. Each input change runs Compute, which rebuilds
 * Value from the controls, enables or disables Apply, and hands the new value to the preview
 * callback. Compute first runs when the form is shown, before the WebView2 loads. Callers read
 * Value after the dialog closes.
 */
using System.Diagnostics;

namespace BelbeFen;

/// <summary>
/// Layout is null when the gift uses its group's layout. Group is a group Id, and Color is the
/// result of GiftOverlayPresentation.Color.
/// </summary>
internal sealed record OverlayEditorValue(
    GiftOverlayLayout? Layout,
    bool Visible,
    string Label,
    string Group,
    string Title,
    string Color);

internal sealed class OverlayLayoutDialog : Form
{
    private readonly TableLayoutPanel controls;
    private readonly NumericUpDown giftX;
    private readonly NumericUpDown giftY;
    private readonly NumericUpDown effectX;
    private readonly NumericUpDown effectY;
    private readonly NumericUpDown textX;
    private readonly NumericUpDown textY;
    private readonly Panel previewPanel;
    private readonly Label hint;
    private readonly ComboBox mode;
    private readonly ComboBox position;
    private readonly NumericUpDown giftSize;
    private readonly NumericUpDown effectSize;
    private readonly NumericUpDown spacing;
    private readonly ComboBox alignment;
    private readonly NumericUpDown width;
    private readonly Button resetOffsets;
    private readonly CheckBox inherited;
    private readonly TextBox color;
    private readonly Button apply;
    private readonly TextBox title;
    private readonly CheckBox visible;
    private readonly TextBox text;
    private readonly ComboBox? group;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 web;
    /// <summary>
    /// Starts as the initial value and is replaced on every Compute, so it follows the controls
    /// even after Cancel. Callers must check DialogResult before using it.
    /// </summary>
    public OverlayEditorValue Value { get; private set; }

    public OverlayLayoutDialog(
        OverlayEditorValue initial,
        bool groupMode,
        IReadOnlyList<GiftOverlayGroup> groups,
        string previewUrl,
        Action<OverlayEditorValue> preview)
    {
        Value = initial;
        Text = groupMode ? L.T("Overlay group layout") : L.T("Gift overlay appearance");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 740);
        MinimumSize = new Size(860, 660);
        BackColor = Color.FromArgb(24, 27, 37);
        ForeColor = Color.White;
        Font = new Font(UiTypography.FamilyName, 9F);

        var left = new Panel { Dock = DockStyle.Left, Width = 345, AutoScroll = true };
        controls = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Padding = new Padding(12),
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        left.Controls.Add(controls);
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142));
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Starts checked only for a gift with no layout of its own. In group mode it is never
        // placed on the form and stays unchecked, so Compute always builds a layout.
        inherited = new CheckBox { Text = L.T("Use group layout"), Checked = !groupMode && initial.Layout is null, AutoSize = true };
        visible = new CheckBox { Text = L.T("Show in overlay"), Checked = initial.Visible, AutoSize = true };
        text = new TextBox { Multiline = true, Height = 64, MaxLength = 160, Text = initial.Label };
        title = new TextBox { Text = initial.Title, MaxLength = OverlayGroupLimits.MaxNameLength };
        color = new TextBox { Text = initial.Color, MaxLength = 7 };
        // Stays null in group mode or when no groups exist, and Compute then keeps initial.Group.
        group = null;
        if (groupMode)
        {
            Row("Group name", title);
            Row("Color (#RRGGBB)", color);
        }
        else
        {
            Row("Visibility", visible);
            Row("Text (blank = default)", text);
            if (groups.Count > 0)
            {
                group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Label", ValueMember = "Id" };
                foreach (var entry in groups) group.Items.Add(entry);
                // If initial.Group matches no Id, FirstOrDefault yields null and nothing is
                // selected. Compute then falls back to initial.Group.
                group.SelectedItem = groups.FirstOrDefault(g => g.Id == initial.Group);
                Row("Display group", group);
            }
            Row("Layout", inherited);
        }
        // A gift that inherits still has its controls seeded from this default, passed through
        // Normalize like every layout Compute builds.
        var effective = (initial.Layout ?? new GiftOverlayLayout("horizontal", "right", 0, 42, 8, "center", 0, 0, 0, 0, 0, 0, 0, false, false, 0, 0)).Normalize();
        mode = Choice(L.T("Icon arrangement"), effective.Mode, "horizontal", "stacked", "compact");
        position = Choice(L.T("Text position"), effective.TextPosition, "right", "left", "above", "below");
        // Number clamps the seed value, so a stored size of 100 shows as 80. That clamped value is
        // what Compute writes back.
        giftSize = Number(L.T("Gift icon (0 = source)"), effective.GiftIconSize, 0, 80);
        effectSize = Number(L.T("Effect icon size"), effective.EffectIconSize, 18, 240);
        spacing = Number(L.T("Inner spacing"), effective.Spacing, 0, 32);
        alignment = Choice(L.T("Alignment"), effective.Alignment, "center", "left", "right");
        width = Number(L.T("Card width (0 = auto)"), effective.CardWidth, 0, 600);
        giftX = Number(L.T("Gift image: left / right"), effective.GiftX, -120, 120);
        giftY = Number(L.T("Gift image: up / down"), effective.GiftY, -120, 120);
        effectX = Number(L.T("Unit image: left / right"), effective.EffectX, -120, 120);
        effectY = Number(L.T("Unit image: up / down"), effective.EffectY, -120, 120);
        textX = Number(L.T("Text: left / right"), effective.TextX, -120, 120);
        textY = Number(L.T("Text: up / down"), effective.TextY, -120, 120);
        resetOffsets = new Button { Text = L.T("Reset positions"), AutoSize = true };
        Row("Positions (pixels)", resetOffsets);
        // Zeroing each offset fires ValueChanged only for inputs whose value actually changes.
        // Each of those fires runs Compute and the preview once.
        resetOffsets.Click += delegate
        {
            foreach (var input in new[] { giftX, giftY, effectX, effectY, textX, textY }) input.Value = 0;
        };
        hint = new Label
        {
            Dock = DockStyle.Top,
            Height = 85,
            Padding = new Padding(12),
            Text = L.T("Preview only until you click Apply.\nHiding an item never disables its game effect. Compact hides the effect icon.\nPosition: negative = left/up, positive = right/down.")
        };
        web = new Microsoft.Web.WebView2.WinForms.WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(30, 34, 45)
        };
        previewPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8)
        };
        previewPanel.Controls.Add(web);
        // Added after web, so hint docks to the top first and web fills the remaining space.
        previewPanel.Controls.Add(hint);
        previewPanel.SizeChanged += delegate { FitHint(); };
        Shown += delegate { FitHint(); };
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        apply = new Button { Text = L.T("Apply"), Width = 100, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(36, 114, 155), ForeColor = Color.White, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = L.T("Cancel"), Width = 100, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(48, 54, 73), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
        footer.Controls.Add(apply);
        footer.Controls.Add(cancel);
        // The control added last docks first. The footer therefore spans the full bottom, left
        // takes the left edge above it, and previewPanel fills the rest.
        Controls.Add(previewPanel);
        Controls.Add(left);
        Controls.Add(footer);
        AcceptButton = apply;
        CancelButton = cancel;

        void Compute(object? _, EventArgs __)
        {
            // In gift mode, checking "Use group layout" greys out every layout input and the reset
            // button.
            bool disabled = inherited.Checked;
            foreach (var item in new Control[] { mode, position, giftSize, effectSize, spacing, alignment, width, giftX, giftY, effectX, effectY, textX, textY, resetOffsets })
                item.Enabled = groupMode || !disabled;
            // Passing an empty fallback makes an empty result mean the typed color was rejected.
            // Only group mode requires a valid color and a non-blank name before Apply is enabled.
            bool hexValid = !groupMode || GiftOverlayPresentation.Color(color.Text, "") != "";
            apply.Enabled = hexValid && (!groupMode || !string.IsNullOrWhiteSpace(title.Text));
            // The last four layout arguments are always false, false, 0, 0, whatever was in
            // initial.Layout. The Color field falls back to initial.Color when the text is not
            // accepted.
            Value = new OverlayEditorValue(
                !groupMode && inherited.Checked ? null : new GiftOverlayLayout(
                    (mode.SelectedItem as string) ?? "horizontal",
                    (position.SelectedItem as string) ?? "right",
                    (int)giftSize.Value,
                    (int)effectSize.Value,
                    (int)spacing.Value,
                    (alignment.SelectedItem as string) ?? "center",
                    (int)width.Value, (int)giftX.Value, (int)giftY.Value, (int)effectX.Value, (int)effectY.Value, (int)textX.Value, (int)textY.Value, false, false, 0, 0).Normalize(),
                visible.Checked,
                text.Text,
                (group?.SelectedItem as GiftOverlayGroup)?.Id ?? initial.Group,
                title.Text.Trim(),
                GiftOverlayPresentation.Color(color.Text, initial.Color));
            preview(Value);
        }
        void FitHint()
        {
            // Example: a 600-pixel panel minus 16 of panel padding and 24 of hint padding gives a
            // 560-pixel wrap width. The wrap width never drops below 120.
            int textWidth = Math.Max(120,
                previewPanel.ClientSize.Width - previewPanel.Padding.Horizontal - hint.Padding.Horizontal);
            int height = TextRenderer.MeasureText(
                hint.Text,
                hint.Font,
                new Size(textWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            // Height is the measured text plus padding plus 4, never below 85.
            hint.Height = Math.Max(85, height + hint.Padding.Vertical + 4);
        }
        // Handlers are attached only after every control has its initial value. Seeding therefore
        // never triggered Compute or the preview; the first call comes from Shown.
        foreach (var item in new Control[] { mode, position, giftSize, effectSize, spacing, alignment, width, giftX, giftY, effectX, effectY, textX, textY, inherited, visible, text, title, color })
        {
            // Checked in this order. TextBoxes match none of the types and use TextChanged.
            if (item is ComboBox box) box.SelectedIndexChanged += Compute;
            else if (item is NumericUpDown numeric) numeric.ValueChanged += Compute;
            else if (item is CheckBox check) check.CheckedChanged += Compute;
            else item.TextChanged += Compute;
        }
        // Wired separately because group exists only in gift mode with at least one group.
        if (group is not null) group.SelectedIndexChanged += Compute;
        void WrapCheckboxText(CheckBox check)
        {
            // Keeps 24 pixels of the checkbox's width out of the wrap width, with at least 40
            // left. The height is never below 24.
            int wrapWidth = Math.Max(40, check.ClientSize.Width - 24);
            int height = TextRenderer.MeasureText(
                check.Text,
                check.Font,
                new Size(wrapWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            check.Height = Math.Max(24, height + 6);
        }

        void Row(string label, Control input)
        {
            // The post-increment yields the old count as the row index: the first call fills row 0
            // and leaves RowCount at 1.
            int row = controls.RowCount++;
            controls.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            controls.Controls.Add(new Label { Text = L.T(label), AutoSize = true, Margin = new Padding(0, 8, 4, 8) }, 0, row);
            input.Dock = DockStyle.Top;
            input.BackColor = Color.FromArgb(38, 43, 59);
            input.ForeColor = Color.White;
            input.Margin = new Padding(0, 5, 0, 5);
            controls.Controls.Add(input, 1, row);
            if (input is CheckBox checkInput)
            {
                // AutoSize is turned off so the height set by WrapCheckboxText sticks. The text is
                // re-measured whenever the checkbox is resized.
                checkInput.AutoSize = false;
                checkInput.SizeChanged += delegate { WrapCheckboxText(checkInput); };
                WrapCheckboxText(checkInput);
            }
        }

        ComboBox Choice(string label, string value, params string[] choices)
        {
            var input = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
            // Items remain the untranslated keys such as "horizontal", and only the displayed text
            // goes through L.T. Compute reads SelectedItem, so layouts store the keys.
            input.Format += delegate(object? _, ListControlConvertEventArgs e) { e.Value = L.T(e.ListItem as string); };
            input.Items.AddRange(choices);
            input.SelectedItem = value;
            // A value that is not among the choices falls back to the first choice; for example,
            // an unknown mode becomes "horizontal".
            if (input.SelectedIndex < 0) input.SelectedIndex = 0;
            Row(label, input);
            return input;
        }

        NumericUpDown Number(string label, int value, int min, int max)
        {
            var input = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max) };
            Row(label, input);
            return input;
        }

        Shown += async delegate
        {
            // Runs before the WebView2 awaits so that Apply's enabled state and the first preview
            // reflect the controls right away.
            Compute(null, EventArgs.Empty);
            try
            {
                var environment = await WebView2Runtime.CreateEnvironmentAsync("overlay_editor_webview", null);
                // The dialog may have closed during the await, so each later step checks that web
                // still exists.
                if (web.IsDisposed) return;
                await web.EnsureCoreWebView2Async(environment);
                if (!web.IsDisposed) web.Source = new Uri(previewUrl);
            }
            catch (Exception ex)
            {
                // A preview failure is logged and only changes the hint text. Editing and Apply
                // keep working.
                Trace.TraceWarning("Overlay editor preview initialization failed: {0}", ex);
                if (!hint.IsDisposed)
                    hint.Text = L.T("Preview unavailable. Apply to view the result in Gift Tools.");
            }
        };
    }
}

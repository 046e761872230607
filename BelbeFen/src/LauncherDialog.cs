namespace BelbeFen;

/// <summary>
/// The launcher's own message box, in its dark style: a message with OK, or a question with a
/// confirm and a cancel button.
/// </summary>
internal static class LauncherDialog
{
    public static DialogResult Show(IWin32Window? owner, string message, string title,
        MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
    {
        // Only OK is drawn in the launcher style; other button sets keep the system box.
        if (buttons != MessageBoxButtons.OK)
            return MessageBox.Show(owner, message, title, buttons, icon);
        return Run(owner, message, title, L.T("OK"), null);
    }

    /// <summary>True when the user chose the confirm button; the labels are localized here.</summary>
    public static bool Confirm(IWin32Window? owner, string message, string title, string confirmText, string cancelText)
        => Run(owner, message, title, L.T(confirmText), L.T(cancelText)) == DialogResult.OK;

    private static DialogResult Run(IWin32Window? owner, string message, string title, string okText, string? cancelText)
    {
        using var dialog = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            BackColor = Theme.DialogSurface,
            ForeColor = Theme.TextPrimary,
            Font = Theme.BodyFont,
            ClientSize = new Size(420, 10),
            RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No,
            RightToLeftLayout = L.RightToLeft,
        };
        var text = new Label
        {
            Text = message ?? "",
            Location = new Point(20, 20),
        };
        dialog.Controls.Add(text);
        var height = TextRenderer.MeasureText(text.Text, dialog.Font, new Size(380, 0), TextFormatFlags.WordBreak).Height;
        // Sized to the measured text: under Mono an AutoSize label does not wrap at a MaximumSize.
        text.Size = new Size(380, height);
        var y = 20 + height + 20;
        Button AddButton(string caption, DialogResult result, int right)
        {
            var button = new Button
            {
                Text = caption,
                DialogResult = result,
                FlatStyle = FlatStyle.Flat,
                BackColor = result == DialogResult.OK ? Theme.Accent : Theme.Surface2,
                ForeColor = Color.White,
                Size = new Size(Math.Max(96, TextRenderer.MeasureText(caption, dialog.Font).Width + 28), 34),
            };
            button.Location = new Point(right - button.Width, y);
            dialog.Controls.Add(button);
            return button;
        }
        var ok = AddButton(okText, DialogResult.OK, 400);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancelText is null ? ok : AddButton(cancelText, DialogResult.Cancel, ok.Left - 10);
        dialog.ClientSize = new Size(420, y + 34 + 18);
        return owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
    }
}

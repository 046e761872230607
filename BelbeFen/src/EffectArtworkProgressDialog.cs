namespace BelbeFen;

/// <summary>
/// A small modal window that runs a preset save (artwork uploads included) and shows the step it
/// reports; it closes when the work ends, and a failure is thrown on to the caller.
/// </summary>
internal static class EffectArtworkProgressDialog
{
    internal static string Run(Form owner, string title, Func<Action<string>, Task<string>> work)
    {
        using var dialog = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ControlBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(360, 96),
            BackColor = Color.FromArgb(25, 28, 39),
            ForeColor = Color.White,
            Font = Theme.BodyFont
        };
        var status = new Label { Text = title, Bounds = new Rectangle(16, 14, 328, 28), AutoEllipsis = true };
        var bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Bounds = new Rectangle(16, 52, 328, 20) };
        dialog.Controls.AddRange([status, bar]);
        Task<string>? running = null;
        dialog.Shown += async (_, _) =>
        {
            // The work starts on the dialog's UI thread, so its reports can set the label directly.
            running = work(text => { if (!status.IsDisposed) status.Text = text; });
            try { await running; }
            catch { }
            dialog.Close();
        };
        dialog.ShowDialog(owner);
        return running!.GetAwaiter().GetResult();
    }
}

using System.Drawing.Drawing2D;

namespace BelbeFen;

/// <summary>
/// The launcher-update card: a localized status line, a detail line and a progress bar, drawn in
/// an error style when Failed. Status and Detail are English texts; Language, when set, picks the
/// language they are shown in instead of the launcher's own.
/// </summary>
internal sealed class UpdateStatusCard : Control
{
    public string Status { get; set; } = "";
    public string Detail { get; set; } = "";
    public int Percent { get; set; }
    public bool Failed { get; set; }
    public string? Language { get; set; }

    public UpdateStatusCard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(24, 27, 38);
    }

    public void RefreshStatus() => Invalidate();

    private new int DeviceDpi => UiTypography.ScreenDpi;

    private string Text(string english) => Language is null ? L.T(english) : L.ForLanguage(Language, english);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = DeviceDpi / 96f;
        var margin = 40 * scale;
        var width = Math.Max(1, Width - 2 * margin);
        using (var title = new Font(UiTypography.FamilyName, 16f, FontStyle.Bold))
        using (var brush = new SolidBrush(Failed ? Color.FromArgb(255, 120, 120) : Color.White))
            g.DrawString(Text(Status), title, brush, new RectangleF(margin, Height * 0.3f, width, 40 * scale));
        using (var body = new Font(UiTypography.FamilyName, 10f))
        using (var brush = new SolidBrush(Color.FromArgb(170, 178, 200)))
            g.DrawString(Text(Detail), body, brush, new RectangleF(margin, Height * 0.3f + 44 * scale, width, 40 * scale));
        if (Failed)
            return;
        var bar = new RectangleF(margin, Height * 0.3f + 96 * scale, width, 8 * scale);
        using (var track = Rounded(bar, bar.Height / 2))
        using (var brush = new SolidBrush(Color.FromArgb(43, 51, 68)))
            g.FillPath(brush, track);
        var fill = bar with { Width = bar.Width * Math.Max(0, Math.Min(100, Percent)) / 100f };
        if (fill.Width >= 1)
        {
            using var path = Rounded(fill, fill.Height / 2);
            using var brush = new SolidBrush(Color.FromArgb(93, 156, 255));
            g.FillPath(brush, path);
        }
    }

    /// <summary>A rounded rectangle path; the form uses it for its Region.</summary>
    public static GraphicsPath Rounded(RectangleF r, float radius) => Theme.RoundedPath(r, radius);
}

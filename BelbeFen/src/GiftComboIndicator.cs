/*
 * Draws a combo status control: a ring at the right edge whose arc shrinks as time runs out, and a
 * text label to its left. Callers push new values through UpdateProgress, which stores the count
 * and remaining milliseconds, refreshes the accessible name and invalidates the control so OnPaint
 * redraws from those stored fields.
 */
namespace BelbeFen;

/// <summary>Shows the current gift combo count and the time left before the combo ends.</summary>
internal sealed class GiftComboIndicator : Control
{
    private int _count;
    private long _remaining;

    internal GiftComboIndicator()
    {
        // WinForms only accepts a transparent BackColor when SupportsTransparentBackColor is set,
        // so this must run before the assignment below.
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(100, 235, 205);
        AccessibleRole = AccessibleRole.StaticText;
        TabStop = false;
    }

    internal void UpdateProgress(int count, long remaining)
    {
        _count = count;
        _remaining = remaining;
        // Screen readers get the same status as the painted label; remaining is in milliseconds,
        // so 1500 is read as 1.5 seconds.
        AccessibleName = count > 0
            ? L.F("Combo {0}, {1:0.0} seconds remaining", count, remaining / 1000.0)
            : L.T("Combo ready");
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The 18×18 ring sits 23 px from the right edge; the text rectangle stops at Width - 28 so
        // the label never overlaps it, and Math.Max keeps that width at zero on narrow controls.
        var ring = new RectangleF(Width - 23, 3, 18, 18);
        using var track = new Pen(Color.FromArgb(65, 78, 94), 2.5f);
        using var progress = new Pen(ForeColor, 2.5f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        e.Graphics.DrawEllipse(track, ring);
        if (_remaining > 0)
            e.Graphics.DrawArc(progress, ring, -90, 360f * _remaining / TikTokGiftSimulator.IdleMilliseconds);
        TextRenderer.DrawText(
            e.Graphics, _count > 0 ? L.F("Combo ×{0}  {1:0.0}s", _count, _remaining / 1000.0) : L.T("Combo ready"),
            Font, new Rectangle(0, 0, Math.Max(0, Width - 28), Height), _count > 0 ? ForeColor : Color.FromArgb(145, 160, 180),
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }
}

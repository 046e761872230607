using System.Drawing.Drawing2D;

namespace BelbeFen;

/// <summary>
/// The library's primary action button: while ShimmerEnabled is on, a soft light band sweeps
/// across it every few seconds to draw the eye to the start/unlock action.
/// </summary>
internal sealed class UnlockShimmerButton : Button
{
    private const int FrameMilliseconds = 40;
    private const int SweepFrames = 30;
    private const int PauseFrames = 60;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = FrameMilliseconds };
    private int _frame;
    private bool _shimmerEnabled;

    public UnlockShimmerButton()
    {
        _timer.Tick += (_, _) =>
        {
            _frame = (_frame + 1) % (SweepFrames + PauseFrames);
            if (_frame <= SweepFrames) Invalidate();
        };
    }

    public bool ShimmerEnabled
    {
        get => _shimmerEnabled;
        set
        {
            if (_shimmerEnabled == value) return;
            _shimmerEnabled = value;
            _frame = 0;
            if (value) _timer.Start();
            else _timer.Stop();
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        base.OnPaint(pevent);
        if (!_shimmerEnabled || !Enabled || _frame >= SweepFrames || Width <= 0 || Height <= 0) return;
        // The band is as wide as the button is high and travels from fully left to fully right.
        var bandWidth = Math.Max(12, Height);
        var x = -bandWidth + (Width + bandWidth) * _frame / SweepFrames;
        var band = new Rectangle(x, 0, bandWidth, Height);
        using var brush = new LinearGradientBrush(band, Color.FromArgb(0, Color.White), Color.FromArgb(0, Color.White), LinearGradientMode.Horizontal);
        brush.InterpolationColors = new ColorBlend
        {
            Colors = new[] { Color.FromArgb(0, Color.White), Color.FromArgb(70, Color.White), Color.FromArgb(0, Color.White) },
            Positions = new[] { 0f, 0.5f, 1f }
        };
        pevent.Graphics.FillRectangle(brush, band);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}

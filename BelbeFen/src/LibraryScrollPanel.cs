namespace BelbeFen;

/// <summary>
/// The library's card grid. It reports scrolling (wheel or scroll bar) through ScrollActivity and
/// IsScrolling, so card previews pause while the grid moves, and it takes wheel steps forwarded
/// from card previews through QueueScroll.
/// </summary>
internal sealed class LibraryScrollPanel : FlowLayoutPanel
{
    private const int ScrollSettleMilliseconds = 250;
    private readonly System.Windows.Forms.Timer _settleTimer = new() { Interval = ScrollSettleMilliseconds };
    private int _queuedDelta;

    public event EventHandler? ScrollActivity;

    /// <summary>True from a scroll until the grid has been still for 250 ms.</summary>
    public bool IsScrolling { get; private set; }

    public LibraryScrollPanel()
    {
        _settleTimer.Tick += (_, _) =>
        {
            _settleTimer.Stop();
            IsScrolling = false;
        };
    }

    /// <summary>
    /// A wheel delta forwarded from a card preview; deltas that arrive together are applied in
    /// one step on the UI thread.
    /// </summary>
    public void QueueScroll(int delta)
    {
        if (IsDisposed) return;
        var first = _queuedDelta == 0;
        _queuedDelta += delta;
        if (!first) return;
        BeginInvoke(new Action(() =>
        {
            var pending = _queuedDelta;
            _queuedDelta = 0;
            if (pending == 0 || IsDisposed) return;
            var step = SystemInformation.MouseWheelScrollLines * 16;
            var target = -AutoScrollPosition.Y - pending * step / 120;
            AutoScrollPosition = new Point(0, Math.Max(0, target));
            MarkScrolling();
        }));
    }

    protected override void OnScroll(ScrollEventArgs se)
    {
        base.OnScroll(se);
        MarkScrolling();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        MarkScrolling();
    }

    private void MarkScrolling()
    {
        IsScrolling = true;
        _settleTimer.Stop();
        _settleTimer.Start();
        ScrollActivity?.Invoke(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _settleTimer.Dispose();
        base.Dispose(disposing);
    }
}

namespace BelbeFen;

/// <summary>
/// While the quick guide is shown, clicks, wheel turns and keys aimed at the gift tools dialog
/// reach only the guide card ("Finish or skip this guide to unlock the controls"); other windows
/// are left alone.
/// </summary>
internal sealed class GuideInputGuard : IMessageFilter, IDisposable
{
    private const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102;
    private const int WM_MOUSEFIRST = 0x0201, WM_MOUSELAST = 0x020E;
    private readonly Form _dialog;
    private readonly PresetQuickGuide _guide;
    private bool _disposed;

    internal GuideInputGuard(Form dialog, PresetQuickGuide guide)
    {
        _dialog = dialog;
        _guide = guide;
        Application.AddMessageFilter(this);
    }

    public bool PreFilterMessage(ref Message m)
    {
        bool input = m.Msg is WM_KEYDOWN or WM_KEYUP or WM_CHAR or >= WM_MOUSEFIRST and <= WM_MOUSELAST;
        if (!input || !_guide.Visible || _guide.IsDisposed || _dialog.IsDisposed) return false;
        var target = Control.FromChildHandle(m.HWnd);
        if (target is null || target.FindForm() != _dialog) return false;
        // Input for the guide card itself, or anything on it, goes through.
        for (var control = target; control is not null; control = control.Parent)
            if (control == _guide) return false;
        return true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Application.RemoveMessageFilter(this);
    }
}

namespace BelbeFen;

/// <summary>
/// Draws the eye to the controls the gift tools' quick guide points at: each added control's
/// background pulses to the guide's gold and back until Clear, which restores every colour.
/// </summary>
internal sealed class GuideAttentionState : IDisposable
{
    private static readonly Color Highlight = Color.FromArgb(255, 217, 124);
    private readonly Dictionary<Control, Color> _controls = [];
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 450 };
    private bool _lit;

    internal GuideAttentionState()
    {
        _timer.Tick += (_, _) =>
        {
            _lit = !_lit;
            foreach (var pair in _controls.Where(p => !p.Key.IsDisposed))
                pair.Key.BackColor = _lit ? Highlight : pair.Value;
        };
    }

    internal void Add(Control control)
    {
        if (control.IsDisposed || _controls.ContainsKey(control)) return;
        _controls[control] = control.BackColor;
        _timer.Start();
    }

    internal void Clear()
    {
        _timer.Stop();
        _lit = false;
        foreach (var pair in _controls.Where(p => !p.Key.IsDisposed))
            pair.Key.BackColor = pair.Value;
        _controls.Clear();
    }

    public void Dispose()
    {
        Clear();
        _timer.Dispose();
    }
}

/*
 * Shows a window that cycles through four numbered steps for adding a copied overlay link as a
 * source, highlighting one step label at a time above a matching text panel. A WinForms timer
 * advances the shared _step index while the form is visible, and Replay resets it. RenderStep is
 * the single place that turns _step into highlighting and panel text. ConfigureEmbedded removes
 * the footer buttons and Enter/Escape handling.
 */
using System.Drawing;

namespace BelbeFen;

internal sealed class OverlayCopyGuideDialog : Form
{
    private readonly Label[] _steps;
    private readonly Label _screen;
    /// <summary>
    /// Index of the highlighted step. The Tick handler's modulo keeps it in 0..3, and Replay resets
    /// it to 0.
    /// </summary>
    private int _step;
    /// <summary>
    /// 2600 ms per step, so a full cycle of four steps takes 10.4 seconds. This timer ticks on the
    /// UI thread, so its handler can update labels directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2600 };

    internal OverlayCopyGuideDialog()
    {
        Text = "TikTok LIVE Studio · " + L.T("Copy Link");
        ClientSize = new Size(720, 430); MinimumSize = new Size(640, 430);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(34, 24, 48); ForeColor = Color.White;
        Font = Theme.BodyFont;

        var header = new Label { Text = L.T("Add source") + " · TikTok LIVE Studio", Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(Font.FontFamily, 14, FontStyle.Bold) };
        var caption = new Label { Text = L.T("Animated illustration"), Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleCenter };
        var stepBar = new TableLayoutPanel { Dock = DockStyle.Top, Height = 65, ColumnCount = 4, Padding = new Padding(12) };
        string[] labels = new[] { L.T("Add source"), L.T("Choose Link"), L.T("Paste copied URL"), L.T("Add and position") };
        // Labels are numbered from 1 for display, while _step counts from 0.
        _steps = labels.Select((text,i)=>new Label{Text=$"{i+1}. {text}", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleCenter, Margin=new Padding(4)}).ToArray();
        // Four 25% columns match the four labels and ColumnCount = 4.
        foreach(var step in _steps) { stepBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25)); stepBar.Controls.Add(step); }
        _screen = new Label { Dock=DockStyle.Fill, Margin=new Padding(24), TextAlign=ContentAlignment.MiddleCenter, Font=new Font(Font.FontFamily, 18, FontStyle.Bold), BackColor=Color.FromArgb(25, 27, 38) };
        var footer = new FlowLayoutPanel { Name = "GuideFooter", Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding=new Padding(8) };
        var close = new Button { Text=L.T("Close"), Width=110, Height=32, DialogResult=DialogResult.OK }; var replay = new Button { Text=L.T("Replay Guide"), Width=110, Height=32 };
        // Stopping and then starting restarts the interval, so step 1 stays up a full 2600 ms
        // after Replay.
        replay.Click += (_,_) => { _step=0; RenderStep(); _timer.Stop(); _timer.Start(); };
        // Dock order: controls added later are docked first. So header, caption and stepBar stack
        // top-down in that order, the footer takes the bottom, and the Fill screen gets what
        // remains. Reordering these calls rearranges the layout.
        footer.Controls.AddRange(new Control[] {close, replay}); Controls.Add(_screen); Controls.Add(footer); Controls.Add(stepBar); Controls.Add(caption); Controls.Add(header); AcceptButton=close; CancelButton=close;
        // Wraps 3 back to 0. The 4 here must equal the number of step labels.
        _timer.Tick += (_,_) => { _step=(_step+1)%4; RenderStep(); };
        // Hiding the form pauses the cycle. Showing it again resumes from the current step without
        // resetting.
        VisibleChanged += (_,_) => { if (Visible) { RenderStep(); _timer.Start(); } else _timer.Stop(); };
        // Rendering here lets the first paint already show step 1 highlighted.
        RenderStep();
    }

    internal void ConfigureEmbedded()
    {
        // The footer is found by its Name among the form's direct children. Renaming "GuideFooter"
        // in the constructor makes this lookup return null and this line throw.
        Controls["GuideFooter"].Visible = false;
        // Clearing these stops Enter and Escape from triggering the hidden Close button.
        AcceptButton = null; CancelButton = null;
    }

    private void RenderStep()
    {
        // Unselected labels take the form's BackColor, so only the current step stands out.
        for(int i=0;i<_steps.Length;i++) _steps[i].BackColor = i == _step ? EmbeddedGameWorkspace.SelectedBlue : BackColor;
        // Step 3 falls through to the default arm.
        _screen.Text = _step switch {
            0 => "TikTok LIVE Studio\n\n＋ " + L.T("Add source"),
            1 => "↗ Link\n\n" + L.T("Choose Link"),
            2 => "URL\nhttps://dramevik.com/overlay?…\n\nCtrl + V · " + L.T("Paste copied URL"),
            _ => "✓\n\n" + L.T("Add and position")
        };
    }

    /// <summary>
    /// The timer is not held in a components container, so it is disposed here.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) _timer.Dispose(); base.Dispose(disposing); }
}

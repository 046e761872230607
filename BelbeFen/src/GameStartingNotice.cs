namespace BelbeFen;

/// <summary>
/// The notice shown while a game on a shared runtime starts. Its Stop button calls onStop and
/// closes it; after three minutes it closes by itself with TimedOut set.
/// </summary>
internal sealed class GameStartingNotice : Form
{
    private readonly System.Windows.Forms.Timer _timeout = new() { Interval = 180_000 };

    public bool TimedOut { get; private set; }

    public GameStartingNotice(Action onStop)
    {
        Text = L.T("Starting game");
        ClientSize = new Size(420, 140);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        BackColor = Color.FromArgb(25, 27, 36);
        ForeColor = Color.White;
        var message = new Label
        {
            Text = L.T("The game is starting. Its window opens in a moment."),
            Location = new Point(20, 24),
            Size = new Size(380, 48),
            Font = new Font(UiTypography.FamilyName, 10f)
        };
        var stop = new Button { Text = L.T("Stop"), Location = new Point(300, 88), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat };
        stop.Click += (_, _) =>
        {
            onStop();
            Close();
        };
        Controls.Add(message);
        Controls.Add(stop);
        _timeout.Tick += (_, _) =>
        {
            TimedOut = true;
            Close();
        };
        Shown += (_, _) => _timeout.Start();
        FormClosed += (_, _) => _timeout.Dispose();
    }
}

/*
 * Builds a side panel that fires test effects into a running game as one of five simulated
 * viewers. The host calls Configure to supply a readiness check and a send callback, then SetItems
 * to build one row per effect. Each row's button sends the item id with the selected viewer index
 * and shows the outcome in the bottom status label. A shared _busy flag, held while a send is
 * awaited, blocks viewer changes, row rebuilding and further sends.
 */
using System.Drawing.Imaging;

namespace BelbeFen;

internal sealed class EffectTestPanel : Panel
{
    private static readonly Color[] Colors =
    [
        Color.SteelBlue, Color.IndianRed, Color.SeaGreen,
        Color.MediumPurple, Color.DarkGoldenrod
    ];
    /// <summary>
    /// Built once, when the class is first used: one PNG data URI per viewer index 0..4, each in
    /// the matching Colors entry.
    /// </summary>
    private static readonly string[] Avatars = Enumerable.Range(0, 5).Select(MakeAvatar).ToArray();

    internal sealed record Item(string Id, string Event, string Effect, string Image);
    internal int SelectedViewer { get; private set; }

    /// <summary>
    /// Out-of-range indexes are clamped, not rejected, so ViewerId(7) gives the id ending in 5 and
    /// ViewerId(-2) the one ending in 1; ViewerName and Avatar clamp the same way, so all three
    /// agree for any index.
    /// </summary>
    internal static string ViewerId(int index) =>
        "quick-test-viewer-" + (Math.Clamp(index, 0, 4) + 1);
    internal static string ViewerName(int index) =>
        L.F("Test viewer {0}", Math.Clamp(index, 0, 4) + 1);
    internal static string Avatar(int index) => Avatars[Math.Clamp(index, 0, 4)];

    /// <summary>
    /// Fills a 64x64 square with the viewer's colour, centres the 1-based number in white bold
    /// text, encodes the bitmap as PNG and returns it as a data URI. An index outside 0..4 would
    /// throw on Colors.
    /// </summary>
    private static string MakeAvatar(int index)
    {
        using var bitmap = new Bitmap(64, 64);
        using (var graph = Graphics.FromImage(bitmap))
        {
            graph.Clear(Colors[index]);
            using var font = new Font("Arial", 28, FontStyle.Bold);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            graph.DrawString((index + 1).ToString(), font, Brushes.White, new RectangleF(0, 0, 64, 64), format);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
    }

    private readonly FlowLayoutPanel _rows = new()
    {
        Dock = DockStyle.Fill,
        AutoScroll = true,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        Padding = new Padding(6)
    };
    private readonly Label _status = new()
    {
        Dock = DockStyle.Bottom,
        Height = 64,
        ForeColor = Color.LightSteelBlue,
        Padding = new Padding(8),
        AutoEllipsis = true
    };
    private readonly Button[] _viewers = new Button[5];
    /// <summary>
    /// Until Configure runs, _send is null and row clicks return silently, before this default is
    /// ever consulted.
    /// </summary>
    private Func<bool> _ready = () => false;
    private Func<string, int, Task<int>>? _send;
    /// <summary>
    /// Set for the duration of one awaited send; viewer clicks, SetItems and row clicks all return
    /// early while it is true.
    /// </summary>
    private bool _busy;

    internal EffectTestPanel()
    {
        BackColor = Color.FromArgb(25, 28, 39);
        ForeColor = Color.White;
        Font = Theme.BodyFont;

        var top = new Panel { Dock = DockStyle.Top, Height = 142, Padding = new Padding(8) };
        var heading = new Label
        {
            Text = L.T("Try game effects"),
            AutoSize = false,
            Height = 30,
            Dock = DockStyle.Top,
            Font = new Font(UiTypography.FamilyName, 12, FontStyle.Bold)
        };
        var explanation = new Label
        {
            Text = L.T("Choose a test viewer, then try an effect in the game."),
            Dock = DockStyle.Top,
            Height = 42
        };
        var selector = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            ColumnCount = 5,
            RowCount = 1
        };
        for (var i = 0; i < 5; i++)
        {
            // A for-loop variable is shared by every closure, so this copy gives each click
            // handler its own column number.
            var index = i;
            selector.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            var button = new Button
            {
                Text = (i + 1).ToString(),
                AccessibleName = ViewerName(i),
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Colors[i],
                Margin = new Padding(3)
            };
            button.Click += (_, _) =>
            {
                if (_busy) return;
                SelectedViewer = index;
                RefreshViewers();
            };
            _viewers[i] = button;
            selector.Controls.Add(button, i, 0);
        }
        top.Controls.Add(selector);
        top.Controls.Add(explanation);
        top.Controls.Add(heading);

        // Docking is applied starting from the last-added control, so _status and top claim their
        // edges first and _rows fills what remains.
        Controls.Add(_rows);
        Controls.Add(top);
        Controls.Add(_status);
        _rows.SizeChanged += (_, _) => ResizeRows();
        RefreshViewers();
    }

    /// <summary>
    /// Restyles all five buttons so only SelectedViewer has the check mark and highlight colours.
    /// It then puts that viewer's name in the status line, replacing any earlier send result.
    /// </summary>
    private void RefreshViewers()
    {
        for (var index = 0; index < 5; index++)
        {
            var button = _viewers[index];
            var selected = index == SelectedViewer;
            button.Text = (selected ? "✓ " : "") + (index + 1);
            button.BackColor = selected ? Color.FromArgb(255, 211, 80) : Colors[index];
            button.ForeColor = selected ? Color.FromArgb(25, 28, 39) : Color.White;
            button.FlatAppearance.BorderColor = selected ? Color.White : Color.FromArgb(55, 61, 76);
            button.FlatAppearance.BorderSize = selected ? 3 : 1;
            button.FlatAppearance.MouseOverBackColor = selected
                ? Color.FromArgb(255, 223, 120)
                : ControlPaint.Light(Colors[index]);
            button.FlatAppearance.MouseDownBackColor = selected
                ? Color.FromArgb(240, 190, 55)
                : ControlPaint.Dark(Colors[index]);
        }
        _status.Text = ViewerName(SelectedViewer) + " · " + L.T("Test interactions are not real gifts.");
    }

    internal void Configure(Func<bool> ready, Func<string, int, Task<int>> send)
    {
        _ready = ready;
        _send = send;
    }

    /// <summary>
    /// Returns without change while a send runs, so the row whose handler is still awaiting is not
    /// disposed. Otherwise it disposes every existing row and builds one per item, in order; an
    /// empty sequence leaves the list empty.
    /// </summary>
    internal void SetItems(IEnumerable<Item> items)
    {
        if (_busy) return;
        _rows.SuspendLayout();
        foreach (Control child in _rows.Controls.Cast<Control>().ToArray()) child.Dispose();
        foreach (var item in items)
        {
            var row = new Panel
            {
                Height = 104,
                BackColor = Color.FromArgb(31, 35, 47),
                Margin = new Padding(0, 0, 0, 8)
            };
            var avatar = new Label
            {
                Text = "→",
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(8, 24, 52, 52)
            };
            row.Controls.Add(avatar);
            EffectGifPreview.Attach(row, avatar, item.Image);
            var caption = new Label
            {
                Text = item.Event + "\n→ " + item.Effect,
                AutoEllipsis = true,
                ForeColor = Color.White
            };
            var button = new Button
            {
                Text = L.T("Try effect"),
                FlatStyle = FlatStyle.Flat,
                BackColor = EmbeddedGameWorkspace.SelectedBlue,
                ForeColor = Color.White
            };
            row.Controls.AddRange([caption, button]);
            // Recomputed on each layout pass so the controls follow the width ResizeRows gives the
            // row: a 312-pixel row gives caption and button 236 pixels each, with floors of 20 and
            // 80.
            row.Layout += (_, _) =>
            {
                caption.SetBounds(68, 8, Math.Max(20, row.Width - 76), 48);
                button.SetBounds(68, 60, Math.Max(80, row.Width - 76), 34);
            };
            // The checks come first, then the whole list and the viewer buttons are disabled
            // before awaiting, so no second send or viewer change can start.
            button.Click += async (_, _) =>
            {
                if (_busy || _send is null) return;
                if (!_ready())
                {
                    _status.Text = L.T("Start the game before testing.");
                    return;
                }
                _busy = true;
                _rows.Enabled = false;
                foreach (var viewerButton in _viewers) viewerButton.Enabled = false;
                _status.Text = L.T("Sending test...");
                try
                {
                    // A count above zero counts as delivered; zero or less is reported as no game
                    // connection.
                    var delivered = await _send(item.Id, SelectedViewer);
                    // The panel may be closed during the await, so labels are touched only if it
                    // still exists.
                    if (!IsDisposed)
                        _status.Text = L.T(delivered > 0
                            ? "Test sent. Check the game window."
                            : "No game connection. Wait for the game to finish loading.");
                }
                catch (Exception exception)
                {
                    if (!IsDisposed) _status.Text = L.T("Test failed") + ": " + exception.Message;
                }
                finally
                {
                    // The flag is cleared even after disposal; controls are re-enabled only while
                    // the panel is alive.
                    _busy = false;
                    if (!IsDisposed)
                    {
                        _rows.Enabled = true;
                        foreach (var viewerButton in _viewers) viewerButton.Enabled = true;
                    }
                }
            };
            _rows.Controls.Add(row);
        }
        _rows.ResumeLayout();
        ResizeRows();
    }

    private void ResizeRows()
    {
        foreach (Control row in _rows.Controls)
        {
            // Rows are 28 pixels narrower than the scroll area's client width, never under 160; a
            // 340-pixel area gives 312-pixel rows.
            row.Width = Math.Max(160, _rows.ClientSize.Width - 28);
        }
    }
}

/*
 * Builds the fixed-layout account screen: a 760×592 content panel centred with a 24-pixel margin
 * inside a scrolling host, holding an overview card with labelled detail fields and an action
 * button, and a preferences card with two notification checkboxes. Every control is created in the
 * constructor through small factory helpers, and the detail labels, button and checkboxes are
 * exposed as readonly fields so other code can fill in values and handle clicks.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

internal sealed class AccountPage : Panel
{
    /// <summary>
    /// Inner panel that holds all page content, so the outer panel can scroll it as one unit.
    /// </summary>
    private readonly Panel _content;
    internal AccountPage()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(16, 17, 23);
        AutoScroll = true;
        _content = new Panel { Size = new Size(760, 592), BackColor = BackColor };
        Controls.Add(_content);
        // The content is placed by hand, so it must be shifted by the scroll offset on every
        // layout pass; AutoScrollPosition is zero or negative, so scrolling down 100 pixels puts
        // the content at y = -76.
        Layout += delegate
        {
            _content.Location = new Point(24 + AutoScrollPosition.X, 24 + AutoScrollPosition.Y);
        };
        // The scroll area is the content size plus the 24-pixel margin on both sides, so the
        // scrollbars appear just when the window is smaller than 808×640.
        AutoScrollMinSize = new Size(760 + 48, 592 + 48);
        _content.Controls.Add(Copy(L.T("Account"), 0, 2, 520, 38, 22, true));
        _content.Controls.Add(Copy(L.T("Manage your account and preferences."), 0, 44, 720, 28, 10, false));
        var overview = Section(84, 264);
        overview.Controls.Add(Copy(L.T("Account overview"), 22, 18, 410, 28, 12, true));
        Actions = Action(L.T("Account Actions"), false);
        // The button grows with its localized caption: a 150-pixel caption gives 182, and the
        // result is clamped to 170–290 so short or long translations stay usable.
        var buttonWidth = Math.Clamp(TextRenderer.MeasureText(Actions.Text, Actions.Font).Width + 32, 170, 290);
        // Right-aligns the button so its right edge sits at 738, leaving the same 22-pixel inset
        // as the card's left padding.
        Actions.SetBounds(738 - buttonWidth, 14, buttonWidth, 40);
        overview.Controls.Add(Actions);
        overview.Controls.Add(new Panel { BackColor = Color.FromArgb(57, 65, 82), Bounds = new Rectangle(22, 64, 716, 1) });
        Email = Detail(overview, L.T("Email"), 22, 80);
        User = Detail(overview, L.T("Account"), 22, 134);
        Session = Detail(overview, L.T("Launcher session"), 22, 188);
        Billing = Detail(overview, L.T("Billing"), 22, 188);
        Membership = Detail(overview, L.T("Membership"), 392, 80);
        Access = Detail(overview, L.T("Access"), 392, 134);
        Payment = Detail(overview, L.T("Last payment"), 392, 188);
        var preferences = Section(364, 174);
        preferences.Controls.Add(Copy(L.T("Email notifications"), 22, 18, 600, 28, 12, true));
        preferences.Controls.Add(Copy(L.T("Choose which DrameVik updates you receive."), 22, 53, 716, 28, 10, false));
        NewGames = Option(L.T("New game releases"), 89);
        ProductUpdates = Option(L.T("Product updates and events"), 128);
        preferences.Controls.AddRange(new Control[] { NewGames, ProductUpdates });
    }
    /// <summary>
    /// Creates a rounded card spanning the full content width at the given vertical offset and adds
    /// it to the content panel before returning it.
    /// </summary>
    private Panel Section(int y, int height)
    {
        var panel = new SurfacePanel { Bounds = new Rectangle(0, y, 760, height), BackColor = Color.FromArgb(25, 29, 38) };
        _content.Controls.Add(panel);
        return panel;
    }
    /// <summary>
    /// Each detail starts as "Label: —" until real values are written into the returned label's
    /// Text.
    /// </summary>
    private static Label Detail(Panel parent, string text, int x, int y)
    {
        var label = Copy(text + ": —", x, y, 344, 52, 10.5f);
        label.ForeColor = Color.FromArgb(225, 231, 240);
        parent.Controls.Add(label);
        return label;
    }
    /// <summary>
    /// Shared label factory: bold text is white, regular text is a muted blue-grey; mnemonics are
    /// off so an '&amp;' in account data is shown as typed.
    /// </summary>
    private static Label Copy(string text, int x, int y, int w, int h, float size, bool bold = false) =>
        new()
        {
            Text = text,
            Bounds = new(x, y, w, h),
            BackColor = Color.Transparent,
            ForeColor = bold ? Color.White : Color.FromArgb(185, 197, 216),
            Font = new(UiTypography.FamilyName, size, bold ? FontStyle.Bold : FontStyle.Regular),
            UseCompatibleTextRendering = false,
            UseMnemonic = false
        };
    /// <summary>
    /// Notification options start checked; any stored preference has to be applied after
    /// construction.
    /// </summary>
    private static CheckBox Option(string text, int y) =>
        new()
        {
            Text = text,
            Bounds = new(22, y, 700, 30),
            Checked = true,
            Font = new(UiTypography.FamilyName, 11),
            ForeColor = Color.FromArgb(225, 231, 240),
            UseCompatibleTextRendering = false,
            BackColor = Color.Transparent
        };
    /// <summary>
    /// The primary flag picks between an accent fill and a dark fill; the flat border colour is the
    /// same in both cases.
    /// </summary>
    private static Button Action(string text, bool primary) =>
        new()
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = new(UiTypography.FamilyName, 10, FontStyle.Bold),
            BackColor = primary ? Color.FromArgb(103, 125, 212) : Color.FromArgb(41, 50, 68),
            ForeColor = Color.White,
            UseCompatibleTextRendering = false,
            UseVisualStyleBackColor = false,
            FlatAppearance = { BorderColor = Color.FromArgb(92, 111, 148) }
        };
    /// <summary>
    /// Draws a rounded 1-pixel border and double-buffers to avoid flicker while repainting during
    /// scroll.
    /// </summary>
    private sealed class SurfacePanel : Panel
    {
        internal SurfacePanel() => DoubleBuffered = true;
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            // The rectangle is inset by one pixel and shrunk by three so the pen stroke and
            // anti-aliasing stay inside the control's bounds and are not clipped.
            var rect = new RectangleF(1, 1, Width - 3, Height - 3);
            // Four 16-pixel-diameter arcs, one per corner clockwise from top-left, joined by
            // CloseFigure, give an 8-pixel corner radius.
            path.AddArc(rect.X, rect.Y, 16, 16, 180, 90);
            path.AddArc(rect.Right - 16, rect.Y, 16, 16, 270, 90);
            path.AddArc(rect.Right - 16, rect.Bottom - 16, 16, 16, 0, 90);
            path.AddArc(rect.X, rect.Bottom - 16, 16, 16, 90, 90);
            path.CloseFigure();
            using var pen = new Pen(Color.FromArgb(59, 69, 88));
            e.Graphics.DrawPath(pen, path);
        }
    }
    /// <summary>
    /// Readonly but assigned in the constructor; callers change the controls' properties, never the
    /// references.
    /// </summary>
    internal readonly Label Email, User, Session, Billing, Membership, Access, Payment;
    internal readonly Button Actions;
    internal readonly CheckBox NewGames, ProductUpdates;
}

/*
 * Builds the borderless, centred modal dialogs shown when a launcher update is offered or has
 * failed, and holds the styling both of them share. Each form's constructor gets its visible
 * controls from the UpdateDialogStyle factories, places them with fixed pixel bounds and attaches
 * Paint handlers that draw the rounded shell. The buttons carry DialogResult values, so a caller
 * that shows a form modally reads OK, Retry or Cancel from the result. The forced flag changes
 * only captions and colours, never which results are possible. UpdateDialogStyle holds only
 * read-only colours, so its factories can be called in any order.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen
{

/// <summary>
/// A modal prompt that offers a new version. Shown with ShowDialog, it returns OK for "Update Now"
/// and Cancel for skip or exit.
/// </summary>
internal sealed class UpdateDialog : Form
{
    public UpdateDialog(VersionInfo info, bool forced)
    {
        // The size is fixed at 500 by 380. The styled controls below keep a 32 px margin on each
        // side, so the widest content runs from x 32 to 468.
        Size            = new Size(500, 380);
        FormBorderStyle = FormBorderStyle.None;
        BackColor       = UpdateDialogStyle.ShellBack;
        StartPosition   = FormStartPosition.CenterScreen;
        ShowInTaskbar   = false;
        Theme.EnableDoubleBuffer(this);

        var title = new Label
        {
            Text      = forced ? L.T("Required Update") : L.T("Update Available"),
            ForeColor = forced ? Color.FromArgb(255, 100, 80) : Theme.Accent,
            Font      = Theme.SidebarFont,
            Bounds    = new Rectangle(0, 20, 430, 36),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        var version = new Label
        {
            Text      = L.F("v{0}  ·  {1:N0} KB", info.Latest, info.SizeBytes / 1024L),
            ForeColor = Theme.TextMuted,
            Font      = Theme.BodyFont,
            Bounds    = new Rectangle(0, 58, 430, 24),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        var changelog = new Label
        {
            Text      = info.Changelog,
            ForeColor = Theme.TextMain,
            Font      = Theme.BodyFont,
            Bounds    = new Rectangle(20, 88, 390, 60),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        var updateButton = new Button
        {
            Text          = L.T("Update Now"),
            Bounds        = new Rectangle(20, 162, 390, 40),
            BackColor     = Theme.Accent,
            ForeColor     = Color.White,
            FlatStyle     = FlatStyle.Flat,
            Font          = Theme.SidebarFont,
            Cursor        = Cursors.Hand,
            DialogResult  = DialogResult.OK,
        };
        updateButton.FlatAppearance.BorderSize = 0;

        var dismissText = forced ? L.T("Exit Application") : L.T("Skip This Version");
        var dismissButton = new Button
        {
            Text          = dismissText,
            Bounds        = new Rectangle(32, 248, 166, 38),
            BackColor     = Color.FromArgb(40, 40, 50),
            ForeColor     = Theme.TextMuted,
            FlatStyle     = FlatStyle.Flat,
            Font          = Theme.BodyFont,
            Cursor        = Cursors.Hand,
            DialogResult  = DialogResult.Cancel,
        };
        dismissButton.FlatAppearance.BorderSize = 0;

        // The title and the pill share one row. The pill's caption and its danger styling depend
        // on forced, so a required update is shown in the warm red palette.
        var titleLabel = UpdateDialogStyle.CreateUpdateTitleLabel(L.T("Launcher Update"));
        titleLabel.Bounds = new Rectangle(32, 28, 260, 34);

        var pill = UpdateDialogStyle.CreateUpdatePillLabel(forced ? L.T("Required") : L.T("Optional"), forced);
        pill.Bounds = new Rectangle(360, 32, 88, 26);

        // This label shows only the version number. The download size goes in the separate label
        // to its right, which starts at x 192.
        version = new Label
        {
            Text      = L.F("v{0}", info.Latest),
            ForeColor = Color.White,
            Font      = new Font(UiTypography.FamilyName, 13f, FontStyle.Bold),
            Bounds    = new Rectangle(32, 78, 160, 28),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // Integer division truncates to whole kilobytes. For example, 1,536,000 bytes gives 1500,
        // and anything under 1024 bytes shows as 0 KB. N0 adds the culture's digit grouping.
        var sizeLabel = new Label
        {
            Text      = L.F("{0:N0} KB", info.SizeBytes / 1024L),
            ForeColor = Theme.TextMuted,
            Font      = Theme.BodyFont,
            Bounds    = new Rectangle(192, 80, 210, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var notesLabel = new Label
        {
            Text      = L.T("Release notes"),
            ForeColor = Theme.TextMuted,
            Font      = Theme.BodyFont,
            Bounds    = new Rectangle(32, 112, 416, 20),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // The notes text comes from UpdateService.BuildReleaseNotesText, not from the raw
        // changelog. The box spans y 136 to 286, ending just above the button row at 308.
        var infoBox = UpdateDialogStyle.CreateUpdateInfoBox(UpdateService.BuildReleaseNotesText(info));
        infoBox.Bounds = new Rectangle(32, 136, 436, 150);

        // Both buttons sit on row y 308 with a 12 px gap between them: Skip or Exit spans x 32 to
        // 218, and Update Now spans 230 to 468. Forced changes only the caption; the result stays
        // Cancel, and the caller decides what Cancel means.
        dismissButton = UpdateDialogStyle.CreateUpdateSecondaryButton(
            forced ? L.T("Exit") : L.T("Skip"), DialogResult.Cancel);
        dismissButton.Bounds = new Rectangle(32, 308, 186, 38);

        updateButton = UpdateDialogStyle.CreateUpdatePrimaryButton(L.T("Update Now"), DialogResult.OK);
        updateButton.Bounds = new Rectangle(230, 308, 238, 38);

        // Only the controls in this array are shown. Their order sets the z-order, with earlier
        // entries drawn on top.
        Controls.AddRange(new Control[] { titleLabel, pill, version, sizeLabel, notesLabel, infoBox, dismissButton, updateButton });

        // Paint handlers run in the order they are attached. The rounded shell from the next
        // handler is therefore drawn after, and over, this square border and the 15 px accent
        // corner marks at the top left and top right.
        Paint += (_, e) =>
        {
            var g = e.Graphics;
            using var pen = new Pen(Theme.DialogBorder, 2f);
            g.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
            using var accent = new SolidBrush(Theme.Accent);
            g.FillRectangle(accent, 0, 0, 15, 3);
            g.FillRectangle(accent, 0, 0, 3, 15);
            g.FillRectangle(accent, Width - 15, 0, 15, 3);
            g.FillRectangle(accent, Width - 3, 0, 3, 15);
        };

        // ClientRectangle is passed here; for this borderless form it covers the full 500 by 380
        // surface.
        Paint += (_, e) => UpdateDialogStyle.PaintUpdateShell(e.Graphics, ClientRectangle);
    }

}

/// <summary>
/// Stateless factories and paint helpers that give both update dialogs the same palette. Each call
/// returns a fresh control, which the caller must position and add to its form.
/// </summary>
internal static class UpdateDialogStyle
{
    /// <summary>
    /// This colour is public because both forms also use it as their BackColor, so areas outside
    /// the rounded shell match the shell's fill.
    /// </summary>
    public static readonly Color ShellBack = Color.FromArgb(24, 27, 37);

    private static readonly Color Border = Color.FromArgb(82, 94, 145);
    private static readonly Color InfoBack = Color.FromArgb(31, 34, 46);
    private static readonly Color PrimaryStart = Color.FromArgb(98, 130, 231);
    private static readonly Color PrimaryEnd = Color.FromArgb(124, 146, 224);
    private static readonly Color SecondaryBack = Color.FromArgb(43, 46, 60);
    private static readonly Color DangerBack = Color.FromArgb(74, 42, 48);

    public static Label CreateUpdateTitleLabel(string text)
    {
        return new Label
        {
            Text = text,
            BackColor = Color.Transparent,
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 17f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Returns a Panel rather than a Label because the rounded badge, its outline and its centred
    /// text are all drawn in Paint. The danger flag switches to the warm red palette.
    /// </summary>
    public static Control CreateUpdatePillLabel(string text, bool danger)
    {
        var panel = new Panel { BackColor = Color.Transparent };
        Theme.EnableDoubleBuffer(panel);
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrinking the rectangle by one pixel keeps the right and bottom edges of the 1.1 px
            // outline inside the panel. For example, an 88 by 26 pill draws an 87 by 25 path with
            // radius 9.
            var rect = new RectangleF(0, 0, panel.Width - 1, panel.Height - 1);
            using var path = Theme.RoundedPath(rect, 9);
            using var fill = new SolidBrush(danger ? DangerBack : Color.FromArgb(44, 53, 82));
            using var pen = new Pen(danger ? Color.FromArgb(255, 130, 100) : Theme.Accent, 1.1f);
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(pen, path);
            // The font is created and disposed on each paint, so the panel holds no font object
            // between paints.
            using var font = new Font(UiTypography.FamilyName, 8.7f, FontStyle.Bold);
            // The closure captures the string that was passed in, so setting panel.Text later does
            // not change what is drawn.
            TextRenderer.DrawText(e.Graphics, text, font, Rectangle.Round(rect),
                danger ? Color.FromArgb(255, 178, 148) : Color.FromArgb(210, 218, 255),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        return panel;
    }

    /// <summary>
    /// A rounded box whose text is shown by a Label docked to fill it. The label's 18 by 14 px
    /// padding keeps the text away from the rounded edge.
    /// </summary>
    public static Panel CreateUpdateInfoBox(string text)
    {
        var panel = new Panel { BackColor = InfoBack };
        Theme.EnableDoubleBuffer(panel);
        panel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new RectangleF(0, 0, panel.Width - 1, panel.Height - 1);
            using var path = Theme.RoundedPath(rect, 10);
            // The fill reads panel.BackColor at paint time, so assigning a new BackColor after
            // creation recolours the rounded area as well.
            using var fill = new SolidBrush(panel.BackColor);
            using var pen = new Pen(Color.FromArgb(54, 61, 88), 1f);
            e.Graphics.FillPath(fill, path);
            e.Graphics.DrawPath(pen, path);
        };

        var label = new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            Padding = new Padding(18, 14, 18, 14),
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(225, 231, 248),
            Font = Theme.BodyFont,
            TextAlign = ContentAlignment.MiddleLeft
        };
        panel.Controls.Add(label);
        return panel;
    }

    /// <summary>
    /// The hover and press colours set through FlatAppearance take effect because
    /// CreateUpdateButton uses FlatStyle.Flat.
    /// </summary>
    public static Button CreateUpdatePrimaryButton(string text, DialogResult result)
    {
        var button = CreateUpdateButton(text, result, Color.White);
        button.BackColor = PrimaryStart;
        button.FlatAppearance.MouseOverBackColor = PrimaryEnd;
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(83, 111, 205);
        return button;
    }

    public static Button CreateUpdateSecondaryButton(string text, DialogResult result)
    {
        var button = CreateUpdateButton(text, result, Theme.TextMain);
        button.BackColor = SecondaryBack;
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(55, 59, 76);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(35, 38, 50);
        return button;
    }

    /// <summary>
    /// Shared base for both button kinds. Setting UseVisualStyleBackColor to false lets the
    /// BackColor chosen by each caller show. The nested FlatAppearance initializer sets BorderSize
    /// on the button's existing FlatAppearance object rather than replacing it.
    /// </summary>
    private static Button CreateUpdateButton(string text, DialogResult result, Color foreColor)
    {
        return new Button
        {
            Text = text,
            ForeColor = foreColor,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.SidebarFont,
            Cursor = Cursors.Hand,
            DialogResult = result,
            UseVisualStyleBackColor = false,
            FlatAppearance = { BorderSize = 0 }
        };
    }

    /// <summary>
    /// Fills a rounded rectangle with 14 px corners over the given bounds and outlines it. It then
    /// draws a one-pixel rule at y 68, spanning x 32 to 448.
    /// </summary>
    public static void PaintUpdateShell(Graphics graphics, Rectangle bounds)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Subtracting one from the width and height keeps the outline's right and bottom edges
        // visible inside the bounds.
        var content = new RectangleF(bounds.Left, bounds.Top, bounds.Width - 1, bounds.Height - 1);
        using var shell = Theme.RoundedPath(content, 14);
        using var fill = new SolidBrush(ShellBack);
        using var pen = new Pen(Border, 1.2f);
        graphics.FillPath(fill, shell);
        graphics.DrawPath(pen, shell);
        // The gradient runs horizontally (angle 0) from an opaque blue-grey to the same colour at
        // alpha 0, so the rule fades out from left to right. Its coordinates are fixed and do not
        // depend on the bounds.
        using var glow = new LinearGradientBrush(
            new Rectangle(32, 68, 416, 1),
            Color.FromArgb(76, 90, 142),
            Color.FromArgb(0, 76, 90, 142), 0f);
        graphics.FillRectangle(glow, 32, 68, 416, 1);
    }

}

/// <summary>
/// Shown after an update has failed. It returns Retry or Cancel, and when a download page is given
/// it also shows a link to that page.
/// </summary>
internal sealed class UpdateFailureDialog : Form
{
    public UpdateFailureDialog(string message, bool forced, Uri? downloadPage = null)
    {
        Size = new Size(500, 320);
        FormBorderStyle = FormBorderStyle.None;
        BackColor = UpdateDialogStyle.ShellBack;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Theme.EnableDoubleBuffer(this);

        var title = new Label
        {
            Text      = L.T("Update Failed"),
            ForeColor = Color.FromArgb(255, 160, 90),
            Font      = Theme.SidebarFont,
            Bounds    = new Rectangle(0, 20, 460, 34),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        var detail = new Label
        {
            Text      = message,
            ForeColor = Theme.TextMain,
            Font      = Theme.BodyFont,
            Bounds    = new Rectangle(34, 66, 392, 92),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        var note = new Label
        {
            Text      = forced
                ? L.T("This version must be updated before continuing.")
                : L.T("You can retry now or keep using the installed version."),
            ForeColor = Theme.TextMuted,
            Font      = Theme.BodyFont,
            Bounds    = new Rectangle(34, 158, 392, 24),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        var retryButton = new Button
        {
            Text          = L.T("Retry Update"),
            Bounds        = new Rectangle(40, 198, 180, 38),
            BackColor     = Theme.Accent,
            ForeColor     = Color.White,
            FlatStyle     = FlatStyle.Flat,
            Font          = Theme.SidebarFont,
            Cursor        = Cursors.Hand,
            DialogResult  = DialogResult.Retry,
        };
        retryButton.FlatAppearance.BorderSize = 0;

        var dismissText = forced ? L.T("Exit Application") : L.T("Use Old Version");
        var dismissButton = new Button
        {
            Text          = dismissText,
            Bounds        = new Rectangle(240, 198, 180, 38),
            BackColor     = Color.FromArgb(54, 57, 72),
            ForeColor     = Theme.TextMain,
            FlatStyle     = FlatStyle.Flat,
            Font          = Theme.SidebarFont,
            Cursor        = Cursors.Hand,
            DialogResult  = DialogResult.Cancel,
        };
        dismissButton.FlatAppearance.BorderSize = 0;

        var titleLabel = UpdateDialogStyle.CreateUpdateTitleLabel(L.T("Update Failed"));
        titleLabel.Bounds = new Rectangle(32, 28, 260, 34);

        var pill = UpdateDialogStyle.CreateUpdatePillLabel(L.T("Retry"), true);
        pill.Bounds = new Rectangle(380, 32, 88, 26);

        // The failure message goes into the styled info box, which spans x 32 to 468 and y 88 to
        // 200, above the note line.
        var info = UpdateDialogStyle.CreateUpdateInfoBox(message);
        info.Bounds = new Rectangle(32, 88, 436, 112);

        // Places the note below the info box and above the button row at 248.
        note.Bounds = new Rectangle(32, 210, 436, 24);
        dismissButton = UpdateDialogStyle.CreateUpdateSecondaryButton(
            forced ? L.T("Exit") : L.T("Use Old Version"), DialogResult.Cancel);
        dismissButton.Bounds = new Rectangle(32, 248, 186, 38);

        // Retry maps to DialogResult.Retry, so the caller can tell it apart from Cancel without
        // any extra state.
        retryButton = UpdateDialogStyle.CreateUpdatePrimaryButton(L.T("Retry Update"), DialogResult.Retry);
        retryButton.Bounds = new Rectangle(230, 248, 238, 38);

        // With a download page, the form grows from 320 to 430 px and the link block takes y 208
        // to 308. The note then moves from 210 to 320 and the buttons from 248 to 358, still
        // ending at 396 within the new height. Each shift must match the height increase, or the
        // rows will overlap the link.
        if (downloadPage != null)
        {
            Height += 110;
            var link = RecoveryLink.ControlsFor(downloadPage, L.T("Download from the website"));
            link.SetBounds(32, 208, 436, 100);
            Controls.Add(link);
            note.Top += 110; retryButton.Top += 110; dismissButton.Top += 110;
        }
        Controls.AddRange(new Control[] { titleLabel, pill, info, note, dismissButton, retryButton });

        // As in UpdateDialog, the shell handler attached next is drawn after this border.
        Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.DialogBorder, 2f);
            e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
        };

        Paint += (_, e) => UpdateDialogStyle.PaintUpdateShell(e.Graphics, ClientRectangle);
    }
}

}

/*
 * Builds a help window whose text is chosen by the topic passed in: a heading row followed by
 * label rows stacked in a one-column table inside a scrolling panel, with a Close button docked at
 * the bottom. The constructor sets the title from the topic and adds rows through the local Line
 * helper in display order. Once all rows exist, SizeLines caps each label's width whenever the
 * panel resizes or the form is first shown, so long text wraps instead of widening the table.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

internal sealed class FeedbackHelpDialog : Form
{
    internal FeedbackHelpDialog(FeedbackHelpTopic topic)
    {
        // Any topic other than Rewards or Capture, including values outside the enum, gets the
        // files and privacy title here and the files and privacy body in the final else branch
        // below.
        Text = L.T(topic switch { FeedbackHelpTopic.Rewards => "Reward rules", FeedbackHelpTopic.Capture => "How to capture?", _ => "Files & privacy" });
        StartPosition = FormStartPosition.CenterParent;
        Size = new(620, 720);
        MinimumSize = new(480, 480);
        BackColor = Color.FromArgb(23, 27, 39);
        ForeColor = Color.White;
        Font = new("Microsoft YaHei UI", 10F);
        MinimizeBox = false;
        MaximizeBox = false;
        RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
        RightToLeftLayout = L.RightToLeft;
        var close = new Button { Text = L.T("Close"), Dock = DockStyle.Bottom, Height = 44, FlatStyle = FlatStyle.Flat };
        close.Click += (_, _) => Close();
        // Setting CancelButton makes Escape run the same Close handler as a click.
        CancelButton = close;
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(24) };
        var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        scroll.Controls.Add(body);
        // The fill panel is added before the bottom button, so the button is docked first and the
        // panel fills only the space left above it; reversing the two can let the panel cover the
        // button.
        Controls.Add(scroll);
        Controls.Add(close);
        // Each call adds one AutoSize row and puts the label at row index body.Controls.Count, so
        // rows appear in call order. Gold colouring overrides the heading colour, while heading
        // alone still sets the larger bold font and the 18 px bottom margin instead of 16.
        void Line(string key, bool heading = false, bool gold = false)
        {
            var label = new Label { Text = L.T(key), AutoSize = true, Dock = DockStyle.Top, Margin = new(0, 0, 0, heading ? 18 : 16), ForeColor = gold ? Color.FromArgb(255, 215, 107) : (heading ? Color.White : Color.LightSteelBlue) };
            if (heading) label.Font = new(Font.FontFamily, 14F, FontStyle.Bold);
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.Controls.Add(label, 0, body.Controls.Count);
        }
        void SizeLines()
        {
            // A maximum height of 0 leaves height unlimited, so AutoSize labels wrap at the width
            // cap. Example: client width 572, padding 48 and a 24 margin give 500; a client width
            // of 250 would give 178, raised to the 200 floor.
            foreach (Control c in body.Controls) c.MaximumSize = new(Math.Max(200, scroll.ClientSize.Width - scroll.Padding.Horizontal - 24), 0);
        }
        // The window title is reused as the first, heading-styled row.
        Line(Text, true);
        if (topic == FeedbackHelpTopic.Rewards)
        {
            Line("Rewards are issued after manual review when your evidence helps us confirm or fix a real issue.");
            // Rows styled as both heading and gold mark the reward tiers, each followed by a plain
            // example row.
            Line("7 days Pro · General issues", true, true);
            Line("Examples: display errors or incorrect interactions.");
            Line("14 days Pro · Core functionality issues", true, true);
            Line("Examples: a game cannot start or gift effects do not work.");
            Line("30 days Pro · Serious issues", true, true);
            Line("Examples: widespread service failure or missing access after payment.");
            Line("How rewards are applied", true);
            Line("Free / expired: receive the awarded days of Pro access.");
            Line("Monthly: your next billing date is postponed by the awarded days.");
            Line("To our valued lifetime members: as you already enjoy permanent Pro access, we are unable to offer additional Pro time rewards. We are dedicated to serving you and sincerely appreciate your feedback.");
            Line("Rewards are issued after the issue is confirmed. Different users who report the same genuine issue are each eligible for a reward.");
            Line("Reports will be handled within one week. Check My feedback for replies and reward results.");
        }
        else if (topic == FeedbackHelpTopic.Capture)
        {
            Line("Screenshot", true);
            Line("Press Win + Shift + S, select an area, then open the notification and save the screenshot as PNG.");
            Line("Record a game or app", true);
            Line("Press Win + Alt + R to start or stop Xbox Game Bar recording. Game Bar must be enabled. Find the MP4 in Videos > Captures.");
            Line("On Windows 11, you can also open Snipping Tool and choose Record, if available.");
            Line("Return to this form and use Add a video or screenshot to select your saved file.");
        }
        else
        {
            Line("Attachment limits", true);
            Line("Add 1–4 videos or screenshots. Videos: up to 500 MB each; screenshots: up to 100 MB each. Supported: MP4, WebM, PNG, JPG.");
            Line("Diagnostic logs are included automatically to help investigate the issue.");
            Line("Each report automatically records the Launcher version and server submission time. Include when the issue occurred in your description.");
            Line("Privacy", true);
            Line("Do not include passwords, payment details or anyone else’s private information. Review your screenshots and videos before uploading.");
            Line("Attachments are only for support review and are deleted after 14 days.");
            Line("Upload and retry", true);
            Line("Each file shows its upload progress. Keep this window open to retry interrupted uploads. Completed files will not be uploaded again.");
        }
        // Both handlers run after every row has been added; Shown sets the caps for the first
        // layout, and Resize keeps wrapping in step as the window is resized.
        scroll.Resize += (_, _) => SizeLines();
        Shown += (_, _) => SizeLines();
    }
}

/*
 * A guide panel that walks through five steps, or six when canStart is true. It starts hidden.
 * BeginGuide resets it to step 0 and shows it, and Next and Back change _step. Every change runs
 * RenderStep, which sets the text, calls FitContent to resize the buttons and panel to the wrapped
 * text, and then raises StepChanged. On the last step Next reads Got It and, like Skip Guide,
 * calls Dismiss, which hides the panel and raises Dismissed only if it was visible.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

/// <summary>
/// Step-by-step guide card shown above the preset settings.
/// </summary>
internal sealed class PresetQuickGuide : Panel
{
    private readonly Label _heading;
    private readonly Label _description;
    private readonly Button _back;
    private readonly Button _next;
    private readonly Button _skip;
    private readonly Label _footer;
    /// <summary>
    /// When true, step 4 becomes "Start your game", and the final "Reopen this guide" step moves
    /// from index 4 to 5.
    /// </summary>
    private readonly bool _canStart;
    /// <summary>
    /// Current step index, kept between 0 and the last index (5 or 4) by the Next and Back
    /// handlers.
    /// </summary>
    private int _step;

    internal event Action<int>? StepChanged;
    internal event Action? Dismissed;

    internal PresetQuickGuide(bool canStart)
    {
        _canStart = canStart;
        Dock = DockStyle.None;
        Size = new Size(440, 248);
        BorderStyle = BorderStyle.FixedSingle;
        Padding = new Padding(16, 10, 16, 8);
        BackColor = Color.FromArgb(36, 43, 58);
        Visible = false;

        _heading = new Label
        {
            Dock = DockStyle.Top,
            Height = 26,
            ForeColor = Color.FromArgb(255, 217, 124),
            Font = Theme.SidebarFont
        };
        _description = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = Color.FromArgb(225, 230, 240),
            Font = Theme.BodyFont
        };
        // Right-to-left flow puts the first added button, Next, at the right edge, with Back and
        // then Skip to its left.
        var controls = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        Button MakeButton(string text)
        {
            var button = new Button
            {
                Text = text,
                Size = new Size(104, 30),
                Margin = new Padding(6, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 62, 82),
                ForeColor = Color.White,
                Font = Theme.BodyFont,
                Cursor = Cursors.Hand
            };
            return button;
        }
        _next = MakeButton(L.T("Next"));
        _back = MakeButton(L.T("Back"));
        _skip = MakeButton(L.T("Skip Guide"));
        _next.Click += (_, _) =>
        {
            // The last index is 5 with the start step and 4 without it. Next there closes the
            // guide instead of advancing.
            if (_step == (canStart ? 5 : 4)) Dismiss();
            else { _step++; RenderStep(); }
        };
        _back.Click += (_, _) => { if (_step > 0) { _step--; RenderStep(); } };
        _skip.Click += (_, _) => Dismiss();
        controls.Controls.AddRange([_next, _back, _skip]);

        // WinForms docks children in reverse order of the collection. Heading (top), footer
        // (bottom) and the button row (bottom, above the footer) are placed first, so the Fill
        // description, added first, takes the space left.
        Controls.Add(_description);
        Controls.Add(controls);
        _footer = new Label
        {
            Text = L.T("Finish or skip this guide to unlock the controls."),
            Dock = DockStyle.Bottom,
            Height = 22,
            ForeColor = Color.LightSteelBlue,
            Font = Theme.BodyFont
        };
        Controls.Add(_footer);
        Controls.Add(_heading);
    }

    internal void BeginGuide()
    {
        _step = 0;
        Visible = true;
        BringToFront();
        RenderStep();
    }

    private void RenderStep()
    {
        // Titles are English keys translated when the heading is built. With _canStart false,
        // index 4 falls to the default and shows the reopen step.
        string title = _step switch
        {
            0 => "Choose a live event",
            1 => "Choose what happens",
            2 => "Test your setup",
            3 => "Show your overlay",
            4 when _canStart => "Start your game",
            _ => "Reopen this guide"
        };
        string details = _step switch
        {
            0 => L.T("Default presets are ready to use. Choose Live Event lets you change a gift, likes, follow, share, join, or chat trigger.\n" +
                "For Likes By Person, each viewer's likes accumulate and trigger the rule every time the threshold is reached."),
            1 => L.T("Choose Game Action sets the game effect. Edit Text changes its display label in presets and the gift overlay, not its behavior.\n" +
                "Add Sound (Optional) adds your own sound. Edits save automatically."),
            2 => L.F("Test Events lets you choose a test user and configure delivery delays. Each rule’s {0} button sends a test interaction.\n" +
                "Start the game first to see the effect. Tests affect the running game but do not send real TikTok gifts.",
                L.T("Send 1")),
            3 => L.T("Overlay shows viewers which gifts trigger each effect. Copy All Link into a Browser Source in TikTok LIVE Studio. Positive Only and Negative Only provide separate sources.\n" +
                "Adjust rows, size and opacity using the live preview. This is optional; you can set it up later."),
            4 when _canStart => L.T("Use the gold Start Game button below when you are ready. It saves your settings before starting.\n" +
                "You can keep the defaults and play now. Find this guide again with Quick Guide at the top right."),
            _ => L.T("You can revisit these steps at any time. Click Quick Guide at the top right of the settings tabs.\n" +
                "Choose Got It to close this guide, or Back to review a step.")
        };
        string stepText = (_step + 1).ToString();
        string totalText = (_canStart ? 6 : 5).ToString();
        // Left-to-right marks keep the "n / total" numbers in reading order inside right-to-left
        // text.
        if (L.RightToLeft)
        {
            stepText = "\u200e" + stepText;
            totalText += "\u200e";
        }
        _heading.Text = L.F("QUICK GUIDE  ·  {0} / {1}  —  {2}", stepText,
            totalText, L.T(title));
        _description.Text = details;
        _back.Enabled = _step > 0;
        _next.Text = _step == (_canStart ? 5 : 4) ? L.T("Got It") : L.T("Next");
        // FitContent must run after the texts are set, because it measures and rewraps them.
        FitContent();
        StepChanged?.Invoke(_step);
        // Focus on Next lets the keyboard advance the guide.
        _next.Focus();
    }

    private void FitContent()
    {
        foreach (Button button in new[] { _next, _back, _skip })
        {
            // Each button is at least 104 wide, or its measured text plus 24 when that is wider.
            button.Width = Math.Max(104,
                TextRenderer.MeasureText(button.Text, button.Font).Width + 24);
        }
        // The panel is widened so all three buttons fit, with a 440-pixel minimum. At 440 the text
        // width is 440 - 32 - 12 = 396.
        Width = Math.Max(440,
            _next.Width + _back.Width + _skip.Width + 56);
        int textWidth = Width - Padding.Horizontal - 12;
        int Measure(Label label) => TextRenderer.MeasureText(label.Text, label.Font,
            new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + 6;
        // Heading and description are rewritten on every RenderStep, and the footer is rebuilt
        // from its translation, so breaks inserted here don't pile up.
        _heading.Text = WrapWords(_heading.Text, _heading.Font, textWidth);
        _description.Text = WrapWords(_description.Text, _description.Font, textWidth);
        _footer.Text = WrapWords(
            L.T("Finish or skip this guide to unlock the controls."),
            _footer.Font, textWidth);
        _heading.Height = Math.Max(26, Measure(_heading));
        _footer.Height = Math.Max(22, Measure(_footer));
        // Adds padding, heading, description, the 34-pixel button row, footer and 10 spare pixels.
        // For example, 18 + 26 + 120 + 34 + 22 + 10 = 230, so the 248 minimum applies.
        Height = Math.Max(248,
            Padding.Vertical + _heading.Height + Measure(_description) + 34 + _footer.Height + 10);
        PerformLayout(); // Ensure Height calculation is reflected in layout calculations
    }

    private static string WrapWords(string text, Font font, int width)
    {
        // Chinese and Japanese text is returned as is, since it isn't split on spaces.
        if (L.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ||
            L.Language == "ja") return text;
        var result = new System.Collections.Generic.List<string>();
        foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
        {
            string row = "";
            // Empty entries are dropped, so runs of spaces become one space and an empty line
            // stays as an empty row.
            foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = row.Length == 0 ? word : row + " " + word;
                // A word moves to a new row only when the row already holds text, so a single word
                // wider than the width keeps its own row.
                if (row.Length > 0 && TextRenderer.MeasureText(candidate, font,
                    Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix).Width > width)
                {
                    result.Add(row);
                    row = word;
                }
                else row = candidate;
            }
            result.Add(row);
        }
        return string.Join("\n", result);
    }

    internal void Dismiss()
    {
        // The visibility check means repeated Skip or Got It clicks raise Dismissed only once per
        // showing.
        if (!Visible) return;
        Visible = false;
        Dismissed?.Invoke();
    }
}

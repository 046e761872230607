/*
 * Shows a borderless modal exit offer with a coupon code, a headline built from that code, and a
 * ten-minute countdown, then reports the user's choice as a DialogResult. The constructor lays out
 * the labels, a dashed ticket panel that holds the code, and two buttons. It starts a one-second
 * timer that closes the form with Cancel when time runs out. After layout, it shrinks the font of
 * the longer labels until their text fits. ShowOffer is the only entry point: it builds the form,
 * shows it over the owner and disposes it when it closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen;

/// <summary>
/// Retention modal shown when the user attempts to close the launcher. It presents
/// a discount code and a direct subscribe action with a 10-minute countdown.
/// </summary>
internal sealed class ExitOfferDialog : Form
{
  /// <summary>
  /// Height of the gold glow band painted at the top; it covers the eyebrow, headline and countdown
  /// labels placed between y=26 and y=112.
  /// </summary>
  private const int HeaderHeight = 108;

  private ExitOfferDialog(string couponCode, string message)
  {
    Text = L.T("Before you go");
    Size = new Size(480, 396);
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterParent;
    BackColor = Color.FromArgb(22, 23, 32);
    ShowInTaskbar = false;

    Theme.EnableDoubleBuffer(this);
    // With no system border, this handler draws the frame itself: a vertical gradient from alpha
    // 46 at the top to fully transparent at HeaderHeight, then a 2px gold outline inset by one
    // pixel.
    Paint += (_, e) =>
    {
      e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      using (var glow = new LinearGradientBrush(
        new Rectangle(0, 0, Width, HeaderHeight),
        Color.FromArgb(46, 255, 211, 91),
        Color.FromArgb(0, 255, 211, 91),
        90f))
      {
        e.Graphics.FillRectangle(glow, 0, 0, Width, HeaderHeight);
      }
      using var border = new Pen(Color.FromArgb(255, 211, 91), 2f);
      e.Graphics.DrawRectangle(border, 1, 1, Width - 2, Height - 2);
    };

    var eyebrow = new Label
    {
      Text = L.T("A GIFT BEFORE YOU GO"),
      Bounds = new Rectangle(0, 26, 480, 22),
      BackColor = Color.Transparent,
      ForeColor = Color.FromArgb(255, 220, 112),
      Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };

    var headline = new Label
    {
      Text = HeadlineForCoupon(couponCode),
      Bounds = new Rectangle(0, 50, 480, 40),
      BackColor = Color.Transparent,
      ForeColor = Color.White,
      Font = new Font(UiTypography.FamilyName, 16f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };

    var countdown = new Label
    {
      Text = L.F("This offer ends in {0}:{1:00}", 10, 0),
      Bounds = new Rectangle(0, 88, 480, 24),
      BackColor = Color.Transparent,
      ForeColor = Color.FromArgb(255, 220, 112),
      Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };
    // Starts at ten minutes to match the first text shown on the countdown label; each tick takes
    // away one second.
    var remaining = TimeSpan.FromMinutes(10);
    var countdownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
    countdownTimer.Tick += (_, _) =>
    {
      remaining -= TimeSpan.FromSeconds(1);
      // When time runs out, the dialog closes with Cancel, the same result as the skip button, so
      // callers treat a timeout as a decline.
      if (remaining <= TimeSpan.Zero)
      {
        countdownTimer.Stop();
        DialogResult = DialogResult.Cancel;
        Close();
        return;
      }

      // TotalMinutes is truncated and Seconds is zero-padded, so 9 minutes 59 seconds shows as
      // 9:59.
      countdown.Text = L.F("This offer ends in {0}:{1:00}", (int)remaining.TotalMinutes, remaining.Seconds);
      // The countdown turns red for its last minute, from 0:59 down.
      if (remaining.TotalSeconds < 60)
      {
        countdown.ForeColor = Color.FromArgb(255, 120, 120);
      }
    };
    countdownTimer.Start();
    // The timer is created in code, not through a component container, so it is disposed here once
    // the form has closed.
    FormClosed += (_, _) => countdownTimer.Dispose();

    // A blank or null message falls back to the default line; otherwise the text is trimmed before
    // it is shown.
    var description = string.IsNullOrWhiteSpace(message)
      ? L.T("Subscribe today. Your discount is applied automatically.")
      : L.T(message.Trim());
    var detail = new Label
    {
      Text = description,
      Bounds = new Rectangle(36, 112, 408, 40),
      BackColor = Color.Transparent,
      ForeColor = Color.FromArgb(205, 212, 235),
      Font = new Font(UiTypography.FamilyName, 9.5f),
      TextAlign = ContentAlignment.MiddleCenter
    };

    var ticket = new Panel
    {
      Bounds = new Rectangle(60, 160, 360, 66),
      BackColor = Color.FromArgb(36, 34, 26)
    };
    ticket.Paint += (_, e) =>
    {
      e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      using var dash = new Pen(Color.FromArgb(255, 211, 91), 1.6f)
      {
        DashStyle = System.Drawing.Drawing2D.DashStyle.Dash
      };
      // The size is reduced by 3 so the 1.6px dashed pen, drawn from (1,1), stays inside the panel
      // and is not clipped on the right or bottom edge.
      e.Graphics.DrawRectangle(dash, 1, 1, ticket.Width - 3, ticket.Height - 3);
    };

    // The code sits in a read-only TextBox rather than a Label, so the user can select and copy it
    // but not edit it; its back color matches the ticket so it looks borderless.
    var couponBox = new TextBox
    {
      Text = couponCode,
      ReadOnly = true,
      BackColor = Color.FromArgb(36, 34, 26),
      ForeColor = Color.White,
      BorderStyle = BorderStyle.None,
      Font = new Font(UiTypography.FamilyName, 18f, FontStyle.Bold),
      TextAlign = HorizontalAlignment.Center,
      Bounds = new Rectangle(18, 18, 324, 32)
    };
    ticket.Controls.Add(couponBox);

    // This button's DialogResult is Yes, so ShowOffer returns Yes only for a subscribe choice.
    var subscribe = new Button
    {
      Text = L.T("Apply Discount && Subscribe"),
      Bounds = new Rectangle(100, 252, 280, 48),
      BackColor = Color.FromArgb(114, 137, 218),
      ForeColor = Color.White,
      FlatStyle = FlatStyle.Flat,
      Font = new Font(UiTypography.FamilyName, 11f, FontStyle.Bold),
      Cursor = Cursors.Hand,
      DialogResult = DialogResult.Yes
    };
    subscribe.FlatAppearance.BorderSize = 0;
    subscribe.FlatAppearance.MouseOverBackColor = Color.FromArgb(134, 155, 230);
    subscribe.Click += (_, _) => Close();

    var redemptionNote = new Label
    {
      Text = L.T("Your discount will appear automatically in Stripe Checkout."),
      Bounds = new Rectangle(36, 306, 408, 20),
      BackColor = Color.Transparent,
      ForeColor = Color.FromArgb(150, 156, 176),
      Font = new Font(UiTypography.FamilyName, 8.2f),
      TextAlign = ContentAlignment.MiddleCenter
    };

    var skip = new Button
    {
      Text = L.T("No thanks, exit"),
      Bounds = new Rectangle(165, 336, 150, 32),
      BackColor = Color.FromArgb(22, 23, 32),
      ForeColor = Color.FromArgb(150, 156, 176),
      FlatStyle = FlatStyle.Flat,
      Font = new Font(UiTypography.FamilyName, 9f),
      Cursor = Cursors.Hand,
      DialogResult = DialogResult.Cancel
    };
    skip.FlatAppearance.BorderSize = 0;
    skip.FlatAppearance.MouseOverBackColor = Color.FromArgb(35, 38, 50);
    skip.Click += (_, _) => Close();

    Controls.Add(eyebrow);
    Controls.Add(headline);
    Controls.Add(countdown);
    Controls.Add(detail);
    Controls.Add(ticket);
    Controls.Add(subscribe);
    Controls.Add(redemptionNote);
    Controls.Add(skip);
    // Enter triggers subscribe and Esc triggers skip, so keyboard closes return Yes and Cancel in
    // the same way as clicks.
    AcceptButton = subscribe;
    CancelButton = skip;
    // Each label's font is reduced by 0.5pt until the word-wrapped text fits its bounds or the
    // size is no longer above 8pt. For example, a 16pt headline that is too wide tries 15.5, then
    // 15, and so on. The 8.2pt note can drop once, to 7.7pt.
    foreach (var label in new[] { headline, detail, redemptionNote })
    {
      while (label.Font.Size > 8f)
      {
        var size = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.Width - 8, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        if (size.Width <= label.Width && size.Height <= label.Height)
        {
          break;
        }
        var current = label.Font;
        label.Font = new Font(current.FontFamily, current.Size - 0.5f, current.Style);
        // The replaced font is disposed only after the new one is assigned, so the label never
        // holds a disposed font.
        current.Dispose();
      }
    }
  }

  /// <summary>
  /// Reads only the first run of ASCII digits in the code and uses it as a percentage when it has
  /// one or two digits and is between 1 and 99. For example, "SAVE25NOW" gives 25 and stops at 'N'.
  /// "CODE150" sets the count to zero on its third digit and gets the generic headline, as do "X00"
  /// and a null code.
  /// </summary>
  private static string HeadlineForCoupon(string couponCode)
  {
    var digits = 0;
    var digitCount = 0;
    foreach (var character in couponCode ?? "")
    {
      if (char.IsAsciiDigit(character))
      {
        digits = (digits * 10) + (character - '0');
        digitCount++;
        if (digitCount > 2)
        {
          digitCount = 0;
          break;
        }
      }
      else if (digitCount > 0)
      {
        break;
      }
    }
    if (digitCount <= 0 || digits < 1 || digits > 99)
    {
      return L.T("Your discount is waiting");
    }
    return L.F("Get {0}% off your subscription", digits);
  }

  public static DialogResult ShowOffer(Form owner, string couponCode, string message)
  {
    using var dialog = new ExitOfferDialog(couponCode, message);
    return dialog.ShowDialog(owner);
  }
}

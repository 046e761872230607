using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

/// <summary>
/// Modal progress view for package preparation and download. Preserves the
/// existing dark launcher language: a header, item title, progress bar, and a
/// single Cancel affordance — no system close button, no hover chrome.
/// </summary>
internal sealed class PackageProgressDialog : Form
{
  private readonly Action _requestCancel;
  private readonly Label _lblStage;
  private readonly Label _lblMessage;
  private readonly Label _lblPercent;
  private readonly Label _lblBytes;
  private readonly Panel _progressTrack;
  private readonly Panel _progressFill;
  private readonly Button _btnCancel;
  private readonly string _cancelingMessage;
  /// <summary>
  /// Optional replacement for the bytes line; when it is null, or returns null, the built-in bytes
  /// and speed text is used.
  /// </summary>
  private readonly Func<PackageProgressUpdate, string>? _detailFormatter;
  /// <summary>
  /// Stays false until AllowClose, and while it is false OnFormClosing turns each close attempt
  /// into a cancel request.
  /// </summary>
  private bool _allowClose;
  /// <summary>
  /// Ensures the cancel callback and the label changes happen at most once, however many times the
  /// user clicks or tries to close.
  /// </summary>
  private bool _cancelRequested;
  /// <summary>
  /// The last clamped percent, from 0 to 100; it is kept when an update has no percent, so the bar
  /// does not jump back.
  /// </summary>
  private int _percent;

  public PackageProgressDialog(
    string itemTitle,
    Action requestCancel,
    string titleText = "Downloading Game",
    string preparingMessage = "Preparing package download...",
    string cancelingMessage = "Stopping package preparation...",
    Func<PackageProgressUpdate, string>? detailFormatter = null)
  {
    _requestCancel = requestCancel;
    _cancelingMessage = cancelingMessage;
    _detailFormatter = detailFormatter;
    Text = L.T(titleText);
    Size = new Size(500, 310);
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.CenterParent;
    BackColor = Color.FromArgb(25, 27, 36);
    ShowInTaskbar = false;

    Theme.EnableDoubleBuffer(this);

    var header = new Label
    {
      Text = L.T(titleText),
      Dock = DockStyle.Top,
      Height = 52,
      ForeColor = Color.FromArgb(135, 155, 255),
      Font = new Font(UiTypography.FamilyName, 12f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };

    var itemLabel = new Label
    {
      Text = string.IsNullOrWhiteSpace(itemTitle) ? L.T("Download") : itemTitle,
      Location = new Point(40, 62),
      Size = new Size(420, 24),
      ForeColor = Color.White,
      Font = new Font(UiTypography.FamilyName, 10.5f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleCenter
    };

    _lblStage = new Label
    {
      Text = L.T("Preparing"),
      Location = new Point(40, 96),
      Size = new Size(160, 22),
      ForeColor = Color.FromArgb(190, 200, 255),
      Font = new Font(UiTypography.FamilyName, 9.2f, FontStyle.Bold)
    };
    _lblPercent = new Label
    {
      Text = "0%",
      Location = new Point(300, 96),
      Size = new Size(160, 22),
      ForeColor = Color.White,
      Font = new Font(UiTypography.FamilyName, 9.2f, FontStyle.Bold),
      TextAlign = ContentAlignment.MiddleRight
    };

    _progressTrack = new Panel
    {
      Location = new Point(40, 126),
      Size = new Size(420, 14),
      BackColor = Color.FromArgb(43, 47, 62)
    };
    _progressFill = new Panel
    {
      Location = new Point(0, 0),
      Size = new Size(0, 14),
      BackColor = Color.FromArgb(114, 137, 218)
    };
    _progressTrack.Controls.Add(_progressFill);

    _lblMessage = new Label
    {
      Text = L.T(preparingMessage),
      Location = new Point(40, 150),
      Size = new Size(420, 64),
      ForeColor = Color.FromArgb(220, 225, 242),
      Font = new Font(UiTypography.FamilyName, 9f),
      TextAlign = ContentAlignment.MiddleCenter
    };
    _lblBytes = new Label
    {
      Text = "",
      Location = new Point(40, 214),
      Size = new Size(420, 24),
      ForeColor = Color.FromArgb(160, 166, 185),
      Font = new Font(UiTypography.FamilyName, 8.7f),
      TextAlign = ContentAlignment.MiddleCenter
    };

    var buttonBar = new Panel
    {
      Dock = DockStyle.Bottom,
      Height = 58,
      BackColor = Color.FromArgb(31, 34, 46)
    };
    _btnCancel = new Button
    {
      Text = L.T("Cancel"),
      Size = new Size(132, 36),
      BackColor = Color.FromArgb(54, 57, 72),
      ForeColor = Color.White,
      FlatStyle = FlatStyle.Flat,
      Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
      Cursor = Cursors.Hand
    };
    _btnCancel.FlatAppearance.BorderSize = 0;
    _btnCancel.Click += (_, _) => RequestCancel();
    buttonBar.Controls.Add(_btnCancel);
    // Centers the button again whenever the docked bar is laid out. For a 500px-wide bar this
    // gives x=(500-132)/2=184, and y=11 centers the 36px button in the 58px bar.
    buttonBar.Layout += (_, _) =>
    {
      _btnCancel.Location = new Point(
        (buttonBar.Width - _btnCancel.Width) / 2,
        11);
    };

    Controls.Add(itemLabel);
    Controls.Add(_lblStage);
    Controls.Add(_lblPercent);
    Controls.Add(_progressTrack);
    Controls.Add(_lblMessage);
    Controls.Add(_lblBytes);
    Controls.Add(buttonBar);
    Controls.Add(header);

    Paint += (_, e) =>
    {
      using var pen = new Pen(Theme.DialogBorder, 2f);
      e.Graphics.DrawRectangle(pen, 1, 1, Width - 2, Height - 2);
    };
  }

  /// <summary>
  /// Sets control properties directly, so it has to run on the form's UI thread; once the form is
  /// disposed it does nothing.
  /// </summary>
  public void ApplyUpdate(PackageProgressUpdate update)
  {
    if (IsDisposed) return;
    _lblStage.Text = L.T(update.Stage);
    _lblMessage.Text = L.T(update.Message);
    if (update.Percent.HasValue)
    {
      // Clamps the value, so 130 becomes 100 and -5 becomes 0.
      _percent = Math.Max(0, Math.Min(100, update.Percent.Value));
    }
    _lblPercent.Text = update.Percent.HasValue ? $"{_percent}%" : L.T("Preparing");
    // The default text divides the speed by 1,048,576, so 3,145,728 bytes per second shows as "·
    // 3.00 MB/s"; a speed of zero or less adds nothing.
    _lblBytes.Text = _detailFormatter?.Invoke(update)
      ?? (FormatProgressBytes(update.BytesReceived, update.TotalBytes)
      + (update.BytesPerSecond > 0 ? $" · {update.BytesPerSecond / 1_048_576.0:0.00} MB/s" : ""));
    UpdateProgressFill();
  }

  /// <summary>
  /// Must be called before the owner closes the form; without it, Close only starts a cancel
  /// request.
  /// </summary>
  public void AllowClose()
  {
    _allowClose = true;
  }

  protected override void OnShown(EventArgs e)
  {
    base.OnShown(e);
    // Sizes the fill again once the form is on screen, so it matches the track's width after
    // layout.
    UpdateProgressFill();
  }

  protected override void OnFormClosing(FormClosingEventArgs e)
  {
    if (!_allowClose)
    {
      e.Cancel = true;
      RequestCancel();
      return;
    }
    base.OnFormClosing(e);
  }

  private void RequestCancel()
  {
    if (_cancelRequested) return;
    _cancelRequested = true;
    _btnCancel.Enabled = false;
    _btnCancel.Text = L.T("Canceling...");
    _lblStage.Text = L.T("Canceling");
    _lblMessage.Text = L.T(_cancelingMessage);
    _requestCancel();
  }

  private void UpdateProgressFill()
  {
    // For example, a 420px track at 37% gives 155.4, which rounds to 155px; the result is then
    // clamped to the track width.
    var width = (int)Math.Round(_progressTrack.Width * (_percent / 100.0));
    _progressFill.Width = Math.Max(0, Math.Min(_progressTrack.Width, width));
    _progressFill.Height = _progressTrack.Height;
  }

  /// <summary>
  /// Shows "received / total" when the total is known and positive, "received downloaded" when only
  /// a positive count is known, and a placeholder otherwise.
  /// </summary>
  private static string FormatProgressBytes(long? received, long? total)
  {
    if (received.HasValue && total.HasValue && total.Value > 0)
      return FormatBytes(received.Value) + " / " + FormatBytes(total.Value);
    if (received.HasValue && received.Value > 0)
      return FormatBytes(received.Value) + " downloaded";
    return "Preparing download...";
  }

  /// <summary>
  /// Divides by 1024 until the value drops below 1024 or the unit reaches GB, so 1,572,864 becomes
  /// "1.5 MB" and 900 stays "900 B". Negative input is shown as 0 B.
  /// </summary>
  private static string FormatBytes(long bytes)
  {
    string[] labels = { "B", "KB", "MB", "GB" };
    var value = (double)Math.Max(0L, bytes);
    var i = 0;
    while (value >= 1024 && i < labels.Length - 1)
    {
      value /= 1024;
      i++;
    }
    return i == 0 ? $"{value:0} {labels[i]}" : $"{value:0.0} {labels[i]}";
  }
}

/*
 * Shows the user's feedback reports, loaded page by page through callbacks the caller supplies,
 * with a list, a detail pane, unread tracking and a mark-as-read action. FeedbackInboxPage and
 * FeedbackInboxItem receive JSON data, with snake_case names mapped by attributes, and turn it
 * into display text. Loading and marking read share one busy flag, so only one request runs at a
 * time. A cursor field holds the next page position, and the unread count comes from the server
 * and is lowered locally after each successful mark. The private Refresh re-derives the button
 * states and detail text after every change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen;

/// <summary>
/// One feedback report as returned by the server, with the display text derived from its fields.
/// </summary>
internal sealed class FeedbackInboxItem
{
    public long Id { get; set; }
    public string Target { get; set; } = "";
    [JsonPropertyName("game_name")] public string GameName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Message { get; set; } = "";
    public string Status { get; set; } = "new";
    [JsonPropertyName("public_revision")] public int PublicRevision { get; set; }
    [JsonPropertyName("seen_revision")] public int SeenRevision { get; set; }
    [JsonPropertyName("public_reply")] public string PublicReply { get; set; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("public_updated_at")] public string PublicUpdatedAt { get; set; } = "";
    /// <summary>
    /// Null or non-positive values both mean no reward.
    /// </summary>
    [JsonPropertyName("reward_days")] public int? RewardDays { get; set; }
    [JsonPropertyName("reward_status")] public string RewardStatus { get; set; } = "";
    /// <summary>
    /// Example: RewardDays 14 with status "granted" formats as 14 days and Granted; any other
    /// status with positive days shows the processing text.
    /// </summary>
    public string RewardText => RewardDays is > 0 ? L.F("Pro reward: {0} days · {1}", RewardDays, RewardStatus == "granted" ? L.T("Granted") : L.T("Processing, not yet granted")) : L.T("No reward granted yet");
    /// <summary>
    /// Example: public revision 3 against seen revision 2 is unread; the mark-as-read handler sets
    /// both to the same value.
    /// </summary>
    public bool Unread => PublicRevision > SeenRevision;
    /// <summary>
    /// Only the target value "game" shows the game name; every other target shows the fixed
    /// launcher label.
    /// </summary>
    public string About => Target == "game" ? GameName : "DrameVik Launcher";
    /// <summary>
    /// Unknown or empty statuses fall back to the Received text.
    /// </summary>
    public string State => Status switch { "new" => L.T("Received"), "reviewing" => L.T("Under review"), "planned" => L.T("Accepted"), "in_progress" => L.T("In progress"), "completed" => L.T("Completed"), "declined" => L.T("Not accepted"), _ => L.T("Received") };
    /// <summary>
    /// The ListBox displays this string, so the new-reply prefix appears and disappears with
    /// Unread.
    /// </summary>
    public override string ToString() => $"{(Unread ? L.T("● New reply  ") : "")}#{Id} · {About} · {State}";
}

internal sealed class FeedbackInboxPage
{
    public FeedbackInboxItem[] Items { get; set; } = Array.Empty<FeedbackInboxItem>();
    [JsonPropertyName("unread_count")] public int UnreadCount { get; set; }
    /// <summary>
    /// Null means no further page; it becomes the cursor and keeps Load more disabled.
    /// </summary>
    [JsonPropertyName("next_before_id")] public long? NextBeforeId { get; set; }
}

internal sealed class FeedbackInboxDialog : Form
{
    private readonly FlowLayoutPanel actions;
    private readonly ListBox list;
    private readonly Button read;
    /// <summary>
    /// Set while a load or mark-read request is pending, so overlapping clicks return early.
    /// </summary>
    private bool busy;
    private readonly TextBox detail;
    private readonly Button refresh;
    private readonly Button more;
    /// <summary>
    /// Passed to load when appending; it is replaced by each page's NextBeforeId.
    /// </summary>
    private long? cursor;
    private readonly Label notice;
    private int unread;
    /// <summary>
    /// Receives null for the first page or the cursor for the next one, and returns either a page
    /// or an error message.
    /// </summary>
    private readonly Func<long?, Task<(FeedbackInboxPage? Page, string? Error)>> load;
    /// <summary>
    /// Receives the item id and its public revision, and returns null on success or error text to
    /// show.
    /// </summary>
    private readonly Func<long, int, Task<string?>> markRead;

    internal FeedbackInboxDialog(Func<long?, Task<(FeedbackInboxPage? Page, string? Error)>> load, Func<long, int, Task<string?>> markRead)
    {
        this.load = load; this.markRead = markRead;
        Text = L.T("My feedback"); Size = new(820, 680); MinimumSize = new(600, 520); StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(23, 27, 39); ForeColor = Color.White; Font = new("Segoe UI", 10F); MinimizeBox = false; RightToLeft = L.RightToLeft ? RightToLeft.Yes : RightToLeft.No; RightToLeftLayout = L.RightToLeft;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var title = new Label { Text = L.T("My feedback and rewards"), AutoSize = true, Padding = new(0, 0, 0, 12), Dock = DockStyle.Fill, Font = new("Segoe UI", 17F, FontStyle.Bold) };
        notice = new() { Text = L.T("Loading feedback…"), AutoSize = true, Padding = new(0, 0, 0, 10), Dock = DockStyle.Fill, ForeColor = Color.LightSteelBlue };
        list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, BackColor = Color.FromArgb(32, 38, 53), ForeColor = Color.White, AccessibleName = L.T("Your feedback") };
        detail = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(27, 33, 47), ForeColor = Color.White, AccessibleName = L.T("Your feedback") };
        actions = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        refresh = Button(L.T("Refresh"), 100); more = Button(L.T("Load more"), 110); read = Button(L.T("Mark as read"), 130);
        var close = Button(L.T("Close"), 90);
        layout.Controls.Add(title, 0, 0); layout.Controls.Add(notice, 0, 1); layout.Controls.Add(list, 0, 2); layout.Controls.Add(detail, 0, 3); layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);
        refresh.Click += async (_, _) => await LoadAsync(false); more.Click += async (_, _) => await LoadAsync(true); read.Click += async (_, _) =>
        {
            // The IsDisposed checks after the await cover the dialog being closed while the
            // request is pending.
            if (busy || list.SelectedItem is not FeedbackInboxItem item) return;
            busy = true; Refresh();
            try
            {
                var error = await this.markRead(item.Id, item.PublicRevision);
                if (IsDisposed) return;
                if (error is not null) { notice.Text = error; return; }
                // Writing the item back into its own slot makes the ListBox call ToString again,
                // so the new-reply marker disappears. The local count is clamped so it never drops
                // below zero.
                item.SeenRevision = item.PublicRevision; unread = Math.Max(0, unread - 1); var index = list.Items.IndexOf(item); list.Items[index] = item; UpdateNotice();
            }
            catch { if (!IsDisposed) notice.Text = L.T("Could not mark as read. Please retry."); }
            finally { busy = false; if (!IsDisposed) Refresh(); }
        };
        list.SelectedIndexChanged += (_, _) => ShowDetail();
        close.Click += (_, _) => Close();
        // The first load waits until the form is shown rather than running in the constructor.
        Shown += async (_, _) => await LoadAsync(false);
        // Sets the initial button states; with no cursor yet, Load more stays disabled.
        Refresh();
    }
    private Button Button(string text, int width)
    {
        var button = new Button { Text = text, AutoSize = true, MinimumSize = new(width, 38), Padding = new(10, 0, 10, 0), FlatStyle = FlatStyle.Flat };
        actions.Controls.Add(button);
        return button;
    }
    private void ShowDetail()
    {
        var item = list.SelectedItem as FeedbackInboxItem;
        // Mark as read is enabled only for a selected unread item while no request is running.
        read.Enabled = !busy && item?.Unread == true;
        detail.Text = item is null ? L.T("Select feedback to see progress, rewards and replies.") : $"#{item.Id} · {item.About}\r\n{item.State} · {item.RewardText} · {L.T("Submitted")} {DisplayTime(item.CreatedAt)}\r\n\r\n{L.T("Your feedback")}\r\n{item.Message}\r\n\r\n{L.T("Team reply")}\r\n{(string.IsNullOrWhiteSpace(item.PublicReply) ? L.T("No reply yet. We have received your feedback.") : item.PublicReply)}\r\n\r\n{L.T("Last updated")}: {DisplayTime(item.PublicUpdatedAt)}";
    }
    private void Refresh()
    {
        refresh.Enabled = !busy;
        // Load more needs both an idle dialog and a cursor from the last page.
        more.Enabled = !busy && cursor is not null;
        ShowDetail();
    }

    private void UpdateNotice()
    {
        // A positive unread count takes priority over the empty-list and loaded messages; for
        // example, 3 shows the plural "3 feedback reports have updates".
        notice.Text = unread > 0 ? unread == 1 ? L.T("1 feedback report has an update.") : L.F("{0} feedback reports have updates.", unread) : list.Items.Count == 0 ? L.T("No feedback yet. Select Report an issue in the sidebar.") : L.T("Latest feedback loaded. Select an item for details.");
    }

    private async Task LoadAsync(bool append)
    {
        if (busy) return;
        busy = true; Refresh(); notice.Text = L.T("Loading feedback…");
        try
        {
            // A refresh passes null to start again from the first page, and Load more passes the
            // saved cursor.
            var (page, error) = await load(append ? cursor : null);
            if (IsDisposed) return;
            if (error is not null || page is null) { notice.Text = error ?? L.T("Could not load feedback. Please retry."); return; }
            // The selected id is captured before clearing, so a refresh can restore the same
            // report.
            var selectedId = (list.SelectedItem as FeedbackInboxItem)?.Id;
            // Clearing resets SelectedIndex to -1, which lets the restore step below run; when
            // appending, the current selection stays and that step is skipped.
            if (!append) list.Items.Clear();
            foreach (var item in page.Items ?? Array.Empty<FeedbackInboxItem>()) list.Items.Add(item);
            // The server's unread count replaces any local decrements.
            cursor = page.NextBeforeId; unread = page.UnreadCount;
            // FindIndex returns -1 when the previous id is missing or absent, and Math.Max turns
            // that into the first item. Example: if id 42 is now fifth, index 4 is selected.
            if (list.Items.Count > 0 && list.SelectedIndex < 0) { var index = list.Items.Cast<FeedbackInboxItem>().ToList().FindIndex(x => selectedId is not null && x.Id == selectedId); list.SelectedIndex = Math.Max(0, index); }
            UpdateNotice();
        }
        catch { if (!IsDisposed) notice.Text = L.T("Cannot connect to the server. Please retry."); }
        finally { busy = false; if (!IsDisposed){ Refresh(); } }
    }
    /// <summary>
    /// Parses with the invariant culture, treats text with no zone as UTC, and then shows local
    /// time in the current culture's short date and time pattern. Unparseable or empty text shows a
    /// dash.
    /// </summary>
    internal static string DisplayTime(string value) => DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var time) ? time.ToLocalTime().ToString("g") : "—";
}

/*
 * Runs the launcher's account prompts and loads the gift catalog. The async account handlers first
 * collect and check input through small modal forms, then call the account service with the
 * machine id from the runtime service, and report the result in a dialog. The modal forms are
 * built from shared factories for text boxes, labels and buttons. The gift catalog load is shared
 * between concurrent callers and kept in memory once it has items. Below that, the loader tries a
 * day-old persistent file, then the API endpoints, then static JSON files, then a stale persistent
 * file, and finally a bundled file.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using NAudio.Wave;
using LauncherNativeMethods = BelbeFen.NativeMethods;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    /// <summary>
    /// Sends the two checkbox states to the server. The weekly-free preference has no checkbox
    /// here, so it is carried over from the last known settings. The guard skips the call while the
    /// loading or busy flag is set or either checkbox does not exist, so a second toggle during a
    /// request sends nothing.
    /// </summary>
    private async Task SaveNotificationPreferencesFromLauncherAsync()
    {
        if (_accountNotificationUiLoading || _accountNotificationBusy || _chkAccountNewGameEmails == null || _chkAccountProductUpdateEmails == null)
        {
            return;
        }

        bool desiredNewGames = _chkAccountNewGameEmails.Checked;
        bool desiredProductUpdates = _chkAccountProductUpdateEmails.Checked;
        // The settings are captured before the await so that either failure path can put the
        // checkboxes back to their last saved state.
        var previous = _currentAccountSettings;
        bool desiredWeeklyFree = NotificationPreferenceEnabled(previous?.NotifyWeeklyFree, previous?.NotifyGameUpdates);
        _accountNotificationBusy = true;
        try
        {
            var hwid = _runtimeService.GetHwid();
            var result = await _accountService.SaveNotificationPreferencesAsync(hwid, desiredNewGames, desiredWeeklyFree, desiredProductUpdates);
            if (!result.Ok)
            {
                LauncherDialog.Show(this, result.Error ?? L.T("Unable to update email notification preferences."), L.T("Email Notifications"));
                SetAccountEmailPreferencesChecked(previous);
                return;
            }

            // The overall flag is set when any single preference is on. For example, new games
            // off, weekly free on and product updates off gives 1. The settings are rebuilt
            // locally rather than fetched again.
            bool notifications = desiredNewGames || desiredWeeklyFree || desiredProductUpdates;
            _currentAccountSettings = new LauncherAccountSettingsData(
                notifications ? 1 : 0,
                desiredNewGames ? 1 : 0,
                desiredWeeklyFree ? 1 : 0,
                desiredProductUpdates ? 1 : 0);
            _lblLibraryStatus.Text = L.T("Email notification preferences saved.");
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, L.F("Email notification preference update failed: {0}", ex.Message), L.T("Email Notifications"));
            SetAccountEmailPreferencesChecked(previous);
        }
        finally
        {
            // The busy flag is cleared in finally, so later toggles still save after a failed or
            // thrown request.
            _accountNotificationBusy = false;
        }
    }

    /// <summary>
    /// Returns without any network call if the prompt is cancelled or its local checks fail. The
    /// previous cursor is restored in finally, whatever the outcome.
    /// </summary>
    private async Task ChangePasswordFromLauncherAsync()
    {
        if (!TryPromptPasswordChange(out var oldPassword, out var newPassword))
        {
            return;
        }

        var previousCursor = Cursor;
        Cursor = Cursors.WaitCursor;
        try
        {
            var hwid = _runtimeService.GetHwid();
            var result = await _accountService.ChangePasswordAsync(hwid, oldPassword, newPassword);
            LauncherDialog.Show(this, result.Ok ? L.T("Password changed.") : (result.Error ?? L.T("Password change failed.")), L.T("Change Password"));
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, L.F("Password change failed: {0}", ex.Message), L.T("Change Password"));
        }
        finally
        {
            Cursor = previousCursor;
        }
    }

    /// <summary>
    /// If the user picks "Submit feedback", opens the product feedback dialog for the selected
    /// game. The message is prefilled with the local time, the title and the sanitized failure
    /// text, and ends with a "Steps to reproduce:" line for the user to complete.
    /// </summary>
    private void ShowFailureFeedback(string message, string title)
    {
        if (LauncherDialog.Confirm(this, message, title,
            L.T("Submit feedback"), L.T("Close")))
        {
            ShowProductFeedback(_selectedGame, L.F("Time: {0} (local)\r\n{1}: {2}\r\n\r\nSteps to reproduce:", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), title, DiagnosticContext.Sanitize(message)));
        }
    }

    /// <summary>
    /// Signed-in accounts only. The dialog gets callbacks instead of data, and each callback reads
    /// the machine id at the moment it is called.
    /// </summary>
    private void ShowMyFeedback()
    {
        if (!HasSignedInAccount())
        {
            LauncherDialog.Show(this, L.T("Please sign in to view your feedback."), L.T("My Feedback"));
            return;
        }
        // The first callback forwards whatever value the dialog supplies as its before argument.
        // The second marks one item read at a given revision.
        using var dialog = new FeedbackInboxDialog(
            before => _accountService.GetMyFeedbackAsync(_runtimeService.GetHwid(), before),
            (id, revision) => _accountService.MarkFeedbackReadAsync(_runtimeService.GetHwid(), id, revision));
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Signed-in accounts only. The game title is shown only when a game is passed. The library id
    /// sent with the feedback is 0 when there is no game.
    /// </summary>
    private void ShowProductFeedback(LauncherGameItem? game, string initialMessage = "")
    {
        if (!HasSignedInAccount())
        {
            LauncherDialog.Show(this, L.T("Please sign in to send feedback."), L.T("Feedback"));
            return;
        }

        // Passes ShowMyFeedback so the dialog can open the inbox, along with delegates for submit,
        // file upload, diagnostics export and quota checks. The two null arguments are passed as
        // they stand.
        using var dialog = new ProductFeedbackDialog(game is null ? null : DisplayGameTitle(game), (requestId, target, kind, message) => _accountService.SubmitFeedbackAsync(_runtimeService.GetHwid(), requestId, target, game is null ? 0 : GetLibraryGameId(game), kind, message), ShowMyFeedback, (id, uploadId, path, progress, ct) => _accountService.UploadFeedbackFileAsync(_runtimeService.GetHwid(), id, uploadId, path, progress, ct), Logger.ExportFeedbackDiagnostics, initialMessage, null, null, (action, id, files, ct) => _accountService.FeedbackQuotaAsync(_runtimeService.GetHwid(), action, id, files, ct));
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Builds a small context object and sends it with the report text. The context holds the
    /// launcher version, the API base URL, the selected game slug (empty if none) and the
    /// membership plan code, which is "free" when there is no membership.
    /// </summary>
    private async Task ReportIssueFromLauncherAsync()
    {
        if (!TryPromptIssueReport(out var message))
        {
            return;
        }

        var previousCursor = Cursor;
        Cursor = Cursors.WaitCursor;
        try
        {
            var hwid = _runtimeService.GetHwid();
            var result = await _accountService.ReportIssueAsync(
                hwid,
                message,
                new
                {
                    version = UpdateService.CurrentVersion,
                    apiBaseUrl = _runtimeService.Config.ApiBaseUrl,
                    game = _selectedGame?.Slug ?? "",
                    plan = _currentMembership?.PlanCode ?? "free"
                });
            // Logs whether the report was accepted, together with the message text and game slug,
            // before the result is shown.
            Logger.Info("[UserReport] Launcher diagnostic report submitted", new
            {
                ok = result.Ok,
                message,
                game = _selectedGame?.Slug ?? ""
            });
            LauncherDialog.Show(this, result.Ok ? L.T("Report sent. Thank you.") : (result.Error ?? L.T("Report failed.")), L.T("Report Issue"));
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, L.F("Report failed: {0}", ex.Message), L.T("Report Issue"));
        }
        finally
        {
            Cursor = previousCursor;
        }
    }

    /// <summary>
    /// Both out values stay empty on every false return. The checks run only after the form closes,
    /// so a rejected entry closes the dialog and the user must start again. The current password is
    /// not checked locally.
    /// </summary>
    private bool TryPromptPasswordChange(out string oldPassword, out string newPassword)
    {
        oldPassword = "";
        newPassword = "";

        using var form = new Form
        {
            Text = L.T("Change Password"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(420, 260),
            BackColor = Color.FromArgb(18, 20, 28),
        };

        // The text boxes are added to the form later through AddRange, while AddPromptLabel adds
        // each label to the form straight away.
        var oldBox = CreatePromptTextBox("Current password", 28, 54, true);
        var newBox = CreatePromptTextBox("New password", 28, 126, true);
        var confirmBox = CreatePromptTextBox("Repeat new password", 28, 178, true);
        AddPromptLabel(form, L.T("Current Password"), 28, 28);
        AddPromptLabel(form, L.T("New Password"), 28, 100);
        AddPromptLabel(form, L.T("Confirm Password"), 28, 152);

        var save = CreatePromptButton(L.T("Save"), 218, 216, Color.FromArgb(114, 137, 218));
        var cancel = CreatePromptButton(L.T("Cancel"), 316, 216, Color.FromArgb(48, 52, 68));
        // Giving the buttons a DialogResult makes a click close the modal form with that result.
        // AcceptButton and CancelButton tie Enter and Esc to the same buttons.
        save.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange(new Control[] { oldBox, newBox, confirmBox, save, cancel });
        form.AcceptButton = save;
        form.CancelButton = cancel;

        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }

        // Only the length of the new password is checked here. For example, a 7-character password
        // is refused and an 8-character one is allowed.
        if (newBox.Text.Length < 8)
        {
            LauncherDialog.Show(this, L.T("New password must be at least 8 characters."), L.T("Change Password"));
            return false;
        }
        // Ordinal comparison requires an exact character match, including case.
        if (!string.Equals(newBox.Text, confirmBox.Text, StringComparison.Ordinal))
        {
            LauncherDialog.Show(this, L.T("New passwords do not match."), L.T("Change Password"));
            return false;
        }

        oldPassword = oldBox.Text;
        newPassword = newBox.Text;
        return true;
    }

    /// <summary>
    /// The text box is the only input. The message is trimmed before its length is checked.
    /// </summary>
    private bool TryPromptIssueReport(out string message)
    {
        message = "";
        using var form = new Form
        {
            Text = L.T("Report Issue"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(520, 310),
            BackColor = Color.FromArgb(18, 20, 28),
        };

        AddPromptLabel(form, L.T("What happened?"), 28, 24);
        var box = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(28, 56),
            Size = new Size(464, 182),
            BackColor = Color.FromArgb(35, 38, 50),
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 10f),
            BorderStyle = BorderStyle.FixedSingle
        };
        var ok = CreatePromptButton(L.T("Send"), 290, 256, Color.FromArgb(18, 162, 210));
        var cancel = CreatePromptButton(L.T("Cancel"), 392, 256, Color.FromArgb(48, 52, 68));
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange(new Control[] { box, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }
        message = box.Text.Trim();
        // Fewer than 4 characters after trimming is refused. For example, "  ok  " trims to "ok",
        // which has length 2.
        if (message.Length < 4)
        {
            LauncherDialog.Show(this, L.T("Please enter a short description."), L.T("Report Issue"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// On true, profile holds the normalized entry. On false, it holds the last normalized value:
    /// the current profile if the first showing is cancelled, or the rejected entry if a later
    /// showing is cancelled.
    /// </summary>
    private bool ShowPresetSimulatorUserDialog(Form owner, PresetSimulatorUserProfile current, out PresetSimulatorUserProfile profile)
    {
        profile = NormalizePresetSimulatorUserProfile(current);
        using var form = new Form
        {
            Text = L.T("Simulator User"),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(520, 312),
            BackColor = Color.FromArgb(18, 20, 28),
        };

        AddPromptLabel(form, L.T("Nickname"), 28, 28);
        var nicknameBox = CreatePromptTextBox("Nickname", 28, 54, false);
        nicknameBox.Size = new Size(464, 32);
        nicknameBox.Text = profile.Nickname;

        AddPromptLabel(form, L.T("Avatar"), 28, 100);
        var avatarBox = CreatePromptTextBox("Avatar URL or local image", 28, 126, false);
        avatarBox.Size = new Size(356, 32);
        avatarBox.Text = profile.Avatar;
        var browse = CreatePromptButton(L.T("Browse"), 400, 126, Color.FromArgb(48, 72, 98));
        browse.Size = new Size(92, 32);
        // A chosen file path replaces the avatar text. A typed URL is kept unless a file is
        // picked.
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Choose simulator avatar",
                Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All files|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(form) == DialogResult.OK)
            {
                avatarBox.Text = dialog.FileName;
            }
        };

        AddPromptLabel(form, L.T("User ID"), 28, 172);
        var userIdBox = CreatePromptTextBox("User ID", 28, 198, false);
        userIdBox.Size = new Size(464, 32);
        // The stored id is shown with its prefix removed. The note below tells the user the
        // launcher adds a namespace before the id is sent to games.
        userIdBox.Text = StripPresetSimulatorUserIdPrefix(profile.RawUserId);
        var note = new Label
        {
            Text = L.T("Saved locally. Launcher namespaces this id before sending it to games."),
            Location = new Point(28, 234),
            Size = new Size(464, 20),
            ForeColor = Color.FromArgb(150, 160, 188),
            Font = new Font(UiTypography.FamilyName, 8.2f),
        };

        var save = CreatePromptButton(L.T("Save"), 306, 264, Color.FromArgb(18, 162, 210));
        var cancel = CreatePromptButton(L.T("Cancel"), 406, 264, Color.FromArgb(48, 52, 68));
        save.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        form.Controls.AddRange(new Control[] { nicknameBox, avatarBox, browse, userIdBox, note, save, cancel });
        form.AcceptButton = save;
        form.CancelButton = cancel;

        // Showing the same undisposed form again keeps what the user typed after a failed check.
        // Only cancelling or a configured profile ends the loop.
        while (true)
        {
            if (form.ShowDialog(owner) != DialogResult.OK)
            {
                return false;
            }

            profile = NormalizePresetSimulatorUserProfile(new PresetSimulatorUserProfile
            {
                Nickname = nicknameBox.Text,
                Avatar = avatarBox.Text,
                RawUserId = userIdBox.Text,
            });
            // IsPresetSimulatorUserProfileConfigured decides success. The error text names
            // nickname and User ID as the required fields.
            if (IsPresetSimulatorUserProfileConfigured(profile))
            {
                return true;
            }

            LauncherDialog.Show(owner, L.T("Nickname and User ID are required."), L.T("Simulator User"));
        }
    }

    /// <summary>
    /// Every prompt box starts at 360×32, and callers resize some of them. The placeholder text is
    /// used exactly as passed in.
    /// </summary>
    private TextBox CreatePromptTextBox(string placeholder, int x, int y, bool password)
    {
        return new TextBox
        {
            PlaceholderText = placeholder,
            Location = new Point(x, y),
            Size = new Size(360, 32),
            UseSystemPasswordChar = password,
            BackColor = Color.FromArgb(35, 38, 50),
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 10f),
            BorderStyle = BorderStyle.FixedSingle
        };
    }

    /// <summary>
    /// Adds the label directly to the given parent, so callers do not add it to Controls again.
    /// </summary>
    private void AddPromptLabel(Control parent, string text, int x, int y)
    {
        parent.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(220, 24),
            ForeColor = Color.FromArgb(198, 206, 238),
            Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold)
        });
    }

    /// <summary>
    /// Returns a fixed 86×34 flat button. The caller adds it to a form and sets its DialogResult.
    /// </summary>
    private Button CreatePromptButton(string text, int x, int y, Color backColor)
    {
        return new Button
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(86, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = backColor,
            ForeColor = Color.White,
            Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
            FlatAppearance = { BorderColor = Color.FromArgb(90, 98, 130) }
        };
    }

    /// <summary>
    /// Merges concurrent loads into one shared task under _giftCatalogLoadGate and returns the
    /// in-memory cache once it is set. Only a non-empty result is cached, and the first writer
    /// wins, so an empty result lets the next call try again. The shared task is cleared only if it
    /// is still the one that was awaited, so a newer load is never dropped. Any exception gives an
    /// empty list. Because of ConfigureAwait(false), the code after the await may run off the UI
    /// thread, which is why the lock is taken again.
    /// </summary>
    private async Task<List<GiftCatalogItem>> LoadGiftCatalogAsync()
    {
        Task<List<GiftCatalogItem>> loadTask;
        lock (_giftCatalogLoadGate)
        {
            if (_giftCatalogCache != null) return _giftCatalogCache;
            _giftCatalogLoadTask ??= LoadGiftCatalogUncachedAsync();
            loadTask = _giftCatalogLoadTask;
        }

        try
        {
            var loaded = await loadTask.ConfigureAwait(false);
            lock (_giftCatalogLoadGate)
            {
                if (loaded.Count > 0 && _giftCatalogCache == null)
                {
                    _giftCatalogCache = loaded;
                }
                if (ReferenceEquals(_giftCatalogLoadTask, loadTask)) _giftCatalogLoadTask = null;
                return _giftCatalogCache ?? loaded;
            }
        }
        catch
        {
            lock (_giftCatalogLoadGate)
            {
                if (ReferenceEquals(_giftCatalogLoadTask, loadTask)) _giftCatalogLoadTask = null;
            }
            return new List<GiftCatalogItem>();
        }
    }

    /// <summary>
    /// The persistent file is read first even when it is stale, so it can still be used if every
    /// network source fails.
    /// </summary>
    private async Task<List<GiftCatalogItem>> LoadGiftCatalogUncachedAsync()
    {
        var apiUrls = new List<string>();
        var staticUrls = new List<string>();

        var cachedCatalog = await TryLoadGiftCatalogFromPersistentCacheAsync().ConfigureAwait(false);
        // A non-empty cache file written less than 24 hours ago is returned without any network
        // call.
        if (cachedCatalog.Count > 0 && GiftCatalogCacheAge() < TimeSpan.FromHours(24))
        {
            return cachedCatalog;
        }

        // The trailing slash is trimmed so that a base URL ending in "/" does not produce a double
        // slash before "/api/gifts".
        var configured = _runtimeService.Config.ApiBaseUrl.TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(configured))
        {
            apiUrls.Add(configured + "/api/gifts");
            staticUrls.Add(configured + "/data/gifts_by_region.json");
            staticUrls.Add(configured + "/data/gifts.json");
        }
        // The fallback API host is added only if no configured endpoint already points to it. The
        // fallback static files are always added, and Distinct with a case-insensitive comparer
        // removes repeats.
        if (!apiUrls.Any(u => u.Contains("dramevik.com", StringComparison.OrdinalIgnoreCase)))
        {
            apiUrls.Add("https://dramevik.com/api/gifts");
        }
        staticUrls.Add("https://dramevik.com/data/gifts_by_region.json");
        staticUrls.Add("https://dramevik.com/data/gifts.json");

        foreach (var url in apiUrls.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var raw = await _http.GetStringAsync(url);
                // The raw response is passed through DecodeLauncherApiResponse before it is
                // parsed. It is accepted only when the envelope is Ok with an array Data holding
                // at least one gift. That list is normalized, written to the persistent cache and
                // returned.
                var envelope = JsonSerializer.Deserialize<NativeApiEnvelope>(LauncherNativeMethods.DecodeLauncherApiResponse(raw), _giftJson);
                if (envelope?.Ok == true && envelope.Data.ValueKind == JsonValueKind.Array)
                {
                    var gifts = JsonSerializer.Deserialize<List<GiftCatalogItem>>(envelope.Data, _giftJson);
                    if (gifts != null && gifts.Count > 0)
                    {
                        var normalized = NormalizeGiftCatalog(gifts);
                        await SaveGiftCatalogPersistentCacheAsync(normalized).ConfigureAwait(false);
                        return normalized;
                    }
                }
            }
            catch
            {
                // Try the next API endpoint.
            }
        }

        // Static files are tried in order, and the first non-empty result is saved to the
        // persistent cache.
        foreach (var url in staticUrls.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var gifts = await TryLoadGiftCatalogFromStaticJsonAsync(url);
            if (gifts.Count > 0)
            {
                await SaveGiftCatalogPersistentCacheAsync(gifts).ConfigureAwait(false);
                return gifts;
            }
        }

        // Stale cached data is preferred over the bundled file. Only when both are empty is an
        // empty list returned.
        if (cachedCatalog.Count > 0) return cachedCatalog;

        var bundledGifts = TryLoadGiftCatalogFromLocalJson(BundledGiftCatalogPath());
        return bundledGifts.Count > 0
            ? bundledGifts
            : new List<GiftCatalogItem>();
    }

    /// <summary>
    /// Returns TimeSpan.MaxValue when the file is missing, when reading its time fails, or when its
    /// write time is in the future. All three cases therefore fail the 24-hour freshness check.
    /// </summary>
    private static TimeSpan GiftCatalogCacheAge()
    {
        try
        {
            var path = GiftCatalogCachePath();
            if (!File.Exists(path)) return TimeSpan.MaxValue;
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
            return age < TimeSpan.Zero ? TimeSpan.MaxValue : age;
        }
        catch
        {
            return TimeSpan.MaxValue;
        }
    }

    /// <summary>
    /// Any read or parse error, or an empty list, gives an empty result, which callers treat as "no
    /// cache".
    /// </summary>
    private async Task<List<GiftCatalogItem>> TryLoadGiftCatalogFromPersistentCacheAsync()
    {
        try
        {
            var path = GiftCatalogCachePath();
            if (File.Exists(path))
            {
                var cached = JsonSerializer.Deserialize<List<GiftCatalogItem>>(await File.ReadAllTextAsync(path), _giftJson);
                if (cached != null && cached.Count > 0) return NormalizeGiftCatalog(cached);
            }
        }
        catch
        {
        }
        return new List<GiftCatalogItem>();
    }

    /// <summary>
    /// Writing is best effort and creates the cache directory first. Errors are swallowed so a
    /// failed save never hides a catalog that loaded.
    /// </summary>
    private async Task SaveGiftCatalogPersistentCacheAsync(List<GiftCatalogItem> gifts)
    {
        try
        {
            var path = GiftCatalogCachePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(gifts, _giftJsonWrite), Encoding.UTF8).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads synchronously. A missing file, a parse error or an empty list all give an empty
    /// result.
    /// </summary>
    private List<GiftCatalogItem> TryLoadGiftCatalogFromLocalJson(string path)
    {
        try
        {
            if (!File.Exists(path)) return new List<GiftCatalogItem>();
            var raw = File.ReadAllText(path, Encoding.UTF8);
            var gifts = JsonSerializer.Deserialize<List<GiftCatalogItem>>(raw, _giftJson);
            return gifts == null || gifts.Count == 0
                ? new List<GiftCatalogItem>()
                : NormalizeGiftCatalog(gifts);
        }
        catch
        {
            return new List<GiftCatalogItem>();
        }
    }

    /// <summary>
    /// Accepts two JSON shapes. A download failure returns empty at once, and each parse attempt
    /// catches its own errors.
    /// </summary>
    private async Task<List<GiftCatalogItem>> TryLoadGiftCatalogFromStaticJsonAsync(string url)
    {
        string raw;
        try
        {
            raw = await _http.GetStringAsync(url);
        }
        catch
        {
            return new List<GiftCatalogItem>();
        }

        try
        {
            // A flat array is tried first. JSON whose root is an object fails this parse and falls
            // through to the region map.
            var flatGifts = JsonSerializer.Deserialize<List<GiftCatalogItem>>(raw, _giftJson);
            if (flatGifts is { Count: > 0 }) return NormalizeGiftCatalog(flatGifts);
        }
        catch
        {
        }

        try
        {
            // In the map form, the lists of all regions are joined with SelectMany into one
            // sequence before normalizing.
            var byRegion = JsonSerializer.Deserialize<Dictionary<string, List<GiftCatalogItem>>>(raw, _giftJson);
            if (byRegion is { Count: > 0 })
            {
                return NormalizeGiftCatalog(byRegion.Values.SelectMany(x => x));
            }
        }
        catch
        {
        }

        return new List<GiftCatalogItem>();
    }
}

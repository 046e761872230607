/*
 * Holds the controls, data and timers of the gift tools dialog as fields, and provides the
 * handlers that work on them. Handlers are wired to these fields, so a field has to be assigned
 * before its handler can run. Overlay changes follow one path: ApplyOverlaySettings saves the
 * options, BuildMappingDocument and ConfigureOverlayService push a fresh snapshot to the overlay
 * service, and a restartable timer then calls RefreshOverlayPreviewAsync to reload the WebView2
 * preview. Simulator users are read, replaced and persisted through GetSelectedSimulatorUser and
 * StoreSimulatorUser. Preview audio started by the dialog is tracked by alias so StopPreviewAudio
 * can stop all of it at once.
 */
#nullable disable
using System.Net.Http;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web;
using System.Windows.Forms;
using NAudio.Wave;
using Control = System.Windows.Forms.Control;
using Timer = System.Windows.Forms.Timer;
using System.Runtime.InteropServices;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        private sealed partial class GiftToolsDialogState {
            public Form dlg;
            public ToolTip presetTips;
            /// <summary>
            /// Aliases of preview sounds that are still playing, stored trimmed so adding and
            /// removing an alias match even when callers pass surrounding whitespace.
            /// </summary>
            public HashSet<string> giftToolsPreviewAudioAliases;
            public LauncherForm launcher;
            public PresetSimulatorUserProfile selectedPresetSimulatorUser;
            public List<PresetSimulatorUserProfile> simulatorUserProfiles;
            public Action refreshPresetSimulatorUserPicker;
            public Label lblHelp;
            /// <summary>
            /// Position in the help hint's colour cycle, kept between 0 and 71 by PulseHelpHint.
            /// </summary>
            public int hintPulseStep;
            public Panel overlayPanel;
            public List<GiftCatalogItem> giftCatalog;
            public EffectArtworkDrafts artworkDrafts;
            public Timer presetAutoSaveTimer;
            /// <summary>
            /// Reason text handed to SavePresetRulesAsync when the auto-save timer fires.
            /// </summary>
            public string pendingAutoSaveReason;
            public bool copyingOverlay;
            public bool launchAfterSetup;
            public bool draftDirty;
            public OverlayGroupsEditor groupEditor;
            public SemaphoreSlim presetSaveLock;
            public GiftMappingFile mapping;
            public GiftEffectsFile effs;
            public Panel overlayPreviewShell;
            public List<GiftPresetRule> presetRules;
            public Dictionary<string, string> effectLabelOverrides;
            public WebView2 overlayPreviewWebView;
            public Label overlayPreviewStatus;
            public bool overlayBasicAllowed;
            /// <summary>
            /// Restartable delay timer: ScheduleOverlayPreviewRefresh restarts it, and its tick
            /// runs a single preview refresh.
            /// </summary>
            public Timer overlayPreviewTimer;
            /// <summary>
            /// While true, ApplyOverlaySettings returns at once, so settings can be set from code
            /// without saving or reconfiguring.
            /// </summary>
            public bool suppressOverlaySettingsChange;
            public string overlayFilter;
            public bool overlayCustomAllowed;
            public Panel overlaySourcePanel;
            public Color mapPreviewBack;
            public Panel presetListShell;
            public Panel presetEditor;
            public Color mapInputBack;
            public Button btnNewTrigger;
            public Button btnResetPresets;
            public Panel presetToolbar;
            public Button testEventsButton;
            public CheckBox testContentToggle;
            public GroupBox simulationHeader;
            public GiftSimulationQueue giftDelivery;
            public string simulationQuantities;
            public bool simulationDuplicate;
            public bool simulationEnd;
            public List<Button> simulationButtons;
            public Queue<string> receivedGiftFrames;
            public Label deliveryStatus;
            public bool giftDeliveryBusy;
            public string selectedPresetId;
            public FlowLayoutPanel presetRuleList;
            /// <summary>
            /// Audio file path per preset rule id; ReloadDefaultPresetsAsync rebuilds it with
            /// case-insensitive keys.
            /// </summary>
            public Dictionary<string, string> presetAudioPaths;
            /// <summary>
            /// Audio volume per preset rule id; GetPresetAudioVolume clamps each value on read and
            /// falls back to the default when an id has no entry.
            /// </summary>
            public Dictionary<string, int> presetAudioVolumes;
            public FlowLayoutPanel configFields;
            public GiftCatalogComboBox presetGiftInput;
            public PictureBox presetGiftPreview;
            public NumericUpDown presetLikeCount;
            public NumericUpDown presetAllLikeCount;
            public TextBox presetChatText;
            public ComboBox eventTypeCombo;
            public ComboBox effectCombo;
            public Dictionary<string, string> effectLabelById;
            public Dictionary<string, GiftEffectDef> effectById;
            public List<GiftEffectChoice> effectChoices;
            public Color colNeg;
            public Color colPos;
            public Button simulatorUserPicker;
            public Label simulatorUserLabel;
            public bool presetActionsLocked;
            public Button btnLockPresets;
            public TikTokGiftSimulator giftSimulator;
            public List<ValueTuple<Control, Action>> comboIndicators;
            public Timer giftSimulationTimer;
            public Dictionary<string, string> officialArtwork;
            public Button btnSaveDefault;
            public Panel btnBar;
            public LatestPresetSaveQueue presetSaveQueue;
            public string mapPath;
            public GiftMappingFile defaultMapping;
            public Color mapShellBack;
            public Panel tabBar;
            public Panel mappingTabPage;
            public Panel overlayTabPage;
            public Panel audioTabPage;
            public Button btnPresetsTab;
            public Button btnOverlayTab;
            public Button btnAudioTab;
            public GuideAttentionState guidePulse;
            public GuideInputGuard guideInput;
            public PresetQuickGuide quickGuide;
            public Control guideAnchor;
            public Panel overlaySourcePage;
            public Button guideReplayButton;
            public Control guideStartButton;
            public System.Windows.Forms.Timer hintPulseTimer;
            public EventHandler presetLayoutHandler;
            public Func<Button, bool> isVisibleTabButton;
            public Func<GiftPresetRule, EffectTestPanel.Item> toEffectTestItem;

            /// <summary>
            /// The 2-pixel pen draws on a rectangle one pixel in from each edge and two pixels
            /// smaller, so the whole line stays inside the form.
            /// </summary>
            internal void PaintDialogBorder(object sender, PaintEventArgs e) {
                using var pen = new Pen(Theme.DialogBorder, 2f);
            e.Graphics.DrawRectangle(pen, 1, 1, dlg.Width - 2, dlg.Height - 2);
            }

            internal void DisposePresetTips(object sender, EventArgs e) {
                presetTips.Dispose();
            }

            internal void TrackPreviewAudioAlias(string alias) {
                // Blank aliases are ignored, so nothing empty ever ends up in the set.
                if (!String.IsNullOrWhiteSpace(alias))
                        giftToolsPreviewAudioAliases.Add(alias.Trim());
            }

            internal void UntrackPreviewAudioAlias(string alias) {
                // Trims the same way TrackPreviewAudioAlias does, so an alias added with padding
                // can still be removed.
                if (!String.IsNullOrWhiteSpace(alias))
                        giftToolsPreviewAudioAliases.Remove(alias.Trim());
            }

            internal void StopPreviewAudio() {
                // The loop runs over a copy, so a change to the set during a Stop call cannot
                // break the enumeration; the set is then emptied.
                foreach (var alias in giftToolsPreviewAudioAliases.ToList())
                    launcher._localTriggerAudioService.Stop(alias);
                giftToolsPreviewAudioAliases.Clear();
            }

            internal PresetSimulatorUserProfile GetSelectedSimulatorUser() {
                // The cached selection is kept only if it is configured and its RawUserId,
                // ignoring case, is still in the profile list. Otherwise the stored selected id is
                // looked up again, and the result, which may be null, replaces the cache.
                if (IsPresetSimulatorUserProfileConfigured(selectedPresetSimulatorUser) &&
                    simulatorUserProfiles.Any(profile => String.Equals(profile.RawUserId, selectedPresetSimulatorUser.RawUserId, StringComparison.OrdinalIgnoreCase)))
                    return selectedPresetSimulatorUser;
                selectedPresetSimulatorUser = FindPresetSimulatorProfile(simulatorUserProfiles, LoadPresetSimulatorSelectedUserId());
                return selectedPresetSimulatorUser;
            }

            internal bool StoreSimulatorUser(Form owner, PresetSimulatorUserProfile profile, PresetSimulatorUserProfile replacing) {
                // The profile is normalized first, and an unconfigured one is rejected before
                // anything changes.
                profile = NormalizePresetSimulatorUserProfile(profile);
                if (!IsPresetSimulatorUserProfileConfigured(profile)) return false;
                int currentIndex = -1;
                // The slot to overwrite is found by the id of the user being replaced, so an edit
                // that changes the id keeps the same position. If that id is absent, the new
                // profile's own id is tried, so saving an id that already exists updates that
                // entry instead of adding a duplicate.
                if (replacing != null)
                    currentIndex = simulatorUserProfiles.FindIndex(item => String.Equals(item.RawUserId, replacing.RawUserId, StringComparison.OrdinalIgnoreCase));
                if (currentIndex < 0)
                    currentIndex = simulatorUserProfiles.FindIndex(item => String.Equals(item.RawUserId, profile.RawUserId, StringComparison.OrdinalIgnoreCase));
                if (currentIndex >= 0)
                    simulatorUserProfiles[currentIndex] = profile;
                else {
                    // The limit applies only when a new entry would be appended; replacing a
                    // profile never counts against it. Past the limit a message is shown and
                    // nothing is saved.
                    if (simulatorUserProfiles.Count >= PresetSimulatorMaxUsers) {
                        LauncherDialog.Show(owner, L.T("Simulator users are limited to 5. Edit an existing user instead."), L.T("Simulator User"));
                        return false;
                    }
                    simulatorUserProfiles.Add(profile);
                }
                // The list is normalized before the selection is looked up, so the selection
                // refers to an object in the normalized list. Then the list is persisted, the
                // selection is persisted if it was found, and the picker is redrawn.
                simulatorUserProfiles = NormalizePresetSimulatorUserProfiles(simulatorUserProfiles);
                selectedPresetSimulatorUser = FindPresetSimulatorProfile(simulatorUserProfiles, profile.RawUserId);
                SavePresetSimulatorUserProfiles(simulatorUserProfiles);
                if (selectedPresetSimulatorUser != null)
                    SavePresetSimulatorSelectedUser(selectedPresetSimulatorUser);
                refreshPresetSimulatorUserPicker?.Invoke();
                return true;
            }

            internal bool EditSimulatorUser(Form owner, PresetSimulatorUserProfile current, bool refreshRows) {
                // Shows the edit dialog and, on confirm, stores the result as a replacement for
                // current; with a null current the edited profile is added as a new user.
                // refreshRows rebuilds the preset rows so they show the new user.
                if (!launcher.ShowPresetSimulatorUserDialog(owner, current, out var edited)) return false;
                if (!StoreSimulatorUser(owner, edited, current)) return false;
                if (refreshRows) RebuildPresetRuleList(true);
                return true;
            }

            internal bool EnsureSimulatorUser(Form owner) {
                // Opens the dialog only when no usable user is selected, so callers can run this
                // before every simulation.
                if (IsPresetSimulatorUserProfileConfigured(GetSelectedSimulatorUser())) return true;
                return EditSimulatorUser(owner, null, false);
            }

            internal void PulseHelpHint(object sender, EventArgs e) {
                if (lblHelp.IsDisposed) return;
                // The step wraps at 72, and lightness = (sin(step·π/36)+1)/2 goes through one full
                // wave per 72 ticks. Step 0 gives 0.5, step 18 gives 1.0, and step 54 gives 0.0.
                // The label check stops the timer tick from touching a disposed control.
                hintPulseStep = (hintPulseStep + 1) % 72;
                double lightness = (Math.Sin(hintPulseStep * Math.PI / 36.0) + 1) / 2.0;
                lblHelp.ForeColor = BlendGoldAccent(lightness);
            }

            internal void PaintOverlayPanel(object sender, PaintEventArgs e) {
                using var accent = new Pen(Color.FromArgb(42, 112, 150));
                using var divider = new Pen(Color.FromArgb(56, 85, 112));
                // Accent line along the top edge; the divider sits at Height-1, the last visible
                // row.
                e.Graphics.DrawLine(accent, 0, 0, overlayPanel.Width, 0);
                e.Graphics.DrawLine(divider, 0, overlayPanel.Height - 1, overlayPanel.Width, overlayPanel.Height - 1);
            }

            internal Task<Image> LoadOverlayItemImage(GiftOverlayItem item) {
                // The gift is matched by name, ignoring case; when none matches, null is passed to
                // the loader.
                return GiftCatalogComboBox.LoadGiftImageAsync(
                giftCatalog.FirstOrDefault(g => g.Name.Equals(item.GiftName, StringComparison.OrdinalIgnoreCase)));
            }

            internal KeyValuePair<string, string> GetPresetAudioPathEntry(GiftPresetRule r) {    
                // A rule with a blank LocalAudioPath falls back to the legacy path stored under
                // its id; ReloadDefaultPresetsAsync uses the same rule.
                return new KeyValuePair<string, string>(r.Id,
                    String.IsNullOrWhiteSpace(r.LocalAudioPath) ? launcher.LoadLegacyPresetLocalAudioPath(r.Id) : r.LocalAudioPath);
            }

            internal void ClearArtworkDrafts(object sender, EventArgs e) {
                artworkDrafts.Clear();
            }

            internal void DisposeAutoSaveTimer(object sender, EventArgs e) {
                presetAutoSaveTimer.Dispose();
            }

            internal async void OnAutoSaveTick(object sender, EventArgs e) {
                // Stopping first makes each auto-save tick save only once, even though the save is
                // awaited. A disposed dialog skips the save.
                presetAutoSaveTimer.Stop();
            if (!dlg.IsDisposed) await SavePresetRulesAsync(pendingAutoSaveReason, true);
            }

            internal Task OnOverlayGroupChangedAsync(string groupId = null) {
                return Task.CompletedTask;
            }

            internal void PaintPreviewShell(object sender, PaintEventArgs e) {
                DrawCheckerboard(e.Graphics, overlayPreviewShell.ClientRectangle);
            using var pen = new Pen(Color.FromArgb(58, 93, 122));
            e.Graphics.DrawRectangle(pen, 0, 0, overlayPreviewShell.Width - 1, overlayPreviewShell.Height - 1);
            }

            internal void OnOverlayGroupChanged(string id) {
                _ = OnOverlayGroupChangedAsync(id);
            }

            internal void OnOverlaySettingsChanged() {
                ApplyOverlaySettings();
            }

            internal void OnOverlayLayoutChanged() {
                ScheduleOverlayPreviewRefresh();
            }

            internal GiftOverlayOptions GetOverlayOptions() {
                return groupEditor.Options;
            }

            internal string GetActiveOverlayGroup() {
                return groupEditor.ActiveId;
            }

            internal Dictionary<string, GiftMappingOverlayData> BuildOverlayProfiles() {
                // The profiles become mapping overlays keyed by group id, with case-insensitive
                // lookup.
                return groupEditor.Profiles.ToDictionary(kv => kv.Key, kv => ToGiftMappingOverlay(kv.Value, kv.Key), StringComparer.OrdinalIgnoreCase);
            }

            internal void ApplyOverlayData(GiftMappingFile doc) {
                var overlays = BuildOverlayProfiles();
            string activeId = GetActiveOverlayGroup();
            // If the active group has no profile, the overlay is built from the editor's current
            // options. A token is created only when the document has none, so an existing token is
            // kept.
            doc.Overlay = overlays.TryGetValue(activeId, out var active) ? active : ToGiftMappingOverlay(GetOverlayOptions(), activeId);
            doc.Overlays = overlays;
            if (String.IsNullOrWhiteSpace(doc.OverlayToken)) doc.OverlayToken = launcher.GetOrCreateGiftOverlayToken();
            }

            internal GiftMappingFile BuildMappingDocument() {
                // The base document is made from the rules and labels first; ApplyOverlayData then
                // sets its overlay fields, so the order of these two calls matters.
                var doc = launcher.CreateGiftMappingDocument(presetRules, GetOverlayOptions(), GetActiveOverlayGroup(), effectLabelOverrides: effectLabelOverrides);
            ApplyOverlayData(doc);
            return doc;
            }

            internal void ConfigureOverlayService(GiftOverlayOptions options) {
                // Each call builds a fresh document, so the snapshot reflects the current unsaved
                // rules. The same snapshot feeds the group editor's catalog and the overlay
                // service, so both see the same items.
                var doc = BuildMappingDocument();
            var snapshot = launcher.BuildGiftOverlaySnapshot(effs, doc, giftCatalog, options);
            groupEditor.SetCatalog(snapshot.Items);
            launcher._giftOverlayService.Configure(snapshot);
            }

            internal async Task EnsureOverlayPreviewAsync() {
                // Does nothing when overlays aren't allowed or the dialog is gone.
                if (!overlayBasicAllowed || dlg.IsDisposed) return;
            try
            {
                // The WebView is created only once. The handlers are attached after
                // EnsureCoreWebView2Async because CoreWebView2 is null until that call completes.
                if (overlayPreviewWebView == null)
                {
                    overlayPreviewWebView = new WebView2
                    {
                        Dock = DockStyle.Fill
                    };
                    overlayPreviewShell.Controls.Add(overlayPreviewWebView);

                    await overlayPreviewWebView.EnsureCoreWebView2Async();
                    overlayPreviewWebView.WebMessageReceived += OnOverlayPreviewMessage;
                    overlayPreviewWebView.CoreWebView2.ProcessFailed += OnOverlayPreviewProcessFailed;
                }
                await RefreshOverlayPreviewAsync();
            }
            catch(Exception ex)
            {
                if (!overlayPreviewStatus.IsDisposed)
                    overlayPreviewStatus.Text = L.F("Preview unavailable: {0}", ex.Message);
            }
            }

            internal void OnOverlayPreviewMessage(object sender, CoreWebView2WebMessageReceivedEventArgs message) {
                try
                {
                    // Only the in-dialog edit page may send layouts. Its URL is rebuilt here with
                    // default options, the active group and the localized labels, and must match
                    // the message source exactly.
                    string editSource = launcher.BuildGiftOverlayUrl(GiftOverlayOptions.Default, GetActiveOverlayGroup(), false)
                        + "&edit=1&fitLabel=" + Uri.EscapeDataString(L.T("Fit to view"))
                        + "&centerLabel=" + Uri.EscapeDataString(L.T("Center view"));
                    if (!String.Equals(message.Source, editSource, StringComparison.Ordinal)) return;
                    using var json = System.Text.Json.JsonDocument.Parse(message.WebMessageAsJson);
                    var root = json.RootElement;
                    string type=root.GetProperty("type").GetString();
                    // Message types other than a committed layout or a live-drag preview are
                    // ignored.
                    if(type!="overlay-layout" && type!="overlay-layout-preview") return;
                    var layout=System.Text.Json.JsonSerializer.Deserialize<GiftOverlayLayout>(
                        root.GetProperty("layout").GetRawText(),new System.Text.Json.JsonSerializerOptions(){PropertyNameCaseInsensitive=true});
                    if(layout!=null)
                    {
                        // A missing group string becomes empty. A preview message only shows the
                        // dragged layout, while overlay-layout applies it through the group
                        // editor.
                        string groupId=root.GetProperty("group").GetString()??"";
                        if(type=="overlay-layout-preview") groupEditor.PreviewDraggedLayout(groupId,layout);
                        else groupEditor.ApplyDraggedLayout(groupId,layout);
                    }
                }
                catch(Exception ex){ Logger.Warn("[Overlay] Ignored invalid preview edit: "+ex.Message); }
            }

            internal void OnOverlayPreviewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e) {
                if(!overlayPreviewStatus.IsDisposed)
                    overlayPreviewStatus.Text=L.F("Preview process failed: {0}", e.ProcessFailedKind);
            }

            internal async Task RefreshOverlayPreviewAsync() {
                // Returns until EnsureOverlayPreviewAsync has set up the WebView core, or when
                // overlays are off or the dialog is closed.
                if (!overlayBasicAllowed || overlayPreviewWebView?.CoreWebView2 == null || dlg.IsDisposed) return;
            string token = launcher.GetOrCreateGiftOverlayToken();
            var options = GetOverlayOptions();
            string group = GetActiveOverlayGroup();
            // A blank token means the overlay URL cannot be built, so the preview is marked
            // unavailable before the service is configured.
            if (string.IsNullOrWhiteSpace(token))
            {
                if (!overlayPreviewStatus.IsDisposed)
                    overlayPreviewStatus.Text = L.T("Preview unavailable: Overlay mapping data could not be saved.");
                return;
            }
            // The service is configured before the page loads, so the page gets the current
            // snapshot.
            ConfigureOverlayService(options);
            string browserUri = launcher.BuildGiftOverlayUrl(options, group);
            // A changed URL, compared ignoring case, is navigated to. For the same URL the
            // profile's browsing data is cleared instead of navigating.
            if (overlayPreviewWebView.Source == null
                || !String.Equals(overlayPreviewWebView.Source.AbsoluteUri, browserUri, StringComparison.OrdinalIgnoreCase))
            {
                overlayPreviewWebView.CoreWebView2.Navigate(browserUri);
            }
            else
            {
                await overlayPreviewWebView.CoreWebView2.Profile.ClearBrowsingDataAsync();
            }
            if (!overlayPreviewStatus.IsDisposed)
                overlayPreviewStatus.Text = L.T("Live preview");
            }

            internal void ScheduleOverlayPreviewRefresh() {
                if(!overlayBasicAllowed || dlg.IsDisposed) return;
            // Stop then Start restarts the interval, so a burst of changes leads to one refresh
            // after the last change.
            overlayPreviewTimer.Stop();
            overlayPreviewTimer.Start();
            }

            internal async void OnOverlayPreviewTimerTick(object sender, EventArgs e) {
                // The timer is stopped so each scheduling leads to only one refresh.
                overlayPreviewTimer.Stop();
            await RefreshOverlayPreviewAsync();
            }

            internal void ApplyOverlaySettings(bool refreshPreview = true) {
                if (suppressOverlaySettingsChange) return;
            string group = GetActiveOverlayGroup();
            // The active group becomes the saved filter. Custom options are saved only when
            // allowed, but the service is always reconfigured. The preset save runs in the
            // background and is not awaited.
            var options = launcher.EffectiveGiftOverlayOptions(GetOverlayOptions());
            overlayFilter = group;
            if (overlayCustomAllowed) launcher.SaveGiftOverlayOptions(options, group);
            launcher.SaveGiftOverlayFilter(group);
            ConfigureOverlayService(options);
            if (refreshPreview) ScheduleOverlayPreviewRefresh();
            _ = SavePresetRulesAsync("overlay updated");
            }

            internal void AttachOverlayPreviewShell() {
                groupEditor.PreviewHost.Controls.Add(overlayPreviewShell);
            }

            internal void LayoutOverlaySourcePanel(object sender, EventArgs e) {
                // Leaves a 10-pixel margin on each side and a 44-pixel band at the top; with
                // Max(0, …) a small panel gives zero size, not a negative one. A 300×200 client
                // area gives a 280×150 source panel at (10, 44).
                overlaySourcePanel.SetBounds(
            10, 44,
            Math.Max(0, overlayPanel.ClientSize.Width - 20),
            Math.Max(0, overlayPanel.ClientSize.Height - 50));
            }

            internal async void UpdateGiftPreview(PictureBox preview, GiftCatalogComboBox input) {
                // The old image is cleared before the lookup, so the preview never shows the
                // previous gift while a new one loads.
                var gift = input.FindGiftByText();
                preview.BackColor = mapPreviewBack;
                preview.Image = null;
                if (gift == null) return;
                string expectedName = gift.Name;
                // The Tag records which gift this load is for. After the await, the image is set
                // only if the box still exists and still expects that name, so a slow earlier load
                // cannot overwrite a newer choice.
                preview.Tag = expectedName;
                // A cached image is shown at once, with no await.
                if (GiftCatalogComboBox.TryGetCachedGiftImage(gift, out var cachedImage))
                {
                    preview.Image = cachedImage;
                    return;
                }
                var img = await GiftCatalogComboBox.LoadGiftImageAsync(gift);
                if (!preview.IsDisposed && String.Equals(preview.Tag as string, expectedName, StringComparison.OrdinalIgnoreCase))
                    preview.Image = img;
            }

            internal void PaintPresetListShell(object sender, PaintEventArgs e) {
                using var p = new Pen(Color.FromArgb(62, 68, 92));
                e.Graphics.DrawRectangle(p, 0, 0, presetListShell.Width - 1, presetListShell.Height - 1);
            }

            internal void OnPresetEditorEvent(object sender, EventArgs e) {
                UpdatePresetActionButtonState();
            }

            internal void OnPresetListResized(object sender, EventArgs e) {
                UpdatePresetRowWidths();
            }

            internal void OnPresetEditorResized(object sender, EventArgs e) {
                UpdatePresetRowWidths();
            }

            internal void PaintPresetEditor(object sender, PaintEventArgs e) {
                using var p = new Pen(Color.FromArgb(62, 68, 92));
                e.Graphics.DrawRectangle(p, 0, 0, presetEditor.Width - 1, presetEditor.Height - 1);
            }

            internal ComboBox CreateComboBox(int width) {
                // Drop-down list style allows only catalog choices, no free text; styling matches
                // the other factory inputs.
                return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = width,
                Height = 30,
                BackColor = mapInputBack, ForeColor = Color.White,
                Font = Theme.BodyFont, FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 4, 0, 10)
            };
            }

            internal void LayoutPresetToolbar() {
                int x = 0;
            // Each button is at least 140 wide or its text width plus 40. The buttons sit left to
            // right with 10-pixel gaps and are centred vertically. Text 150 pixels wide gives a
            // 190-pixel button, and the next one starts 10 pixels after it.
            foreach (var b in new[] { btnNewTrigger, btnResetPresets })
            {
                b.Width = Math.Max(140, TextRenderer.MeasureText(b.Text, b.Font).Width + 40);
                b.Height = 40;
                b.Left = x;
                b.Top = (presetToolbar.ClientSize.Height - b.Height) / 2;
                x = b.Right + 10;
            }
            // The toolbar is laid out once before the test button exists.
            if (testEventsButton == null) return;
            // The test button is shown only when staging test content is enabled.
            testEventsButton.Visible = launcher.ShowStagingTestContent;
            if(testContentToggle!=null)
            {
                // The toggle is right-aligned, moved 150 pixels further left while the test button
                // is visible, and never placed left of the last left-hand button.
                testContentToggle.Location=new Point(Math.Max(x,presetToolbar.ClientSize.Width-testContentToggle.Width-(launcher.ShowStagingTestContent?150:0)),(presetToolbar.ClientSize.Height-testContentToggle.Height)/2);
            }
            // At least 120 wide, flush right, but never overlapping the left-hand buttons.
            testEventsButton.Width = Math.Max(120, TextRenderer.MeasureText(testEventsButton.Text, testEventsButton.Font).Width + 28);
            testEventsButton.Left = Math.Max(x, presetToolbar.ClientSize.Width - testEventsButton.Width);
            testEventsButton.Height = 40;
            testEventsButton.Top = (presetToolbar.ClientSize.Height - testEventsButton.Height) / 2;
            }

            internal void OnPresetToolbarResize(object sender, EventArgs e) {
                LayoutPresetToolbar();
            }

            internal void OnPresetToolbarLayout(object sender, EventArgs e) {
                LayoutPresetToolbar();
            }

            internal void ToggleSimulationHeader(object sender, EventArgs e) {
                // The button text follows the header's new visibility, and row widths are
                // recalculated because the header takes space in the preset area.
                simulationHeader.Visible = !simulationHeader.Visible;
            testEventsButton.Text = simulationHeader.Visible ? L.T("Hide Tests") : L.T("Test Settings");
            UpdatePresetRowWidths();
            }

            internal void ShowSimulationSettings(object sender, EventArgs e) {
                // The dialog opens with the current delivery and simulation values. Cancel leaves
                // everything unchanged.
                using var dialog = new GiftSimulationSettingsDialog(giftDelivery.Mode, giftDelivery.DelayMilliseconds, simulationQuantities, simulationDuplicate, simulationEnd);
            if (dialog.ShowDialog(dlg) != DialogResult.OK) return;
            giftDelivery.Mode = dialog.Mode; giftDelivery.DelayMilliseconds = dialog.DelayMilliseconds;
            simulationQuantities = dialog.Quantities; simulationDuplicate = dialog.Duplicate; simulationEnd = dialog.EndCombo;
            // Buttons disposed with their rows are removed first. Each remaining label shows the
            // summed quantity: if ParseQuantities returns 1, 5 and 10, the text becomes "▶ ×16".
            simulationButtons.RemoveAll(g => g.IsDisposed);
            foreach (var button in simulationButtons) button.Text = "▶ ×" + TikTokGiftSimulator.ParseQuantities(simulationQuantities).Sum();
            }

            internal async Task ReloadDefaultPresetsAsync() {
            // Returns when the list or the dialog is already gone, so nothing is reset after
            // closing.
            if (presetRuleList == null || presetRuleList.IsDisposed || dlg.IsDisposed) return;
            // The rules go back to the game's default mapping, read when the dialog opened.
            presetRules = FilterValidPresetRules(CloneGiftMappingDocument(defaultMapping).Presets, effs);
            // Both dictionaries are rebuilt from the reset rules with case-insensitive keys, which
            // requires rule ids to be unique ignoring case.
            presetAudioPaths = presetRules.ToDictionary(
                r => r.Id,
                r => String.IsNullOrWhiteSpace(r.LocalAudioPath) ? launcher.LoadLegacyPresetLocalAudioPath(r.Id) : r.LocalAudioPath,
                StringComparer.OrdinalIgnoreCase);
            presetAudioVolumes = presetRules.ToDictionary(r => r.Id, r => r.LocalAudioVolume, StringComparer.OrdinalIgnoreCase);
            RebuildPresetRuleList();
            // Scrolls back to the top so the first rule, which the editor opens next, is in view.
            presetRuleList.AutoScrollPosition = new Point(0, 0);
            // The first rule is opened in the editor, and the reset is saved.
            LoadPresetStagingForRule(presetRules.FirstOrDefault());
            MarkPresetsDirty("reset");
            }

            internal TextBox CreateTextBox(string text, int width) {
                return new TextBox
            {
                Text = text,
                Width = width,
                Height = 30,
                BackColor = mapInputBack,
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.BodyFont,
                Margin = new Padding(0, 4, 0, 10)
            };
            }

            internal NumericUpDown CreateNumberInput(int value, int min, int max, int width = 120) {
                // The value is clamped into [min, max] before assignment, because NumericUpDown
                // does not accept an out-of-range Value. Asking for 500 with a maximum of 100
                // yields 100.
                return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Clamp(value, min, max),
                Width = width,
                Height = 30,
                BackColor = mapInputBack,
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.BodyFont,
                Margin = new Padding(0, 4, 0, 10)
            };
            }

            internal void SelectPresetRow(string id) {
                // The selected id is stored before painting, so other code sees the new selection
                // even though only the row colours change here.
                selectedPresetId = id;
            foreach (var row in presetRuleList.Controls.OfType<Panel>())
            {
                // Rows are matched by their Tag id, ignoring case. Child panels that had the row's
                // old background switch to the new one, while children with their own colour keep
                // it.
                bool self = String.Equals(row.Tag as string, id, StringComparison.OrdinalIgnoreCase);
                var oldBack = row.BackColor;
                row.BackColor = self ? Color.FromArgb(30, 38, 58) : Color.FromArgb(28, 30, 35);
                foreach (var child in row.Controls.OfType<Panel>())
                    if (child.BackColor == oldBack)
                        child.BackColor = row.BackColor;
                row.Invalidate();
            }
            }

            internal string DescribePresetAudio(string presetId) {
                string path;
            // Returns "None" when the preset has no entry or a blank path.
            if (!presetAudioPaths.TryGetValue(presetId, out path) || String.IsNullOrWhiteSpace(path))
                return L.T("None");
            string n;
            // Shows only the file name, falling back to the full path when GetFileName throws or
            // returns nothing. A path that no longer exists is labelled as missing, so
            // "sounds/ding.wav" shows as "ding.wav" or "Missing: ding.wav".
            try { n = System.IO.Path.GetFileName(path); } catch { n = path; }
            if (String.IsNullOrWhiteSpace(n)) n = path;
            return System.IO.File.Exists(path) ? n : L.F("Missing: {0}",n);
            }

            internal int GetPresetAudioVolume(string presetId) {    
                int volume;
            // A stored volume is clamped on every read, and an id with no entry gets the default
            // volume.
            return presetAudioVolumes.TryGetValue(presetId, out volume) ? ClampPresetAudioVolume(volume) : DefaultAudioVolumePercent;
            }
        }
    }
}

/*
 * Builds and opens the gift-setup editor for the active game. If a game workspace already exists,
 * the method switches to it; if an editor window is still open, it brings that window forward.
 * Otherwise it reads gift_effects.json and gift_effect_mapping.json from the game folder. It then
 * layers the captured default mapping and the persisted mapping onto them and awaits the gift
 * catalog before building any controls. All controls, timers, lookups and save machinery are
 * stored on one GiftToolsDialogState object, whose methods serve as the event handlers, so every
 * handler shares that single state. The finished form is then either mounted into the game
 * workspace with a setup start bar, or shown as a detached tool window.
 */
using Concentus;
using Concentus.Structs;
using Google.Protobuf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Runtime.InteropServices;
using System.Text.Json;
using Color = System.Drawing.Color;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Runs as async void from UI handlers, so control goes back to the caller at the catalog
        /// await; the _giftMapLoading flag and the _giftMapDlg check keep a repeated call from
        /// building a second editor in the meantime.
        /// </summary>
        private async void ShowGiftMappingDialog(bool launchAfterSetup = false)
        {
            // When a game workspace already hosts the editor, the main window switches to Library
            // > Games, calls SelectLive(false) on the workspace and opens nothing new.
            if (HasGameWorkspace)
            {
                ShowPanel("Library");
                ShowLibrarySection("Games");
                _gameWorkspace!.SelectLive(false);
                return;
            }
            // Only one editor exists at a time: a dialog that is still undisposed is re-centred
            // and activated instead of being rebuilt.
            if (_giftMapDlg != null && !_giftMapDlg.IsDisposed)
            {
                CenterDetachedToolWindow(_giftMapDlg);
                _giftMapDlg.Activate();
                return;
            }
            // True only while the gift catalog is being awaited below, so a click during that wait
            // is dropped silently.
            if (_giftMapLoading) return;
            _stagingTestContentEnabled = false;
            // Preconditions are a selected launch config and a configured game folder; if either
            // is missing, the method shows a message and returns before touching any file or
            // config.
            if (_activeLaunchCfg == null) { LauncherDialog.Show(this, L.T("Select a game and open Gift Tools from Games first."), L.T("Map")); return; }
            string? gameFolder = GetGameFolder();
            if (gameFolder == null) { LauncherDialog.Show(this, L.T("No game folder configured."), L.T("Map")); return; }

            // Only the effects file is required; the mapping file may be absent and is then
            // treated as an empty document.
            string effectsPath = Path.Combine(gameFolder, "gift_effects.json");
            string mapPath = Path.Combine(gameFolder, "gift_effect_mapping.json");

            if (!File.Exists(effectsPath)) { LauncherDialog.Show(this, L.T("gift_effects.json not found."), L.T("Map")); return; }
            GiftEffectsFile? effs;
            GiftMappingFile mapping;
            GiftMappingFile? defaultMapping;
            try
            {
                // The effects JSON goes through LocalizeActiveGiftEffects before it is
                // deserialized, and a null OverlayGroups list is replaced with an empty one, so
                // later code can enumerate it without null checks.
                string effectsJson = File.ReadAllText(effectsPath);
                effs = JsonSerializer.Deserialize<GiftEffectsFile>(LocalizeActiveGiftEffects(effectsJson), _giftJson);
                if (effs != null)
                    effs.OverlayGroups ??= new List<GiftOverlayGroup>();
                // A missing file and a file that deserializes to null both become a new
                // GiftMappingFile, and NormalizeGiftMappingDocument runs in every case.
                mapping = File.Exists(mapPath)
                    ? NormalizeGiftMappingDocument(JsonSerializer.Deserialize<GiftMappingFile>(File.ReadAllText(mapPath), _giftJson) ?? new GiftMappingFile())
                    : NormalizeGiftMappingDocument(new GiftMappingFile());
                // The file mapping goes through the same merge with an empty second document that
                // the captured default gets below, so both baselines receive identical processing
                // before the persisted mapping is layered on.
                if (effs != null)
                    mapping = MergeGiftMappings(mapping, new GiftMappingFile(), effs);

                // The default falls back to the file-derived mapping and is replaced only when a
                // captured default document reads successfully.
                defaultMapping = CloneGiftMappingDocument(mapping);
                if (TryReadActiveDefaultGiftMappingDocument(out GiftMappingFile? trustedDefault, out string defaultError))
                {
                    // The captured default is merged against the same effects list before use, so
                    // Reset Presets restores a document shaped like the working mapping.
                    if (effs != null) trustedDefault = MergeGiftMappings(trustedDefault!, new GiftMappingFile(), effs);
                    defaultMapping = CloneGiftMappingDocument(trustedDefault!);
                }
                else if (!string.IsNullOrWhiteSpace(_activeDefaultGiftMappingJson))
                    Logger.Warn("[Presets] Captured default mapping ignored: " + defaultError);
                // The persisted mapping is merged last, on top of the already merged document; a
                // persisted JSON that deserializes to null leaves mapping unchanged.
                if (effs != null && TryReadPersistedGiftMapping(out string persistedJson))
                {
                    GiftMappingFile? savedMapping = JsonSerializer.Deserialize<GiftMappingFile>(persistedJson, _giftJson);
                    if (savedMapping != null)
                        mapping = MergeGiftMappings(mapping, savedMapping, effs);
                }
            }
            catch (Exception ex) { LauncherDialog.Show(this, L.F("Parse error: {0}", ex.Message), L.T("Map")); return; }
            // Checked after the try block so that an effects file holding JSON null reports
            // "Invalid" rather than a parse error; reaching this point with null effs also means
            // none of the merges above ran.
            if (effs == null) { LauncherDialog.Show(this, L.T("Invalid gift_effects.json."), L.T("Map")); return; }
            // Saved only once both files have parsed and the effects document is valid.
            SaveConfig(GiftMappingOpenedConfigKey(), "1");

            // The flag is set before the await and cleared in finally, so a failed catalog load
            // still releases it; in setup mode the launcher form is disabled for the duration and
            // re-enabled only if it still exists.
            _giftMapLoading = true;
            if (launchAfterSetup) Enabled = false;
            List<GiftCatalogItem> giftCatalog;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which everything afterwards needs
                // because it creates and wires WinForms controls.
                giftCatalog = await LoadGiftCatalogAsync().ConfigureAwait(true);
            }
            finally
            {
                _giftMapLoading = false;
                if (launchAfterSetup && !IsDisposed) Enabled = true;
            }
            // The launcher can be closed during the await; in that case no dialog is built.
            if (IsDisposed) return;

            var dlg = new Form
            {
                Text = launchAfterSetup ? L.T("Game Setup") : L.T("Gift Setup"),
                Size = new Size(1180, 820), MinimumSize = new Size(820, 580),
                FormBorderStyle = FormBorderStyle.Sizable, MinimizeBox = true, MaximizeBox = true, ShowIcon = false, ShowInTaskbar = true,
                BackColor = Color.FromArgb(34, 24, 48), StartPosition = FormStartPosition.CenterParent
            };
            Theme.EnableDoubleBuffer(dlg);
            // Every handler wired below is a method on this state object, so controls, timers and
            // lookups are stored on it rather than captured by separate lambdas.
            var state = new GiftToolsDialogState { launcher = this, dlg = dlg, launchAfterSetup = launchAfterSetup, mapPath = mapPath, mapping = mapping, defaultMapping = defaultMapping, effs = effs, giftCatalog = giftCatalog };
            dlg.Paint += state.PaintDialogBorder;
            // The tooltip lives as long as the dialog and is released by DisposePresetTips when
            // the dialog is disposed.
            state.presetTips = new ToolTip { ShowAlways = true, AutoPopDelay = 15000, InitialDelay = 350, ReshowDelay = 100 };
            dlg.Disposed += state.DisposePresetTips;
            var panelBg = Color.FromArgb(47, 35, 66);
            var panel2Bg = Color.FromArgb(28, 21, 40);
            var mapShellBack = state.mapShellBack = Color.FromArgb(34, 24, 48);
            var mapInputBack = state.mapInputBack = Color.FromArgb(31, 35, 46);
            var mapPreviewBack = state.mapPreviewBack = Color.FromArgb(53, 44, 66);
            var colPos = state.colPos = Color.FromArgb(80, 200, 120);
            var colNeg = state.colNeg = Color.FromArgb(255, 100, 100);
            // Audio aliases are compared ignoring case, so "Boom" and "boom" count as one alias.
            state.giftToolsPreviewAudioAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            state.simulatorUserProfiles = LoadPresetSimulatorUserProfiles();
            state.selectedPresetSimulatorUser = FindPresetSimulatorProfile(state.simulatorUserProfiles, LoadPresetSimulatorSelectedUserId());
            state.refreshPresetSimulatorUserPicker = null;
            var lblHelp = state.lblHelp = new Label { Text = L.T("Ready-to-use presets are included. Customize them or start playing now."), ForeColor = Color.FromArgb(158, 166, 186), Font = new Font(UiTypography.FamilyName, 8.8f), Dock = DockStyle.Top, Height = 35, TextAlign = ContentAlignment.MiddleCenter };

            // At 55 ms per tick the step wraps at 480, giving one full pulse cycle every 480 × 55
            // = 26,400 ms; each tick repaints only the top 130 pixels of the dialog, where the
            // hint is drawn.
            state.hintPulseTimer = new System.Windows.Forms.Timer { Interval = 55 };
            state.hintPulseStep = 0;
            state.hintPulseTimer.Tick += (_, _) =>
            {
                state.hintPulseStep = (state.hintPulseStep + 1) % 480;
                dlg.Invalidate(new Rectangle(0, 0, dlg.ClientSize.Width, 130));
            };
            state.hintPulseTimer.Start();

            // === Overlay tab ===
            state.overlayBasicAllowed = CurrentGameHasBasicOverlay();
            state.overlayCustomAllowed = CurrentGameHasCustomOverlay();
            state.overlayFilter = LoadGiftOverlayFilter();
            state.overlayPanel = new Panel { Dock = DockStyle.Fill, Height = 600, BackColor = mapShellBack, Padding = new Padding(20, 12, 20, 12) };
                state.overlayPanel.Paint += state.PaintOverlayPanel;
            var overlayIntro = new Label { Text = L.T("Overlay for TikTok LIVE Studio"), Location = new Point(20, 13), Size = new Size(state.overlayPanel.Width - 40, 28), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, ForeColor = Color.FromArgb(116, 224, 255), Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            // The editor receives groups seeded for the game slug from the mapping's existing
            // overlays, converted by FromGiftMappingOverlay, together with the overlay items built
            // from effects, mapping and catalog.
            state.groupEditor = new OverlayGroupsEditor(
                OverlayGroupDefaults.Seed(GetActiveGameCloudSlug(),
                    mapping.Overlays.ToDictionary(kv => kv.Key, kv => FromGiftMappingOverlay(kv.Value)),
                BuildGiftOverlayItems(effs, mapping, giftCatalog).Item1),
                BuildGiftOverlayItems(effs, mapping, giftCatalog).Item1)
            {
                // GiftImageLoader lets the group editor fetch item images through the state
                // object.
                GameSlug = GetActiveGameCloudSlug(),
                GiftImageLoader = state.LoadOverlayItemImage
            };
            var overlayBody = state.overlaySourcePanel = new Panel { Location = new Point(20, 80), Size = new Size(state.overlayPanel.Width - 40, 190), BackColor = mapShellBack };
            // Its 700 ms ticks are handled by OnOverlayPreviewTimerTick.
            state.overlayPreviewTimer = new System.Windows.Forms.Timer { Interval = 700 };
            state.suppressOverlaySettingsChange = false;
            // Only rules that FilterValidPresetRules accepts against the loaded effects enter the
            // editor.
            state.presetRules = FilterValidPresetRules(mapping.Presets, effs);
            // Each rule is normalized and turned into a path entry; entries with a blank key or
            // value are dropped, and keys compare ignoring case, so two rules producing keys that
            // differ only by case would make ToDictionary throw.
            state.presetAudioPaths = state.presetRules.Select(r => state.GetPresetAudioPathEntry(NormalizePresetRule(r))).Where(x => !string.IsNullOrWhiteSpace(x.Key) && !string.IsNullOrWhiteSpace(x.Value)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
            // Volumes are keyed by normalized rule Id, ignoring case, and every value passes
            // through ClampPresetAudioVolume; rules with a blank Id get no entry.
            state.presetAudioVolumes = state.presetRules.Select(r => NormalizePresetRule(r)).Where(r => !string.IsNullOrWhiteSpace(r.Id)).ToDictionary(r => r.Id, r => ClampPresetAudioVolume(r.LocalAudioVolume), StringComparer.OrdinalIgnoreCase);
            state.effectLabelOverrides = NormalizeEffectLabelOverrides(mapping.EffectLabelOverrides);
            state.artworkDrafts = new EffectArtworkDrafts();
            state.draftDirty = false;
            // Artwork drafts are cleared when the dialog is disposed.
            dlg.Disposed += state.ClearArtworkDrafts;
            // A semaphore with one slot lets only one preset save run at a time, and the save
            // queue is built on that same lock.
            state.presetSaveLock = new SemaphoreSlim(1, 1);
            state.presetSaveQueue = new LatestPresetSaveQueue(state.presetSaveLock);
            // Auto-save changes are handled by OnAutoSaveTick every 350 ms, with "updated" as the
            // pending reason until a handler sets another.
            state.presetAutoSaveTimer = new System.Windows.Forms.Timer { Interval = 350 };
            state.pendingAutoSaveReason = "updated";
            // The timer is stopped and disposed first, so no tick can reach the queue or the
            // semaphore after they are disposed.
            dlg.Disposed += (_, _) => { state.presetAutoSaveTimer?.Stop(); state.presetAutoSaveTimer?.Dispose(); state.presetSaveQueue?.Dispose(); state.presetSaveLock?.Dispose(); };
            state.presetAutoSaveTimer.Tick += state.OnAutoSaveTick;
            state.copyingOverlay = false;
            var overlayPreviewStatus = state.overlayPreviewStatus = new Label
            {
                Dock = DockStyle.Top, Height = 28,
                Text = state.overlayBasicAllowed ? L.T("Live overlay preview") : L.T("Overlay preview requires game access."),
                ForeColor = state.overlayBasicAllowed ? Color.FromArgb(178, 205, 224) : Color.FromArgb(255, 190, 120),
                Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0), BackColor = Color.FromArgb(16, 22, 28)
            };
            // The WebView is hidden without basic overlay access, and its transparent default
            // background lets the shell's painted background show through.
            state.overlayPreviewWebView = new WebView2
            {
                Name = "overlayPreviewWebView", Dock = DockStyle.Fill, Visible = state.overlayBasicAllowed,
                DefaultBackgroundColor = Color.Transparent
            };
            state.overlayPreviewShell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
                state.overlayPreviewShell.Paint += state.PaintPreviewShell;
            // WinForms docks later-added controls first, so the status label, added after the
            // WebView, takes the top strip and the Fill WebView gets the rest; the same add order
            // (Fill first, edge-docked controls after) is used for the other panels below.
            state.overlayPreviewShell.Controls.Add(state.overlayPreviewWebView);
            state.overlayPreviewShell.Controls.Add(overlayPreviewStatus);
            state.overlaySourcePage = new Panel { Dock = DockStyle.Fill };
            state.overlaySourcePage.Controls.Add(state.groupEditor);
            // The copy runs as a discarded task, so the event handler returns at once while the
            // copy continues asynchronously.
            state.groupEditor.CopyRequested += target => _ = state.CopyOverlayLinkAsync(target);
            // An edit or a selection change saves the overlay settings and refreshes the preview.
            state.groupEditor.Edited += state.OnOverlaySettingsChanged;
            state.groupEditor.SelectionChanged += state.OnOverlaySettingsChanged;
            overlayBody.Controls.Add(state.overlaySourcePage);
            state.overlayPreviewTimer.Tick += state.OnOverlayPreviewTimerTick;
            // Called once directly so the source panel has its layout before the first SizeChanged
            // event.
            state.LayoutOverlaySourcePanel(null, EventArgs.Empty);
            state.overlayPanel.SizeChanged += state.LayoutOverlaySourcePanel;
            state.overlayPanel.Controls.AddRange(new Control[] { overlayIntro, overlayBody });
            state.AttachOverlayPreviewShell();

            // Effects with a blank Id are excluded; the label and effect lookups group ids
            // ignoring case and keep the first entry, so ids such as "Boost" and "boost" give one
            // entry carrying the first effect's label.
            var effectChoices = state.effectChoices = effs.Effects.Where(e => !string.IsNullOrWhiteSpace(e.Id)).Select(e => new GiftEffectChoice(e)).ToList();
            var effectLabelById = state.effectLabelById = effectChoices.GroupBy(e => e.Effect.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().ToString(), StringComparer.OrdinalIgnoreCase);
            var effectById = state.effectById = effectChoices.GroupBy(e => e.Effect.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Effect, StringComparer.OrdinalIgnoreCase);
            var duplicateEffectSelectionSns = effectChoices.Select((choice, index) => new { choice.Effect.Id, index })
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().index, StringComparer.OrdinalIgnoreCase);

            var presetPage = new Panel { Dock = DockStyle.Fill, BackColor = mapShellBack, Padding = new Padding(22, 12, 22, 12) };
            // The second column is absolute and 0 px wide, so the preset list fills the page while
            // the editor column, hidden below, takes no space.
            var presetColumns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
            presetColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            presetColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
            presetPage.Controls.Add(presetColumns);
            var presetListShell = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(25, 26, 38), Padding = new Padding(12), Margin = new Padding(0) };
            state.presetListShell = presetListShell;
                presetListShell.Paint += state.PaintPresetListShell;
            // The preset list shell is docked from the bottom up in add order: rules list as Fill,
            // then toolbar at the bottom, then hint and title at the top.
            var presetToolbarTitle = new Label { Text = L.T("LIVE event → Game action"), Dock = DockStyle.Top, Height = 46, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 15f, FontStyle.Bold) };
            var presetHint = new Label { Text = L.T("Click the left side of a row to choose the stream trigger.\nClick the right side to choose the game effect."), Dock = DockStyle.Top, Height = 0, Visible = false, ForeColor = Color.FromArgb(166, 176, 206), Font = new Font(UiTypography.FamilyName, 8.6f) };
            var presetToolbar = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 8) };
            state.presetToolbar = presetToolbar;
            // The toolbar buttons start out placed 8 px after each other's right edge;
            // LayoutPresetToolbar later recomputes their positions.
            state.btnNewTrigger = new Button { Text = L.T("Add interaction"), Size = new Size(126, 32), Location = new Point(0, 4), BackColor = Color.FromArgb(66, 103, 132), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold), Cursor = Cursors.Hand };
            state.btnNewTrigger.FlatAppearance.BorderSize = 0;
            state.btnLockPresets = new Button { Text = L.T("Lock"), Size = new Size(82, 32), Location = new Point(state.btnNewTrigger.Right + 8, 4), BackColor = Color.FromArgb(52, 56, 68), ForeColor = Color.FromArgb(218, 226, 244), FlatStyle = FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold), Cursor = Cursors.Hand };
            state.btnLockPresets.FlatAppearance.BorderColor = Color.FromArgb(84, 92, 118);
            state.btnResetPresets = new Button { Text = L.T("Reset Presets"), Size = new Size(120, 32), Location = new Point(state.btnLockPresets.Right + 8, 4), BackColor = Color.FromArgb(92, 42, 52), ForeColor = Color.FromArgb(255, 218, 224), FlatStyle = FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold), Cursor = Cursors.Hand };
            state.btnResetPresets.FlatAppearance.BorderColor = Color.FromArgb(170, 76, 92);
            state.presetActionsLocked = false;
            state.simulationHeader = null;
            state.testEventsButton = null;
            state.testContentToggle = null;
            state.simulatorUserLabel = null;
            state.simulatorUserPicker = null;
            presetToolbar.Controls.Add(state.btnNewTrigger);
            presetToolbar.Controls.Add(state.btnLockPresets);
            presetToolbar.Controls.Add(state.btnResetPresets);
            state.presetRuleList = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };
            state.presetRuleList.SizeChanged += (_, _) => state.UpdatePresetRowWidths();
            presetToolbar.SizeChanged += state.OnPresetToolbarResize;
            presetListShell.Resize += (_, _) => state.UpdatePresetSimulatorRect();
            presetListShell.Controls.Add(state.presetRuleList);
            presetListShell.Controls.Add(presetToolbar);
            presetListShell.Controls.Add(presetHint);
            presetListShell.Controls.Add(presetToolbarTitle);
            var presetEditor = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 24, 36), Padding = new Padding(14), Margin = new Padding(0) };
            state.presetEditor = presetEditor;
                presetEditor.Paint += state.PaintPresetEditor;
            presetColumns.Controls.Add(presetListShell, 0, 0);
            presetColumns.Controls.Add(presetEditor, 1, 0);
            presetEditor.Visible = false;
            var detailTitle = new Label { Text = L.T("Edit Preset"), Dock = DockStyle.Top, Height = 28, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold) };
            var guide = new Label { Text = L.T("Pick the TikTok event first, then choose the fixed game effect it should trigger."), Dock = DockStyle.Top, Height = 38, ForeColor = Color.FromArgb(166, 176, 206), Font = new Font(UiTypography.FamilyName, 8.6f) };
            var configCanvas = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent, Padding = new Padding(0, 4, 8, 0) };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.Transparent, Padding = new Padding(0, 8, 0, 0) };
            presetEditor.Controls.Add(configCanvas);
            presetEditor.Controls.Add(guide);
            presetEditor.Controls.Add(detailTitle);
            presetEditor.Controls.Add(actions);
            // Simulation state starts with a quantity text of "1", no duplicate or end flag, an
            // empty delivery queue and no received frames.
            state.giftSimulator = new TikTokGiftSimulator();
            state.simulationQuantities = "1";
            state.simulationDuplicate = false;
            state.simulationEnd = false;
            state.simulationButtons = new List<Button>();
            state.giftDelivery = new GiftSimulationQueue();
            state.giftDeliveryBusy = false;
            state.receivedGiftFrames = new Queue<string>();
            // The toolbar grows from 44 to 64 px so that the test controls fit under the preset
            // buttons.
            state.presetToolbar.Height = 64;
            state.testEventsButton = new Button { Text = L.T("Test Settings"), Size = new Size(120, 32), Location = new Point(state.btnResetPresets.Right + 12, 4), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(35, 97, 78), ForeColor = Color.White, Cursor = Cursors.Hand };
            presetToolbar.Controls.Add(state.testEventsButton);
            // The test-content checkbox is shown only for staging launcher configs and starts from
            // ShowStagingTestContent.
            state.testContentToggle = new CheckBox { Text = L.T("Show test content"), AutoSize = true, ForeColor = Color.FromArgb(240, 199, 92), Visible = IsStagingLauncherConfig(), Checked = ShowStagingTestContent };
            presetToolbar.Controls.Add(state.testContentToggle);
            // Each effect maps to its overlay image, or to an empty string when EffectArtworkDemo
            // marks the image as demo artwork.
            state.officialArtwork = effs.Effects.ToDictionary(e => e.Id, e => EffectArtworkDemo.IsDemo(e.OverlayImage) ? "" : e.OverlayImage!);
            state.btnLockPresets.Visible = false;
            presetToolbar.Layout += state.OnPresetToolbarLayout;
            // Button widths depend on their text, so any text change on these four buttons re-runs
            // the toolbar layout.
            foreach (var item in new[] { state.btnNewTrigger, state.btnLockPresets, state.btnResetPresets, state.testEventsButton })
                item.TextChanged += (_, _) => state.LayoutPresetToolbar();
            state.LayoutPresetToolbar();
            // The Test Settings group starts hidden and is brought in front of the rules list;
            // testEventsButton toggles it.
            var simulationHeader = new GroupBox { Text = L.T("Test Settings"), Size = new Size(700, 126), Visible = false,
                ForeColor = Color.FromArgb(168, 210, 240), BackColor = Color.FromArgb(28, 38, 52), Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold) };
            state.simulationHeader = simulationHeader;
            presetListShell.Controls.Add(simulationHeader);
            simulationHeader.BringToFront();
            state.testEventsButton.Click += state.ToggleSimulationHeader;
            var deliveryStatus = new Label { Text = L.T("Pending messages: 0"), AutoSize = true, Location = new Point(12, 61), ForeColor = Color.FromArgb(168, 190, 220) };
            state.deliveryStatus = deliveryStatus;
            var openTestButton = new Button { Text = "⚙ " + L.T("Test Settings"), Location = new Point(12, 86), Size = new Size(156, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(32, 64, 83), ForeColor = Color.FromArgb(210, 234, 246), Cursor = Cursors.Hand };
            openTestButton.FlatAppearance.BorderColor = Color.FromArgb(70, 118, 148);
            state.simulationHeader.Controls.AddRange(new Control[] { openTestButton, deliveryStatus });
            openTestButton.Click += state.ShowSimulationSettings;
            // Each indicator pairs a control with an action that clears it.
            var comboIndicators = state.comboIndicators = new List<(Control Control, Action Clear)>();
            // The event combo lists AllowedPresetEventChoices, and a selection change rebuilds the
            // event-specific fields.
            var eventTypeCombo = state.eventTypeCombo = state.CreateComboBox(280); eventTypeCombo.Items.AddRange(AllowedPresetEventChoices);
            var effectCombo = state.effectCombo = state.CreateComboBox(280);
            effectCombo.Items.AddRange(effectChoices.Cast<object>().ToArray());
            var configFields = new FlowLayoutPanel { Width = 500, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 6) };
            state.configFields = configFields;
            state.presetGiftInput = null;
            state.presetGiftPreview = null;
            state.presetLikeCount = null;
            state.presetAllLikeCount = null;
            state.presetChatText = null;
            state.selectedPresetId = null;
            state.simulatorUserLabel = new Label { Text = L.T("User"), AutoSize = false, ForeColor = Color.FromArgb(168, 190, 220), BackColor = Color.Transparent, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleRight };
            state.simulatorUserPicker = state.CreateSimulatorUserPicker();
            state.simulationHeader.Controls.AddRange(new Control[] { state.simulatorUserLabel, state.simulatorUserPicker });
            state.UpdatePresetSimulatorRect();
            // Every 50 ms the simulator's finished combos join the delivery queue and due frames
            // are delivered.
            state.giftSimulationTimer = new System.Windows.Forms.Timer { Interval = 50 };
            // The simulator timer starts immediately and runs until the dialog is closed.
            state.giftSimulationTimer.Tick += (_, _) => state.FlushGiftSimulator();
            state.giftSimulationTimer.Start();
            dlg.FormClosed += state.OnPresetDialogClosed;
            // The top-down flow keeps this order: event label, event combo, fields for the chosen
            // event, effect label, effect combo, so the event fields always sit between the two
            // selectors.
            var eventTypeLabel = MakeInfoRowLabel(L.T("Stream Event"), 22, new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold));
            var effectLabel = MakeInfoRowLabel(L.T("Game Effect"), 22, new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold));
            configCanvas.Controls.Add(eventTypeLabel); configCanvas.Controls.Add(eventTypeCombo);
            configCanvas.Controls.Add(configFields);
            configCanvas.Controls.Add(effectLabel); configCanvas.Controls.Add(effectCombo);
            eventTypeCombo.SelectedIndexChanged += (_, _) => state.RebuildConfigFields();
            var addButton = MakeWorkspaceButton(L.T("Add / Update Rule"), Color.FromArgb(66, 103, 132), 154);
            var newButton = MakeWorkspaceButton(L.T("New"), Color.FromArgb(52, 56, 75), 80);
            actions.Controls.Add(addButton);
            actions.Controls.Add(newButton);
            // The editor's New button and the toolbar's Add interaction button share one handler.
            newButton.Click += state.OnNewTriggerClicked;
            state.btnNewTrigger.Click += state.OnNewTriggerClicked;
            state.btnLockPresets.Click += state.OnLockPresetsClicked;
            // The reload is awaited inside the click handler on the UI thread.
            state.btnResetPresets.Click += async (_, _) => await state.ReloadDefaultPresetsAsync();
            addButton.Click += state.OnPresetDraftSaved;
            state.testContentToggle.CheckedChanged += state.OnTestContentToggleChanged;

            // The editor is staged from the first rule, or from null when there are none, before
            // the rule list is built and the button states are computed.
            state.LoadPresetStagingForRule(state.presetRules.FirstOrDefault()); state.RebuildPresetRuleList();
            state.UpdatePresetActionButtonState();

            var isStandalone = false;
            var btnBar = state.btnBar = new Panel { Dock = DockStyle.Bottom, Height = isStandalone ? 52 : 0, BackColor = panel2Bg, Visible = isStandalone };
            var btnSaveDefault = state.btnSaveDefault = new Button { Text = L.T("Save As Default"), Size = new Size(170, 36), BackColor = Color.FromArgb(72, 143, 92), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = Theme.SidebarFont, Cursor = Cursors.Hand };
            btnSaveDefault.FlatAppearance.BorderSize = 0;
            btnBar.Layout += state.OnButtonBarLayout;
            state.CenterPrimaryAction();
            // Save As Default is staging-only: SaveAsDefault asks for the staging password first.
            btnSaveDefault.Click += (_, _) => state.SaveAsDefault();

            // === Tab bar ===
            var dialogBody = new Panel { Dock = DockStyle.Fill, BackColor = mapShellBack };
            // Tab buttons are placed edge to edge at each previous button's Right, and Presets is
            // created in the selected state.
            var tabBar = state.tabBar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = mapShellBack, Padding = new Padding(0) };
                tabBar.Paint += state.OnTabBarPaint;
            var giftContentHost = new Panel { Dock = DockStyle.Fill, BackColor = mapShellBack };
            state.mappingTabPage = new Panel { Dock = DockStyle.Fill, BackColor = mapShellBack };
            // All three pages fill the same host, and Overlay and Audio start hidden, so
            // visibility alone decides which page shows.
            state.overlayTabPage = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(22, 22, 34), Visible = false };
            state.audioTabPage = new Panel { Dock = DockStyle.Fill, BackColor = mapShellBack, Visible = false };

            var btnPresetsTab = state.btnPresetsTab = MakeTabButton(L.T("Presets"), true);
            btnPresetsTab.Location = new Point(0, 0);
            var btnOverlayTab = state.btnOverlayTab = MakeTabButton(L.T("Overlay"), false);
            btnOverlayTab.Location = new Point(btnPresetsTab.Right, 0);
            var btnAudioTab = state.btnAudioTab = MakeTabButton(L.T("Audio"), false);
            btnAudioTab.Location = new Point(btnOverlayTab.Right, 0);

            btnPresetsTab.Click += state.OnPresetsTabClicked;
            btnOverlayTab.Click += state.OnOverlayTabClicked;
            btnAudioTab.Click += state.OnAudioTabClicked;

            state.mappingTabPage.Controls.Add(presetPage);
            state.mappingTabPage.Controls.Add(lblHelp);
            state.overlayTabPage.Controls.Add(state.overlayPanel);
            state.audioTabPage.Controls.Add(state.BuildAudioTab());

            giftContentHost.Controls.Add(state.audioTabPage);
            giftContentHost.Controls.Add(state.overlayTabPage);
            giftContentHost.Controls.Add(state.mappingTabPage);

            // The Audio tab button starts hidden even though its page is built.
            btnAudioTab.Visible = false;

            tabBar.Controls.Add(btnAudioTab);
            tabBar.Controls.Add(btnOverlayTab);
            tabBar.Controls.Add(btnPresetsTab);
            dialogBody.Controls.Add(giftContentHost);
            dialogBody.Controls.Add(tabBar);
            // In setup mode the tab bar is hidden and only the presets page shows.
            tabBar.Visible = !launchAfterSetup;

            state.guideStartButton = null;
            state.guidePulse = new GuideAttentionState();
            dlg.Disposed += state.DisposeGuidePulse;
            state.guideReplayButton = null;
            state.quickGuide = new PresetQuickGuide(launchAfterSetup);
            // The input guard is bound to both the dialog and the quick guide, and it is disposed
            // with the dialog.
            state.guideInput = new GuideInputGuard(dlg, state.quickGuide);
            dlg.Disposed += state.DisposeGuideInput;
            state.guideAnchor = null;
            dlg.Resize += state.OnGuideResizeTick;
            state.quickGuide.StepChanged += state.UpdateQuickGuide;
            // Dismissing the guide records it as seen and returns to the presets.
            state.quickGuide.Dismissed += state.FinishQuickGuide;
            // The width is at least 116 px, or the measured text width plus 28 px; a 100 px
            // caption gives 128 px.
            var replayButton = new Button { Text = L.T("Quick Guide"), Dock = DockStyle.Right, Width = Math.Max(116, TextRenderer.MeasureText(L.T("Quick Guide"), Theme.BodyFont).Width + 28), FlatStyle = FlatStyle.Flat, BackColor = panelBg, ForeColor = Color.FromArgb(255, 219, 132), Font = Theme.BodyFont, Cursor = Cursors.Hand };
            state.guideReplayButton = replayButton;
            replayButton.FlatAppearance.BorderSize = 0;
            replayButton.Click += state.StartSetupTesting;
            tabBar.Controls.Add(replayButton);
            // Brought to front so the right-docked replay button draws above any tab button it
            // overlaps.
            replayButton.BringToFront();
            // BeginInvoke posts PositionQuickGuide to the message loop, so it runs after the Shown
            // event has finished.
            dlg.Shown += (_, _) => BeginInvoke(new Action(state.PositionQuickGuide));
            dlg.FormClosing += state.OnEditorClosing;
            // Storing the dialog here lets the re-entry check at the top find it; OnEditorClosed
            // runs when the dialog is disposed.
            _giftMapDlg = dlg;
            dlg.Disposed += state.OnEditorClosed;

            if (isStandalone) btnBar.Controls.Add(btnSaveDefault);
            dlg.Controls.Add(dialogBody);
            if (isStandalone) dlg.Controls.Add(btnBar);
            dlg.Controls.Add(state.quickGuide);
            dlg.Shown += state.OnEditorShown;
            // FitToWorkingArea runs on Load, before the dialog is first shown.
            dlg.Load += state.FitToWorkingArea;

            // Setup mode adds a bottom bar with Previous, Start Game, Save settings and
            // speech-settings buttons, and mounts the dialog in the game workspace.
            if (launchAfterSetup)
            {
                var startBar = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(16, 12, 16, 12), BackColor = panel2Bg };
                var startHint = new Label { Text = L.T("Ready? Save your settings and start playing."), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(190, 197, 214), Font = Theme.BodyFont };
                var startButton = new Button { Text = L.T("▶ Start Game"), Dock = DockStyle.Right, Width = 224, BackColor = Color.FromArgb(248, 201, 84), ForeColor = Color.FromArgb(28, 25, 19), FlatStyle = FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 13f, FontStyle.Bold), Cursor = Cursors.Hand };
                state.guideStartButton = startButton;
                startButton.FlatAppearance.BorderSize = 0;
                startButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 218, 118);
                startBar.Controls.Add(startHint);
                startBar.Controls.Add(startButton);
                var saveButton = new Button { Text = L.T("Save settings"), Name = "WorkspaceSave", Dock = DockStyle.Right, Width = 170, FlatStyle = FlatStyle.Flat, BackColor = EmbeddedGameWorkspace.SelectedBlue, ForeColor = Color.White, Font = Theme.BodyFont };
                saveButton.Click += (_, _) => state.SaveWorkspaceClicked();
                startBar.Controls.Add(saveButton);
                // The save, previous, start and hint controls are stored on the launcher so the
                // workspace can drive them.
                _workspaceSave = saveButton;
                // The speech button is visible only when the text-to-speech feature is enabled,
                // and it is placed under the start button by the bar's layout handler.
                var audioButton = new Button { Text = L.T("Speech settings"), Width = 156, FlatStyle = FlatStyle.Flat, BackColor = EmbeddedGameWorkspace.SelectedBlue, ForeColor = Color.White, Visible = LauncherTextToSpeechService.FeatureEnabled };
                audioButton.Click += state.OnRoomAudioRequested;
                startBar.Controls.Add(audioButton);
                _workspaceSetupStep = state.ShowGuideStepTab;
                var previousButton = new Button { Text = L.T("Previous"), Dock = DockStyle.Left, Width = 120, FlatStyle = FlatStyle.Flat, BackColor = EmbeddedGameWorkspace.SelectedBlue, ForeColor = Color.White, Font = Theme.BodyFont };
                previousButton.Click += (_, _) => state.StepBackClicked();
                startBar.Controls.Add(previousButton);
                // Docking is removed so the Layout handler positions these controls by hand.
                foreach (var right in new[] { previousButton, startButton, saveButton }) right.Dock = DockStyle.None;
                startHint.Dock = DockStyle.None;
                startBar.Layout += (_, _) =>
                {
                    // Example with a 1164 px wide bar: Save sits at 1164 − 16 − 170 = 978 and
                    // Start at 978 − 12 − 224 = 742, both vertically centred, while Previous stays
                    // 16 px from the left.
                    saveButton.Left = startBar.ClientSize.Width - 16 - saveButton.Width; saveButton.Top = (startBar.ClientSize.Height - saveButton.Height) / 2;
                    startButton.Left = saveButton.Left - 12 - startButton.Width; startButton.Top = saveButton.Top;
                    audioButton.Left = startButton.Left; audioButton.Top = startButton.Bottom + 10;
                    previousButton.Left = 16; previousButton.Top = (startBar.ClientSize.Height - previousButton.Height) / 2;
                    startHint.Bounds = new Rectangle(saveButton.Right + 16, (startBar.ClientSize.Height - 42) / 2, 260, 42);
                };
                // The bar is visible whenever Previous or Save is visible, re-checked each time
                // any of the three buttons changes visibility.
                EventHandler syncSetupNavigation = (_, _) => { startBar.Visible = previousButton.Visible || saveButton.Visible; };
                foreach (var right in new[] { previousButton, startButton, saveButton })
                    right.VisibleChanged += syncSetupNavigation;
                _workspacePrevious = previousButton; _workspaceStart = startButton; _workspaceHint = startHint;
                startButton.Click += (_, _) => state.PrimaryActionClicked();
                // The workspace receives the async save delegate and the unsaved-draft check;
                // testing is configured only if mounting left a workspace instance.
                MountGameWorkspace(dlg, startBar, state.SaveEmbeddedWorkspaceAsync, state.HasUnsavedDraft);
                _gameWorkspace?.ConfigureTesting(state.PresetTestItems, state.CanRunPresetTests, state.SimulatePresetAsync);
            }
            else
            {
                // Outside setup mode the editor opens as a separate tool window.
                ShowDetachedGiftToolsWindow(dlg);
            }
        }
    }
}

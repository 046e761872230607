using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using FenneRen.Middleware;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Text.Json;
using System.Linq;
using Microsoft.Win32;
using System.Threading.Channels;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    private sealed partial class GiftToolsDialogState
    {
        internal Panel BuildPresetCard(GiftPresetRule sourceRule)
        {
            var rule = NormalizePresetRule(sourceRule);
            effectById.TryGetValue(rule.EffectId, out var effect);
            var effectTitle = effect == null ? GetEffectDisplayLabel(rule.EffectId) : QuantityEffectLabel(mapping.EffectLabelOverrides, effect, rule);
            // An effect counts only if one was found and the rule's id is not blank. Later code
            // uses effect! only behind this flag.
            bool hasEffect = effect != null && !string.IsNullOrWhiteSpace(rule.EffectId);
            bool negativeEffect = string.Equals(EffectivePresetEffectPolarity(rule, effect), "negative", StringComparison.OrdinalIgnoreCase);
            bool giftTriggerRule = string.Equals(rule.EventType, "gift", StringComparison.OrdinalIgnoreCase);
            var giftName = GetPresetConfigValue(rule.EventConfig, "gift_name");
            // Only gift rules look up the catalog. The first matching item wins, and no match
            // leaves the placeholder artwork and hides the price.
            GiftCatalogItem? giftRecord = giftTriggerRule
                ? giftCatalog.FirstOrDefault(item => GiftMatchesConfig(item, rule.EventConfig))
                : null;
            bool selected = string.Equals(rule.Id, selectedPresetId, StringComparison.OrdinalIgnoreCase);
            // A negative index shows "-" and turns off both arrows: up needs an index above 0, and
            // down needs a non-negative index before the last rule.
            int ruleIndex = GetPresetRuleIndex(rule.Id);
            bool canMoveUp = ruleIndex > 0;
            bool canMoveDown = ruleIndex >= 0 && ruleIndex < presetRules.Count - 1;

            var card = new Panel
            {
                Width = GetPresetCardWidth(),
                Height = 152,
                BackColor = selected ? Color.FromArgb(34, 38, 58) : Color.FromArgb(28, 34, 35),
                Margin = new Padding(0, 0, 0, 10),
                Tag = rule.Id
            };
            // The border is drawn at Width−1 and Height−1 because a 1 px pen rectangle covers one
            // pixel more than its size. The color uses the selection state captured when the card
            // was built.
            card.Paint += (_, e) =>
            {
                var border = selected ? Color.FromArgb(92, 156, 232) : Color.FromArgb(66, 73, 94);
                using var pen = new Pen(border, 1); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
            };

            const int outerMargin = 10;
            const int folderGap = 10;
            const int orderWidth = 46;
            const int arrowWidth = 52;
            const int deleteWidth = RelaySilenceTimeoutSeconds;
            // The trigger column is one fifth of the card width, kept within 218–268. Example: a
            // 1200 px card gives 240, and a 1500 px card is capped at 268.
            int triggerWidth = Math.Min(268, Math.Max(218, card.Width / 5));
            // Any leftover width is split only between the effect and sound columns.
            int flowWidth = Math.Max(430, card.Width - outerMargin * 2 - orderWidth - triggerWidth - arrowWidth - deleteWidth - folderGap * 5);
            int effectWidth = flowWidth / 2;
            int audioWidth = flowWidth - effectWidth;
            // Columns are laid left to right with one folderGap after each, so every x depends on
            // all the widths before it.
            int xOrder = outerMargin, xTrigger = xOrder + orderWidth + folderGap, xArrow = xTrigger + triggerWidth + folderGap, xEffect = xArrow + arrowWidth + folderGap, xAudio = xEffect + effectWidth + folderGap, xDelete = xAudio + audioWidth + folderGap;
            var areaColor = Color.FromArgb(27, 34, 38);
            presetZoneBorder = Color.FromArgb(74, 82, 104);
            var orderZone = new Panel { Location = new Point(xOrder, 10), Size = new Size(orderWidth, 132), BackColor = Color.FromArgb(23, 26, 36) };
            orderZone.Paint += (_, e) => DrawPresetZone(e, orderZone);
            var moveUp = MakeStepperLabel("▲", 8, canMoveUp, () => MovePresetRule(rule.Id, -1));
            var orderNumber = new Label { Text = ruleIndex < 0 ? "-" : (ruleIndex + 1).ToString(CultureInfo.InvariantCulture), Location = new Point((orderZone.Width - 34) / 2, (orderZone.Height - 26) / 2), Size = new Size(34, 26), BackColor = Color.Transparent, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            var moveDown = MakeStepperLabel("▼", 96, canMoveDown, () => MovePresetRule(rule.Id, 1));
            orderZone.Controls.Add(moveUp);
            orderZone.Controls.Add(orderNumber);
            orderZone.Controls.Add(moveDown);

            var triggerZone = new Panel { Location = new Point(xTrigger, 10), Size = new Size(triggerWidth, 132), BackColor = areaColor };
            triggerZone.Paint += (_, e) => DrawPresetZone(e, triggerZone);
            var artworkPlaceholder = new Panel { Location = new Point(14, 12), Size = new Size(62, 62), BackColor = Color.FromArgb(24, 26, 34) };
            artworkPlaceholder.Paint += (_, e) => DrawFolderEdge(e, artworkPlaceholder);
            PictureBox? artwork = null;
            if (giftRecord != null)
            {
                artwork = new PictureBox { Location = artworkPlaceholder.Location, Size = artworkPlaceholder.Size, BackColor = Color.FromArgb(24, 26, 34), SizeMode = PictureBoxSizeMode.Zoom };
                ShowGiftPreview(artwork, giftRecord);
            }
            // The price is shown only for a catalog gift worth more than zero coins.
            var priceLabel = new Label { Text = FormatGiftCoins(giftRecord), Location = new Point(8, 82), Size = new Size(74, 12), BackColor = Color.Transparent, ForeColor = Color.FromArgb(255, 214, 88), Font = new Font(UiTypography.FamilyName, 7.4f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true, Visible = giftRecord != null && giftRecord.Coins > 0 };
            var triggerText = new Label { Text = giftRecord != null ? giftRecord.Name : PresetEventLabel(rule), Location = new Point(88, 14), Size = new Size(Math.Max(104, triggerZone.Width - 108), 50), ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 8.7f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var triggerMeta = new Label { Text = giftRecord != null ? L.T("Gift") : L.T("Trigger condition"), Location = new Point(88, 64), Size = new Size(Math.Max(104, triggerZone.Width - 108), 22), ForeColor = Color.FromArgb(190, 198, 220), Font = new Font(UiTypography.FamilyName, 8f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var triggerChange = new Label { Text = L.T("Choose Live Event"), Name = "GuideLiveEvent", Location = new Point(88, 96), Size = new Size(Math.Min(128, Math.Max(104, triggerZone.Width - 120)), 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            presetTips.SetToolTip(triggerChange, L.T("Choose which LIVE interaction triggers this rule: a gift, likes, a follow, a share, a viewer joining, or a chat message."));
            triggerChange.AccessibleName = L.T("Choose Live Event");
            // The flag is set only while the catalog window is open, and finally clears it and the
            // pending flag even if the window throws. The status line is reset only when no run is
            // active.
            triggerChange.Click += (_, _) => { if (presetActionsLocked) { ShowPresetsLockedReminder(); return; } TriggerSelectorOpen = true; try { ShowTriggerCatalogWindow(rule); } finally { TriggerSelectorOpen = false; isSimulationPending = false; if (!runActive) StatusLabel.Text = "No event has been received."; } };
            triggerZone.Controls.Add(triggerChange);
            triggerZone.Controls.Add(triggerMeta);
            triggerZone.Controls.Add(triggerText);
            if (artwork != null) triggerZone.Controls.Add(artwork);
            else triggerZone.Controls.Add(artworkPlaceholder);
            triggerZone.Controls.Add(priceLabel);

            var arrow = new Panel { Location = new Point(xArrow, 10), Size = new Size(arrowWidth, 132), BackColor = Color.FromArgb(23, 26, 36) };
            arrow.Paint += (_, e) => DrawPresetZone(e, arrow);

            var effectZone = new Panel { Location = new Point(xEffect, 10), Size = new Size(effectWidth, 132), BackColor = areaColor, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            effectZone.Paint += (_, e) => DrawPresetZone(e, effectZone);
            var effectBadge = new Label { Text = hasEffect ? (negativeEffect ? "-" : "+") : L.T("X"), Location = new Point(16, 22), Size = new Size(62, 62), BackColor = hasEffect ? (negativeEffect ? Color.FromArgb(86, 34, 50) : Color.FromArgb(28, 76, 52)) : Color.FromArgb(42, 48, 64), ForeColor = hasEffect ? (negativeEffect ? colNeg : colPos) : Color.FromArgb(255, 120, 140), Font = new Font(UiTypography.FamilyName, hasEffect ? 28f : 24f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            var effectName = new Label { Text = effectTitle, Location = new Point(96, 8), Size = new Size(Math.Max(110, effectZone.Width - 148), 42), AutoEllipsis = true, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // There are three cases. A supported quantity that fails validation shows a warning
            // with its allowed range. A valid explicit quantity shows its resolved per-trigger
            // amount. Anything else falls back to the effect description, or empty when there is
            // no effect.
            var effectDescription = new Label
            {
                Text = effect is { Quantity.Supported: true } && !effect.Quantity.IsValid(rule.EffectQuantity)
                    ? $"⚠ {L.T("Quantity")}: {rule.EffectQuantity} — {effect.Quantity.Min}–{effect.Quantity.Max} · {L.T("Edit")}"
                    : effect is { Quantity.Supported: true } && rule.EffectQuantity is not null
                    ? $"{L.T("Per trigger")}: {effect.Quantity.Resolve(rule.EffectQuantity)} {effect.Quantity.DisplayUnit(rule.EffectQuantity)}"
                    : effect?.Description ?? "",
                ForeColor = Color.FromArgb(176, 186, 208), Font = new Font(UiTypography.FamilyName, 9f), AutoEllipsis = true
            };
            effectZone.Controls.Add(effectDescription);
            // effect! is reached only when hasEffect is true, which guarantees a found effect.
            var effectDetails = new Label { Visible = false, Text = hasEffect ? DescribePresetEffect(effect!, rule) : L.T("None"), Location = new Point(96, 51), Size = new Size(Math.Max(110, effectZone.Width - 112), 19), ForeColor = Color.FromArgb(206, 214, 232), Font = new Font(UiTypography.FamilyName, 8.4f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var effectChange = new Label { Text = L.T("Change Game Action"), Name = "GuideGameAction", Location = new Point(96, 82), Size = new Size(104, 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            var overlayEdit = new Label { Text = L.T("Overlay..."), Size = new Size(90, 32), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), Cursor = Cursors.Hand, Visible = false, Enabled = overlayCustomAllowed };
            overlayEdit.Click += (_, _) => ShowOverlayEffectEditor();
            var effectEditText = new Label { Text = L.T("Edit effect name"), Name = "GuideEditText", Size = new Size(120, 32), BackColor = Color.FromArgb(50, 56, 86), ForeColor = Color.FromArgb(226, 236, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = hasEffect ? Cursors.Hand : Cursors.Default, Visible = hasEffect };
            // Centers the edit-name button, and the overlay button when it is visible, in the
            // effect zone, but never further left than 72. Example: a 300 px zone with the overlay
            // hidden gives fixedW = 134 and start = (300 − 134) / 2 = 83.
            void PositionEffectEditText()
            {
                var fixedW = effectEditText.Width + 14 + (overlayEdit.Visible ? overlayEdit.Width + 8 : 0);
                var start = Math.Max(72, (effectZone.Width - fixedW) / 2);
                effectEditText.Left = start;
                effectEditText.Top = 82; effectChange.Left = start;
                effectChange.Top = 82;
                overlayEdit.Left = start + effectEditText.Width + 14;
                overlayEdit.Top = 82;
            }
            // Runs once at build time, while the overlay button is still hidden, so its width is
            // not counted yet.
            PositionEffectEditText();
            var effectClear = new Label { Text = L.T("X"), Location = new Point(effectZone.Width - 40, 12), Size = new Size(26, 24), BackColor = Color.FromArgb(52, 56, 68), ForeColor = Color.FromArgb(205, 214, 232), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = hasEffect };

            var audioZone = new Panel { Location = new Point(xAudio, 10), Size = new Size(audioWidth, 132), BackColor = areaColor, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            audioZone.Paint += (_, e) => DrawPresetZone(e, audioZone);
            var audioTitle = new Label { Text = L.T("Local Audio"), Location = new Point(12, 12), Size = new Size(audioZone.Width - 24, 20), ForeColor = Color.FromArgb(206, 214, 232), Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var audioStatus = new Label { Text = DescribePresetAudio(rule.Id), Location = new Point(12, 36), Size = new Size(audioZone.Width - 24, 22), ForeColor = presetAudioPaths.ContainsKey(rule.Id) ? Color.FromArgb(224, 232, 255) : Color.FromArgb(170, 178, 196), Font = new Font(UiTypography.FamilyName, 7.8f), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true };
            bool hasAudio = presetAudioPaths.ContainsKey(rule.Id);
            var audioSelect = new Label { Text = hasAudio ? L.T("Change Sound") : L.T("Add Sound (Optional)"), Name = "GuideSound", Location = new Point(12, 76), Size = new Size(106, 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            var audioFolder = new Label { Text = "📂", Location = new Point(audioZone.Width - 72, 12), Size = new Size(26, 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI Emoji", 9f), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = hasAudio };
            var audioClear = new Label { Text = L.T("X"), Location = new Point(audioZone.Width - 40, 12), Size = new Size(26, 24), BackColor = Color.FromArgb(52, 56, 68), ForeColor = Color.FromArgb(205, 214, 232), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = hasAudio };
            var audioPlay = BuildSmallActionButton("▶", 50, 24, Color.FromArgb(36, 58, 96));
            audioPlay.Location = new Point(128, 76); audioPlay.Visible = hasAudio;
            var audioVolume = MakeVolumeTrackBar(GetPresetAudioVolume(rule.Id), new Size(72, 26), new Point(184, 76), areaColor);
            audioVolume.Visible = hasAudio;
            var audioVolumeText = new Label { Text = $"{GetPresetAudioVolume(rule.Id)}%", Location = new Point(266, 77), Size = new Size(38, 22), ForeColor = Color.FromArgb(206, 214, 232), Font = new Font(UiTypography.FamilyName, 7.8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Visible = hasAudio };
            presetTips.SetToolTip(effectChange, L.T("Choose what happens in the game when this LIVE event occurs."));
            effectChange.AccessibleName = L.T("Change Game Action");
            EventHandler changeGameAction = (_, _) => { if (presetActionsLocked) { ShowPresetsLockedReminder(); return; } TriggerSelectorOpen = true; try { ShowPresetEffectActionCatalogWindow(rule); } finally { TriggerSelectorOpen = false; isSimulationPending = false; if (!runActive) StatusLabel.Text = "No event has been received."; } };
            effectChange.Click += changeGameAction;
            presetTips.SetToolTip(effectEditText, L.T("Customize this action's display label in presets and the gift overlay. This does not change the game action."));
            effectEditText.Click += (_, _) => ShowPresetEffectNameEditor(rule);
            effectClear.Click += (_, _) =>
            {
                if (presetActionsLocked) { ShowPresetsLockedReminder(); return; }
                // All four effect fields are blanked together, then committed before the list is
                // rendered again.
                rule.EffectId = ""; rule.EffectLabel = ""; rule.EffectPolarity = ""; rule.EffectAction = ""; CommitPresetRuleChange(); RenderPresetRules();
                SetStatus("This LIVE interaction no longer changes a game action."); AppendLog("Action change: the rule does nothing in the game until you pick one.");
            };
            presetTips.SetToolTip(audioSelect, L.T("Optional: play your own sound when this rule triggers. Leave this empty to use the game action without a custom sound."));
            audioSelect.AccessibleName = hasAudio ? L.T("Change Sound") : L.T("Add Sound (Optional)");
            audioSelect.Click += (_, _) =>
            {
                if (presetActionsLocked) { ShowPresetsLockedReminder(); return; }
                // An empty path means no sound is set yet. It still drives the filter index and
                // the start folder.
                var currentPath = presetAudioPaths.TryGetValue(rule.Id, out var existingPath) ? existingPath : "";
                using var dialog = new OpenFileDialog { Title = L.T("Choose local audio for this preset"), Filter = NormalizeAudioSelectionFilter(Path.Combine(assetsDir, "other", "audio"), null), FilterIndex = LocalAudioFilterIndex(NormalizeAudioSelectionFilter(Path.Combine(assetsDir, "other", "audio"), null), currentPath), InitialDirectory = NormalizeAudioSelectionDirectory(Path.Combine(assetsDir, "other", "audio"), currentPath) };
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The labels below change only after the save succeeds. If it throws, the card
                    // keeps its old state and a warning is logged. The returned flag only picks
                    // the wording of the log line, local or bundled.
                    var localAudio = SaveLocalPresetAudio(rule.Id, dialog.FileName);
                    audioSelect.Text = L.T("Change Sound");
                    ((Control)audioSelect).AccessibleName = L.T("Change Sound");
                    audioStatus.Text = Path.GetFileName(dialog.FileName);
                    audioStatus.ForeColor = Color.FromArgb(224, 232, 255);
                    audioFolder.Visible = true;
                    audioPlay.Visible = true; audioVolume.Visible = true; audioVolumeText.Visible = true; audioVolume.Value = GetPresetAudioVolume(rule.Id); audioVolumeText.Text = $"{GetPresetAudioVolume(rule.Id)}%"; audioClear.Visible = true;
                    SaveSettings(); SetStatus(AudioDisplayStatusLine(SavedAudioSelectedStatus));
                    AppendLog(localAudio ? $"Local preset audio selected: {Path.GetFileName(dialog.FileName)}" : $"Bundled preset audio selected: {Path.GetFileName(dialog.FileName)}");
                }
                catch (Exception ex) { SetStatus(L.T("The selected sound could not be saved."), LogWarning); AppendLog("Preset sound not saved: " + ex.Message, LogWarning); }
            };
            audioFolder.Click += (_, _) => ShowPresetAudioInFolder(rule.Id);
            string? previewAudioAlias = null;
            audioPlay.Click += async (_, _) =>
            {
                if (presetActionsLocked)
                {
                    ShowPresetsLockedReminder();
                    return;
                }
                var path = presetAudioPaths.TryGetValue(rule.Id, out var selectedPath) ? selectedPath : "";
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    SetStatus(L.T("Choose audio before testing it."), LogWarning);
                    return;
                }
                // The button stays disabled while audio starts, which blocks a second click. It is
                // restored in finally only while not disposed.
                audioPlay.Text = "..."; audioPlay.Enabled = false;
                try
                {
                    // Any earlier preview from this card is stopped first. Each play gets a fresh
                    // alias: the prefix plus a 32-digit GUID with no hyphens.
                    if (!string.IsNullOrWhiteSpace(previewAudioAlias)) await StopMciPreviewAsync(previewAudioAlias);
                    previewAudioAlias = $"galdavo{Guid.NewGuid():N}";
                    await PlayMciPreviewAsync(path, previewAudioAlias, audioVolume.Value);
                    SetStatus("Audio test: " + Path.GetFileName(path));
                    // The preview is cut after 950 ms. The stop runs in the background, so the
                    // button comes back as soon as playback has started.
                    _ = Task.Run(async () => { await Task.Delay(950); await StopMciPreviewAsync(previewAudioAlias); });
                }
                catch (Exception ex) { SetStatus("The selected audio could not be played.", LogWarning); AppendLog("Audio test could not play: " + ex.Message, LogWarning); }
                finally { if (!IsDisposed) { audioPlay.Text = "▶"; audioPlay.Enabled = true; } }
            };
            // Each volume change is stored for this rule and saved at once.
            audioVolume.ValueChanged += (_, _) => { presetAudioVolumes[rule.Id] = audioVolume.Value; audioVolumeText.Text = $"{audioVolume.Value}%"; SaveSettings(); };
            audioClear.Click += (_, _) =>
            {
                if (presetActionsLocked) { ShowPresetsLockedReminder(); return; }
                // Remove returns false when no sound is set. Then only a warning is shown and the
                // other per-rule audio entries are left as they are.
                if (!presetAudioPaths.Remove(rule.Id))
                {
                    SetStatus(L.T("No preset audio is selected."), LogWarning); return;
                }
                presetAudioKinds.Remove(rule.Id);
                presetAudioNames.Remove(rule.Id);
                presetAudioVolumes.Remove(rule.Id);
                presetLocalAudioAvailable.Remove(rule.Id);
                audioSelect.Text = L.T("Add Sound (Optional)");
                ((Control)audioSelect).AccessibleName = L.T("Add Sound (Optional)");
                // The volume control goes back to the default so a later sound starts from it.
                audioStatus.Text = L.T("None"); audioStatus.ForeColor = Color.FromArgb(170, 178, 196); audioFolder.Visible = false; audioPlay.Visible = false; audioVolume.Visible = false; audioVolumeText.Visible = false; audioVolume.Value = DefaultPresetAudioVolume; audioVolumeText.Text = $"{DefaultPresetAudioVolume}%"; audioClear.Visible = false;
                SaveSettings(); SetStatus(AudioDisplayStatusLine(L.T("Preset audio removed. The game action remains available."))); AppendLog("Preset audio removed: " + (string.IsNullOrWhiteSpace(rule.EventLabel) ? rule.Id : rule.EventLabel));
            };

            bool quantityEditable = effect?.Quantity?.Supported == true;
            // The ! operators are reached only when quantityEditable is true, which requires a
            // non-null effect and quantity.
            bool quantityInvalid = quantityEditable && !effect!.Quantity!.IsValid(rule.EffectQuantity);
            // The button shows the rule's quantity or, when unset, the effect's default. A warning
            // sign marks an invalid value. Actions without quantity support show "fixed".
            var quantityButton = BuildSmallActionButton(quantityEditable ? (quantityInvalid ? "⚠ " : "") + L.T("Quantity") + ": " + (rule.EffectQuantity ?? effect!.Quantity!.Default) + " · " + L.T("Edit") : L.T("Quantity: fixed"), Color.FromArgb(52, 56, 75), 148);
            quantityButton.Visible = hasEffect;
            presetTips.SetToolTip(quantityButton, quantityEditable ? L.T("Set the absolute amount per trigger. Gift combos multiply this amount; the original gift count is unchanged.") : L.T("This game action does not support quantity editing."));
            quantityButton.Click += (_, _) => ShowQuantityEditor(rule, effect);
            effectZone.Controls.Add(quantityButton);
            effectZone.Controls.Add(overlayEdit);
            effectZone.Controls.Add(effectEditText); effectZone.Controls.Add(effectChange);
            effectZone.Controls.Add(effectClear); effectZone.Controls.Add(effectDetails); effectZone.Controls.Add(effectName); effectZone.Controls.Add(effectBadge);
            // A pending draft image takes priority over the rule's image URL, which in turn takes
            // priority over the effect's overlay image.
            var draftArt = artworkDrafts.Get(rule.Id);
            var effectGif = draftArt == null
                ? EffectGifPreview.Attach(effectZone, effectBadge, rule.EffectImageUrl ?? effect?.OverlayImage, changeGameAction)
                : EffectGifPreview.AttachLocal(effectZone, effectBadge, draftArt, changeGameAction);
            // The badge stays in the zone but is hidden once the preview has been attached to it.
            effectBadge.Visible = false;
            var artworkButton = BuildSmallActionButton(L.T("Custom effect image..."), Color.FromArgb(66, 103, 132), RelaySilenceTimeoutSeconds);
            effectZone.Controls.Add(artworkButton);
            var artworkMenu = new ContextMenuStrip(); var choosePng = artworkMenu.Items.Add(L.T("Choose PNG / JPG / GIF")); var restoreArt = artworkMenu.Items.Add(L.T("Restore default image"));
            artworkButton.Click += (_, _) => ShowArtworkEditor(rule, effect);
            // The preview is disposed together with the card.
            card.Disposed += (_, _) => effectGif.Dispose();
            choosePng.Click += (_, _) => ChooseArtworkForRule(rule, effect);
            // Restoring drops the draft, sets the mode back to default and reloads the artwork as
            // not pending before a save is queued.
            restoreArt.Click += (_, _) => { artworkDrafts.Remove(rule.Id); rule.ImageMode = "default"; artworkMenu.Close(); ReloadEffectArtwork(rule, effect, effectGif, pending: false); SettingsSaveIndicator.QueueSave(); };
            presetTips.SetToolTip(artworkButton, L.T("Upload an image for this interaction. It also appears in the gift overlay."));

            audioZone.Controls.Add(audioClear); audioZone.Controls.Add(audioFolder); audioZone.Controls.Add(audioVolumeText); audioZone.Controls.Add(audioVolume); audioZone.Controls.Add(audioPlay); audioZone.Controls.Add(audioSelect); audioZone.Controls.Add(audioStatus); audioZone.Controls.Add(audioTitle);
            var actionZone = new Panel { Location = new Point(xDelete, 10), Size = new Size(deleteWidth, 132), BackColor = card.BackColor, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            actionZone.Paint += (_, e) => DrawPresetZone(e, actionZone);
            // Simulate and Delete share the same left edge, centered on the delete button's width.
            const int actionTop = 38, deleteTop = 96; int actionLeft = (actionZone.Width - GetCompactColumnWidth()) / 2;
            var simulate = new Button { Name = "GuideSimulate", Text = L.T("Send 1"), Size = new Size(82, 34), Location = new Point(actionLeft, actionTop), Anchor = AnchorStyles.Top, BackColor = Color.FromArgb(42, 54, 82), ForeColor = Color.FromArgb(198, 228, 255), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold) };
            simulate.FlatAppearance.BorderColor = Color.FromArgb(90, 140, 205); simulate.FlatAppearance.BorderSize = 1;
            presetTips.SetToolTip(simulate, L.T("Send a test interaction for this rule. Start the game to see its effect. No real TikTok gift is sent."));
            bool giftTrigger = string.Equals(rule.EventType, "gift", StringComparison.OrdinalIgnoreCase);
            // Only gift rules join the shared button list. Their label shows the sum of all parsed
            // simulation quantities.
            if (giftTrigger) { simulate.Text = "▶ ×" + TikTokGiftSimulator.ParseQuantities(simulationQuantities).Sum(); simulationButtons.Add(simulate); }
            var simulateRepeatFrame = new CheckBox { Text = L.T("Combo"), Checked = true, Visible = giftTrigger, ForeColor = Color.FromArgb(198, 228, 255), AutoSize = false, Size = new Size(78, 34), Location = new Point(actionLeft + 82 + 6, actionTop) };
            var comboIndicator = new GiftComboIndicator { Location = new Point(8, 7), Size = new Size(deleteWidth - 16, 25), Font = new Font(UiTypography.FamilyName, 8f), Visible = giftTrigger };
            comboIndicators.Add((comboIndicator, UpdateGiftComboIndicator));
            // Toggling Combo recomputes the step count, clears the pending flag and persists the
            // UI state.
            simulateRepeatFrame.CheckedChanged += (_, _) => { comboIndicator.StepCount = RelayTestSendCount(1, simulateRepeatFrame.Checked); comboIndicator.Visible = simulateRepeatFrame.Checked; UpdateGiftComboIndicator(); isSimulationPending = false; PersistHostUiState(); };
            actionZone.Controls.Add(comboIndicator);
            UpdateGiftComboIndicator();
            if (!giftTrigger)
            {
                simulate.Text = L.T("Simulate");
            }
            // A click while any rule's test send is active only stops that send, so every
            // registered simulate button also works as Stop. A combo click is ignored while a send
            // is pending. A count request (more than one step) needs every button idle and the
            // game running. A single send only marks the pending flag.
            simulate.Click += async (_, _) =>
            {
                Task? countBarrier = null;
                if (ActivePresetSimulationRuleId is { Length: > 0 } activeTestRuleId)
                {
                    StopTestSendCountdown(activeTestRuleId, simulationButtons);
                    return;
                }
                if (simulateRepeatFrame.Checked && isSimulationPending) return;
                var combo = simulateRepeatFrame.Checked;
                var totalSteps = RelayTestSendCount(1, combo);
                var isCountRequest = totalSteps > 1;
                if (isCountRequest)
                {
                    // A button with a Tag or one that is disabled counts as a send still in
                    // progress.
                    if (simulationButtons.ToList().Any(button => button.Tag is not null || button.Enabled is false))
                    {
                        SetStatus(L.T("Wait for the current test send to finish or press Stop."), LogWarning);
                        return;
                    }
                    if (!runActive)
                    {
                        SetStatus(L.T("Start the game first."), LogWarning);
                        return;
                    }
                }
                else
                {
                    isSimulationPending = true;
                }
                // The configured run time is clamped before it is handed to the worker.
                var ruleRunSeconds = LauncherForm.clampPresetDurationValue(simulationRunSeconds);
                // The snapshot freezes the games, user and relay state at click time, with game
                // IDs sorted so the same selection always gives the same order. Single sends pass
                // nulls instead.
                var snapshot = isCountRequest ? new PresetSimulationSnapshot(rule, selectedGames.OrderBy(game => game.Entry.ID).Select(game => game.Entry.ID).ToArray(), userName, relayUaTok, relayConnected, relayAuthed) : null;
                // The prior enabled state is kept so it can be restored after the send.
                simulateRepeatFrame.Enabled = false; bool originalEnabled = simulate.Enabled; simulate.Enabled = false; comboIndicator.Count = true;
                bool completed = false; bool cancelled = false; if (isCountRequest) { ActivePresetSimulationRuleId = rule.Id ?? ""; PrepareTestSendButtons(simulationButtons, rule.Id != "", totalSteps, comboIndicator); }
                var buttonPressedAt = DateTime.UtcNow;
                // The send runs off the UI thread. Step progress and the cancel notice come back
                // through BeginInvoke, and step updates reach the indicator only for count
                // requests. The worker reads the cancel flag through the callback, and only the UI
                // thread sets it.
                var runTask = Task.Run(() => SendTestGift(rule, totalSteps, snapshot?.GameAppIds, snapshot?.UserName, snapshot?.UserUaTok, snapshot?.RelayConnected, snapshot?.RelayAuthed, ruleRunSeconds, (step, total) => BeginInvoke(() => { if (isCountRequest) SetTestSendStep(step, total, comboIndicator, simulationButtons); }), _ => { if (isCountRequest) comboIndicator.Count = false; }, () => cancelled, () => BeginInvoke(() => { if (!cancelled) { cancelled = true; SetStatus(L.T("Test send stopped after the current occurrence."), LogWarning); } })));
                // completed is true only when the send finished without being stopped. A thrown
                // send leaves it false, which the delayed assertion receives.
                try { await runTask; completed = !cancelled; }
                catch (Exception exception) { SetStatus(L.T("The simulation could not be sent."), LogWarning); AppendLog("Simulation error: " + exception.Message, LogWarning); }
                var buttonPressedSeconds = (DateTime.UtcNow - buttonPressedAt).TotalSeconds;
                int delayMilliseconds;
                // Enqueue and the delay read share one lock so the delay belongs to this enqueue.
                // Each enqueue is paired with exactly one Release in the delayed task's finally,
                // even when the form is disposed or the assertion throws.
                lock (delayedAssertionScheduler)
                {
                    delayedAssertionScheduler.Enqueue(buttonPressedSeconds, giftTrigger);
                    delayMilliseconds = delayedAssertionScheduler.DelayMilliseconds;
                }
                // This task is not awaited, so the button state below is restored before the
                // delayed assertion runs.
                Task.Run(async () => { await Task.Delay(delayMilliseconds); try { if (IsDisposed) return; await RunSimulationDelayedAssertion(completed, ruleRunSeconds, buttonPressedSeconds, true); } finally { delayedAssertionScheduler.Release(); } });
                isSimulationPending = false; simulateRepeatFrame.Enabled = true;
                if (cancelled && isCountRequest) { originalEnabled = AllPresetSimulateButtons(allowFirstSend: true).Any(button => !button.Enabled); if (!runActive) originalEnabled = false; }
                // The shared test-send state is also cleared when a single send finds this rule
                // still marked active.
                if (isCountRequest || ActivePresetSimulationRuleId == rule.Id) { ActivePresetSimulationRuleId = ""; ResetTestSendButtons(simulationButtons, comboIndicator); }
                simulate.Enabled = originalEnabled;
            };
            var delete = new Button { Name = "PresetDeleteButton", Text = L.T("Delete"), Size = new Size(GetCompactColumnWidth(), 32), Location = new Point(actionLeft, deleteTop), Anchor = AnchorStyles.Top, BackColor = Color.FromArgb(92, 42, 52), ForeColor = Color.FromArgb(255, 210, 218), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold) };
            delete.FlatAppearance.BorderColor = Color.FromArgb(170, 76, 92);
            ((Control)delete).Enabled = !presetActionsLocked; ((Control)delete).BackColor = presetActionsLocked ? Color.FromArgb(58, 62, 76) : Color.FromArgb(92, 42, 52); ((Control)delete).ForeColor = presetActionsLocked ? Color.FromArgb(142, 150, 170) : Color.FromArgb(255, 210, 218);
            delete.Click += (_, _) => ShowPresetsLockedReminder();
            actionZone.Controls.Add(simulateRepeatFrame);
            actionZone.Controls.Add(simulate); actionZone.Controls.Add(delete);
            bool soundExpanded = false;
            var soundToggle = new Button { Text = hasAudio ? L.T("Sound Settings") : L.T("Add Sound (Optional)"), Name = "GuideSoundToggle", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(208, 245, 255), BackColor = Color.FromArgb(20, 68, 96), Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), Cursor = Cursors.Hand };
            presetTips.SetToolTip(soundToggle, L.T("Optional sound settings: choose a file, preview it, or adjust its volume."));
            soundToggle.Click += ToggleSoundSettings;
            actionZone.Controls.Add(soundToggle);
            card.Layout += LayoutPresetCard;
            if (effectGif != null) effectGif.ArtworkStateChanged += OnEffectArtworkStateChanged;
            card.Controls.Add(actionZone);

            card.Controls.Add(audioZone); card.Controls.Add(effectZone); card.Controls.Add(arrow); card.Controls.Add(triggerZone); card.Controls.Add(orderZone);
            // Runs after all zones are added so the selection colors reach every child.
            UpdatePresetCardSelectionColors();
            return card;
        }
    }
}

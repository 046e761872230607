/*
 * Builds the panel that shows one preset rule as a row of zones, placed left to right: order
 * stepper, trigger, arrow, game action, local audio, and test/delete actions. It reads the
 * dialog's shared state, such as the effect lookup, gift catalog, rule list, selected id, audio
 * paths, artwork drafts and lock flags, to decide each control's text, colour and visibility. A
 * PresetRuleCard view object is filled with references to every control, and its methods are
 * attached as the paint, click and layout handlers. The simulate button and combo indicator are
 * also added to the dialog-wide simulationButtons and comboIndicators lists, and the finished card
 * is returned unattached for the caller to place.
 */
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
            // Every later read uses this normalized copy, not sourceRule, so the card reflects the
            // rule after NormalizePresetRule has run.
            var rule = NormalizePresetRule(sourceRule);
            // When the id is not in effectById, effect stays null, and the title, badge,
            // description and quantity controls below all branch on that null.
            effectById.TryGetValue(rule.EffectId, out var effect);
            // With no catalog entry the title comes from the bare effect id; otherwise
            // QuantityEffectLabel builds it from the effect, the rule and
            // mapping.EffectLabelOverrides.
            var effectTitle = effect == null ? GetEffectDisplayLabel(rule.EffectId) : QuantityEffectLabel(mapping.EffectLabelOverrides, effect, rule);
            // Both a catalog hit and a non-blank id are required, so a blank id never counts as an
            // effect.
            bool hasEffect = effect != null && !string.IsNullOrWhiteSpace(rule.EffectId);
            // Only a case-insensitive "negative" result marks the effect negative; any other
            // value, null included, gives the positive "+" styling.
            bool negativeEffect = string.Equals(EffectivePresetEffectPolarity(rule, effect), "negative", StringComparison.OrdinalIgnoreCase);
            bool giftTriggerRule = string.Equals(rule.EventType, "gift", StringComparison.OrdinalIgnoreCase);
            var giftName = GetPresetConfigValue(rule.EventConfig, "gift_name");
            // The view gathers the rule data and a back-reference to this dialog state, so its
            // handlers can act on the rule after this method returns.
            var view = new PresetRuleCard { editor = this, rule = rule, effect = effect, hasEffect = hasEffect, giftName = giftName, giftTrigger = giftTriggerRule };
            // Only gift-triggered rules search the catalog; the first item that
            // view.MatchesGiftName accepts wins, and giftRecord stays null when nothing matches.
            GiftCatalogItem? giftRecord = giftTriggerRule
                ? giftCatalog.FirstOrDefault(view.MatchesGiftName)
                : null;
            bool selected = string.Equals(rule.Id, selectedPresetId, StringComparison.OrdinalIgnoreCase);
            // A negative index is treated as "not in the list": canMoveUp and canMoveDown both end
            // up false, and the order label shows "-".
            int ruleIndex = GetPresetRuleIndex(rule.Id);
            bool canMoveUp = ruleIndex > 0;
            // Example: with 3 rules, index 2 gives 2 < 2, which is false, so the last rule cannot
            // move down, while index 0 still can.
            bool canMoveDown = ruleIndex >= 0 && ruleIndex < presetRules.Count - 1;

            // Height 152 leaves room for the 132-high zones placed at top 10, plus 10 below; the
            // selected rule gets a bluer background.
            var card = view.card = new Panel
            {
                Width = GetPresetCardWidth(),
                Height = 152,
                BackColor = selected ? Color.FromArgb(34, 38, 58) : Color.FromArgb(28, 34, 35),
                Margin = new Padding(0, 0, 0, 10),
                Tag = rule.Id
            };
            card.Paint += view.PaintCard;

            const int outerMargin = 10;
            const int folderGap = 10;
            const int orderWidth = 46;
            const int arrowWidth = 52;
            const int deleteWidth = 180;
            // The trigger column follows a fifth of the card width, clamped to 218..268; for
            // example a 1200-wide card gives 240.
            int triggerWidth = Math.Min(268, Math.Max(218, card.Width / 5));
            // Any leftover width is split only between the effect and sound columns.
            int flowWidth = Math.Max(430, card.Width - outerMargin * 2 - orderWidth - triggerWidth - arrowWidth - deleteWidth - folderGap * 5);
            // Example: a 1200 card with a 240 trigger column leaves 1200 - 20 - 46 - 240 - 52 -
            // 180 - 50 = 612, split 306/306. An odd total gives audio the extra pixel. The 430
            // floor holds even when the columns then exceed the card width.
            int effectWidth = flowWidth / 2;
            int audioWidth = flowWidth - effectWidth;
            // Each column starts after the previous one plus a 10 gap; with the numbers above this
            // gives 10, 66, 316, 378, 694 and 1010, and the delete column ends at 1190, leaving
            // the 10 outer margin.
            int xOrder = outerMargin, xTrigger = xOrder + orderWidth + folderGap, xArrow = xTrigger + triggerWidth + folderGap, xEffect = xArrow + arrowWidth + folderGap, xAudio = xEffect + effectWidth + folderGap, xDelete = xAudio + audioWidth + folderGap;
            var areaColor = Color.FromArgb(27, 34, 38);
            // The border colour is stored on the view rather than used here, so the view's paint
            // handlers can read it.
            view.presetZoneBorder = Color.FromArgb(74, 82, 104);
            var orderZone = view.orderZone = new Panel { Location = new Point(xOrder, 10), Size = new Size(orderWidth, 132), BackColor = Color.FromArgb(23, 26, 36) };
            orderZone.Paint += view.PaintOrderZone;
            // The up and down steppers sit at y 8 and y 96 in the order zone and are enabled only
            // when the rule can move that way.
            var moveUp = view.moveUp = MakeStepperLabel("▲", 8, canMoveUp, view.MoveUp);
            // The index is shown 1-based and centred: (46 - 34) / 2 = 6 across and (132 - 26) / 2
            // = 53 down.
            var orderNumber = view.orderNumber = new Label { Text = ruleIndex < 0 ? "-" : (ruleIndex + 1).ToString(CultureInfo.InvariantCulture), Location = new Point((orderZone.Width - 34) / 2, (orderZone.Height - 26) / 2), Size = new Size(34, 26), BackColor = Color.Transparent, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            var moveDown = view.moveDown = MakeStepperLabel("▼", 96, canMoveDown, view.MoveDown);
            orderZone.Controls.Add(moveUp);
            orderZone.Controls.Add(orderNumber);
            orderZone.Controls.Add(moveDown);

            var triggerZone = view.triggerZone = new Panel { Location = new Point(xTrigger, 10), Size = new Size(triggerWidth, 132), BackColor = areaColor };
            triggerZone.Paint += view.PaintTriggerZone;
            var artworkPlaceholder = new Panel { Location = new Point(14, 12), Size = new Size(62, 62), BackColor = Color.FromArgb(24, 26, 34) };
            artworkPlaceholder.Paint += view.PaintTriggerIcon;
            PictureBox? artwork = null;
            // A real picture box is made only when the catalog has the gift; it copies the
            // placeholder's location and size, so the two are interchangeable at that spot.
            if (giftRecord != null)
            {
                artwork = new PictureBox { Location = artworkPlaceholder.Location, Size = artworkPlaceholder.Size, BackColor = Color.FromArgb(24, 26, 34), SizeMode = PictureBoxSizeMode.Zoom };
                ShowGiftPreview(artwork, giftRecord);
            }
            // FormatGiftCoins may receive a null record, but the label is visible only when a
            // record exists and its Coins value is above zero.
            var priceLabel = new Label { Text = FormatGiftCoins(giftRecord), Location = new Point(8, 82), Size = new Size(74, 12), BackColor = Color.Transparent, ForeColor = Color.FromArgb(255, 214, 88), Font = new Font(UiTypography.FamilyName, 7.4f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true, Visible = giftRecord != null && giftRecord.Coins > 0 };
            // A matched gift shows its catalog name; otherwise PresetEventLabel describes the
            // trigger. The width has a 104 floor, so a 240 zone gives 132.
            var triggerText = view.triggerText = new Label { Text = giftRecord != null ? giftRecord.Name : PresetEventLabel(rule), Location = new Point(88, 14), Size = new Size(Math.Max(104, triggerZone.Width - 108), 50), ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 8.7f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var triggerMeta = view.triggerMeta = new Label { Text = giftRecord != null ? L.T("Gift") : L.T("Trigger condition"), Location = new Point(88, 64), Size = new Size(Math.Max(104, triggerZone.Width - 108), 22), ForeColor = Color.FromArgb(190, 198, 220), Font = new Font(UiTypography.FamilyName, 8f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The button width is min(128, max(104, zone - 120)), so a 240 zone gives 120; the
            // Name value gives it a fixed identifier.
            var triggerChange = view.triggerChange = new Label { Text = L.T("Choose Live Event"), Name = "GuideLiveEvent", Location = new Point(88, 96), Size = new Size(Math.Min(128, Math.Max(104, triggerZone.Width - 120)), 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            presetTips.SetToolTip(triggerChange, L.T("Choose which LIVE interaction triggers this rule: a gift, likes, a follow, a share, a viewer joining, or a chat message."));
            triggerChange.AccessibleName = L.T("Choose Live Event");
            triggerChange.Click += view.OnTriggerChange;
            triggerZone.Controls.Add(triggerChange);
            triggerZone.Controls.Add(triggerMeta);
            triggerZone.Controls.Add(triggerText);
            // Exactly one of the gift picture or the painted placeholder is added to the zone.
            if (artwork != null) triggerZone.Controls.Add(artwork);
            else triggerZone.Controls.Add(artworkPlaceholder);
            triggerZone.Controls.Add(priceLabel);

            var arrow = view.arrow = new Panel { Location = new Point(xArrow, 10), Size = new Size(arrowWidth, 132), BackColor = Color.FromArgb(23, 26, 36) };
            arrow.Paint += view.PaintArrow;

            var effectZone = view.effectZone = new Panel { Location = new Point(xEffect, 10), Size = new Size(effectWidth, 132), BackColor = areaColor, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            effectZone.Paint += view.PaintEffectZone;
            // With an effect, the badge shows "-" in the negative colours or "+" in the positive
            // ones; without one it shows the "X" text in grey with a red-tinted foreground and a
            // smaller font.
            var effectBadge = view.effectBadge = new Label { Text = hasEffect ? (negativeEffect ? "-" : "+") : L.T("X"), Location = new Point(16, 22), Size = new Size(62, 62), BackColor = hasEffect ? (negativeEffect ? Color.FromArgb(86, 34, 50) : Color.FromArgb(28, 76, 52)) : Color.FromArgb(42, 48, 64), ForeColor = hasEffect ? (negativeEffect ? colNeg : colPos) : Color.FromArgb(255, 120, 140), Font = new Font(UiTypography.FamilyName, hasEffect ? 28f : 24f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            var effectName = view.effectName = new Label { Text = effectTitle, Location = new Point(96, 8), Size = new Size(Math.Max(110, effectZone.Width - 148), 42), AutoEllipsis = true, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 10f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // Three cases, checked in order: a supported quantity that fails IsValid shows a
            // warning with the allowed range, for example 15 with a range of 1–10; a set valid
            // quantity shows the resolved amount and unit; otherwise the effect's own description,
            // or empty.
            var effectDescription = view.effectDescription = new Label
            {
                Text = effect is { Quantity.Supported: true } && !effect.Quantity.IsValid(rule.EffectQuantity)
                    ? $"⚠ {L.T("Quantity")}: {rule.EffectQuantity} — {effect.Quantity.Min}–{effect.Quantity.Max} · {L.T("Edit")}"
                    : effect is { Quantity.Supported: true } && rule.EffectQuantity is not null
                    ? $"{L.T("Per trigger")}: {effect.Quantity.Resolve(rule.EffectQuantity)} {effect.Quantity.DisplayUnit(rule.EffectQuantity)}"
                    : effect?.Description ?? "",
                ForeColor = Color.FromArgb(176, 186, 208), Font = new Font(UiTypography.FamilyName, 9f), AutoEllipsis = true
            };
            effectZone.Controls.Add(effectDescription);
            // The null-forgiving operator relies on hasEffect implying effect is non-null. This
            // label starts hidden.
            var effectDetails = view.effectDetails = new Label { Visible = false, Text = hasEffect ? DescribePresetEffect(effect!, rule) : L.T("None"), Location = new Point(96, 51), Size = new Size(Math.Max(110, effectZone.Width - 112), 19), ForeColor = Color.FromArgb(206, 214, 232), Font = new Font(UiTypography.FamilyName, 8.4f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var effectChange = view.effectChange = new Label { Text = L.T("Change Game Action"), Name = "GuideGameAction", Location = new Point(96, 82), Size = new Size(104, 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            var overlayEdit = view.overlayEdit = new Label { Text = L.T("Overlay..."), Size = new Size(90, 32), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), Cursor = Cursors.Hand, Visible = false, Enabled = overlayCustomAllowed };
            overlayEdit.Click += view.OnOverlayEdit;
            var effectEditText = view.effectEditText = new Label { Text = L.T("Edit effect name"), Name = "GuideEditText", Size = new Size(120, 32), BackColor = Color.FromArgb(50, 56, 86), ForeColor = Color.FromArgb(226, 236, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = hasEffect ? Cursors.Hand : Cursors.Default, Visible = hasEffect };
            // Places the edit-text, change and overlay buttons on one row at y 82, centred as a
            // group. For example, in a 306 zone with the overlay hidden, fixedW = 134 and start =
            // 86; with the overlay shown, fixedW = 232 and start is clamped up to 72.
            void PositionEffectEditText()
            {
                // The overlay button's width and gap count only while it is visible, so the group
                // re-centres when it is hidden.
                var fixedW = effectEditText.Width + 14 + (overlayEdit.Visible ? overlayEdit.Width + 8 : 0);
                var start = Math.Max(72, (effectZone.Width - fixedW) / 2);
                effectEditText.Left = start;
                // effectChange is given the same left and top as effectEditText.
                effectEditText.Top = 82; effectChange.Left = start;
                effectChange.Top = 82;
                overlayEdit.Left = start + effectEditText.Width + 14;
                overlayEdit.Top = 82;
            }
            PositionEffectEditText();
            // Placed 40 from the zone's right edge and anchored right, so it stays in the corner
            // when the zone widens; it is shown only when there is an effect.
            var effectClear = view.effectClear = new Label { Text = L.T("X"), Location = new Point(effectZone.Width - 40, 12), Size = new Size(26, 24), BackColor = Color.FromArgb(52, 56, 68), ForeColor = Color.FromArgb(205, 214, 232), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = hasEffect };

            var audioZone = view.audioZone = new Panel { Location = new Point(xAudio, 10), Size = new Size(audioWidth, 132), BackColor = areaColor, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            audioZone.Paint += view.PaintAudioZone;
            var audioTitle = view.audioTitle = new Label { Text = L.T("Local Audio"), Location = new Point(12, 12), Size = new Size(audioZone.Width - 24, 20), ForeColor = Color.FromArgb(206, 214, 232), Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // presetAudioPaths decides both the brighter text colour here and hasAudio below, so
            // the two stay in step.
            var audioStatus = view.audioStatus = new Label { Text = DescribePresetAudio(rule.Id), Location = new Point(12, 36), Size = new Size(audioZone.Width - 24, 22), ForeColor = presetAudioPaths.ContainsKey(rule.Id) ? Color.FromArgb(224, 232, 255) : Color.FromArgb(170, 178, 196), Font = new Font(UiTypography.FamilyName, 7.8f), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, AutoEllipsis = true };
            bool hasAudio = view.hasAudio = presetAudioPaths.ContainsKey(rule.Id);
            // The text switches between "change" and "add" wording depending on whether the rule
            // already has a sound.
            var audioSelect = view.audioSelect = new Label { Text = hasAudio ? L.T("Change Sound") : L.T("Add Sound (Optional)"), Name = "GuideSound", Location = new Point(12, 76), Size = new Size(106, 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
            // The folder button sits 72 from the right edge, beside the clear button at 40, and is
            // shown only when a sound is set.
            var audioFolder = view.audioFolder = new Label { Text = "📂", Location = new Point(audioZone.Width - 72, 12), Size = new Size(26, 24), BackColor = Color.FromArgb(20, 68, 96), ForeColor = Color.FromArgb(208, 245, 255), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI Emoji", 9f), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = hasAudio };
            var audioClear = view.audioClear = new Label { Text = L.T("X"), Location = new Point(audioZone.Width - 40, 12), Size = new Size(26, 24), BackColor = Color.FromArgb(52, 56, 68), ForeColor = Color.FromArgb(205, 214, 232), BorderStyle = BorderStyle.FixedSingle, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand, Anchor = AnchorStyles.Top | AnchorStyles.Right, Visible = hasAudio };
            // The play button, volume slider and percentage label all stay hidden until the rule
            // has a sound.
            var audioPlay = view.audioPlay = MakeCompactButton("▶", 50, 24, Color.FromArgb(36, 58, 96));
            audioPlay.Location = new Point(128, 76); audioPlay.Visible = hasAudio;
            // The slider and the label beside it both start from GetPresetAudioVolume for this
            // rule id.
            var audioVolume = view.audioVolume = MakeVolumeTrackBar(GetPresetAudioVolume(rule.Id), new Size(72, 26), new Point(184, 76), areaColor);
            audioVolume.Visible = hasAudio;
            var audioVolumeText = view.audioVolumeText = new Label { Text = $"{GetPresetAudioVolume(rule.Id)}%", Location = new Point(266, 77), Size = new Size(38, 22), ForeColor = Color.FromArgb(206, 214, 232), Font = new Font(UiTypography.FamilyName, 7.8f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Visible = hasAudio };
            presetTips.SetToolTip(effectChange, L.T("Choose what happens in the game when this LIVE event occurs."));
            effectChange.AccessibleName = L.T("Change Game Action");
            // The handler is kept in a variable so the same delegate can be wired to the button
            // here and passed to the image preview below.
            EventHandler changeGameAction = view.OnEffectChange;
            effectChange.Click += changeGameAction;
            presetTips.SetToolTip(effectEditText, L.T("Customize this action's display label in presets and the gift overlay. This does not change the game action."));
            effectEditText.Click += view.OnEffectEditText;
            effectClear.Click += view.OnEffectClear;
            presetTips.SetToolTip(audioSelect, L.T("Optional: play your own sound when this rule triggers. Leave this empty to use the game action without a custom sound."));
            audioSelect.AccessibleName = hasAudio ? L.T("Change Sound") : L.T("Add Sound (Optional)");
            audioSelect.Click += view.OnAudioSelect;
            audioFolder.Click += view.OnAudioFolder;
            audioPlay.Click += view.OnAudioPlay;
            audioVolume.ValueChanged += view.OnAudioVolumeChanged;
            audioClear.Click += view.OnAudioClear;

            // Editable only when Quantity is present and Supported is true; a null capability
            // yields false.
            bool quantityEditable = view.quantityEditable = effect?.Quantity?.Supported == true;
            view.quantityCapability = effect?.Quantity;
            // Validity is checked only for editable quantities, so the null-forgiving operators
            // apply only when the capability exists.
            bool quantityInvalid = view.quantityInvalid = quantityEditable && !effect!.Quantity!.IsValid(rule.EffectQuantity);
            // With no quantity set, the effect's default is shown; for example a default of 5
            // gives "Quantity: 5 · Edit", with a leading warning sign when invalid.
            var quantityButton = view.quantityButton = MakeWorkspaceButton(quantityEditable ? (quantityInvalid ? "⚠ " : "") + L.T("Quantity") + ": " + (rule.EffectQuantity ?? effect!.Quantity!.Default) + " · " + L.T("Edit") : L.T("Quantity: fixed"), Color.FromArgb(52, 56, 75), 148);
            // The button is hidden when the rule has no effect, even when its text reads as fixed.
            quantityButton.Visible = hasEffect;
            presetTips.SetToolTip(quantityButton, quantityEditable ? L.T("Set the absolute amount per trigger. Gift combos multiply this amount; the original gift count is unchanged.") : L.T("This game action does not support quantity editing."));
            quantityButton.Click += view.OnQuantityClick;
            effectZone.Controls.Add(quantityButton);
            effectZone.Controls.Add(overlayEdit);
            effectZone.Controls.Add(effectEditText); effectZone.Controls.Add(effectChange);
            effectZone.Controls.Add(effectClear); effectZone.Controls.Add(effectDetails); effectZone.Controls.Add(effectName); effectZone.Controls.Add(effectBadge);
            // A draft image for this rule takes precedence; otherwise the preview uses the rule's
            // image URL, falling back to the effect's overlay image.
            var draftArt = artworkDrafts.Get(rule.Id);
            var effectGif = view.effectGif = draftArt == null
                ? EffectGifPreview.Attach(effectZone, effectBadge, rule.EffectImageUrl ?? effect?.OverlayImage, changeGameAction)
                : EffectGifPreview.AttachLocal(effectZone, effectBadge, draftArt, changeGameAction);
            // The badge is hidden once the preview is attached, after both Attach variants have
            // received it.
            effectBadge.Visible = false;
            var artworkButton = view.artworkButton = MakeWorkspaceButton(L.T("Custom effect image..."), Color.FromArgb(66, 103, 132), 180);
            effectZone.Controls.Add(artworkButton);
            // The context menu holds two items: choose an image file, and restore the default
            // image.
            var artworkMenu = view.artworkMenu = new ContextMenuStrip(); var choosePng = artworkMenu.Items.Add(L.T("Choose PNG / JPG / GIF")); var restoreArt = view.restoreArt = artworkMenu.Items.Add(L.T("Restore default image"));
            artworkButton.Click += view.OnArtworkClick;
            artworkButton.Disposed += view.OnArtworkButtonDisposed;
            // Disposing the card also disposes the image preview held in effectGif.
            card.Disposed += (_, _) => effectGif.Dispose();
            choosePng.Click += view.OnCustomArtwork;
            restoreArt.Click += view.OnRestoreArtwork;
            presetTips.SetToolTip(artworkButton, L.T("Upload an image for this interaction. It also appears in the gift overlay."));

            audioZone.Controls.Add(audioClear); audioZone.Controls.Add(audioFolder); audioZone.Controls.Add(audioVolumeText); audioZone.Controls.Add(audioVolume); audioZone.Controls.Add(audioPlay); audioZone.Controls.Add(audioSelect); audioZone.Controls.Add(audioStatus); audioZone.Controls.Add(audioTitle);
            var actionZone = view.actionZone = new Panel { Location = new Point(xDelete, 10), Size = new Size(deleteWidth, 132), BackColor = card.BackColor, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            actionZone.Paint += view.PaintActionZone;
            // Both buttons start from actionLeft, which centres the compact column width inside
            // the 180-wide zone.
            const int actionTop = 38, deleteTop = 96; int actionLeft = (actionZone.Width - GetCompactColumnWidth()) / 2;
            var simulate = view.simulate = new Button { Name = "GuideSimulate", Text = L.T("Send 1"), Size = new Size(82, 34), Location = new Point(actionLeft, actionTop), Anchor = AnchorStyles.Top, BackColor = Color.FromArgb(42, 54, 82), ForeColor = Color.FromArgb(198, 228, 255), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold) };
            simulate.FlatAppearance.BorderColor = Color.FromArgb(90, 140, 205); simulate.FlatAppearance.BorderSize = 1;
            presetTips.SetToolTip(simulate, L.T("Send a test interaction for this rule. Start the game to see its effect. No real TikTok gift is sent."));
            bool giftTrigger = giftTriggerRule;
            // For gift rules the button shows "▶ ×" plus the sum of the parsed
            // simulationQuantities, and it is added to simulationButtons.
            if (giftTrigger) { simulate.Text = "▶ ×" + TikTokGiftSimulator.ParseQuantities(simulationQuantities).Sum(); simulationButtons.Add(simulate); }
            // The Combo box starts checked and sits 6 pixels to the right of the 82-wide send
            // button; it is shown only for gift rules.
            var simulateRepeatFrame = view.simulateRepeatFrame = new CheckBox { Text = L.T("Combo"), Checked = true, Visible = giftTrigger, ForeColor = Color.FromArgb(198, 228, 255), AutoSize = false, Size = new Size(78, 34), Location = new Point(actionLeft + 82 + 6, actionTop) };
            var comboIndicator = view.comboIndicator = new GiftComboIndicator { Location = new Point(8, 7), Size = new Size(deleteWidth - 16, 25), Font = new Font(UiTypography.FamilyName, 8f), Visible = giftTrigger };
            // The indicator is registered together with its update callback, then refreshed once
            // right away so it starts in the current state.
            comboIndicators.Add((comboIndicator, view.UpdateComboIndicator));
            simulateRepeatFrame.CheckedChanged += view.OnComboTick;
            actionZone.Controls.Add(comboIndicator);
            view.UpdateComboIndicator();
            // Rules that are not gift-triggered keep a plain label instead of the quantity total.
            if (!giftTrigger)
            {
                simulate.Text = L.T("Simulate");
            }
            simulate.Click += view.OnSimulate;
            var delete = view.delete = new Button { Name = "PresetDeleteButton", Text = L.T("Delete"), Size = new Size(GetCompactColumnWidth(), 32), Location = new Point(actionLeft, deleteTop), Anchor = AnchorStyles.Top, BackColor = Color.FromArgb(92, 42, 52), ForeColor = Color.FromArgb(255, 210, 218), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold) };
            delete.FlatAppearance.BorderColor = Color.FromArgb(170, 76, 92);
            // While preset actions are locked, delete is disabled and given muted colours;
            // otherwise it gets the red styling.
            delete.Enabled = !presetActionsLocked; delete.BackColor = presetActionsLocked ? Color.FromArgb(58, 62, 76) : Color.FromArgb(92, 42, 52); delete.ForeColor = presetActionsLocked ? Color.FromArgb(142, 150, 170) : Color.FromArgb(255, 210, 218);
            delete.Click += view.OnDelete;
            actionZone.Controls.Add(simulateRepeatFrame);
            actionZone.Controls.Add(simulate); actionZone.Controls.Add(delete);
            // No size or position is set here; the card's Layout handler, attached next, arranges
            // the button.
            var soundToggle = view.soundToggle = new Button { Text = hasAudio ? L.T("Sound Settings") : L.T("Add Sound (Optional)"), Name = "GuideSoundToggle", FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(208, 245, 255), BackColor = Color.FromArgb(20, 68, 96), Font = new Font(UiTypography.FamilyName, 8f, FontStyle.Bold), Cursor = Cursors.Hand };
            presetTips.SetToolTip(soundToggle, L.T("Optional sound settings: choose a file, preview it, or adjust its volume."));
            soundToggle.Click += view.OnSoundToggle;
            actionZone.Controls.Add(soundToggle);
            card.Layout += view.OnCardLayout;
            // The null check guards the subscription; a change in image state asks the view to lay
            // out the card again.
            if (effectGif != null) effectGif.ArtworkStateChanged += view.RequestLayout;
            card.Controls.Add(actionZone);

            // The zones are added after the action zone, completing the row; the panel is returned
            // for the caller to place.
            card.Controls.Add(audioZone); card.Controls.Add(effectZone); card.Controls.Add(arrow); card.Controls.Add(triggerZone); card.Controls.Add(orderZone);
            return card;
        }
    }
}

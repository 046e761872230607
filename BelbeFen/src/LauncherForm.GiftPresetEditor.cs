/*
 * Edits the gift tools dialog's preset rules. Each rule pairs a trigger condition (a gift, likes
 * per viewer, total likes, chat and other event types) with a game effect and optional local
 * audio. The event-type combo drives RebuildConfigFields, which swaps in the condition inputs and
 * keeps them in shared fields. BuildPresetDraft reads those fields back through PresetEventConfig
 * into a normalized rule, and TrySavePresetRule replaces or appends it in presetRules, refusing a
 * rule whose event key another rule already uses. Audio paths and volumes are kept per preset id
 * apart from the rules until a save merges the path, while modal sub-dialogs edit effect labels
 * and pick triggers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using FenneRen.Middleware;
using NAudio.Wave;
using System.Windows.Forms;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        private sealed partial class GiftToolsDialogState
        {
            /// <summary>
            /// Shows a preset's audio in Explorer: it selects the file if it still exists,
            /// otherwise opens the file's folder, otherwise reports that neither can be found. A
            /// preset with no recorded path, or only a blank one, does nothing and shows no
            /// message.
            /// </summary>
            internal void OpenPresetAudioFolder(string presetId)
            {
                string? path;
                if (!presetAudioPaths.TryGetValue(presetId, out path) || string.IsNullOrWhiteSpace(path)) return;
                try
                {
                    string? directory = Path.GetDirectoryName(path);
                    if (File.Exists(path))
                    {
                        // The path is wrapped in quotes so Explorer reads it as one /select
                        // argument even when it contains spaces.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = "explorer.exe",
                            Arguments = "/select,\"" + path + "\"",
                            UseShellExecute = true
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = directory,
                            UseShellExecute = true
                        });
                    }
                    else
                    {
                        LauncherDialog.Show(dlg, L.T("The selected audio file folder no longer exists."), L.T("Open Folder Failed"));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from resolving the folder or starting the process is shown to
                    // the user rather than escaping the click handler.
                    LauncherDialog.Show(dlg, ex.Message, L.T("Open Folder Failed"));
                }
            }

            /// <summary>
            /// Lets the user pick one local audio file for a preset. Cancelling the dialog leaves
            /// the path, the volume and the dirty state unchanged.
            /// </summary>
            internal void ChoosePresetAudio(string presetId)
            {
                using OpenFileDialog dialog = new()
                {
                    Title = "Choose local audio for this preset",
                    Filter = LocalAudioFileSupport.LocalizedOpenFileDialogFilter(L.T),
                    CheckFileExists = true,
                    Multiselect = false
                };

                string? existing;
                if (presetAudioPaths.TryGetValue(presetId, out existing) && !string.IsNullOrWhiteSpace(existing))
                {
                    // Getting the folder of a stored path can throw on a malformed path; the
                    // failure is ignored and the dialog just opens at its default location.
                    try
                    {
                        string? folder = Path.GetDirectoryName(existing);
                        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
                            dialog.InitialDirectory = folder;
                    }
                    catch
                    {
                    }
                }

                if (dialog.ShowDialog(dlg) != System.Windows.Forms.DialogResult.OK) return;

                // Only the per-preset path map changes here; the rule gets the path later, when
                // TrySavePresetRule merges it into a draft that has none.
                presetAudioPaths[presetId] = dialog.FileName;
                // The volume is set only when the preset has none, so picking a new file keeps a
                // volume the user already chose.
                if (!presetAudioVolumes.ContainsKey(presetId))
                    presetAudioVolumes[presetId] = DefaultAudioVolumePercent;

                // The preset's card is redrawn to show the new file before the presets are flagged
                // as having unsaved changes.
                UpdatePresetEventCard(presetId);
                UpdatePresetEventCard(presetId);
                MarkPresetsDirty("updated");
            }

            /// <summary>
            /// Replaces the condition inputs under the event-type combo with the inputs for the
            /// selected type, filled from config. A config created here compares keys
            /// case-insensitively, as in "gift_name", "count", "total" or "content".
            /// </summary>
            internal void RebuildConfigFields(Dictionary<string, string>? config = null)
            {
                // A null config becomes an empty map, so every input falls back to its default
                // value.
                if (config is null)
                    config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                configFields.Controls.Clear();
                // All shared input fields are reset to null first, so PresetEventConfig gets null
                // for inputs of types not shown now; only the current type's field is set again
                // below.
                presetGiftInput = null;
                presetGiftPreview = null;
                presetLikeCount = null;
                presetAllLikeCount = null;
                presetChatText = null;

                // With no event type selected, the panel stays empty and every input field stays
                // null.
                if (eventTypeCombo.SelectedItem is not PresetEventChoice choice)
                    return;

                configFields.Controls.Add(MakeInfoRowLabel(choice.Help, 34));
                switch (choice.Type)
                {
                    case "gift":
                        configFields.Controls.Add(MakeInfoRowLabel(L.T("Gift Name or Price"), 20));
                        FlowLayoutPanel giftPickerRow = new FlowLayoutPanel
                        {
                            Width = 500,
                            Height = 42,
                            FlowDirection = FlowDirection.LeftToRight,
                            WrapContents = false,
                            BackColor = Color.Transparent,
                            Margin = new Padding(0, 0, 0, 8)
                        };
                        presetGiftInput = new GiftCatalogComboBox
                        {
                            Width = 360,
                            Height = 32,
                            BackColor = mapInputBack,
                            ForeColor = Color.White,
                            Font = Theme.BodyFont,
                            Text = GetPresetConfigValue(config, "gift_name"),
                            Margin = new Padding(0, 4, 10, 0)
                        };
                        presetGiftInput.SetCatalog(giftCatalog);
                        presetGiftPreview = new PictureBox
                        {
                            Width = 42,
                            Height = 36,
                            BackColor = mapPreviewBack,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            Margin = new Padding(0, 2, 0, 0)
                        };
                        // Each typed change rebuilds the rule list. A change to the gift's visual
                        // first updates the preview icon, then rebuilds the list too.
                        presetGiftInput.TextChanged += (_, _) => RebuildPresetRuleList();
                        presetGiftInput.GiftVisualChanged += (_, _) =>
                        {
                            // The handler checks the fields for null because the next rebuild
                            // nulls them or points them at new controls.
                            if (presetGiftPreview is not null && presetGiftInput is not null)
                                UpdateGiftPreview(presetGiftPreview, presetGiftInput);
                            RebuildPresetRuleList();
                        };
                        giftPickerRow.Controls.Add(presetGiftInput);
                        giftPickerRow.Controls.Add(presetGiftPreview);
                        configFields.Controls.Add(giftPickerRow);
                        // Sets the preview once for the pre-filled gift name, before any text
                        // change fires.
                        UpdateGiftPreview(presetGiftPreview, presetGiftInput);
                        break;

                    case "likes_by_person":
                        configFields.Controls.Add(MakeInfoRowLabel(L.T("Likes per trigger, accumulated per viewer"), 20));
                        // The stored count is shown as at least 1 (default 15) in an input limited
                        // to 1–50000, so a stored 0 or negative count appears as 1.
                        presetLikeCount = CreateNumberInput(Math.Max(1, GetPresetConfigInt(config, "count", 15)), 1, 50000, 120);
                        configFields.Controls.Add(presetLikeCount);
                        break;

                    case "all_likes":
                        configFields.Controls.Add(MakeInfoRowLabel(L.T("Minimum total livestream likes"), 20));
                        // As with per-viewer likes, but with a default of 150 and a range of
                        // 1–500000.
                        presetAllLikeCount = CreateNumberInput(Math.Max(1, GetPresetConfigInt(config, "total", 150)), 1, 500000, 120);
                        configFields.Controls.Add(presetAllLikeCount);
                        break;

                    case "chat":
                        configFields.Controls.Add(MakeInfoRowLabel(L.T("Message text (leave empty for any chat)"), 20));
                        presetChatText = CreateTextBox(GetPresetConfigValue(config, "content"), 360);
                        configFields.Controls.Add(presetChatText);
                        break;

                    case "super_fan":
                        // A super fan preset has no input field, so its condition is saved with no
                        // keys.
                        configFields.Controls.Add(MakeInfoRowLabel(L.T("This preset is saved now. It will fire when TikTok Super Fan events are exposed by the bridge."), 46));
                        break;

                    // Any other type adds no inputs, and PresetEventConfig returns an empty
                    // condition for it.
                    default:
                        configFields.Controls.Add(MakeInfoRowLabel(L.T("No extra condition needed."), 28));
                        break;
                }
            }

            /// <summary>
            /// A trigger's condition from its fields, for the editor's draft and the trigger picker; null, with
            /// the error, when a gift trigger has no gift.
            /// </summary>
            internal static Dictionary<string, string>? PresetEventConfig(string type, GiftCatalogComboBox? giftInput,
                NumericUpDown? likeCount, NumericUpDown? allLikeCount, TextBox? chatText, out string error)
            {
                error = string.Empty;
                Dictionary<string, string> eventConfig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                switch (type)
                {
                    case "gift":
                        // The typed text is the fallback; when FindGiftByText finds a gift with a
                        // non-blank name, that trimmed catalog name is stored instead.
                        string giftName = giftInput?.Text.Trim() ?? "";
                        GiftCatalogItem? selectedGift = giftInput?.FindGiftByText();
                        if (selectedGift is not null && !string.IsNullOrWhiteSpace(selectedGift.Name))
                            giftName = selectedGift.Name.Trim();
                        if (string.IsNullOrWhiteSpace(giftName))
                        {
                            error = "Choose a TikTok gift for this preset.";
                            return null;
                        }
                        eventConfig["gift_name"] = giftName;
                        break;
                    case "likes_by_person":
                        // A missing input counts as 1. The decimal value is cut to an int and
                        // written in invariant culture, so the stored text does not depend on the
                        // user's locale.
                        eventConfig["count"] = ((int)(likeCount?.Value ?? 1)).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "all_likes":
                        eventConfig["total"] = ((int)(allLikeCount?.Value ?? 1)).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "chat":
                        // Blank chat text is still stored, as an empty "content" value, rather
                        // than leaving the key out.
                        eventConfig["content"] = chatText?.Text.Trim() ?? "";
                        break;
                }
                // Types with no case above return an empty map, not null; null is kept to mean a
                // gift trigger with no gift.
                return eventConfig;
            }

            /// <summary>
            /// Builds a rule from the editor's current controls, or returns null with a message
            /// when no event type is selected or a gift trigger has no gift.
            /// </summary>
            internal GiftPresetRule? BuildPresetDraft(out string error)
            {
                error = string.Empty;
                if (eventTypeCombo.SelectedItem is not PresetEventChoice choice)
                {
                    error = "Choose an event type.";
                    return null;
                }

                // No selected effect gives an empty effect id; elsewhere such a rule is labelled
                // "Local Audio" when it conflicts with another.
                string effectId;
                if (effectCombo.SelectedItem as GiftEffectChoice is { } effectChoice)
                    effectId = effectChoice.Effect.Id;
                else
                    effectId = "";

                // The gift error from PresetEventConfig is passed straight through to the caller.
                var eventConfig = PresetEventConfig(choice.Type, presetGiftInput, presetLikeCount, presetAllLikeCount, presetChatText, out error);
                if (eventConfig == null) return null;

                // The selected preset's current rule supplies the settings that the editor has no
                // controls for.
                GiftPresetRule? existing = presetRules.FirstOrDefault(r => string.Equals(r.Id, selectedPresetId, StringComparison.OrdinalIgnoreCase));
                // A new preset, with no selected id, gets a fresh GUID in "N" form (32 hex digits,
                // no dashes). Polarity, overlay and image settings come from the existing rule.
                // The quantity is kept only if the effect id is unchanged: changing the effect
                // resets EffectQuantity to null.
                GiftPresetRule draft = new GiftPresetRule
                {
                    Id = selectedPresetId ?? Guid.NewGuid().ToString("N"),
                    EventType = choice.Type,
                    EventConfig = eventConfig,
                    EffectId = effectId,
                    EffectPolarity = existing?.EffectPolarity ?? "",
                    OverlayVisible = existing?.OverlayVisible,
                    OverlayLabel = existing?.OverlayLabel,
                    EffectQuantity = existing?.EffectId == effectId ? existing!.EffectQuantity : null,
                    OverlayGroup = existing?.OverlayGroup,
                    OverlayLayout = existing?.OverlayLayout,
                    EffectImageUrl = existing?.EffectImageUrl
                };

                // The draft is normalized before it is returned, so TrySavePresetRule and the
                // editor's callers receive a rule in normalized form.
                return NormalizePresetRule(draft);
            }

            internal bool IsSelectedPreset(GiftPresetRule r) => string.Equals(r.Id, selectedPresetId, StringComparison.OrdinalIgnoreCase);

            /// <summary>
            /// Normalizes the type and selects the first combo entry that matches it ignoring case.
            /// If none matches, the earlier selection stays, and the fields are still rebuilt for
            /// that selection from the given config.
            /// </summary>
            internal void SelectEventType(string type, Dictionary<string, string>? config = null)
            {
                type = NormalizePresetEventType(type);
                for (int i = 0; i < eventTypeCombo.Items.Count; i++)
                {
                    if (eventTypeCombo.Items[i] is PresetEventChoice choice && string.Equals(choice.Type, type, StringComparison.OrdinalIgnoreCase))
                    {
                        eventTypeCombo.SelectedIndex = i;
                        break;
                    }
                }
                RebuildConfigFields(config);
            }

            /// <summary>
            /// Selects the entry whose effect id matches ignoring case. An unknown id falls back to
            /// the first entry, and an empty combo is left alone.
            /// </summary>
            internal void SelectEffect(string effectId)
            {
                for (int i = 0; i < effectCombo.Items.Count; i++)
                {
                    if (effectCombo.Items[i] is GiftEffectChoice choice && string.Equals(choice.Effect.Id, effectId, StringComparison.OrdinalIgnoreCase))
                    {
                        effectCombo.SelectedIndex = i;
                        return;
                    }
                }
                if (effectCombo.Items.Count > 0)
                    effectCombo.SelectedIndex = 0;
            }

            /// <summary>
            /// Order of precedence: a blank id gives "No game effect", then a non-blank user
            /// override (trimmed), then the catalog name, then the raw id. For example, an id with
            /// no override and no catalog entry is shown as that id.
            /// </summary>
            internal string GetEffectDisplayLabel(string effectId)
            {
                if (string.IsNullOrWhiteSpace(effectId))
                    return L.T("No game effect");
                string? custom;
                if (effectLabelOverrides.TryGetValue(effectId, out custom) && !string.IsNullOrWhiteSpace(custom))
                    return custom.Trim();
                string? name;
                if (!effectLabelById.TryGetValue(effectId, out name))
                    return effectId;
                return name;
            }

            /// <summary>
            /// Same lookup as GetEffectDisplayLabel but skipping user overrides, so it always gives
            /// the catalog name or the raw id.
            /// </summary>
            internal string GetEffectDefaultLabel(string effectId)
            {
                if (string.IsNullOrWhiteSpace(effectId)) return L.T("No game effect");
                string? name;
                if (!effectLabelById.TryGetValue(effectId, out name))
                    return effectId;
                return name;
            }

            /// <summary>
            /// Opens a modal dialog to change an effect's display text. EffectLabelEditor shares
            /// the overrides map and holds the button and key handlers. Blank ids, and ids not in
            /// effectById, are ignored.
            /// </summary>
            internal void EditEffectDisplayText(string effectId)
            {
                EffectLabelEditor state = new EffectLabelEditor { effectLabelOverrides = effectLabelOverrides, effectId = effectId };
                if (string.IsNullOrWhiteSpace(state.effectId) || !effectById.ContainsKey(state.effectId))
                    return;

                state.defaultLabel = GetEffectDefaultLabel(state.effectId);
                string initialText = GetEffectDisplayLabel(state.effectId);
                // The dialog is a fixed-border, centred form with no minimize or maximize boxes.
                state.editor = new Form
                {
                    Text = L.T("Edit Display Text"),
                    Size = new Size(460, 270),
                    MinimumSize = new Size(420, 250),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterParent,
                    ShowIcon = false,
                    MinimizeBox = false,
                    MaximizeBox = false,
                    BackColor = Color.FromArgb(22, 24, 28),
                    Padding = new Padding(20)
                };

                try
                {
                    Theme.EnableDoubleBuffer(state.editor);

                    Label title = new Label
                    {
                        Text = L.T("Edit Display Text"),
                        Dock = DockStyle.Top,
                        Height = 34,
                        ForeColor = Color.White,
                        Font = new Font(UiTypography.FamilyName, 13, FontStyle.Bold)
                    };
                    Label defaultLabel = new Label
                    {
                        Text = L.F("Default: {0}", state.defaultLabel),
                        Dock = DockStyle.Top,
                        Height = 34,
                        ForeColor = Color.FromArgb(178, 188, 210),
                        Font = new Font(UiTypography.FamilyName, 8.6f)
                    };
                    TextBox input = new TextBox
                    {
                        Text = initialText,
                        Dock = DockStyle.Top,
                        Height = 34,
                        BackColor = mapInputBack,
                        ForeColor = Color.White,
                        Font = Theme.BodyFont,
                        BorderStyle = BorderStyle.FixedSingle
                    };
                    state.input = input;

                    FlowLayoutPanel actions = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Bottom,
                        Height = 54,
                        FlowDirection = FlowDirection.RightToLeft,
                        WrapContents = false,
                        BackColor = Color.Transparent,
                        Padding = new Padding(0, 10, 0, 0)
                    };
                    Button saveButton = MakeWorkspaceButton(L.T("Save"), Color.FromArgb(66, 103, 132), 92);
                    Button resetButton = MakeWorkspaceButton(L.T("Reset"), Color.FromArgb(92, 42, 52), 92);
                    Button cancelButton = MakeWorkspaceButton(L.T("Cancel"), Color.FromArgb(52, 56, 75), 92);
                    actions.Controls.Add(saveButton);
                    actions.Controls.Add(resetButton);
                    actions.Controls.Add(cancelButton);

                    // Top-docked controls are added in reverse of their visual order because
                    // WinForms docks the last-added control first. From the top, the dialog reads:
                    // title, default line, input.
                    state.editor.Controls.Add(state.input);
                    state.editor.Controls.Add(defaultLabel);
                    state.editor.Controls.Add(title);
                    state.editor.Controls.Add(actions);
                    // changed starts false; only the handlers can set it, and it gates the refresh
                    // after the dialog closes.
                    state.changed = false;

                    cancelButton.Click += state.OnCancelClick;
                    saveButton.Click += state.OnSaveClick;
                    resetButton.Click += state.OnResetClick;
                    input.KeyDown += state.OnInputKeyDown;
                    // The effect options and the rule list are refreshed, and the presets marked
                    // dirty, only when the dialog closes with OK and a handler has recorded a
                    // change.
                    if (state.editor.ShowDialog(dlg) == System.Windows.Forms.DialogResult.OK && state.changed)
                    {
                        RefreshEffectOptions(true);
                        RebuildPresetRuleList();
                        MarkPresetsDirty("updated");
                    }
                }
                finally
                {
                    // The editor form is disposed whether the dialog completes or building it
                    // throws.
                    state.editor?.Dispose();
                }
            }

            /// <summary>
            /// Normalizes the draft, fills in its audio path from the per-preset map, refuses an
            /// event key held by a different rule, then replaces the rule by id or appends it.
            /// </summary>
            internal bool TrySavePresetRule(GiftPresetRule draft, out string error)
            {
                error = string.Empty;
                draft = NormalizePresetRule(draft);

                string? localAudioPath;
                // The stored path is used only when the draft's own path is blank, and it is
                // trimmed first.
                if (string.IsNullOrWhiteSpace(draft.LocalAudioPath)
                    && presetAudioPaths.TryGetValue(draft.Id, out localAudioPath))
                    draft.LocalAudioPath = localAudioPath.Trim();

                // The other rules are normalized before their keys are compared, so both sides are
                // in the same form. For example, if a rule with another id has the same EventKey
                // as the draft, the draft is refused and presetRules is left unchanged.
                GiftPresetRule? conflict = presetRules
                    .Select(NormalizePresetRule)
                    .FirstOrDefault(r => !string.Equals(r.Id, draft.Id, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.EventKey, draft.EventKey, StringComparison.OrdinalIgnoreCase));
                if (conflict is not null)
                {
                    string conflictEffect = string.IsNullOrWhiteSpace(conflict.EffectId)
                        ? "Local Audio"
                        : GetEffectDisplayLabel(conflict.EffectId);
                    error = $"One event condition can trigger only one effect.\n\n{PresetEventLabel(draft)} is already assigned to \"{conflictEffect}\".";
                    return false;
                }

                // Matching ids are compared ignoring case; a match is replaced in place, keeping
                // its position in the list.
                int index = presetRules.FindIndex(r => string.Equals(r.Id, draft.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    presetRules[index] = draft;
                else
                    presetRules.Add(draft);

                UpdatePresetEventCard(draft.Id);
                return true;
            }

            /// <summary>
            /// Shows a modal trigger picker for a rule and returns true when the user saves. The
            /// picker's form, inputs and draft live on a GiftPresetPicker model whose methods
            /// handle tiles, resizing, closing and the buttons.
            /// </summary>
            internal bool PickPresetTrigger(GiftPresetRule sourceRule)
            {
                GiftPresetPicker pickerModel = new GiftPresetPicker
                {
                    owner = this,
                    sourceRule = sourceRule
                };
                // Checked before the dialog opens, so it records whether the rule was already in
                // presetRules when the picker started.
                bool pickerWasEditingPreset = presetRules.Any(pickerModel.IsSourceRule);
                // The draft gets its own copy of the condition map, so edits in the picker do not
                // change the source rule's map. A blank effect id becomes the first effect
                // choice's id, or stays empty when there are no choices.
                pickerModel.draft = NormalizePresetRule(new GiftPresetRule
                {
                    Id = sourceRule.Id,
                    EventType = sourceRule.EventType,
                    EventConfig = new Dictionary<string, string>(sourceRule.EventConfig, StringComparer.OrdinalIgnoreCase),
                    EffectId = !string.IsNullOrWhiteSpace(sourceRule.EffectId)
                        ? sourceRule.EffectId
                        : effectChoices.FirstOrDefault()?.Effect.Id ?? "",
                    EffectPolarity = sourceRule.EffectPolarity,
                    OverlayVisible = sourceRule.OverlayVisible,
                    OverlayLabel = sourceRule.OverlayLabel,
                    EffectQuantity = sourceRule.EffectQuantity,
                    OverlayGroup = sourceRule.OverlayGroup,
                    OverlayLayout = sourceRule.OverlayLayout,
                    EffectImageUrl = sourceRule.EffectImageUrl
                });
                pickerModel.picker = new Form
                {
                    Text = L.T("Select Trigger"),
                    Size = new Size(690, 780),
                    MinimumSize = new Size(650, 700),
                    FormBorderStyle = FormBorderStyle.Sizable,
                    StartPosition = FormStartPosition.CenterParent,
                    ShowIcon = false,
                    MinimizeBox = false,
                    MaximizeBox = false,
                    BackColor = Color.FromArgb(22, 24, 28),
                    Padding = new Padding(20)
                };
                Theme.EnableDoubleBuffer(pickerModel.picker);
                pickerModel.selectedType = NormalizePresetEventType(pickerModel.draft.EventType);
                // A type that is not among the allowed choices falls back to "gift".
                if (!AllowedPresetEventChoices.Any(pickerModel.IsSelectedChoice))
                    pickerModel.selectedType = "gift";
                // The selected condition is a second copy, separate from the draft's map.
                pickerModel.selectedConfig = new Dictionary<string, string>(pickerModel.draft.EventConfig, StringComparer.OrdinalIgnoreCase);

                Label title = new Label
                {
                    Text = L.T("Select Trigger"),
                    Dock = DockStyle.Top,
                    Height = 34,
                    ForeColor = Color.White,
                    Font = new Font(UiTypography.FamilyName, 13, FontStyle.Bold)
                };
                pickerModel.body = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    WrapContents = false,
                    FlowDirection = FlowDirection.TopDown,
                    BackColor = Color.Transparent,
                    Padding = new Padding(0, 4, 8, 0)
                };
                FlowLayoutPanel actions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 54,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    BackColor = Color.Transparent,
                    Padding = new Padding(0, 10, 0, 0)
                };

                // The fill-docked body is added before the top and bottom bars, so it is docked
                // last and takes the space between them.
                pickerModel.picker.Controls.Add(pickerModel.body);
                pickerModel.picker.Controls.Add(title);
                pickerModel.picker.Controls.Add(actions);

                pickerModel.tileGrid = new FlowLayoutPanel
                {
                    Width = 620,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 2, 0, 12)
                };
                pickerModel.configHost = new FlowLayoutPanel
                {
                    Width = 620,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    BackColor = Color.Transparent,
                    Margin = new Padding(0, 6, 0, 0)
                };
                pickerModel.body.Controls.Add(pickerModel.tileGrid);
                pickerModel.body.Controls.Add(pickerModel.configHost);
                pickerModel.body.SizeChanged += pickerModel.OnBodyResized;
                pickerModel.picker.Shown += pickerModel.OnPickerShown;

                // The input fields are cleared before ShowSelectedTypeConfig first builds the
                // inputs for the selected type.
                pickerModel.giftInput = null;
                pickerModel.giftPreview = null;
                pickerModel.likeCount = null;
                pickerModel.allLikeCount = null;
                pickerModel.chatText = null;
                pickerModel.giftSearchDebounceTimer = null;

                pickerModel.picker.FormClosed += pickerModel.OnPickerClosed;

                // Adds one tile per allowed event type; each tile reads the current type and
                // changes it through the model's delegates.
                foreach (PresetEventChoice typeChoice in AllowedPresetEventChoices)
                {
                    pickerModel.tileGrid.Controls.Add(MakePresetEventChoiceButton(
                        typeChoice,
                        pickerModel.GetSelectedType,
                        pickerModel.SelectType));
                }
                pickerModel.ShowSelectedTypeConfig();

                Button saveButton = MakeWorkspaceButton(L.T("Save"), Color.FromArgb(90, 170, 70), 100);
                Button cancelButton = MakeWorkspaceButton(L.T("Cancel"), Color.FromArgb(52, 56, 75), 100);
                actions.Controls.Add(saveButton);
                actions.Controls.Add(cancelButton);

                cancelButton.Click += pickerModel.OnCancelClick;
                saveButton.Click += pickerModel.OnSaveClick;

                // The caller's lists are refreshed only after an OK result; cancelling leaves them
                // as they were.
                bool ok = pickerModel.picker.ShowDialog(dlg) == System.Windows.Forms.DialogResult.OK;
                if (ok)
                {
                    // A rule that already existed only needs its card redrawn; otherwise the
                    // effect options are refreshed and the rule's row is selected.
                    if (pickerWasEditingPreset)
                        UpdatePresetEventCard(pickerModel.sourceRule.Id);
                    else
                    {
                        RefreshEffectOptions(false);
                        SelectPresetRow(pickerModel.sourceRule.Id);
                    }

                    RebuildPresetRuleList();
                    MarkPresetsDirty("updated");
                }
                return ok;
            }
        }
    }
}

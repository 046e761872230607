/*
 * Holds the gift tools members that move a preset from the rule list through a draft and back.
 * BeginPresetEdit or OpenPresetDraft stages a rule and opens the draft column. The Select Function
 * picker then writes its effect choice into that draft, while the trigger picker writes the event
 * type and config onto the stored rule or adds the draft as a new one. SavePresetRules copies the
 * normalized list onto the mapping. Both pickers reach the shared presetRules, effectChoices and
 * giftCatalog through their owner field, and import and simulate work from the same state.
 */
using System.Text.Json;

namespace BelbeFen;

/// <summary>
/// Members of the gift tools dialog that its parts call and no part held: the preset draft
/// column, a card's simulate send, preset import, the overlay settings save, the Select Function
/// picker and the trigger picker's condition fields.
/// </summary>
public partial class LauncherForm : Form
{
    /// <summary>
    /// A closed menu is disposed once its Closed event has returned, on the owner's thread.
    /// </summary>
    private static void ReleasePickerMenu(Control owner, ContextMenuStrip menu)
    {
        var release = new PickerMenuRelease { menu = menu };
        // BeginInvoke needs a window handle, so without one, or once the owner is disposed, the
        // menu is disposed at once rather than queued.
        if (owner.IsHandleCreated && !owner.IsDisposed) owner.BeginInvoke(new Action(release.DisposeMenu));
        else release.DisposeMenu();
    }

    private sealed partial class GiftToolsDialogState
    {
        /// <summary>
        /// Keeps the open mapping's presets in step with the edited rules; MarkPresetsDirty then
        /// schedules the save.
        /// </summary>
        internal void SavePresetRules() => mapping.Presets = presetRules.Select(NormalizePresetRule).ToList();

        /// <summary>The active group's options (when custom overlays are allowed) and the group filter.</summary>
        internal void SaveOverlaySettings()
        {
            // The group is read once so that the options and the filter are saved under the same
            // group.
            string group = GetActiveOverlayGroup();
            // The options are saved only when custom overlays are allowed, while the group filter
            // is saved either way.
            if (overlayCustomAllowed) launcher.SaveGiftOverlayOptions(launcher.EffectiveGiftOverlayOptions(GetOverlayOptions()), group);
            launcher.SaveGiftOverlayFilter(group);
        }

        /// <summary>The draft column beside the rule list opens for a rule id and closes for null.</summary>
        internal void ShowPresetDetails(string? ruleId)
        {
            // Visibility and the width of column 1 follow the same test, so a null id both hides
            // the editor and gives its width back to the list. This cast requires the editor's
            // parent to be a TableLayoutPanel with at least two column styles.
            presetEditor.Visible = ruleId != null;
            ((TableLayoutPanel)presetEditor.Parent).ColumnStyles[1].Width = ruleId != null ? 420 : 0;
        }

        internal void BeginPresetEdit(GiftPresetRule? rule)
        {
            // A null rule clears the row selection and closes the column instead of opening an
            // empty draft.
            if (rule == null)
            {
                SelectPresetRow(null);
                ShowPresetDetails(null);
                return;
            }
            OpenPresetDraft(rule);
        }

        internal void OpenPresetDraft(GiftPresetRule rule)
        {
            // The staging is loaded before the column is shown, so the column opens already
            // holding this rule's values.
            LoadPresetStagingForRule(rule);
            ShowPresetDetails(rule.Id);
        }

        /// <summary>
        /// The presets of a mapping file replace the list; presets for effects this game does not
        /// have are left out.
        /// </summary>
        internal Task ImportPresetsAsync()
        {
            // The method is not async, and every path hands back an already completed task.
            using var file = new OpenFileDialog { Filter = "JSON|*.json", CheckFileExists = true, Title = L.T("Import presets") };
            if (file.ShowDialog(dlg) != DialogResult.OK) return Task.CompletedTask;
            try
            {
                // A file holding only null becomes an empty mapping and goes through the same
                // normalizing and filtering as a real file.
                var imported = JsonSerializer.Deserialize<GiftMappingFile>(File.ReadAllText(file.FileName), _giftJson) ?? new GiftMappingFile();
                // The document is normalized first, then its presets are kept only when they fit
                // this game's effects in effs.
                var rules = FilterValidPresetRules(NormalizeGiftMappingDocument(imported).Presets, effs);
                // When nothing survives the filter, the current rule list is left untouched.
                if (rules.Count == 0)
                {
                    LauncherDialog.Show(dlg, L.T("No presets for this game's effects were found in that file."), L.T("Presets"));
                    return Task.CompletedTask;
                }
                // The imported rules replace the whole list rather than merging with it.
                presetRules = rules;
                // Audio paths are merged by key: only non-blank imported paths overwrite, and
                // paths under other keys stay.
                foreach (var entry in rules.Select(GetPresetAudioPathEntry).Where(entry => !string.IsNullOrWhiteSpace(entry.Value)))
                    presetAudioPaths[entry.Key] = entry.Value;
                RebuildPresetRuleList();
                MarkPresetsDirty("imported");
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Only file, access and JSON errors are reported here, and any other exception
                // leaves the method.
                LauncherDialog.Show(dlg, L.F("Import failed: {0}", ex.Message), L.T("Presets"));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A gift goes through the TikTok gift simulator (one click, or the Test Settings scenario
        /// when Combo is on) and the delivery queue; other triggers are broadcast as simulated events.
        /// </summary>
        internal async Task SimulatePresetRuleAsync(GiftPresetRule rule, bool combo)
        {
            if (!EnsureSimulatorUser(dlg)) return;
            // The packet's error text is localized only when it is shown.
            if (!TryCreatePresetSimulatedPacket(rule, out string eventName, out Dictionary<string, string> data, out string error))
            {
                LauncherDialog.Show(dlg, L.T(error), L.T("Presets"));
                return;
            }
            // Non-gift triggers are marked as simulated in their own data and broadcast directly,
            // bypassing the simulator and the delivery queue.
            if (eventName != "gift")
            {
                data["simulation"] = "true";
                await launcher.BroadcastEvent(eventName, data);
                return;
            }
            var user = GetSelectedSimulatorUser();
            // This requires a gift packet to carry gift_name, and the name is matched against the
            // catalog ignoring case.
            var item = giftCatalog.FirstOrDefault(g => g.Name.Equals(data["gift_name"], StringComparison.OrdinalIgnoreCase));
            var sender = new TikTokGiftSimulator.Sender(user.UserId, user.DisplayName, user.UniqueId, user.Avatar);
            // The price falls back to 0 coins when no catalog gift has that name.
            var gift = new TikTokGiftSimulator.Gift(0, data["gift_name"], item?.Coins ?? 0, true);
            // One timestamp serves both the simulator and the queue, so the generated events and
            // their enqueue time agree.
            long now = Environment.TickCount64;
            // With combo on, the quantities, duplicate flag and end-combo flag from the test
            // settings shape the scenario; otherwise a single click is queued.
            giftDelivery.Enqueue(combo
                ? giftSimulator.Scenario(sender, gift, now, simulationQuantities, simulationDuplicate, simulationEnd)
                : giftSimulator.Click(sender, gift, now), now);
            // The queue is drained right away so the simulated events reach the delivery path
            // without waiting.
            await DeliverPendingGiftsAsync();
        }

        /// <summary>The effect list again, after effect names changed; keepSelection keeps the chosen effect.</summary>
        internal void RefreshEffectOptions(bool keepSelection)
        {
            // The chosen id is taken before Items.Clear drops the selection.
            var selected = (effectCombo.SelectedItem as GiftEffectChoice)?.Effect.Id;
            effectCombo.Items.Clear();
            effectCombo.Items.AddRange(effectChoices.Cast<object>().ToArray());
            // If keepSelection is set but nothing was selected, the first effect is chosen; an
            // empty list leaves no selection.
            if (keepSelection && selected != null) SelectEffect(selected);
            else if (effectCombo.Items.Count > 0) effectCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The Select Function picker of ChoosePresetFunction: one row per game effect, and the
    /// staging polarity.
    /// </summary>
    private sealed class PresetFunctionPickerState
    {
        /// <summary>
        /// The picker's builder fills every field before showing it, and the handlers below assume
        /// none is still null.
        /// </summary>
        public GiftToolsDialogState owner = null!;
        public GiftPresetRule sourceRule = null!;
        /// <summary>
        /// Save_Click writes the chosen effect, and possibly the polarity, into this draft.
        /// </summary>
        public GiftPresetRule draft = null!;
        public Dictionary<string, Image> effectThumbnails = null!;
        /// <summary>
        /// An empty id means no effect is chosen yet, so the polarity panel is disabled and Save
        /// refuses.
        /// </summary>
        public string selectedEffectId = "";
        /// <summary>
        /// When false, Save leaves the draft's polarity as it was.
        /// </summary>
        public bool allowPresetPolarityEdit;
        /// <summary>
        /// Only the exact values "positive" and "negative" light a polarity button.
        /// </summary>
        public string selectedEffectPolarity = "";
        public Form picker = null!;
        public FlowLayoutPanel list = null!;
        public Panel polarityPanel = null!;
        public Label polarityLabel = null!;
        public Button btnPolarityPositive = null!;
        public Button btnPolarityNegative = null!;

        /// <summary>Rows whose display name contains the filter; null lists every effect.</summary>
        internal void RenderFunctionList(string? filter)
        {
            list.SuspendLayout();
            // The rows are snapshotted with ToArray because disposing a child removes it from
            // list.Controls during the loop.
            foreach (Control row in list.Controls.Cast<Control>().ToArray()) row.Dispose();
            foreach (var choice in owner.effectChoices)
            {
                var label = owner.GetEffectDisplayLabel(choice.Effect.Id);
                // The match is a case-insensitive substring of the display label only, not the
                // description: "fire" finds "Big Fire".
                if (!string.IsNullOrWhiteSpace(filter) && label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool selected = string.Equals(choice.Effect.Id, selectedEffectId, StringComparison.OrdinalIgnoreCase);
                var row = new Button
                {
                    Text = label + "\n" + choice.Effect.Description,
                    Tag = choice.Effect.Id,
                    Size = new Size(Math.Max(240, list.ClientSize.Width - 24), 58),
                    TextAlign = ContentAlignment.MiddleLeft,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = selected ? Color.FromArgb(18, 48, 78) : Color.FromArgb(38, 40, 44),
                    ForeColor = Color.White,
                    Font = Theme.BodyFont,
                    Cursor = Cursors.Hand,
                    Margin = new Padding(0, 0, 0, 6)
                };
                row.FlatAppearance.BorderColor = selected ? Color.FromArgb(66, 103, 132) : Color.FromArgb(48, 52, 60);
                // Each row carries its effect id in Tag, which Function_Click reads back.
                row.Click += Function_Click;
                list.Controls.Add(row);
            }
            list.ResumeLayout();
        }

        private void Function_Click(object? sender, EventArgs e)
        {
            selectedEffectId = (string)((Control)sender!).Tag;
            UpdateFunctionControls();
            // The list is rebuilt unfiltered so the new highlight shows, and every effect is
            // listed again.
            RenderFunctionList(null);
        }

        internal void UpdateFunctionControls()
        {
            polarityPanel.Enabled = !string.IsNullOrWhiteSpace(selectedEffectId);
            UpdatePolarityButtons();
        }

        internal void UpdatePolarityButtons()
        {
            ApplyToggleButtonStyle(btnPolarityPositive, selectedEffectPolarity == "positive");
            ApplyToggleButtonStyle(btnPolarityNegative, selectedEffectPolarity == "negative");
        }

        internal void PolarityPanel_Layout(object? sender, LayoutEventArgs e)
        {
            // The negative button sits flush with the right padding and the positive button 8
            // pixels to its left: with a width of 300, right padding of 10 and 80-wide buttons,
            // they land at x 210 and 122.
            btnPolarityNegative.Location = new Point(polarityPanel.ClientSize.Width - polarityPanel.Padding.Right - btnPolarityNegative.Width, polarityPanel.Padding.Top);
            btnPolarityPositive.Location = new Point(btnPolarityNegative.Left - 8 - btnPolarityPositive.Width, polarityPanel.Padding.Top);
        }

        internal void BtnPolarityPositive_Click(object? sender, EventArgs e)
        {
            selectedEffectPolarity = "positive";
            UpdatePolarityButtons();
        }

        internal void BtnPolarityNegative_Click(object? sender, EventArgs e)
        {
            selectedEffectPolarity = "negative";
            UpdatePolarityButtons();
        }

        internal void Picker_Disposed(object? sender, EventArgs e)
        {
            // The thumbnails live only as long as the picker; clearing them keeps disposed images
            // from being reused.
            foreach (var image in effectThumbnails.Values) image.Dispose();
            effectThumbnails.Clear();
        }

        /// <summary>
        /// Cancel closes the picker without touching the draft.
        /// </summary>
        internal void Cancel_Click(object? sender, EventArgs e) => picker.Close();

        /// <summary>A new effect starts from its default quantity.</summary>
        internal void Save_Click(object? sender, EventArgs e)
        {
            // Without a chosen effect, the picker shows a message and stays open.
            if (string.IsNullOrWhiteSpace(selectedEffectId))
            {
                LauncherDialog.Show(picker, L.T("Choose a game effect"), L.T("Select Function"));
                return;
            }
            // Ids are compared ignoring case, so re-picking "A" over "a" keeps the draft's
            // quantity, while any other effect resets it to null.
            if (!string.Equals(draft.EffectId, selectedEffectId, StringComparison.OrdinalIgnoreCase)) draft.EffectQuantity = null;
            draft.EffectId = selectedEffectId;
            if (allowPresetPolarityEdit) draft.EffectPolarity = selectedEffectPolarity;
            // DialogResult is set to OK before Close so the caller can tell a save from a cancel.
            picker.DialogResult = DialogResult.OK;
            picker.Close();
        }
    }

    private sealed partial class GiftPresetPicker
    {
        /// <summary>
        /// The dialog state that supplies the catalog, the colours, the input factories and the
        /// rule list.
        /// </summary>
        public GiftToolsDialogState owner = null!;

        public void OnPickerShown(object? sender, EventArgs e) => ResizeContent();

        public string GetSelectedType() => selectedType;

        public void SelectType(PresetEventChoice choice)
        {
            selectedType = choice.Type;
            // Every tile is repainted so only the new type shows as selected.
            foreach (Control tile in tileGrid.Controls) tile.Invalidate();
            ShowSelectedTypeConfig();
        }

        /// <summary>The condition fields of the selected type, filled from the picker's config.</summary>
        public void ShowSelectedTypeConfig()
        {
            // The old debounce timer is stopped and disposed before the fields its tick reads are
            // cleared below, so no stale tick runs on them.
            giftSearchDebounceTimer?.Stop();
            giftSearchDebounceTimer?.Dispose();
            giftSearchDebounceTimer = null;
            configHost.Controls.Clear();
            // Every input field is reset so PresetEventConfig sees only the inputs of the current
            // type.
            giftInput = null!; giftPreview = null!; likeCount = null!; allLikeCount = null!; chatText = null!;
            // First throws unless selectedType belongs to AllowedPresetEventChoices.
            var choice = AllowedPresetEventChoices.First(IsSelectedChoice);
            configHost.Controls.Add(MakeInfoRowLabel(choice.Help, 34));
            // A type with no case here shows only its help text.
            switch (selectedType)
            {
                case "gift":
                    configHost.Controls.Add(MakeInfoRowLabel(L.T("Gift Name or Price"), 20));
                    giftInput = new GiftCatalogComboBox { Width = 360, Height = 32, BackColor = owner.mapInputBack, ForeColor = Color.White, Font = Theme.BodyFont, Text = GetPresetConfigValue(selectedConfig, "gift_name"), Margin = new Padding(0, 4, 10, 0) };
                    giftInput.SetCatalog(owner.giftCatalog);
                    giftPreview = new PictureBox { Width = 42, Height = 36, BackColor = owner.mapPreviewBack, SizeMode = PictureBoxSizeMode.Zoom };
                    // The preview follows the typed text once typing pauses.
                    giftSearchDebounceTimer = new System.Windows.Forms.Timer { Interval = 250 };
                    // Each text change restarts the 250 ms timer, and the tick stops it before
                    // updating: four keys 100 ms apart give one update 250 ms after the last key.
                    giftSearchDebounceTimer.Tick += (_, _) => { giftSearchDebounceTimer?.Stop(); owner.UpdateGiftPreview(giftPreview, giftInput); };
                    giftInput.TextChanged += (_, _) => { giftSearchDebounceTimer?.Stop(); giftSearchDebounceTimer?.Start(); };
                    configHost.Controls.Add(giftInput);
                    configHost.Controls.Add(giftPreview);
                    // The preview is filled at once for the seeded gift name.
                    owner.UpdateGiftPreview(giftPreview, giftInput);
                    break;
                case "likes_by_person":
                    configHost.Controls.Add(MakeInfoRowLabel(L.T("Likes per trigger, accumulated per viewer"), 20));
                    // Math.Max lifts a stored count below 1 to 1, so a stored 0 shows as 1.
                    configHost.Controls.Add(likeCount = owner.CreateNumberInput(Math.Max(1, GetPresetConfigInt(selectedConfig, "count", 15)), 1, 50000, 120));
                    break;
                case "all_likes":
                    configHost.Controls.Add(MakeInfoRowLabel(L.T("Minimum total livestream likes"), 20));
                    // A stored total below 1 is likewise lifted to 1 before the field is built.
                    configHost.Controls.Add(allLikeCount = owner.CreateNumberInput(Math.Max(1, GetPresetConfigInt(selectedConfig, "total", 150)), 1, 500000, 120));
                    break;
                case "chat":
                    configHost.Controls.Add(MakeInfoRowLabel(L.T("Message text (leave empty for any chat)"), 20));
                    configHost.Controls.Add(chatText = owner.CreateTextBox(GetPresetConfigValue(selectedConfig, "content"), 360));
                    break;
            }
            // The content is resized after the fields change, since each type adds a different set
            // of controls.
            ResizeContent();
        }

        public void OnCancelClick(object? sender, EventArgs e) => picker.Close();

        /// <summary>
        /// The chosen trigger goes onto the stored rule, or the draft joins the rules when it is
        /// new; a condition another rule already uses is refused.
        /// </summary>
        public void OnSaveClick(object? sender, EventArgs e)
        {
            // A null config means the input was rejected; the picker then stays open with the
            // localized error.
            var config = GiftToolsDialogState.PresetEventConfig(selectedType, giftInput, likeCount, allLikeCount, chatText, out var error);
            if (config == null)
            {
                LauncherDialog.Show(picker, L.T(error), L.T("Select Trigger"));
                return;
            }
            draft.EventType = selectedType;
            draft.EventConfig = config;
            // The draft is normalized before its EventKey is compared with the other rules.
            NormalizePresetRule(draft);
            // Every stored rule except the one being edited is normalized and compared by
            // EventKey, ignoring case.
            var conflict = owner.presetRules.Select(NormalizePresetRule).FirstOrDefault(r => !IsSourceRule(r) && string.Equals(r.EventKey, draft.EventKey, StringComparison.OrdinalIgnoreCase));
            if (conflict != null)
            {
                LauncherDialog.Show(picker, L.F("One event condition can trigger only one effect.\n\n{0} is already assigned to \"{1}\".", PresetEventLabel(draft), owner.GetEffectDisplayLabel(conflict.EffectId)), L.T("Presets"));
                return;
            }
            // An existing rule takes only the event type and config; a new draft joins the list
            // whole.
            if (owner.presetRules.FirstOrDefault(IsSourceRule) is { } stored)
            {
                stored.EventType = draft.EventType;
                stored.EventConfig = draft.EventConfig;
                NormalizePresetRule(stored);
            }
            else owner.presetRules.Add(draft);
            // DialogResult is set to OK before Close so the caller knows the trigger was saved.
            picker.DialogResult = DialogResult.OK;
            picker.Close();
        }
    }
}

/*
 * Drives the rule list of a gift-preset tools dialog. It covers the modal picker for a rule's
 * function, rebuilding or patching the scrolling column of rule cards, reordering rules, sizing
 * the simulator header, applying the lock state to action buttons, and building simulated event
 * packets. The presetRules list is the data the cards are built from, and each card in
 * presetRuleList carries its rule id in Tag. Edits follow one order: change presetRules, rebuild
 * or replace the affected card, then call SavePresetRules and MarkPresetsDirty. Scroll positions
 * are read before the controls change and restored through BeginInvoke, so the restore runs after
 * the pending layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        private sealed partial class GiftToolsDialogState
        {
            /// <summary>
            /// Builds a modal picker around a PresetFunctionPickerState that holds a normalized
            /// draft of the rule. It returns true only when the dialog closes with OK. In that case
            /// it rebuilds the rule's card, saves the rules and marks them dirty.
            /// </summary>
            internal bool ChoosePresetFunction(GiftPresetRule sourceRule)
            {
                // The thumbnail cache is keyed case-insensitively, so effect ids that differ only
                // in case share one image.
                var state = new PresetFunctionPickerState
                {
                    owner = this,
                    sourceRule = sourceRule,
                    effectThumbnails = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase)
                };
                state.draft = NormalizePresetRule(state.sourceRule);
                state.selectedEffectId = state.draft.EffectId;
                // This flag is read only while the controls below are built. With it false, the
                // footer is 54 high and the polarity panel has zero height and stays hidden.
                state.allowPresetPolarityEdit = false;
                state.selectedEffectPolarity = NormalizePresetEffectPolarity(state.draft.EffectPolarity);
                state.picker = new Form { Text = L.T("Select Function"), Size = new Size(620, 680), MinimumSize = new Size(560, 620), FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent, ShowIcon = false, MinimizeBox = false, MaximizeBox = false, BackColor = Color.FromArgb(22, 24, 28), Padding = new Padding(20) };
                try
                {
                    Theme.EnableDoubleBuffer(state.picker);
                    var title = new Label { Text = L.T("Select Function"), Dock = DockStyle.Top, Height = 34, ForeColor = Color.White, Font = new Font(UiTypography.FamilyName, 13f, FontStyle.Bold) };
                    state.list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent, Padding = new Padding(0, 6, 8, 0) };
                    // The footer height is fixed once from the flag and does not change if the
                    // flag changes later.
                    var footer = new Panel { Dock = DockStyle.Bottom, Height = state.allowPresetPolarityEdit ? 104 : 54, BackColor = Color.Transparent };
                    var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(0, 10, 0, 0) };
                    state.polarityPanel = new Panel { Dock = DockStyle.Top, Height = state.allowPresetPolarityEdit ? 48 : 0, Visible = state.allowPresetPolarityEdit, BackColor = Color.FromArgb(27, 30, 38), Padding = new Padding(10, 8, 10, 8) };
                    state.polarityLabel = new Label { Text = L.T("Staging Polarity"), Location = new Point(10, 10), Size = new Size(170, 28), ForeColor = Color.FromArgb(184, 198, 226), Font = new Font(UiTypography.FamilyName, 8.4f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
                    state.btnPolarityPositive = MakeWorkspaceButton(L.T("Positive"), Color.FromArgb(28, 112, 70), 100);
                    state.btnPolarityNegative = MakeWorkspaceButton(L.T("Negative"), Color.FromArgb(112, 42, 62), 100);
                    state.btnPolarityPositive.Margin = Padding.Empty; state.btnPolarityNegative.Margin = Padding.Empty;
                    state.polarityPanel.Controls.Add(state.btnPolarityPositive); state.polarityPanel.Controls.Add(state.btnPolarityNegative); state.polarityPanel.Controls.Add(state.polarityLabel);
                    footer.Controls.Add(actions); footer.Controls.Add(state.polarityPanel);
                    // WinForms docks controls in reverse of the order they were added. Adding the
                    // Fill list first means it is docked last and gets only the space left by the
                    // title and the footer.
                    state.picker.Controls.Add(state.list); state.picker.Controls.Add(title); state.picker.Controls.Add(footer);
                    state.polarityPanel.Layout += state.PolarityPanel_Layout;
                    state.btnPolarityPositive.Click += state.BtnPolarityPositive_Click;
                    state.btnPolarityNegative.Click += state.BtnPolarityNegative_Click;
                    state.picker.Disposed += state.Picker_Disposed;
                    // The polarity buttons and the function controls are brought in line with the
                    // draft before the list is first rendered.
                    state.UpdatePolarityButtons();
                    state.UpdateFunctionControls();
                    state.RenderFunctionList(null);
                    Button save = MakeWorkspaceButton(L.T("Save"), Color.FromArgb(90, 170, 70), 100); Button cancel = MakeWorkspaceButton(L.T("Cancel"), Color.FromArgb(52, 56, 75), 100);
                    actions.Controls.Add(save); actions.Controls.Add(cancel);
                    cancel.Click += state.Cancel_Click;
                    save.Click += state.Save_Click;
                    // The picker is shown modally, owned by dlg, and this call blocks until it
                    // closes.
                    bool saved = state.picker.ShowDialog(dlg) == DialogResult.OK;
                    if (saved)
                    {
                        // The card is rebuilt from presetRules by the source rule's id before
                        // saving, so the list shows what is written.
                        UpdatePresetEventCard(state.sourceRule.Id);
                        SavePresetRules();
                        MarkPresetsDirty("updated");
                    }
                    return saved;
                }
                finally
                {
                    // The picker is created before the try, so it is disposed on every exit,
                    // including exceptions.
                    state.picker?.Dispose();
                }
            }

            /// <summary>
            /// A null rule resets the staging area: no row selected, the "gift" event type with no
            /// config, and the first effect if the combo has any items. Otherwise the rule is
            /// normalized, and its row, event type with config, and effect are selected in that
            /// order.
            /// </summary>
            internal void LoadPresetStagingForRule(GiftPresetRule? rule)
            {
                if (rule == null) { SelectPresetRow(null); SelectEventType("gift", null); if (effectCombo.Items.Count > 0) effectCombo.SelectedIndex = 0; return; }
                rule = NormalizePresetRule(rule);
                SelectPresetRow(rule.Id);
                SelectEventType(rule.EventType, rule.EventConfig);
                SelectEffect(rule.EffectId);
            }

            internal int GetPresetRuleListScrollY()
            {
                // AutoScrollPosition reports a negative Y when the list is scrolled down. A value
                // of -240 becomes an offset of 240.
                return Math.Abs(presetRuleList.AutoScrollPosition.Y);
            }

            internal void RestorePresetRuleListScroll(int scrollY)
            {
                // Offsets of zero or below need no restore. A disposed list or one without a
                // handle cannot be scrolled, so it is skipped.
                if (scrollY <= 0 || presetRuleList.IsDisposed || !presetRuleList.IsHandleCreated) return;
                // The setter takes a positive offset, the opposite sign of the getter. Any
                // exception is ignored, leaving the list where it is.
                try { presetRuleList.AutoScrollPosition = new Point(0, scrollY); }
                catch { }
            }

            internal void QueuePresetRuleListScrollRestore(int scrollY)
            {
                if (scrollY <= 0 || presetRuleList.IsDisposed || !presetRuleList.IsHandleCreated) return;
                // The restore is posted so it runs after the layout caused by the rebuild. If
                // posting throws, it restores at once instead.
                try { presetRuleList.BeginInvoke(new Action(() => RestorePresetRuleListScroll(scrollY))); }
                catch { RestorePresetRuleListScroll(scrollY); }
            }

            /// <summary>
            /// Replaces every card with one built from the current presetRules, in list order. When
            /// preserveScroll is true, it puts the scroll offset back afterwards.
            /// </summary>
            internal void RebuildPresetRuleList(bool preserveScroll = false)
            {
                int scrollY = preserveScroll ? GetPresetRuleListScrollY() : 0;
                presetRuleList.SuspendLayout();
                // The tooltip is recreated together with the cards, so tips registered on the old
                // cards go with them.
                presetTips.Dispose();
                presetTips = new ToolTip { ShowAlways = true, AutoPopDelay = 15000, InitialDelay = 350, ReshowDelay = 100 };
                // The children are copied to an array first because disposing a control removes it
                // from the collection being walked.
                foreach (Control child in presetRuleList.Controls.Cast<Control>().ToArray()) child.Dispose();
                presetRuleList.Controls.Clear();
                foreach (GiftPresetRule rule in presetRules.Select(NormalizePresetRule)) presetRuleList.Controls.Add(BuildPresetCard(rule));
                presetRuleList.ResumeLayout();
                // New cards start with default widths and enabled buttons, so widths and the lock
                // state are applied after layout resumes.
                UpdatePresetRowWidths();
                UpdatePresetActionButtonState();
                if (preserveScroll) QueuePresetRuleListScrollRestore(scrollY);
            }

            /// <summary>
            /// Used by both the full rebuild and the single-card replacement, so every card gets
            /// the same width.
            /// </summary>
            internal int GetPresetCardWidth()
            {
                int scrollbar = presetRuleList.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : SystemInformation.VerticalScrollBarWidth;
                // The width is the client width less padding, scrollbar and 10px, then kept
                // between 720 and 1180. For example, a client width of 900 with padding 16
                // and scrollbar 17 gives 900-16-17-10=857, while a narrow list still gets 720.
                return Math.Min(1180, Math.Max(720, presetRuleList.ClientSize.Width - presetRuleList.Padding.Horizontal - scrollbar - 10));
            }

            /// <summary>
            /// Places the simulator header as a 126-pixel-high box directly above the preset
            /// toolbar. It returns early while any of the three core controls is missing.
            /// </summary>
            internal void UpdatePresetSimulatorRect()
            {
                if (simulatorUserPicker == null || simulationHeader == null || testEventsButton == null) return;
                // The label gets its measured text width plus 4, and never less than 35.
                int labelWidth = simulatorUserLabel == null ? 35 : Math.Max(35, TextRenderer.MeasureText(simulatorUserLabel.Text, simulatorUserLabel.Font).Width + 4);
                // The header is at least 180 wide and has room for the label, the 110-wide picker
                // and 28 of margin. A label width of 64 gives 64+110+28=202.
                int width = Math.Max(180, labelWidth + 110 + 28);
                foreach (Control child in simulationHeader.Controls)
                {
                    if (child is Button)
                        width = Math.Max(width, TextRenderer.MeasureText(child.Text, child.Font).Width + 48);
                    else if (child is Label && !ReferenceEquals(child, simulatorUserLabel))
                        width = Math.Max(width, child.PreferredSize.Width + 24);
                }

                // The x position follows the test-events button but moves left so the header ends
                // 12 pixels inside the shell, and it is kept at 0 or more.
                simulationHeader.SetBounds(
                    Math.Max(0, Math.Min(presetToolbar.Left + testEventsButton.Left, presetListShell.ClientSize.Width - width - 12)),
                    Math.Max(0, presetToolbar.Top - 126),
                    width,
                    126);
                if (simulatorUserLabel != null) simulatorUserLabel.SetBounds(8, 23, labelWidth, 28);
                // The picker starts 5 pixels after the label's right edge: 8 plus labelWidth plus
                // 5.
                simulatorUserPicker.SetBounds(labelWidth + 13, 23, 110, 28);
                // The other buttons fill the header width less 24, which matches the 48 of padding
                // reserved when measuring them.
                foreach (Button button in simulationHeader.Controls.OfType<Button>().Where(button => !ReferenceEquals(button, simulatorUserPicker)))
                    button.Width = width - 24;
                // The header is raised so it draws over the toolbar and the list beneath it.
                simulationHeader.BringToFront();
            }

            internal IEnumerable<Button> GetDynamicPresetButtons()
            {
                // Searches exactly two panel levels: card, then zone, then buttons named
                // "PresetDeleteButton". A delete button placed at another depth is not found.
                return presetRuleList.Controls.OfType<Panel>()
                    .SelectMany(card => card.Controls.OfType<Panel>())
                    .SelectMany(zone => zone.Controls.OfType<Button>())
                    .Where(button => string.Equals(button.Name, "PresetDeleteButton", StringComparison.Ordinal));
            }

            /// <summary>
            /// Locking disables and greys out the new-trigger button, the reset button and each
            /// card's delete button, and switches the lock button's text and color. Cards built
            /// after this call start unlocked until it runs again.
            /// </summary>
            internal void UpdatePresetActionButtonState()
            {
                btnNewTrigger.Enabled = !presetActionsLocked;
                btnNewTrigger.BackColor = presetActionsLocked ? Color.FromArgb(58, 62, 76) : Color.FromArgb(66, 103, 132);
                btnNewTrigger.ForeColor = presetActionsLocked ? Color.FromArgb(142, 150, 170) : Color.White;
                btnLockPresets.Text = presetActionsLocked ? L.T("Unlock") : L.T("Lock");
                btnLockPresets.BackColor = presetActionsLocked ? Color.FromArgb(154, 112, 36) : Color.FromArgb(52, 56, 68);
                btnLockPresets.ForeColor = presetActionsLocked ? Color.White : Color.FromArgb(218, 226, 244);
                btnResetPresets.Enabled = !presetActionsLocked;
                btnResetPresets.BackColor = presetActionsLocked ? Color.FromArgb(58, 62, 76) : Color.FromArgb(92, 42, 52);
                btnResetPresets.ForeColor = presetActionsLocked ? Color.FromArgb(142, 150, 170) : Color.FromArgb(255, 218, 224);
                foreach (Button button in GetDynamicPresetButtons())
                {
                    button.Enabled = !presetActionsLocked;
                    button.BackColor = presetActionsLocked ? Color.FromArgb(58, 62, 76) : Color.FromArgb(92, 42, 52);
                    button.ForeColor = presetActionsLocked ? Color.FromArgb(142, 150, 170) : Color.FromArgb(255, 210, 218);
                }
            }

            /// <summary>
            /// Gives every card the shared width and a left margin that roughly centers it. It also
            /// adds 10 pixels of bottom spacing.
            /// </summary>
            internal void UpdatePresetRowWidths()
            {
                int width = GetPresetCardWidth();
                foreach (Panel card in presetRuleList.Controls.OfType<Panel>())
                {
                    if (card.Width != width) card.Width = width;
                    // A client width of 1300, a card width of 1180 and a scrollbar of 17 give
                    // (1300-1180-17-10)/2=46. A negative result is raised to 0.
                    card.Margin = new Padding(Math.Max(0, (presetRuleList.ClientSize.Width - width - SystemInformation.VerticalScrollBarWidth - 10) / 2), 0, 0, 10);
                    card.PerformLayout();
                    card.Invalidate();
                }
                // The simulator header is repositioned here because it depends on the shell's
                // current client width.
                UpdatePresetSimulatorRect();
            }

            internal Panel? FindPresetRuleCard(string? ruleId)
            {
                if (string.IsNullOrWhiteSpace(ruleId)) return null;
                // Cards are matched on their string Tag, ignoring case. A blank id returns null
                // without searching.
                return presetRuleList.Controls.OfType<Panel>().FirstOrDefault(card => string.Equals(card.Tag as string, ruleId, StringComparison.OrdinalIgnoreCase));
            }

            internal void ScrollPresetRuleIntoView(string? ruleId)
            {
                if (string.IsNullOrWhiteSpace(ruleId) || presetRuleList.IsDisposed || !presetRuleList.IsHandleCreated) return;
                try
                {
                    // The card is looked up inside the delegate, after pending layout has run,
                    // because the list may have been rebuilt in the meantime.
                    presetRuleList.BeginInvoke(new Action(() =>
                    {
                        Panel? card = FindPresetRuleCard(ruleId);
                        if (card == null) return;
                        presetRuleList.ScrollControlIntoView(card);
                    }));
                }
                catch
                {
                    // If posting fails, the same lookup and scroll run synchronously.
                    Panel? card = FindPresetRuleCard(ruleId);
                    if (card != null) presetRuleList.ScrollControlIntoView(card);
                }
            }

            internal int GetPresetRuleIndex(string? ruleId)
            {
                if (string.IsNullOrWhiteSpace(ruleId)) return -1;
                // Returns -1 for a blank id or an id with no matching rule.
                return presetRules.FindIndex(r => string.Equals(r.Id, ruleId, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Swaps a rule with the one delta positions away. A rule at index 0 moved by -1 gets a
            /// target of -1, so nothing changes and nothing is saved.
            /// </summary>
            internal void MovePresetRule(string? ruleId, int delta)
            {
                int index = GetPresetRuleIndex(ruleId);
                int target = index + delta;
                if (index < 0 || target < 0 || target >= presetRules.Count) return;
                (presetRules[index], presetRules[target]) = (presetRules[target], presetRules[index]);
                SelectPresetRow(ruleId);
                // The scroll restore is queued before the scroll-into-view, so the moved card is
                // scrolled into view after the old offset is put back.
                RebuildPresetRuleList(preserveScroll: true);
                ScrollPresetRuleIntoView(ruleId);
                SavePresetRules();
                MarkPresetsDirty("reordered");
            }

            /// <summary>
            /// Rebuilds only one rule's card and keeps its position, margin and scroll offset. It
            /// falls back to a full rebuild when the id is blank or when either the rule or its
            /// card cannot be found.
            /// </summary>
            internal void UpdatePresetEventCard(string? ruleId)
            {
                if (string.IsNullOrWhiteSpace(ruleId))
                {
                    RebuildPresetRuleList(preserveScroll: true);
                    return;
                }
                GiftPresetRule? rule = presetRules.Select(NormalizePresetRule).FirstOrDefault(r => string.Equals(r.Id, ruleId, StringComparison.OrdinalIgnoreCase));
                Panel? card = presetRuleList.Controls.OfType<Panel>().FirstOrDefault(panel => string.Equals(panel.Tag as string, ruleId, StringComparison.OrdinalIgnoreCase));
                if (rule == null || card == null)
                {
                    RebuildPresetRuleList(preserveScroll: true);
                    return;
                }
                // The offset is captured before the card is removed, since removing it can change
                // the scroll range.
                int scrollY = GetPresetRuleListScrollY();
                int index = presetRuleList.Controls.GetChildIndex(card);
                Panel replacement = BuildPresetCard(rule);
                replacement.Width = GetPresetCardWidth();
                replacement.Margin = card.Margin;
                presetRuleList.SuspendLayout();
                presetRuleList.Controls.Remove(card);
                card.Dispose();
                presetRuleList.Controls.Add(replacement);
                // Add puts the new card at the end, so SetChildIndex moves it back to the old
                // card's slot.
                presetRuleList.Controls.SetChildIndex(replacement, index);
                presetRuleList.ResumeLayout();
                replacement.PerformLayout();
                replacement.Invalidate();
                QueuePresetRuleListScrollRestore(scrollY);
            }

            /// <summary>
            /// Copies the rule field by field. EventConfig gets its own case-insensitive
            /// dictionary, so changes to the snapshot's config do not reach the source rule, and a
            /// null config becomes an empty one.
            /// </summary>
            internal GiftPresetRule DetachPresetRuleSnapshot(GiftPresetRule sourceRule)
            {
                GiftPresetRule rule = NormalizePresetRule(new GiftPresetRule { Id = sourceRule.Id, EventType = sourceRule.EventType, EventKey = sourceRule.EventKey, EventConfig = new Dictionary<string, string>(sourceRule.EventConfig ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase), EffectId = sourceRule.EffectId, EffectPolarity = sourceRule.EffectPolarity, OverlayVisible = sourceRule.OverlayVisible, OverlayLabel = sourceRule.OverlayLabel, EffectQuantity = sourceRule.EffectQuantity, OverlayGroup = sourceRule.OverlayGroup, OverlayLayout = sourceRule.OverlayLayout, EffectImageUrl = sourceRule.EffectImageUrl, LocalAudioPath = sourceRule.LocalAudioPath, LocalAudioVolume = sourceRule.LocalAudioVolume });
                // A stored audio path for this id replaces the copied one after trimming. The
                // volume always comes from GetPresetAudioVolume.
                if (presetAudioPaths.TryGetValue(rule.Id, out string? localAudioPath)) rule.LocalAudioPath = localAudioPath.Trim();
                rule.LocalAudioVolume = GetPresetAudioVolume(rule.Id);
                return NormalizePresetRule(rule);
            }

            internal Button CreateSimulatorUserPicker()
            {
                // The returned button and its click handler share this state object with the
                // dialog.
                var state = new SimulatorUserPicker { editor = this };
                state.picker = new Button { TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 24, 0), BackColor = Color.FromArgb(35, 44, 66), ForeColor = Color.FromArgb(226, 236, 255), FlatStyle = FlatStyle.Flat, Font = new Font(UiTypography.FamilyName, 7.8f, FontStyle.Bold), Cursor = Cursors.Hand, AutoEllipsis = true };
                state.picker.FlatAppearance.BorderColor = Color.FromArgb(78, 156, 222);
                state.picker.FlatAppearance.BorderSize = 1;
                state.picker.FlatAppearance.MouseOverBackColor = Color.FromArgb(24, 54, 82);
                state.picker.FlatAppearance.MouseDownBackColor = Color.FromArgb(18, 44, 70);
                state.picker.Paint += PaintDropDownButtonChrome;
                state.picker.Click += state.OnPickerClick;
                state.RefreshPicker();
                // Storing the refresh delegate lets other code update the button's text. Each call
                // replaces the delegate stored earlier.
                refreshPresetSimulatorUserPicker = state.RefreshPicker;
                return state.picker;
            }

            internal string GetSimulatorUserPickerText()
            {
                string text = GetSelectedSimulatorUser()?.DisplayName ?? L.T("Set User");
                text = text.Trim();
                // Names longer than 14 characters become their first 11 plus "...", so a
                // 20-character name is shown as 14 characters.
                if (text.Length > 14) text = text.Substring(0, 11) + "...";
                if (!string.IsNullOrWhiteSpace(text)) return text;
                return L.T("Set User");
            }

            /// <summary>
            /// Turns a rule into an event name and a data packet for the simulator. On failure it
            /// returns false with a message in error. The outputs are set first so every return
            /// path assigns them.
            /// </summary>
            internal bool TryCreatePresetSimulatedPacket(GiftPresetRule rule, out string eventName, out Dictionary<string, string> data, out string error, PresetSimulatorUserProfile? suppliedProfile = null)
            {
                eventName = "";
                error = "";
                data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                PresetSimulatorUserProfile? user = suppliedProfile ?? GetSelectedSimulatorUser();
                // The user check comes before anything else, so an unconfigured user fails for
                // every event type.
                if (!IsPresetSimulatorUserProfileConfigured(user))
                {
                    error = "Configure a simulator user before simulating this preset.";
                    return false;
                }
                // The user's fields are added before the type check. A rule that fails later can
                // still leave them in data.
                ApplyPresetSimulationUser(data, user);
                string eventType = NormalizePresetEventType(rule.EventType);
                switch (eventType)
                {
                    case "gift":
                        string giftName = GetPresetConfigValue(rule.EventConfig, "gift_name");
                        if (string.IsNullOrWhiteSpace(giftName))
                        {
                            error = "This gift trigger has no gift name.";
                            return false;
                        }
                        eventName = "gift";
                        data["gift_name"] = giftName;
                        data["gift_id"] = "0";
                        data["repeat_count"] = "1";
                        data["diamond_count"] = "0";
                        return true;
                    case "likes_by_person":
                        // A missing or zero count becomes 1, and the person's count and total are
                        // both set to that value.
                        int count = Math.Max(1, GetPresetConfigInt(rule.EventConfig, "count", 1));
                        eventName = "like";
                        data["count"] = count.ToString(CultureInfo.InvariantCulture);
                        data["total"] = count.ToString(CultureInfo.InvariantCulture);
                        return true;
                    case "all_likes":
                        // A total of at least 1 is sent with a single like in count.
                        int total = Math.Max(1, GetPresetConfigInt(rule.EventConfig, "total", 1));
                        eventName = "like";
                        data["count"] = "1";
                        data["total"] = total.ToString(CultureInfo.InvariantCulture);
                        return true;
                    case "follow":
                        eventName = "social";
                        data["action"] = "follow";
                        return true;
                    case "share":
                        eventName = "social";
                        data["action"] = "share";
                        return true;
                    case "viewer_join":
                        eventName = "member";
                        data["member_count"] = "1";
                        return true;
                    case "chat":
                        eventName = "chat";
                        string content = GetPresetConfigValue(rule.EventConfig, "content");
                        // An empty chat content is replaced by a fixed test message.
                        data["content"] = string.IsNullOrWhiteSpace(content) ? "simulator test" : content;
                        return true;
                    // Any normalized type without a case fails, and its name is included in the
                    // error.
                    default:
                        error = "This trigger cannot be simulated yet: " + eventType;
                        return false;
                }
            }

            /// <summary>
            /// When the dialog closes, it disposes the simulation timer and empties the gift
            /// delivery and received-frame collections.
            /// </summary>
            internal void OnPresetDialogClosed(object? sender, FormClosedEventArgs e)
            {
                giftSimulationTimer.Dispose();
                giftDelivery.Clear();
                receivedGiftFrames.Clear();
            }
        }
    }
}

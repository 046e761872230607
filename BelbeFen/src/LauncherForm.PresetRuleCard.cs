/*
 * Holds small per-instance handler objects for the preset rule editor. Each one keeps the state a
 * WinForms event needs, such as the shared GiftToolsDialogState editor, a control or a rule id,
 * and exposes methods that are wired as delegates. PresetRuleCard holds every control of one rule
 * card and sends its paints, clicks, audio preview, artwork, quantity and overlay edits to the
 * editor, which owns the rule list, the per-rule audio path and volume maps, and saving. Most rule
 * edits follow the same order: change the rule or the editor maps, refresh the card with
 * UpdatePresetEventCard, call SavePresetRules, then MarkPresetsDirty. The simulator user picker
 * builds a fresh context menu each time it opens, and that menu is handed to ReleasePickerMenu
 * when it closes.
 */
namespace BelbeFen;

public partial class LauncherForm : Form
{
    /// <summary>
    /// Pairs a saved vertical scroll offset with the editor, so restoring the preset rule list's
    /// scroll can run later as a parameterless call.
    /// </summary>
    private sealed class PresetScrollRestore
    {
        public int scrollY;
        public GiftToolsDialogState editor;

        internal void Restore()
        {
            editor.RestorePresetRuleListScroll(scrollY);
        }
    }

    /// <summary>
    /// Scrolls the card for a captured rule id into view. It does nothing when no card is found for
    /// that id or the card has already been disposed.
    /// </summary>
    private sealed class PresetRuleReveal
    {
        public string ruleId;
        public GiftToolsDialogState editor;

        internal void Reveal()
        {
            var card = editor.FindPresetRuleCard(ruleId);
            if (card is null || card.IsDisposed) return;
            editor.presetRuleList.ScrollControlIntoView(card);
            // Repainting lets PaintCard redraw the border against the current selectedPresetId.
            card.Invalidate();
        }
    }

    private sealed class SimulatorUserPicker
    {
        public Button picker;
        public GiftToolsDialogState editor;

        internal void RefreshPicker()
        {
            picker.Text = editor.GetSimulatorUserPickerText();
            // The two background shades tell apart the state with no simulator user selected from
            // the state with one selected.
            picker.BackColor = editor.GetSelectedSimulatorUser() == null ? Color.FromArgb(43, 50, 68) : Color.FromArgb(35, 44, 66);
            picker.Invalidate();
        }

        /// <summary>
        /// Builds a new ContextMenuStrip on every call, and its Closed handler passes it to
        /// ReleasePickerMenu. It lists up to PresetSimulatorMaxUsers profiles, checks the selected
        /// one, then adds Add and Edit entries when they apply, and opens just below the owner
        /// control.
        /// </summary>
        internal void ShowMenu(Control owner)
        {
            var scope = new SimulatorUserMenu { picker = this, owner = owner };
            scope.menu = new ContextMenuStrip
            {
                BackColor = Color.FromArgb(28, 32, 46),
                ForeColor = Color.FromArgb(226, 236, 255),
                Font = new Font(UiTypography.FamilyName, 8.4f, FontStyle.Bold),
                Padding = new Padding(4),
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Renderer = new ToolStripProfessionalRenderer(new PresetSimulatorUserMenuColorTable())
            };
            scope.menu.Closed += scope.OnMenuClosed;
            var selected = editor.GetSelectedSimulatorUser();
            foreach (var profile in editor.simulatorUserProfiles.Take(PresetSimulatorMaxUsers))
            {
                var item = new SimulatorUserMenuItem { menu = scope, profileForClick = profile };
                // RawUserId is compared without regard to case, so a stored selection still shows
                // as checked when only the letter case differs.
                bool isSelected = selected != null && string.Equals(profile.RawUserId, selected.RawUserId, StringComparison.OrdinalIgnoreCase);
                scope.menu.Items.Add(MakeMenuItem(profile.DisplayName, item.OnClick, false, isSelected));
            }
            // Items holds only profile entries at this point, so the separator appears only when
            // at least one profile was listed.
            if (scope.menu.Items.Count > 0)
                scope.menu.Items.Add(new ToolStripSeparator());
            // Once the profile count reaches PresetSimulatorMaxUsers, no Add entry is offered.
            // Take above also keeps any extra profiles out of the list.
            if (editor.simulatorUserProfiles.Count < PresetSimulatorMaxUsers)
                scope.menu.Items.Add(MakeMenuItem(L.T("+ Add User"), OnAddUser, true, false));
            if (selected != null)
                scope.menu.Items.Add(MakeMenuItem(L.T("Edit User"), OnEditUser, true, false));
            // The point is relative to the owner, so the menu opens at the owner's left edge, 2
            // pixels below its bottom.
            scope.menu.Show(scope.owner, new Point(0, scope.owner.Height + 2));
        }

        /// <summary>
        /// Add passes null where Edit passes the selected profile. The picker is refreshed only
        /// when EditSimulatorUser returns true.
        /// </summary>
        internal void OnAddUser(object sender, EventArgs e)
        {
            if (editor.EditSimulatorUser(editor.dlg, null, false))
                RefreshPicker();
        }

        internal void OnEditUser(object sender, EventArgs e)
        {
            if (editor.EditSimulatorUser(editor.dlg, editor.GetSelectedSimulatorUser(), false))
                RefreshPicker();
        }

        internal void OnPickerClick(object sender, EventArgs e)
        {
            ShowMenu(picker);
        }
    }

    /// <summary>
    /// Disposes the captured menu, and skips the call when the menu is already disposed.
    /// </summary>
    private sealed class PickerMenuRelease
    {
        public ContextMenuStrip menu;

        internal void DisposeMenu()
        {
            if (!menu.IsDisposed)
                menu.Dispose();
        }
    }

    /// <summary>
    /// Scope for one open picker menu. It remembers the owner and the menu so that closing the menu
    /// can hand both to ReleasePickerMenu.
    /// </summary>
    private sealed class SimulatorUserMenu
    {
        public Control owner;
        public ContextMenuStrip menu;
        public SimulatorUserPicker picker;

        internal void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            ReleasePickerMenu(owner, menu);
        }
    }

    /// <summary>
    /// One instance per menu entry, holding the profile that entry stands for. A click stores it as
    /// the editor's selected simulator user, persists it through SavePresetSimulatorSelectedUser,
    /// then refreshes the picker text and color.
    /// </summary>
    private sealed class SimulatorUserMenuItem
    {
        public PresetSimulatorUserProfile profileForClick;
        public SimulatorUserMenu menu;

        internal void OnClick(object sender, EventArgs e)
        {
            menu.picker.editor.selectedPresetSimulatorUser = profileForClick;
            SavePresetSimulatorSelectedUser(profileForClick);
            menu.picker.RefreshPicker();
        }
    }

    private sealed class GiftLookup
    {
        public Dictionary<string, string> data;

        /// <summary>
        /// A missing key yields an empty string rather than an exception, so MatchesGiftName
        /// compares against "" when gift_name is absent.
        /// </summary>
        internal string Value(string key)
        {
            return data.TryGetValue(key, out var value) ? value : "";
        }

        internal bool MatchesGiftName(GiftCatalogItem g)
        {
            return g.Name.Equals(Value("gift_name"), StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class PresetRuleCard
    {
        /// <summary>
        /// Gift name this card's trigger refers to. MatchesGiftName compares catalog items against
        /// it without regard to case.
        /// </summary>
        public string giftName;
        public GiftPresetRule rule;
        public Panel card;
        /// <summary>
        /// Border color shared by the order, trigger, effect and audio zone painters.
        /// </summary>
        public Color presetZoneBorder;
        public Panel orderZone;
        public Panel triggerZone;
        public Panel arrow;
        public Panel effectZone;
        public GiftEffectDef effect;
        public Label overlayEdit;
        public bool hasEffect;
        public Label effectChange;
        public Label effectEditText;
        public Panel audioZone;
        public Label effectBadge;
        public Label effectName;
        public Label effectDescription;
        public Label effectDetails;
        public Label effectClear;
        /// <summary>
        /// Alias returned by the local audio service while a preview is playing. A null or blank
        /// value means no preview is running, and OnAudioPlay uses this to decide between play and
        /// stop.
        /// </summary>
        public string previewAudioAlias;
        public Button audioPlay;
        public TrackBar audioVolume;
        public Label audioVolumeText;
        public bool quantityEditable;
        public EffectQuantityCapability quantityCapability;
        public ToolStripItem restoreArt;
        public ContextMenuStrip artworkMenu;
        public Button artworkButton;
        public Panel actionZone;
        public GiftComboIndicator comboIndicator;
        public bool giftTrigger;
        public CheckBox simulateRepeatFrame;
        /// <summary>
        /// Toggled by OnSoundToggle. The card's layout runs again after each toggle.
        /// </summary>
        public bool soundExpanded;
        public Button soundToggle;
        public bool hasAudio;
        public Button simulate;
        public Label moveUp;
        public Label moveDown;
        public Label orderNumber;
        public Label triggerText;
        public Label triggerMeta;
        public Label triggerChange;
        public EffectGifPreview effectGif;
        public Button quantityButton;
        public bool quantityInvalid;
        public Label audioTitle;
        public Label audioStatus;
        public Label audioClear;
        public Label audioFolder;
        public Label audioSelect;
        public Button delete;
        public GiftToolsDialogState editor;

        internal bool MatchesGiftName(GiftCatalogItem g)
        {
            return g.Name.Equals(giftName, StringComparison.OrdinalIgnoreCase);
        }

        internal void PaintCard(object sender, PaintEventArgs e)
        {
            // The selected card gets a 2-pixel blue border and others a 1-pixel gray one. Drawing
            // to Width - 1 and Height - 1 keeps the right and bottom edges inside the client area.
            bool selected = string.Equals(rule.Id, editor.selectedPresetId, StringComparison.OrdinalIgnoreCase);
            using var pen = new Pen(selected ? Color.FromArgb(66, 103, 132) : Color.FromArgb(48, 52, 60), selected ? 2 : 1);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        }

        internal void PaintOrderZone(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(presetZoneBorder, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, orderZone.Width - 1, orderZone.Height - 1);
        }

        internal void MoveUp()
        {
            // A delta of -1 moves this rule one place toward the top, and MoveDown passes +1.
            editor.MovePresetRule(rule.Id, -1);
        }

        internal void MoveDown()
        {
            editor.MovePresetRule(rule.Id, 1);
        }

        internal void PaintTriggerZone(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(presetZoneBorder, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, triggerZone.Width - 1, triggerZone.Height - 1);
        }

        internal void PaintTriggerIcon(object sender, PaintEventArgs e)
        {
            // The event icon is drawn in a fixed 38x38 box at (12, 12), using the accent color for
            // the rule's event type.
            DrawPresetEventIcon(e.Graphics, new Rectangle(12, 12, 38, 38), rule.EventType, GetPresetEventAccent(rule.EventType));
        }

        internal void OnTriggerChange(object sender, EventArgs e)
        {
            // The row is selected and the list rebuilt with false before PickPresetTrigger opens
            // for this rule.
            editor.SelectPresetRow(rule.Id);
            editor.RebuildPresetRuleList(false);
            editor.PickPresetTrigger(rule);
        }

        internal void PaintArrow(object sender, PaintEventArgs e)
        {
            using var font = new Font(UiTypography.FamilyName, 10.5f, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, ">>>", font, arrow.ClientRectangle, Color.FromArgb(130, 200, 255),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        internal void PaintEffectZone(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(presetZoneBorder, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, effectZone.Width - 1, effectZone.Height - 1);
        }

        /// <summary>
        /// Opens the overlay layout dialog for the rule whose Id exactly matches this card's. It
        /// returns early when that rule or the effect is missing. OK applies and saves the new
        /// value, and Cancel puts the earlier state back.
        /// </summary>
        internal void OnOverlayEdit(object sender, EventArgs e)
        {
            var scope = new OverlayEditTarget { cardView = this };
            scope.target = editor.presetRules.FirstOrDefault(IsSameRule);
            if (scope.target == null || effect == null) return;
            // The raw nullable values are kept because original, built next, resolves a null
            // visibility or group to the effect's default and a null label to "".
            var previousVisible = scope.target.OverlayVisible;
            var previousLabel = scope.target.OverlayLabel;
            var previousGroup = scope.target.OverlayGroup;
            var original = new OverlayEditorValue(scope.target.OverlayLayout, scope.target.OverlayVisible ?? effect.OverlayVisible, scope.target.OverlayLabel ?? "", scope.target.OverlayGroup ?? effect.OverlayGroup, "", "#65cfff");
            // ApplyOverlayValue is passed to the dialog as a callback, as well as being called
            // directly below.
            using var dialog = new OverlayLayoutDialog(original, false, editor.effs.OverlayGroups, editor.launcher.BuildGiftOverlayUrl(editor.GetOverlayOptions(), editor.GetActiveOverlayGroup(), false), scope.ApplyOverlayValue);
            if (dialog.ShowDialog(editor.dlg) == DialogResult.OK)
            {
                scope.ApplyOverlayValue(dialog.Value);
                editor.SavePresetRules();
                editor.MarkPresetsDirty("overlay updated");
                return;
            }
            // After re-applying original, the three saved fields are written back, so any null
            // that original had resolved to a default is stored again as null.
            scope.ApplyOverlayValue(original);
            scope.target.OverlayVisible = previousVisible;
            scope.target.OverlayLabel = previousLabel;
            scope.target.OverlayGroup = previousGroup;
        }

        /// <summary>
        /// Exact, case-sensitive Id match. Delete, clear and audio-clear use IsSameRuleIgnoreCase
        /// instead.
        /// </summary>
        internal bool IsSameRule(GiftPresetRule r)
        {
            return r.Id == rule.Id;
        }

        /// <summary>
        /// Places the three action buttons in a row at the bottom of the effect zone. For example,
        /// with a 500x200 zone and overlayEdit visible: left is 96, available is 500 - 96 - 12 =
        /// 392, top is 160, and width is (392 - 16) / 3 = 125. The buttons then start at x = 96,
        /// 229 and 362.
        /// </summary>
        internal void LayoutEffectButtons()
        {
            int left = effectZone.Width >= 408 ? 96 : 12;
            // Available width never drops below 72, even when the zone is narrower than left plus
            // the margins.
            int available = Math.Max(72, effectZone.Width - left - 12);
            int top = effectZone.Height - 32 - 8;
            int count = overlayEdit.Visible ? 3 : 2;
            // Without an effect, the first button gets the full available width, capped at 146,
            // instead of a share.
            int width = hasEffect ? Math.Min(146, (available - 8 * (count - 1)) / count) : Math.Min(146, available);
            effectChange.Text = L.T("Change Game Action");
            effectChange.SetBounds(left, top, width, 32);
            effectEditText.SetBounds(effectChange.Right + 8, top, width, 32);
            overlayEdit.SetBounds(effectEditText.Right + 8, top, width, 32);
        }

        internal void PaintAudioZone(object sender, PaintEventArgs e)
        {
            using var pen = new Pen(presetZoneBorder, 1f);
            e.Graphics.DrawRectangle(pen, 0, 0, audioZone.Width - 1, audioZone.Height - 1);
        }

        internal void OnEffectChange(object sender, EventArgs e)
        {
            editor.SelectPresetRow(rule.Id);
            editor.UpdatePresetEventCard(rule.Id);
            editor.ChoosePresetFunction(rule);
        }

        internal void OnAudioSelect(object sender, EventArgs e)
        {
            editor.SelectPresetRow(rule.Id);
            editor.ChoosePresetAudio(rule.Id);
        }

        /// <summary>
        /// Resets the effect zone to its "no effect" look. GIF previews are disposed, labels are
        /// set to the empty or None text, and the edit, overlay and clear buttons are hidden.
        /// </summary>
        internal void ClearEffectDisplay()
        {
            // ToArray snapshots the previews first, because disposing a control removes it from
            // effectZone.Controls during the loop.
            foreach (var gif in effectZone.Controls.OfType<EffectGifPreview>().ToArray())
                gif.Dispose();
            effectBadge.Visible = false;
            effectBadge.Text = L.T("X");
            effectBadge.BackColor = Color.FromArgb(42, 48, 64);
            effectBadge.ForeColor = Color.FromArgb(255, 120, 140);
            effectBadge.Font = new Font(UiTypography.FamilyName, 24f, FontStyle.Bold);
            effectName.Text = editor.GetEffectDisplayLabel("");
            effectDescription.Text = "";
            effectDetails.Text = L.T("None");
            effectChange.Text = L.T("Change Game Action");
            effectEditText.Visible = false;
            overlayEdit.Visible = false;
            effectClear.Visible = false;
            card.PerformLayout();
            effectZone.Invalidate();
        }

        internal void OnEffectEditText(object sender, EventArgs e)
        {
            // Editing display text needs both a loaded effect and a non-blank EffectId, otherwise
            // the click is ignored.
            if (!hasEffect || string.IsNullOrWhiteSpace(rule.EffectId)) return;
            editor.SelectPresetRow(rule.Id);
            editor.EditEffectDisplayText(rule.EffectId);
        }

        /// <summary>
        /// Enforces the rule that a trigger keeps either a game effect or local audio. Clearing is
        /// refused when the rule has no LocalAudioPath and no entry in presetAudioPaths.
        /// </summary>
        internal void OnEffectClear(object sender, EventArgs e)
        {
            var target = editor.presetRules.FirstOrDefault(IsSameRuleIgnoreCase);
            if (target != null && string.IsNullOrWhiteSpace(target.LocalAudioPath) && !editor.presetAudioPaths.ContainsKey(rule.Id))
            {
                LauncherDialog.Show(editor.dlg, L.T("A trigger needs either a game effect or local audio. Add audio first, or delete the trigger."), L.T("Presets"));
                return;
            }
            // EffectQuantity, EffectId and EffectPolarity are cleared together, so no quantity or
            // polarity is left without an effect.
            if (target != null)
            {
                target.EffectQuantity = null;
                target.EffectId = "";
                target.EffectPolarity = "";
            }
            editor.SelectPresetRow(rule.Id);
            ClearEffectDisplay();
            editor.SavePresetRules();
            editor.MarkPresetsDirty("updated");
        }

        internal bool IsSameRuleIgnoreCase(GiftPresetRule r)
        {
            return string.Equals(r.Id, rule.Id, StringComparison.OrdinalIgnoreCase);
        }

        internal void OnAudioFolder(object sender, EventArgs e)
        {
            editor.OpenPresetAudioFolder(rule.Id);
        }

        /// <summary>
        /// Untracks the alias with the editor and clears it. The play glyph is restored only when
        /// the button still exists, because this also runs later through BeginInvoke.
        /// </summary>
        internal void ResetAudioPreview()
        {
            editor.UntrackPreviewAudioAlias(previewAudioAlias);
            previewAudioAlias = null;
            if (!audioPlay.IsDisposed)
                audioPlay.Text = "▶";
        }

        /// <summary>
        /// Acts as a play/stop toggle. When a preview alias is set, it stops that preview and
        /// resets. Otherwise it plays this rule's audio path at the slider volume, or returns when
        /// the rule has no path.
        /// </summary>
        internal void OnAudioPlay(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(previewAudioAlias))
            {
                editor.launcher._localTriggerAudioService.Stop(previewAudioAlias);
                ResetAudioPreview();
                return;
            }
            if (!editor.presetAudioPaths.TryGetValue(rule.Id, out var path)) return;
            var playback = new AudioPreviewWarning();
            var alias = editor.launcher._localTriggerAudioService.Play(path, audioVolume.Value, playback.SetWarning, OnAudioCompleted, playback.SetWarningWithDiagnostics, false);
            // A non-blank alias means playback started: the alias is stored, tracked with the
            // editor, and the button switches to the stop glyph.
            if (!string.IsNullOrWhiteSpace(alias))
            {
                previewAudioAlias = alias;
                editor.TrackPreviewAudioAlias(alias);
                audioPlay.Text = "■";
                return;
            }
            // If playback did not start, any warning the service reported through the
            // AudioPreviewWarning callbacks is shown.
            if (!string.IsNullOrWhiteSpace(playback.warning))
                LauncherDialog.Show(editor.dlg, playback.warning, L.T("Local Audio"));
        }

        internal void OnAudioCompleted(string completedAlias)
        {
            // Completions for any alias other than the current preview are ignored, such as one
            // already stopped by the user.
            if (!string.Equals(previewAudioAlias, completedAlias, StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                // BeginInvoke runs the reset on the button's UI thread. The catch swallows
                // failures such as the handle being destroyed between this check and the call.
                if (!audioPlay.IsDisposed && audioPlay.IsHandleCreated)
                    audioPlay.BeginInvoke(new Action(ResetAudioPreview));
            }
            catch { }
        }

        internal void OnAudioVolumeChanged(object sender, EventArgs e)
        {
            // The volume is stored per rule id and also applied live to a running preview.
            editor.presetAudioVolumes[rule.Id] = audioVolume.Value;
            audioVolumeText.Text = $"{audioVolume.Value}%";
            if (!string.IsNullOrWhiteSpace(previewAudioAlias))
                editor.launcher._localTriggerAudioService.SetVolume(previewAudioAlias, audioVolume.Value);
            editor.MarkPresetsDirty("updated");
        }

        /// <summary>
        /// Mirror of OnEffectClear: audio cannot be removed while the rule has no EffectId. Any
        /// running preview is stopped before the path and volume entries are removed.
        /// </summary>
        internal void OnAudioClear(object sender, EventArgs e)
        {
            var target = editor.presetRules.FirstOrDefault(IsSameRuleIgnoreCase);
            if (target != null && string.IsNullOrWhiteSpace(target.EffectId))
            {
                LauncherDialog.Show(editor.dlg, L.T("A trigger needs either a game effect or local audio. Choose an effect first, or delete the trigger."), L.T("Presets"));
                return;
            }
            if (!string.IsNullOrWhiteSpace(previewAudioAlias))
                editor.launcher._localTriggerAudioService.Stop(previewAudioAlias);
            ResetAudioPreview();
            editor.presetAudioPaths.Remove(rule.Id);
            editor.presetAudioVolumes.Remove(rule.Id);
            editor.SelectPresetRow(rule.Id);
            editor.UpdatePresetEventCard(rule.Id);
            editor.MarkPresetsDirty("updated");
        }

        /// <summary>
        /// Shows a notice and does nothing more when the effect does not allow quantity edits.
        /// Otherwise it opens EffectQuantityDialog, and only OK writes the quantity, refreshes the
        /// card and saves.
        /// </summary>
        internal void OnQuantityClick(object sender, EventArgs e)
        {
            if (!quantityEditable)
            {
                LauncherDialog.Show(editor.dlg, L.T("This game action does not support quantity editing."), L.T("Quantity"));
                return;
            }
            using var dialog = new EffectQuantityDialog(editor.GetEffectDisplayLabel(rule.EffectId), quantityCapability, rule.EffectQuantity, editor.dlg.BackColor);
            if (dialog.ShowDialog(editor.dlg) != DialogResult.OK) return;
            rule.EffectQuantity = dialog.Quantity;
            editor.UpdatePresetEventCard(rule.Id);
            editor.SavePresetRules();
            editor.MarkPresetsDirty("updated");
        }

        internal void OnArtworkClick(object sender, EventArgs e)
        {
            // Restore is enabled only while a custom artwork draft exists or the rule has a stored
            // EffectImageUrl.
            restoreArt.Enabled = editor.artworkDrafts.Get(rule.Id) != null || !string.IsNullOrEmpty(rule.EffectImageUrl);
            artworkMenu.Show(artworkButton, 0, artworkButton.Height);
        }

        internal void OnArtworkButtonDisposed(object sender, EventArgs e)
        {
            // Disposes the artwork menu when its button is disposed.
            artworkMenu.Dispose();
        }

        /// <summary>
        /// Async void handler. The button is disabled and shows progress text while
        /// CustomEffectArtwork.Prepare runs on the thread pool. The finally block re-enables the
        /// button, if it still exists, whether Prepare succeeded or failed.
        /// </summary>
        internal async void OnCustomArtwork(object sender, EventArgs e)
        {
            using var file = new OpenFileDialog
            {
                Filter = "PNG / JPG / GIF|*.png;*.jpg;*.jpeg;*.gif",
                CheckFileExists = true,
                Title = L.T("Choose PNG / JPG / GIF")
            };
            if (file.ShowDialog(editor.dlg) != DialogResult.OK) return;
            artworkButton.Enabled = false;
            try
            {
                artworkButton.Text = L.T("Preparing image…");
                var image = await Task.Run(() => CustomEffectArtwork.Prepare(file.FileName));
                // During the await the dialog may have closed or the rule been deleted, and in
                // either case the prepared image is dropped.
                if (editor.dlg.IsDisposed || !editor.presetRules.Any(IsSameRule)) return;
                // The image is stored as a draft keyed by rule id, then the card is refreshed and
                // the rules saved.
                editor.artworkDrafts.Set(rule.Id, image);
                editor.UpdatePresetEventCard(rule.Id);
                editor.SavePresetRules();
                editor.MarkPresetsDirty("updated");
            }
            catch (Exception ex)
            {
                if (!editor.dlg.IsDisposed)
                    LauncherDialog.Show(editor.dlg, L.T(ex.Message), L.T("Custom effect image..."));
            }
            finally
            {
                if (!artworkButton.IsDisposed)
                {
                    artworkButton.Enabled = true;
                    artworkButton.Text = L.T("Custom effect image...");
                }
            }
        }

        /// <summary>
        /// Removes both sources that enable Restore in OnArtworkClick: the draft and the rule's
        /// EffectImageUrl.
        /// </summary>
        internal void OnRestoreArtwork(object sender, EventArgs e)
        {
            var target = editor.presetRules.FirstOrDefault(IsSameRule);
            if (target == null) return;
            editor.artworkDrafts.Remove(rule.Id);
            target.EffectImageUrl = null;
            editor.UpdatePresetEventCard(rule.Id);
            editor.SavePresetRules();
            editor.MarkPresetsDirty("updated");
        }

        internal void PaintActionZone(object sender, PaintEventArgs e)
        {
            using var brush = new SolidBrush(Color.FromArgb(28, 38, 52));
            using var pen = new Pen(Color.FromArgb(65, 100, 128));
            // The zone is filled with a dark panel color, and a single line is drawn down its left
            // edge as a divider.
            e.Graphics.FillRectangle(brush, 0, 0, actionZone.Width - 1, actionZone.Height - 1);
            e.Graphics.DrawLine(pen, 0, 0, 0, actionZone.Height - 1);
        }

        internal void UpdateComboIndicator()
        {
            var user = editor.GetSelectedSimulatorUser();
            // An empty user id is passed when no simulator user is selected.
            string userId = user == null ? "" : BuildPresetSimulatorUserId(user.RawUserId);
            // Progress is read against the current Environment.TickCount64 and returns the combo
            // count and the remaining value for the indicator.
            var (count, remaining) = editor.giftSimulator.Progress(userId, giftName, Environment.TickCount64);
            // The indicator shows only for gift triggers with repeat checked, but its progress is
            // updated either way.
            comboIndicator.Visible = giftTrigger && simulateRepeatFrame.Checked;
            comboIndicator.UpdateProgress(count, remaining);
        }

        internal void OnComboTick(object sender, EventArgs e)
        {
            UpdateComboIndicator();
        }

        internal async void OnSimulate(object sender, EventArgs e)
        {
            // The card can be disposed while the simulation is awaited, so the indicator is
            // checked before it is updated.
            await editor.SimulatePresetRuleAsync(rule, simulateRepeatFrame.Checked);
            if (!comboIndicator.IsDisposed)
                UpdateComboIndicator();
        }

        internal void OnDelete(object sender, EventArgs e)
        {
            // Nothing happens while preset actions are locked, and the confirm dialog must be
            // accepted before anything is removed.
            if (editor.presetActionsLocked) return;
            if (!LauncherDialog.Confirm(editor.dlg, L.T("Delete this trigger? This cannot be undone."), L.T("Delete Trigger"), "Delete", "Cancel")) return;
            // Every rule whose Id matches without regard to case is removed. The audio maps are
            // then cleared by this card's exact Id.
            editor.presetRules.RemoveAll(IsSameRuleIgnoreCase);
            editor.presetAudioPaths.Remove(rule.Id);
            editor.presetAudioVolumes.Remove(rule.Id);
            // The selection is cleared only when it pointed at the deleted rule, before the list
            // is rebuilt and saved.
            if (string.Equals(editor.selectedPresetId, rule.Id, StringComparison.OrdinalIgnoreCase))
                editor.SelectPresetRow(null);
            editor.RebuildPresetRuleList(true);
            editor.SavePresetRules();
            editor.MarkPresetsDirty("deleted");
        }

        internal void OnSoundToggle(object sender, EventArgs e)
        {
            soundExpanded = !soundExpanded;
            // The button shows Hide while expanded. When collapsed it reads "Sound Settings" if
            // the rule has audio, or "Add Sound (Optional)" if not.
            soundToggle.Text = soundExpanded ? L.T("Hide Sound Settings") : hasAudio ? L.T("Sound Settings") : L.T("Add Sound (Optional)");
            card.PerformLayout();
        }
    }
}

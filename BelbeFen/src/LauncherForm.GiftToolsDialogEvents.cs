/*
 * Handles the gift tools dialog's events: editing and saving preset rules, building and queueing
 * the saved mapping document, switching tabs, building the game audio tab, driving the quick
 * guide, and the dialog's show, close and resize events. Edits change the shared presetRules list.
 * MarkPresetsDirty then invalidates any pending queued save and restarts the autosave timer. A
 * save first calls TryBuildSaveDocument, which validates and assembles a GiftMappingFile, and then
 * passes it to FlushPresetSaveAsync, which hands it to presetSaveQueue. ApplySavedDocument
 * normalizes a saved document and publishes it to the launcher's runtime preset fields.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    private sealed partial class GiftToolsDialogState
    {
        /// <summary>
        /// Dismissal is expressed by showing no preset, passing null.
        /// </summary>
        internal void OnPresetDetailsDismissed(object? sender, EventArgs e)
        {
            ShowPresetDetails(null);
        }

        /// <summary>
        /// Ends the edit by passing null, then rebuilds the list with false, the same flag the save
        /// path passes for a rule that was not already in the list.
        /// </summary>
        internal void OnPresetEditCancelled(object? sender, EventArgs e)
        {
            BeginPresetEdit(null);
            RebuildPresetRuleList(false);
        }

        internal void OnNewTriggerClicked(object? sender, EventArgs e)
        {
            // Locked presets make this a no-op; OnLockPresetsClicked toggles the lock.
            if (presetActionsLocked) return;
            // The first effect choice becomes the new trigger's default effect. With no choices or
            // a blank id, a message is shown and no rule is created.
            var effectId = effectChoices.FirstOrDefault()?.Effect.Id ?? "";
            if (string.IsNullOrWhiteSpace(effectId))
            {
                LauncherDialog.Show(dlg, L.T("No game effects are available for this game."), L.T("Presets"));
                return;
            }
            // Nothing here adds the rule to presetRules. OnPresetDraftSaved appends a draft whose
            // Id is not yet in the list.
            var added = NormalizePresetRule(new GiftPresetRule
            {
                EventType = "gift",
                EffectId = effectId,
                EventConfig = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            });
            SelectPresetRow(added.Id);
            OpenPresetDraft(added);
        }

        internal void OnLockPresetsClicked(object? sender, EventArgs e)
        {
            // Flips the lock; the button states are then refreshed to match it.
            presetActionsLocked = !presetActionsLocked;
            UpdatePresetActionButtonState();
        }

        internal async void OnImportPresetsClicked(object? sender, EventArgs e)
        {
            // The lock check runs before the import starts; the handler is async void because it
            // is an event handler.
            if (presetActionsLocked) return;
            await ImportPresetsAsync();
        }

        internal void OnPresetDraftSaved(object? sender, EventArgs e)
        {
            // BuildPresetDraft returns null together with an error message on invalid input; the
            // message is shown and the rule list stays unchanged.
            var draft = BuildPresetDraft(out var error);
            if (draft == null)
            {
                LauncherDialog.Show(dlg, error, L.T("Presets"));
                return;
            }
            // Only normalized rules with a different Id are compared, so re-saving an edited rule
            // never conflicts with itself. Two rules whose EventKey differs only in case count as
            // a conflict, and the draft is rejected.
            var conflict = presetRules
                .Select(NormalizePresetRule)
                .FirstOrDefault(r =>
                    !string.Equals(r.Id, draft.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.EventKey, draft.EventKey, StringComparison.OrdinalIgnoreCase));
            if (conflict != null)
            {
                // A conflicting rule with a blank EffectId is reported as "Local Audio".
                var effectName = string.IsNullOrWhiteSpace(conflict.EffectId)
                    ? "Local Audio"
                    : GetEffectDisplayLabel(conflict.EffectId);
                LauncherDialog.Show(dlg,
                    L.F("One event condition can trigger only one effect.\n\n{0} is already assigned to \"{1}\".",
                        PresetEventLabel(draft), effectName),
                    L.T("Presets"));
                return;
            }
            // A draft whose Id is found replaces the rule at its current position; an unknown Id
            // is appended at the end.
            var index = presetRules.FindIndex(r =>
                string.Equals(r.Id, draft.Id, StringComparison.OrdinalIgnoreCase));
            var existing = index >= 0;
            if (index >= 0)
                presetRules[index] = draft;
            else
                presetRules.Add(draft);
            SelectPresetRow(draft.Id);
            // The existing flag is passed on to the rebuild; only newly appended rules are
            // scrolled into view.
            RebuildPresetRuleList(existing);
            if (!existing)
                ScrollPresetRuleIntoView(draft.Id);
            UpdatePresetRowWidths();
            // Each accepted draft marks the presets dirty, which invalidates any pending queued
            // save and restarts the autosave countdown.
            MarkPresetsDirty("updated");
        }

        internal void OnTestContentToggleChanged(object? sender, EventArgs e)
        {
            // Test content is enabled only for a staging launcher config, whatever the toggle
            // shows.
            launcher._stagingTestContentEnabled = launcher.IsStagingLauncherConfig() && testContentToggle.Checked;
            // Delivered gifts, received frames and the simulator are reset so nothing simulated in
            // the previous mode carries over.
            giftDelivery.Clear();
            receivedGiftFrames.Clear();
            giftSimulator = new TikTokGiftSimulator();
            if (simulationHeader != null) simulationHeader.Visible = false;
            // Every effect is first reset to its official artwork, or to empty when none is known,
            // so turning test content off restores the official images.
            foreach (var effect in effs.Effects)
                effect.OverlayImage = officialArtwork.GetValueOrDefault(effect.Id, "");
            if (launcher.ShowStagingTestContent)
            {
                // Test artwork comes from serializing the effects catalog, passing the JSON
                // through EffectArtworkDemo.Apply with the active game's slug, and deserializing
                // the result. Only OverlayImage is copied back, matched by Id. Effects that are
                // missing from the result, or have a null image there, keep their official image.
                var testCatalog = JsonSerializer.Deserialize<GiftEffectsFile>(
                    EffectArtworkDemo.Apply(
                        JsonSerializer.Serialize(effs, _giftJson),
                        launcher.GetActiveGameCloudSlug(),
                        true),
                    _giftJson);
                if (testCatalog != null)
                {
                    foreach (var effect in effs.Effects)
                        effect.OverlayImage = testCatalog.Effects.FirstOrDefault(x => x.Id == effect.Id)
                            ?.OverlayImage ?? effect.OverlayImage;
                }
            }
            RebuildPresetRuleList(true);
            UpdatePresetRowWidths();
            UpdatePresetActionButtonState();
        }

        /// <summary>
        /// Centers the button horizontally at a fixed 8 px from the top; for example, a 600 px bar
        /// and a 200 px button give x = 200.
        /// </summary>
        internal void CenterPrimaryAction()
            => btnSaveDefault.Location = new Point((btnBar.Width - btnSaveDefault.Width) / 2, 8);

        internal void OnButtonBarLayout(object? sender, LayoutEventArgs e)
        {
            CenterPrimaryAction();
        }

        /// <summary>
        /// Returns false after showing a message; in that case saveDoc is the empty GiftMappingFile
        /// created first.
        /// </summary>
        internal bool TryBuildSaveDocument(bool presetsCustomized, out GiftMappingFile saveDoc)
        {
            saveDoc = new GiftMappingFile();
            var validEffectIds = effs.Effects
                .Select(e => e.Id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each normalized rule takes its audio path and volume from the dictionaries keyed by
            // rule Id. A missing path becomes empty and a missing volume becomes 100. A stored
            // volume is passed through ClampPresetAudioVolume.
            var rules = presetRules.Select(NormalizePresetRule).ToList();
            foreach (var preset in rules)
            {
                if (presetAudioPaths.TryGetValue(preset.Id, out var audioPath))
                {
                    preset.LocalAudioPath = audioPath.Trim();
                }
                else
                {
                    preset.LocalAudioPath = "";
                }
                preset.LocalAudioVolume = presetAudioVolumes.TryGetValue(preset.Id, out var volume)
                    ? ClampPresetAudioVolume(volume)
                    : 100;
            }
            // A rule with a non-blank EventKey but neither a valid effect id nor local audio
            // blocks the save, and only the first such rule is named.
            var firstInvalidRule = rules.FirstOrDefault(r =>
                !string.IsNullOrWhiteSpace(r.EventKey) && !PresetRuleHasAction(r, validEffectIds));
            if (firstInvalidRule != null)
            {
                LauncherDialog.Show(dlg,
                    L.F("{0} needs a game effect or local audio.", PresetEventLabel(firstInvalidRule)),
                    L.T("Presets"));
                return false;
            }
            // After that check, this filter only drops rules with a blank EventKey; they are left
            // out of the document without a message.
            rules = rules
                .Where(r => !string.IsNullOrWhiteSpace(r.EventKey) && PresetRuleHasAction(r, validEffectIds))
                .ToList();
            // Any two remaining rules whose EventKey matches, ignoring case, block the whole save,
            // whatever their source.
            var duplicatePresetCondition = rules
                .GroupBy(r => r.EventKey, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (duplicatePresetCondition != null)
            {
                LauncherDialog.Show(dlg,
                    L.T("One event condition can trigger only one effect. Remove or change the duplicate preset before saving."),
                    L.T("Presets"));
                return false;
            }
            // The document is built first and overlay data is applied to it. The overlay snapshot
            // is taken last, so it reflects the final overlay settings.
            saveDoc = launcher.CreateGiftMappingDocument(rules, GetOverlayOptions(), GetActiveOverlayGroup(),
                presetsCustomized, effectLabelOverrides);
            ApplyOverlayData(saveDoc);
            saveDoc.OverlaySnapshot = launcher.BuildGiftOverlaySnapshot(effs, saveDoc, giftCatalog,
                FromGiftMappingOverlay(saveDoc.Overlay));
            return true;
        }

        internal void ApplySavedDocument(GiftMappingFile saveDoc)
        {
            // The normalized document becomes the dialog's mapping, and the launcher's runtime
            // preset state is replaced together with the active game key and a UTC load time.
            mapping = NormalizeGiftMappingDocument(saveDoc);
            launcher.ApplyGiftMappingOverlaysToConfig(mapping);
            launcher._presetRuntimeEffects = effs;
            launcher._presetRuntimeMapping = mapping;
            launcher._presetRuntimeGameKey = launcher.GetActiveGameKey();
            launcher._presetRuntimeLoadedAtUtc = DateTime.UtcNow;
            ConfigureOverlayService(launcher.EffectiveGiftOverlayOptions(GetOverlayOptions()));
        }

        internal async Task<bool> FlushPresetSaveAsync(GiftMappingFile saveDoc, string reason,
            GiftMappingFile? runtimeDoc = null, bool replacePending = false)
        {
            // PresetSave carries this editor, both documents and the reason into the queued save
            // callback.
            var save = new PresetSave
            {
                editor = this,
                saveDoc = saveDoc,
                runtimeDoc = runtimeDoc,
                reason = reason,
            };
            // The autosave timer is stopped so it does not start a second save of the same edits.
            // The queue's boolean result is returned, and replacePending is passed through
            // unchanged.
            presetAutoSaveTimer.Stop();
            return await presetSaveQueue.SaveAsync(save.SaveWithProgressAsync, replacePending);
        }

        internal async Task<bool> SavePresetRulesAsync(string reason = "updated",
            bool replacePending = false)
        {
            // An explicit save always marks the presets as customized.
            if (!TryBuildSaveDocument(true, out var saveDoc)) return false;
            return await FlushPresetSaveAsync(saveDoc, reason, null, replacePending);
        }

        internal void MarkPresetsDirty(string reason = "updated")
        {
            // Order matters: a pending queued save is invalidated before the timer is restarted.
            // Stop followed by Start restarts the countdown, so rapid edits keep delaying the
            // autosave.
            presetSaveQueue.InvalidatePending();
            pendingAutoSaveReason = reason;
            presetAutoSaveTimer.Stop();
            draftDirty = true;
            mapping.PresetsCustomized = true;
            // After setup, the timer is not started; the draft stays dirty until an explicit save.
            if (!launchAfterSetup)
                presetAutoSaveTimer.Start();
        }

        /// <summary>
        /// Top-docked controls are added in reverse order because WinForms docks the last added
        /// control first. The title ends up on top, the subtitle below it, and the list or empty
        /// message fills the rest.
        /// </summary>
        internal Panel BuildAudioTab()
        {
            var audio = new GameAudioPreview { editor = this };
            audio.panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = mapShellBack,
                Padding = new Padding(22, 16, 22, 16),
            };
            var title = new Label
            {
                Text = L.T("Audio for this game"),
                Dock = DockStyle.Top,
                Height = 28,
                ForeColor = Color.White,
                Font = new Font(UiTypography.FamilyName, 11f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var subtitle = new Label
            {
                Text = L.T("Customize game-level BGM and SFX slots. Files are copied into DrameVik local overrides; the game never receives your original local path."),
                Dock = DockStyle.Top,
                Height = 34,
                ForeColor = Color.FromArgb(166, 176, 206),
                Font = new Font(UiTypography.FamilyName, 8.6f),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            audio.slots = launcher.GameAudioSlotDefinitionsForCurrentGame();
            // A game without audio slots gets a message in place of the slot list.
            if (audio.slots.Count == 0)
            {
                var empty = new Label
                {
                    Text = L.T("This game does not expose game-level audio slots yet."),
                    Dock = DockStyle.Top,
                    Height = 48,
                    ForeColor = Color.FromArgb(255, 190, 120),
                    Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleLeft,
                };
                audio.panel.Controls.Add(empty);
                audio.panel.Controls.Add(subtitle);
                audio.panel.Controls.Add(title);
                return audio.panel;
            }
            var slotList = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 8, 6, 0),
            };
            // The preview tracking is cleared before the rows are loaded, so no slot starts out
            // marked as playing.
            audio.activeGameAudioPreviewAlias = null;
            audio.activeGameAudioPreviewSlotId = null;
            audio.resetActiveGameAudioPreviewUi = null;
            audio.LoadGameAudioSlotRows(slotList);
            audio.panel.Controls.Add(slotList);
            audio.panel.Controls.Add(subtitle);
            audio.panel.Controls.Add(title);
            return audio.panel;
        }

        /// <summary>
        /// Returns the preview path only when it is non-blank and the file exists. Any exception is
        /// logged with its type name only and is shown to the user with its message. Every other
        /// case returns the generic unavailable text.
        /// </summary>
        internal (bool available, string path, string? unavailableText) PrepareGameAudioPreview(GameAudioSlotDefinition slot)
        {
            try
            {
                launcher.LoadGameAudioSlotOverrides().TryGetValue(slot.Id, out var slotOverride);
                var previewPath = launcher.GameAudioSlotPreviewPath(slot, slotOverride);
                if (!string.IsNullOrWhiteSpace(previewPath) && File.Exists(previewPath))
                    return (true, previewPath, null);
            }
            catch (Exception ex)
            {
                Logger.Warn("[GameAudioPreview] preview prepare failed",
                    new { slot = slot.Id, error = ex.GetType().Name });
                return (false, "", L.F("Preview failed: {0}", ex.Message));
            }
            return (false, "", L.T("Audio preview is not available for this slot."));
        }

        internal void OnTabBarPaint(object? sender, PaintEventArgs e)
        {
            using var pen = new Pen(Color.FromArgb(62, 68, 92), 1);
            // Draws a one-pixel divider on the bar's last row of pixels.
            e.Graphics.DrawLine(pen, 0, tabBar.Height - 1, tabBar.Width, tabBar.Height - 1);
        }

        internal void SetPresetTab(string tab)
        {
            // Names are compared ignoring case. A name that matches none of the three hides all
            // pages and deselects all buttons.
            var presetsVisible = string.Equals(tab, "presets", StringComparison.OrdinalIgnoreCase);
            var overlayVisible = string.Equals(tab, "overlay", StringComparison.OrdinalIgnoreCase);
            var audioVisible = string.Equals(tab, "audio", StringComparison.OrdinalIgnoreCase);
            mappingTabPage.Visible = presetsVisible;
            overlayTabPage.Visible = overlayVisible;
            audioTabPage.Visible = audioVisible;
            ApplyTabButtonState(btnPresetsTab, presetsVisible);
            ApplyTabButtonState(btnOverlayTab, overlayVisible);
            ApplyTabButtonState(btnAudioTab, audioVisible);
            // Row widths are recomputed whenever the overlay page becomes visible.
            if (overlayVisible)
                UpdatePresetRowWidths();
        }

        internal void OnPresetsTabClicked(object? sender, EventArgs e) => SetPresetTab("presets");

        internal void OnOverlayTabClicked(object? sender, EventArgs e) => SetPresetTab("overlay");

        internal void OnAudioTabClicked(object? sender, EventArgs e) => SetPresetTab("audio");

        internal void DisposeGuidePulse(object? sender, EventArgs e)
        {
            guidePulse.Dispose();
        }

        internal void ClearGuidePulse()
        {
            guidePulse.Clear();
        }

        internal void PulseGuideControl(Control control)
        {
            guidePulse.Add(control);
        }

        internal void DisposeGuideInput(object? sender, EventArgs e)
        {
            guideInput.Dispose();
        }

        internal void PositionQuickGuide()
        {
            if (!quickGuide.Visible) return;
            // The anchor's bounds are converted from screen to dialog client coordinates. With no
            // anchor, or a disposed one, a 1×1 rectangle at (20, 80) is used.
            var target = guideAnchor != null && !guideAnchor.IsDisposed
                ? dlg.RectangleToClient(guideAnchor.RectangleToScreen(guideAnchor.ClientRectangle))
                : new Rectangle(20, 80, 1, 1);
            // Math.Max keeps the upper bound at 8 or more in a narrow dialog. With a 500 px client
            // and a 300 px card, left is clamped to 8..192, so a target at x = 250 gives 192.
            var left = Math.Clamp(target.Left, 8, Math.Max(8, dlg.ClientSize.Width - quickGuide.Width - 8));
            // Prefer clearly below the highlighted element; that avoids
            // covering the test field, using the shorter side only when the
            // lower side would move the card into the save/status toolbar.
            var top = target.Bottom + 8;
            // The bottom 86 px are kept free. With a 600 px client, a 150 px card and a target
            // bottom of 500, top = 508, and 508 + 150 > 514, so the card flips above the target.
            // The final clamp holds top between 44 and 364.
            if (top + quickGuide.Height > dlg.ClientSize.Height - 86)
                top = target.Top - quickGuide.Height - 8;
            quickGuide.Location = new Point(left, Math.Clamp(top, 44, Math.Max(44, dlg.ClientSize.Height - quickGuide.Height - 86)));
            quickGuide.BringToFront();
        }

        internal void OnGuideResizeTick(object? sender, EventArgs e)
        {
            PositionQuickGuide();
        }

        /// <summary>
        /// The steps map as follows. Step 3 uses the overlay tab. The replay button is used at step
        /// 5 after setup and at step 4 otherwise. The start button is used at step 4 when the
        /// replay branch does not match. Step 2 uses the test button and the first row's simulate
        /// control. Every other step falls through to the first rule row.
        /// </summary>
        internal void UpdateQuickGuide(int step)
        {
            guidePulse.Clear();
            // Every step except 3 switches to the presets tab.
            SetPresetTab(step == 3 ? "overlay" : "presets");
            if (step == 3)
            {
                guidePulse.Add(btnOverlayTab);
                guideAnchor = overlayPanel;
                foreach (var guideHint in overlaySourcePage.Controls.Find("GuideOverlayCopy", true))
                    guidePulse.Add(guideHint);
            }
            else if (step == (launchAfterSetup ? 5 : 4) && guideReplayButton != null)
            {
                guidePulse.Add(guideReplayButton);
                guideAnchor = guideReplayButton;
            }
            else if (step == 4 && guideStartButton != null)
            {
                guidePulse.Add(guideStartButton);
                guideAnchor = guideStartButton;
            }
            else if (step == 2)
            {
                guidePulse.Add(testEventsButton);
                guideAnchor = testEventsButton;
                var guideRow = presetRuleList.Controls.OfType<Panel>().FirstOrDefault();
                if (guideRow != null)
                {
                    presetRuleList.ScrollControlIntoView(guideRow);
                    foreach (var test in guideRow.Controls.Find("GuideSimulate", true))
                        guidePulse.Add(test);
                }
            }
            else
            {
                var guideRow = presetRuleList.Controls.OfType<Panel>().FirstOrDefault();
                // With no rule rows yet, the guide points at the New Trigger button instead.
                if (guideRow == null)
                {
                    guidePulse.Add(btnNewTrigger);
                    guideAnchor = btnNewTrigger;
                }
                else
                {
                    presetRuleList.ScrollControlIntoView(guideRow);
                    // Step 0 looks for "GuideLiveEvent" and any other step "GuideGameAction". The
                    // anchor ends on the last match and keeps its previous value when nothing
                    // matches.
                    foreach (var control in guideRow.Controls.Find(step == 0 ? "GuideLiveEvent" : "GuideGameAction", true))
                    {
                        guidePulse.Add(control);
                        guideAnchor = control;
                    }
                    if (step == 1)
                    {
                        foreach (var soundToggle in guideRow.Controls.Find("GuideSoundToggle", true))
                            guidePulse.Add(soundToggle);
                        foreach (var guideSound in guideRow.Controls.Find("GuideEditText", true))
                            guidePulse.Add(guideSound);
                    }
                }
            }
            PositionQuickGuide();
        }

        internal void FinishQuickGuide()
        {
            guidePulse.Clear();
            SetPresetTab("presets");
            // Finishing records the seen flag in the config.
            SaveConfig("preset_quick_guide_seen", "1");
        }

        internal void StartSetupTesting(object? sender, EventArgs e)
        {
            // Starting tests from setup hides the simulation header, renames the test button and
            // records the seen flag before the guide begins.
            simulationHeader.Visible = false;
            testEventsButton.Text = L.T("Test Settings");
            SaveConfig("preset_quick_guide_seen", "1");
            quickGuide.BeginGuide();
        }

        internal void OnEditorShown(object? sender, EventArgs e)
        {
            // After setup, the guide is not started automatically here.
            if (launchAfterSetup) return;
            // Existing workspaces receive this help once.
            var hasCompletedGuide = LoadConfig()
                .Any(entry => entry.Key.StartsWith("preset_quick_guide_", StringComparison.Ordinal)
                    && entry.Value == "1");
            // The flag is written before the check result is used, so the guide opens
            // automatically at most once.
            SaveConfig("preset_quick_guide_seen", "1");
            if (!hasCompletedGuide)
                quickGuide.BeginGuide();
        }

        internal void OnEditorClosing(object? sender, EventArgs e)
        {
            guidePulse.Clear();
        }

        internal void OnEditorClosed(object? sender, EventArgs e)
        {
            // Overlay settings are saved before both timers are stopped and disposed. The
            // launcher's reference is cleared only if it still points to this dialog.
            SaveOverlaySettings();
            hintPulseTimer.Stop();
            hintPulseTimer.Dispose();
            overlayPreviewTimer.Stop(); overlayPreviewTimer.Dispose();
            if (launcher._giftMapDlg == dlg) launcher._giftMapDlg = null;
        }

        internal void FitToWorkingArea(object? sender, EventArgs e)
        {
            // Only a top-level dialog is fitted to the screen.
            if (!dlg.TopLevel) return;
            var workingArea = Screen.FromControl(launcher).WorkingArea;
            // The minimum size is lowered first, because WinForms raises a size below MinimumSize
            // back up to it, which would defeat the shrink on the next line.
            dlg.MinimumSize = new Size(Math.Min(dlg.MinimumSize.Width, workingArea.Width),
                Math.Min(dlg.MinimumSize.Height, workingArea.Height));
            dlg.Size = new Size(Math.Min(dlg.Width, workingArea.Width), Math.Min(dlg.Height, workingArea.Height));
            launcher.CenterDetachedToolWindow(dlg);
            if (overlayTabPage.Visible)
                UpdatePresetRowWidths();
        }

        internal void OnRoomAudioRequested(object? sender, EventArgs e)
        {
            launcher.ShowRoomAudioPanel();
        }

        internal void ShowGuideStepTab(int step)
        {
            // Step 1 shows the overlay tab; every other step shows presets.
            SetPresetTab(step == 1 ? "overlay" : "presets");
        }

        internal async Task<bool> SaveEmbeddedWorkspaceAsync()
        {
            // Unlike SavePresetRulesAsync, this keeps the current PresetsCustomized flag instead
            // of forcing it to true, and never replaces a pending save.
            var saved = TryBuildSaveDocument(mapping.PresetsCustomized, out var saveDoc);
            if (saved)
                saved = await FlushPresetSaveAsync(saveDoc, "saved in embedded workspace", null, false);
            return saved;
        }

        internal bool HasUnsavedDraft()
        {
            return draftDirty;
        }

        internal IEnumerable<EffectTestPanel.Item> PresetTestItems()
        {
            // ToArray takes a snapshot, so later changes to presetRules do not affect the items
            // already returned.
            return presetRules.Select(PresetTestItem).ToArray();
        }

        internal EffectTestPanel.Item PresetTestItem(GiftPresetRule rule)
        {
            // A known effect gets its quantity-aware label, and an unknown id gets the display
            // label. The image is the rule's EffectImageUrl when non-null, otherwise the effect's
            // overlay image, or null.
            return new EffectTestPanel.Item(
                rule.Id,
                PresetEventLabel(rule),
                effectById.TryGetValue(rule.EffectId, out var effect)
                    ? QuantityEffectLabel(effectLabelOverrides, effect, rule)
                    : GetEffectDisplayLabel(rule.EffectId),
                rule.EffectImageUrl ?? (effectById.TryGetValue(rule.EffectId, out var imageEffect)
                    ? imageEffect.OverlayImage
                    : null));
        }

        internal bool CanRunPresetTests()
        {
            // Tests run only when the workspace game is ready, a run cancellation source exists,
            // and the workspace is not busy.
            return launcher._workspaceGameReady && launcher._runCts != null && !launcher._workspaceBusy;
        }
    }
}

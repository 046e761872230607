/*
 * Builds and wires the game-audio slot editor, along with a few small helper classes for the
 * launcher's start bar, gift rules, effect labels and gift preset picker. For each slot, a row
 * reads the saved override, the slot's volume and whether a preview can play, then lays out its
 * controls from left to right with widths measured from localized text. The row's handlers save or
 * clear the override, re-apply the game audio, and start or stop a single preview tracked by alias
 * and slot id in shared fields. The start bar helper right-aligns its visible buttons, the effect
 * label editor stores or removes per-effect overrides, and the picker sizes its flow panels to the
 * scrollable body and disposes its search timer on close.
 */
namespace BelbeFen;

public partial class LauncherForm : Form
{
    private sealed partial class GameAudioPreview
    {
    /// <summary>
    /// Clears the panel, adds one row per slot, then adds a Reset button below them. Each row is 48
    /// px tall with an 8 px bottom margin, which gives the 56 px step used to place the button.
    /// </summary>
    internal void LoadGameAudioSlotRows(Panel panel)
    {
        panel.Controls.Clear();

        Panel Row(GameAudioSlotDefinition slot)
        {
            // When the slot has no override, item stays null. The row then shows "Default audio",
            // captions the button "Choose" and disables the Default button.
            editor.launcher.LoadGameAudioSlotOverrides().TryGetValue(slot.Id, out var item);
            var volume = editor.launcher.LoadGameAudioSlotVolume(slot.Id);
            // Only the availability flag is needed while building the row; it decides whether the
            // play button starts enabled.
            var (available, _, _) = editor.PrepareGameAudioPreview(slot);
            var row = new Panel
            {
                Size = new Size(1020, 48),
                BackColor = Color.FromArgb(24, 27, 40),
                Margin = new Padding(0, 0, 0, 8)
            };
            row.Paint += (_, e) =>
            {
                using var pen = new Pen(Color.FromArgb(62, 68, 92));
                // The border is drawn one pixel inside the row, so its right and bottom edges stay
                // within the client area.
                e.Graphics.DrawRectangle(pen, 0, 0, row.Width - 1, row.Height - 1);
            };

            var label = MakeToolbarLabel(global::BelbeFen.L.T(slot.Label), 150);
            label.Location = new Point(14, 16);
            var kind = MakeToolbarLabel(slot.Kind == "music" ? global::BelbeFen.L.T("Music") : "SFX", 62, Color.FromArgb(150, 160, 184));
            kind.Location = new Point(168, 16);
            var fileWidth = 286;
            var file = MakeToolbarLabel(item?.Name ?? global::BelbeFen.L.T("Default audio"), fileWidth, item == null ? Color.FromArgb(160, 170, 190) : Color.White);
            file.Location = new Point(238, 16);
            var choose = MakeToolbarButton(item == null ? global::BelbeFen.L.T("Choose") : global::BelbeFen.L.T("Change"), 82, Color.FromArgb(60, 150, 205));
            choose.Location = new Point(532, 15);
            var clear = MakeToolbarButton(global::BelbeFen.L.T("Default"), 82, Color.FromArgb(52, 56, 70), Color.FromArgb(210, 218, 236));
            clear.Location = new Point(624, 15);
            clear.Enabled = item != null;
            clear.ForeColor = clear.Enabled ? Color.FromArgb(210, 218, 236) : Color.FromArgb(126, 132, 150);
            var playStop = MakeToolbarButton("▶", 58, Color.FromArgb(36, 58, 96), Color.FromArgb(235, 242, 255));
            playStop.Location = new Point(716, 15);
            SetCompactButtonEnabled(playStop, available);
            var slotVolume = MakeVolumeTrackBar(volume, new Size(150, 34), new Point(786, 12), row.BackColor);
            var slotVolumeText = MakeToolbarLabel($"{volume}%", 48, Color.FromArgb(115, 145, 170));
            slotVolumeText.Location = new Point(948, 16);
            // The label width comes from the widest localized label across all slots, so every
            // row's later columns start at the same x.
            label.Width = slots.Max(s => SetupTextLayout.Width(global::BelbeFen.L.T(s.Label), label.Font, 150));
            kind.Width = SetupTextLayout.Width(global::BelbeFen.L.T("Music"), kind.Font, 62);
            // The width covers both captions, so switching between "Choose" and "Change" after a
            // save or clear never needs a relayout.
            choose.Width = Math.Max(SetupTextLayout.Width(global::BelbeFen.L.T("Choose"), choose.Font, 82, minimumPadding: 20), SetupTextLayout.Width(global::BelbeFen.L.T("Change"), choose.Font, 82, minimumPadding: 20));
            clear.Width = SetupTextLayout.Width(global::BelbeFen.L.T("Default"), clear.Font, 82, minimumPadding: 20);
            kind.Left = label.Right + 4;
            file.Left = kind.Right + 8;
            // The file column gives up whatever width the other columns gained over their nominal
            // 150/62/82/82 px, but never drops below 140. For example, a label 30 px wider and a
            // choose button 18 px wider give 286 - 30 - 18 = 238.
            file.Width = Math.Max(140, fileWidth - (label.Width - 150) - (kind.Width - 62) - (choose.Width - 82) - (clear.Width - 82));
            file.AutoEllipsis = true;
            choose.Left = file.Right + 8;
            clear.Left = choose.Right + 10;
            playStop.Left = clear.Right + 10;
            slotVolume.Left = playStop.Right + 12;
            slotVolumeText.Left = slotVolume.Right + 12;
            // The row grows past 1020 px only when the chain of controls ends beyond it, keeping
            // 20 px after the volume text.
            row.Width = Math.Max(1020, slotVolumeText.Right + 20);

            choose.Click += async (_, _) =>
            {
                // Any preview is stopped before the dialog opens, so the old audio does not keep
                // playing while a file is chosen.
                StopActivePreview();
                using var dialog = new OpenFileDialog
                {
                    Title = L.F("Choose audio for {0}", L.T(slot.Label)),
                    Filter = LocalAudioFileSupport.LocalizedOpenFileDialogFilter(L.T),
                    CheckFileExists = true,
                    Multiselect = false
                };
                if (dialog.ShowDialog(editor.dlg) != DialogResult.OK) return;
                // When the save fails, the error is shown and neither the game audio nor the row
                // is touched.
                if (!editor.launcher.SaveGameAudioSlotOverride(slot, dialog.FileName, out var saved, out var error))
                {
                    LauncherDialog.Show(editor.dlg, error, L.T("Audio"));
                    return;
                }
                // The game audio is re-applied before the row is updated. If no saved item comes
                // back, the row keeps its previous look.
                await editor.ApplyGameAudioAsync();
                if (saved != null)
                {
                    file.Text = saved.Name;
                    file.ForeColor = Color.White;
                    choose.Text = L.T("Change");
                    clear.Enabled = true;
                    clear.ForeColor = Color.FromArgb(210, 218, 236);
                    // Availability is checked again because the newly chosen file decides whether
                    // this slot can be previewed.
                    var preview = editor.PrepareGameAudioPreview(slot);
                    SetCompactButtonEnabled(playStop, preview.available);
                }
            };
            clear.Click += async (_, _) =>
            {
                StopActivePreview();
                // Clearing does not check a result; the row is always switched back to its default
                // appearance.
                editor.launcher.ClearGameAudioSlotOverride(slot.Id);
                await editor.ApplyGameAudioAsync();
                file.Text = L.T("Default audio");
                file.ForeColor = Color.FromArgb(160, 170, 190);
                choose.Text = L.T("Choose");
                clear.Enabled = false;
                clear.ForeColor = Color.FromArgb(126, 132, 150);
                var preview = editor.PrepareGameAudioPreview(slot);
                SetCompactButtonEnabled(playStop, preview.available);
            };
            playStop.Click += (_, _) =>
            {
                // Play/stop toggle. Any active preview is stopped first. If it belonged to this
                // slot, the click meant "stop" and ends here; otherwise playback continues with
                // this slot. Slot ids are compared case-insensitively.
                if (!string.IsNullOrWhiteSpace(activeGameAudioPreviewAlias))
                {
                    var currentSlotId = activeGameAudioPreviewSlotId;
                    StopActivePreview();
                    if (string.Equals(currentSlotId, slot.Id, StringComparison.OrdinalIgnoreCase)) return;
                }

                var preview = editor.PrepareGameAudioPreview(slot);
                SetCompactButtonEnabled(playStop, preview.available);
                if (!preview.available)
                {
                    LauncherDialog.Show(editor.dlg, preview.unavailableText ?? global::BelbeFen.L.T("Audio preview is not available for this slot."), global::BelbeFen.L.T("Audio Preview"));
                    return;
                }

                // A warning reported through the callback is shown only when Play returns no
                // alias, meaning playback did not start.
                string? warning = null;
                var alias = editor.launcher._localTriggerAudioService.Play(
                    preview.path!,
                    editor.launcher.LoadGameAudioSlotVolume(slot.Id),
                    message => warning = message,
                    completedAlias =>
                    {
                        // The completion callback ignores aliases other than the active one, so a
                        // preview that finishes after being replaced cannot clear the newer
                        // preview's state.
                        if (!string.Equals(activeGameAudioPreviewAlias, completedAlias, StringComparison.OrdinalIgnoreCase)) return;
                        editor.UntrackPreviewAudioAlias(completedAlias);
                        activeGameAudioPreviewAlias = null;
                        activeGameAudioPreviewSlotId = null;
                        resetActiveGameAudioPreviewUi = null;
                        // The button is reset through BeginInvoke, and only when it still exists
                        // and has a window handle.
                        if (!playStop.IsDisposed && playStop.IsHandleCreated)
                        {
                            playStop.BeginInvoke(() => playStop.Text = "▶");
                        }
                    },
                    (message, diagnostics) => Logger.Warn("[GameAudioPreview] " + message, new
                    {
                        stage = "game_preview",
                        slotId = slot.Id,
                        diagnostics
                    }),
                    loop: false);
                if (string.IsNullOrWhiteSpace(alias))
                {
                    if (!string.IsNullOrWhiteSpace(warning))
                    {
                        LauncherDialog.Show(editor.dlg, warning, global::BelbeFen.L.T("Audio Preview"));
                    }
                    return;
                }

                // State is recorded only after Play returned an alias. The reset delegate lets
                // whoever stops the preview restore this row's ▶ glyph.
                activeGameAudioPreviewAlias = alias;
                activeGameAudioPreviewSlotId = slot.Id;
                editor.TrackPreviewAudioAlias(alias);
                resetActiveGameAudioPreviewUi = () =>
                {
                    if (!playStop.IsDisposed) playStop.Text = "▶";
                };
                playStop.Text = "■";
            };
            slotVolume.ValueChanged += async (_, _) =>
            {
                // Each slider change saves the volume and updates the percentage text. It changes
                // the live preview's volume only when that preview belongs to this slot, then
                // pushes all volumes.
                editor.launcher.SaveGameAudioSlotVolume(slot.Id, slotVolume.Value);
                slotVolumeText.Text = $"{slotVolume.Value}%";
                if (!string.IsNullOrWhiteSpace(activeGameAudioPreviewAlias) &&
                    string.Equals(activeGameAudioPreviewSlotId, slot.Id, StringComparison.OrdinalIgnoreCase))
                {
                    editor.launcher._localTriggerAudioService.SetVolume(activeGameAudioPreviewAlias, slotVolume.Value);
                }
                await editor.PushGameAudioVolumesAsync();
            };

            row.Controls.Add(label); row.Controls.Add(kind); row.Controls.Add(file); row.Controls.Add(choose); row.Controls.Add(clear); row.Controls.Add(playStop);
            row.Controls.Add(slotVolume); row.Controls.Add(slotVolumeText);
            return row;
        }

        foreach (var slot in slots) panel.Controls.Add(Row(slot));
        var cleanupDefault = MakeToolbarButton(global::BelbeFen.L.T("Reset"), 80, Color.FromArgb(52, 56, 70), Color.FromArgb(214, 222, 238));
        cleanupDefault.Location = new Point(20, slots.Count * 56 + 14);
        cleanupDefault.Click += async (_, _) =>
        {
            // Nothing is reset unless the user confirms.
            if (!LauncherDialog.Confirm(editor.dlg, global::BelbeFen.L.T("Reset custom audio for this game and use the default game audio?"), global::BelbeFen.L.T("Reset Audio"), "Reset", "Cancel")) return;
            StopActivePreview();
            editor.launcher.ResetGameAudioOverrides();
            await editor.ApplyGameAudioAsync();
            // The recursive call builds fresh rows, plus a new Reset button, in a scratch panel.
            // They are then moved into the real panel one at a time, removing index 0 until the
            // scratch panel is empty.
            var refreshed = new Panel();
            LoadGameAudioSlotRows(refreshed);
            panel.Controls.Clear();
            while (refreshed.Controls.Count > 0)
            {
                var row = refreshed.Controls[0];
                refreshed.Controls.RemoveAt(0);
                panel.Controls.Add(row);
            }
        };
        panel.Controls.Add(cleanupDefault);
    }
    }

    /// <summary>
    /// Lays out the start bar. Visible start, save and audio buttons are stacked leftward from the
    /// right padding edge with 10 px gaps. The previous button sits at the left at 120 px, and the
    /// hint fills the space between.
    /// </summary>
    private sealed class StartBarLayout
    {
        public Panel startBar = null!;
        public Button startButton = null!;
        public Button saveButton = null!;
        public Button audioButton = null!;
        public Button previousButton = null!;
        public Label startHint = null!;

        public void Arrange()
        {
            var right = startBar.ClientSize.Width - startBar.Padding.Right;
            var top = startBar.Padding.Top;
            // Controls are at least 36 px tall, even when the bar's inner height is smaller.
            var height = Math.Max(36, startBar.ClientSize.Height - startBar.Padding.Vertical);
            foreach (var button in new[] { startButton, saveButton, audioButton })
            {
                if (!button.Visible) continue;
                // With an 800 px client width, 10 px right padding and buttons 140/100/100 wide,
                // start takes 650–790, save 540–640 and audio 430–530, which leaves right at 420.
                right -= button.Width;
                button.SetBounds(right, top, button.Width, height);
                right -= 10;
            }
            // The previous button is positioned whether or not it is visible; its visibility only
            // decides where the hint starts.
            previousButton.SetBounds(startBar.Padding.Left, top, 120, height);
            var hintLeft = previousButton.Visible ? previousButton.Right + 12 : startBar.Padding.Left;
            // The hint width is clamped at zero so that crowded buttons cannot give it a negative
            // width.
            startHint.SetBounds(hintLeft, top, Math.Max(0, right - hintLeft), height);
        }

        public void OnStartBarLayout(object? sender, LayoutEventArgs e) => Arrange();

        public void OnStartBarChanged(object? sender, EventArgs e) => Arrange();
    }

    /// <summary>
    /// Rule matching compares ids exactly. Gift matching ignores case and requires data to hold a
    /// "gift_name" key, or the indexer throws.
    /// </summary>
    private sealed class GiftRuleLookup
    {
        public string id = "";
        public Dictionary<string, string> data = new();

        public bool MatchesRule(GiftPresetRule r) => r.Id == id;

        public bool MatchesGift(GiftCatalogItem g) => g.Name.Equals(data["gift_name"], StringComparison.OrdinalIgnoreCase);
    }

    private sealed class EffectLabelEditor
    {
        public string defaultLabel = "";
        public bool changed;
        public string effectId = "";
        public Form editor = null!;
        public TextBox input = null!;
        public Dictionary<string, string> effectLabelOverrides = null!;

        /// <summary>
        /// When the trimmed text is blank or matches the default label ignoring case, the override
        /// is removed, and changed is true only if one existed. For example, default "Fire" and
        /// input " fire " remove the entry. Otherwise the text is stored, and changed is false only
        /// when the identical text was already there.
        /// </summary>
        public void ApplyLabel(string rawLabel)
        {
            var label = rawLabel.Trim();
            if (string.IsNullOrWhiteSpace(label) || string.Equals(label, defaultLabel, StringComparison.OrdinalIgnoreCase))
            {
                changed = effectLabelOverrides.Remove(effectId);
                return;
            }
            var unchanged = effectLabelOverrides.TryGetValue(effectId, out var existing) && string.Equals(existing, label, StringComparison.Ordinal);
            effectLabelOverrides[effectId] = label;
            changed = !unchanged;
        }

        /// <summary>
        /// Cancel closes the form without setting DialogResult to OK and leaves the overrides
        /// untouched.
        /// </summary>
        public void OnCancelClick(object? sender, EventArgs e)
        {
            editor.Close();
        }

        public void OnSaveClick(object? sender, EventArgs e)
        {
            ApplyLabel(input.Text);
            editor.DialogResult = DialogResult.OK;
            editor.Close();
        }

        public void OnResetClick(object? sender, EventArgs e)
        {
            // Reset removes the override whatever the text box holds.
            changed = effectLabelOverrides.Remove(effectId);
            editor.DialogResult = DialogResult.OK;
            editor.Close();
        }

        public void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter acts like Save. SuppressKeyPress keeps the key from reaching the text box.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                ApplyLabel(input.Text);
                editor.DialogResult = DialogResult.OK;
                editor.Close();
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                // Escape acts like Cancel.
                e.SuppressKeyPress = true;
                editor.Close();
            }
        }
    }

    private sealed partial class GiftPresetPicker
    {
        /// <summary>
        /// Shared state for one picker form: the rule being edited, its draft copy, the chosen
        /// event type with its config, and the controls its handlers resize or read.
        /// </summary>
        public GiftPresetRule sourceRule = null!;
        public string selectedType = "";
        public FlowLayoutPanel body = null!;
        public FlowLayoutPanel tileGrid = null!;
        public FlowLayoutPanel configHost = null!;
        public System.Windows.Forms.Timer? giftSearchDebounceTimer;
        public GiftCatalogComboBox giftInput = null!;
        public PictureBox giftPreview = null!;
        public NumericUpDown likeCount = null!;
        public NumericUpDown allLikeCount = null!;
        public TextBox chatText = null!;
        public Dictionary<string, string> selectedConfig = new();
        public Form picker = null!;
        public GiftPresetRule draft = null!;

        /// <summary>
        /// Ids are compared case-insensitively here, unlike the exact comparison in GiftRuleLookup.
        /// </summary>
        public bool IsSourceRule(GiftPresetRule r) => string.Equals(r.Id, sourceRule.Id, StringComparison.OrdinalIgnoreCase);

        public bool IsSelectedChoice(PresetEventChoice choice) => string.Equals(choice.Type, selectedType, StringComparison.OrdinalIgnoreCase);

        public void ResizeContent()
        {
            // The usable width is the body width minus its horizontal padding, a vertical
            // scrollbar and 2 px, with a floor of 240. For example, 600 - 20 - 17 - 2 = 561.
            var width = Math.Max(240, body.Width - body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2);
            foreach (var host in new[] { tileGrid, configHost })
            {
                // Equal minimum and maximum widths pin the flow panels to that width, so their
                // children wrap instead of widening them; a height of 0 leaves the height free.
                host.MinimumSize = new Size(width, 0);
                host.MaximumSize = new Size(width, 0);
                host.Width = width;
            }
            foreach (Control control in configHost.Controls)
            {
                var available = width - control.Margin.Horizontal;
                // Labels, nested flow panels and gift grids stretch to the full width; any other
                // control only shrinks when it would overflow.
                if (control is Label || control is FlowLayoutPanel || control is GiftCatalogGrid)
                {
                    control.Width = available;
                }
                else
                {
                    control.Width = Math.Min(control.Width, available);
                }
            }
        }

        public void OnBodyResized(object? sender, EventArgs e) => ResizeContent();

        public void OnPickerResized(object? sender, EventArgs e) => ResizeContent();

        /// <summary>
        /// The debounce timer is stopped and disposed when the picker closes. Setting it to null
        /// makes later null-conditional calls do nothing.
        /// </summary>
        public void OnPickerClosed(object? sender, FormClosedEventArgs e)
        {
            giftSearchDebounceTimer?.Stop();
            giftSearchDebounceTimer?.Dispose();
            giftSearchDebounceTimer = null;
        }
    }
}

using Microsoft.Win32;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Buffers;
using System.Text.Encodings.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;
using WS = System.Net.WebSockets;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    private sealed partial class GiftSetupContext
    {
        /// <summary>
        /// Runs only while staging test content is shown. As async void, an exception thrown after
        /// the first await is not returned to the caller.
        /// </summary>
        private async void FlushGiftSimulator()
        {
            if (!form.ShowStagingTestContent)
            {
                return;
            }

            // Whatever the simulator has buffered goes into the delivery queue stamped with the
            // current tick, so the combo trigger below is broadcast after those gifts are queued.
            giftDelivery.Enqueue(giftSimulator.Flush(Environment.TickCount64), Environment.TickCount64);
            await BroadcastComboTriggerAsync();
            // Indicators whose control is disposed are dropped before the callbacks run, so no
            // callback touches a closed control.
            comboIndicators.RemoveAll(item => item.Item1.IsDisposed);
            // A snapshot is taken so a callback that changes comboIndicators cannot break the
            // loop.
            ValueTuple<Control, Action>[] array = comboIndicators.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                array[i].Item2();
            }
        }

        private async void SaveAsDefault()
        {
            var save = new DefaultMappingWriter();
            save.owner = this;
            // The password check comes before the target lookup, so a refused password shows no
            // target message.
            if (!form.PromptForStagingSaveDefaultPassword(dlg))
            {
                return;
            }

            if (!form.TryGetDefaultMappingSaveTarget(out save.defaultMapPath, out string message, out bool savesToSource))
            {
                LauncherDialog.Show(dlg, message, L.T("Save As Default"));
                return;
            }

            if (!TryBuildMappingFile(false, out GiftMappingFile mappingFile))
            {
                return;
            }

            try
            {
                save.json = JsonSerializer.Serialize(mappingFile, LauncherForm._giftJsonWrite);
                // This result only picks the log wording. The source and cache writes below still
                // run when it is false.
                bool wroteRuntime = form.TryWriteGameTextFile("gift_effect_mapping.json", save.json);
                string? mapDirectory = Path.GetDirectoryName(mapPath);
                if (!string.IsNullOrWhiteSpace(mapDirectory))
                {
                    Directory.CreateDirectory(mapDirectory);
                }

                // The mapPath file is written before the default file. If either write throws, the
                // steps after it are skipped and the dialog stays open with the error.
                await Task.Run(save.WriteMapping);
                string? defaultDirectory = Path.GetDirectoryName(save.defaultMapPath);
                if (!string.IsNullOrWhiteSpace(defaultDirectory))
                {
                    Directory.CreateDirectory(defaultDirectory);
                }

                await Task.Run(save.WriteDefaultMapping);
                // The stored override is deleted only after both writes succeed, so a failed save
                // keeps the user's override.
                form.DeletePersistedGiftMappingOverrideIfExists();
                form.CaptureActiveDefaultGiftMapping();
                ApplySavedMapping(mappingFile);
                // The game is told to reload only after the mapping is applied locally, so it
                // reads the files just written.
                await form.SendGameCommand("reload_gift_mapping");
                dlg.Close();
                if (savesToSource)
                {
                    form.LogMessage(wroteRuntime ? ("[Presets] Default mapping saved to runtime and source: " + save.defaultMapPath) : ("[Presets] Default mapping saved to source: " + save.defaultMapPath), ColorGift, forPreviewLog: true);
                }
                else
                {
                    form.LogMessage(wroteRuntime ? ("[Presets] Saved default mapping to current package cache and runtime: " + save.defaultMapPath) : ("[Presets] Saved default mapping to current package cache: " + save.defaultMapPath), ColorGift, forPreviewLog: true);
                }
            }
            catch (Exception ex)
            {
                LauncherDialog.Show(dlg, L.F("Save default failed: {0}", ex.Message), L.T("Error"));
            }
        }

        private async void SaveWorkspaceClicked()
        {
            await form.SaveWorkspaceInPlaceAsync();
        }

        private async void StepBackClicked()
        {
            await form.MoveWorkspaceStepAsync(-1);
        }

        private async void PrimaryActionClicked()
        {
            await form.WorkspacePrimaryActionAsync();
        }

        private async Task<int> SimulatePresetAsync(string id, int viewer)
        {
            // Returns 0 broadcasts when the game is not ready, not running, or busy. No event is
            // built in that case.
            if (!form._workspaceGameReady || form._runCts == null || form._workspaceBusy)
            {
                return 0;
            }

            GiftPresetRule? rule = presetRules.FirstOrDefault(r => r.Id == id);
            if (rule == null)
            {
                return 0;
            }

            var profile = new PresetSimulatorUserProfile
            {
                RawUserId = EffectTestPanel.ViewerId(viewer),
                Nickname = EffectTestPanel.ViewerName(viewer),
                Avatar = EffectTestPanel.Avatar(viewer)
            };
            if (!TryBuildPresetEvent(rule, out string group, out Dictionary<string, string> data, out string message, profile))
            {
                // A rule that cannot form an event throws, unlike a missing rule, which returns 0.
                throw new InvalidOperationException(message);
            }

            data["simulation"] = "true";
            if (group == "gift")
            {
                // Gift names match case-insensitively. An unknown gift reports a diamond count of
                // 0.
                GiftCatalogItem? giftCatalogItem = giftCatalog.FirstOrDefault(g => g.Name.Equals(data["gift_name"], StringComparison.OrdinalIgnoreCase));
                int coins = giftCatalogItem?.Coins ?? 0;
                data["diamond_count"] = coins.ToString(CultureInfo.InvariantCulture);
            }

            int result = await form.BroadcastEvent(group, data);
            form.LogMessage($"[Sim] {profile.DisplayName}: {PresetEventLabel(rule)} → {EffectDisplayName(rule.EffectId)}", ColorGift, forPreviewLog: true);
            return result;
        }

        private async Task ApplyGameAudioAsync()
        {
            bool applied = form.ApplyGameAudioOverridesToActiveGame();
            await form.SendGameAudioSettingsCommand();
            await form.SendGameCommand("reload_audio_overrides");
            form.RefreshLauncherGameAudioRuntimeSlots();
            form.LogMessage(applied ? "[Audio] Game audio overrides updated." : "[Audio] Game audio saved locally. It will apply when this game starts.", ColorGift, forPreviewLog: true);
        }

        private async Task PushGameAudioVolumesAsync()
        {
            // Unlike ApplyGameAudioAsync, this sends no reload command and logs nothing.
            form.ApplyGameAudioOverridesToActiveGame();
            await form.SendGameAudioSettingsCommand();
            form.ApplyLauncherGameAudioRuntimeVolumes();
        }

        private async Task CopyOverlayLinkAsync(string? groupId)
        {
            // `&&` binds tighter, so this returns during a copy, or when launching after setup
            // while the workspace is busy.
            if (copyingOverlay || launchAfterSetup && form._workspaceBusy)
            {
                return;
            }

            if (launchAfterSetup & draftDirty)
            {
                await form.SaveWorkspaceInPlaceAsync();
                // A draft still dirty after saving, or a dialog closed during the save, stops the
                // copy.
                if (draftDirty || dlg.IsDisposed)
                {
                    return;
                }
            }

            if (groupId != null)
            {
                groupEditor.SelectGroup(groupId);
            }

            copyingOverlay = true;
            groupEditor.Enabled = false;
            if (launchAfterSetup)
            {
                form._workspaceBusy = true;
                form._workspaceBusyText = L.T("Copy Link");
                form.SetWorkspaceNavigationEnabled(false);
                form.UpdateWorkspaceStatus(null, EventArgs.Empty);
            }

            // Serialises with preset saves so the mapping is not built while a save writes it.
            await presetSaveLock.WaitAsync();
            try
            {
                try
                {
                    if (dlg.IsDisposed || !TryBuildMappingFile(mapping.PresetsCustomized, out GiftMappingFile mappingFile))
                    {
                        return;
                    }

                    if (await form.CopyGiftOverlayLink(SelectedOverlayGroup(), SelectedOverlayOptions(), false, effs, mappingFile))
                    {
                        groupEditor.ShowCopied(groupEditor.ActiveId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("[Overlay] Copy failed: " + ex.Message, null);
                    LauncherDialog.Show(form, L.F("Save failed: {0}", ex.Message), L.T("Overlay"));
                }
            }
            finally
            {
                // This also runs on the early return above, so the editor and navigation are
                // always re-enabled.
                presetSaveLock.Release();
                copyingOverlay = false;
                if (!groupEditor.IsDisposed)
                {
                    groupEditor.Enabled = true;
                }

                if (launchAfterSetup)
                {
                    form._workspaceBusy = false;
                    form.SetWorkspaceNavigationEnabled(true);
                    form.UpdateWorkspaceStatus(null, EventArgs.Empty);
                }
            }
        }

        private async Task DeliverPendingGiftsAsync()
        {
            // Closing the dialog or hiding staging content discards both queues instead of
            // delivering them later.
            if (dlg.IsDisposed || !form.ShowStagingTestContent)
            {
                giftDelivery.Clear();
                receivedGiftFrames.Clear();
                return;
            }

            // Due frames are moved before the busy check, so frames due during a running drain
            // join its queue.
            foreach (string due in giftDelivery.TakeDue(Environment.TickCount64))
            {
                receivedGiftFrames.Enqueue(due);
            }

            deliveryStatus.Text = L.F("Pending messages: {0}", giftDelivery.Count);
            // Only one drain loop runs at a time. Later calls only queue frames and update the
            // count.
            if (giftDeliveryBusy)
            {
                return;
            }

            giftDeliveryBusy = true;
            try
            {
                // Checked on every frame, so closing mid-drain stops delivery of the rest.
                while (!dlg.IsDisposed && form.ShowStagingTestContent && receivedGiftFrames.TryDequeue(out var frame))
                {
                    TikTokRelayMonitor.RelayEvent? relayEvent = TikTokRelayMonitor.Parse(frame);
                    if (relayEvent == null)
                    {
                        // Frames that do not parse are skipped silently.
                        continue;
                    }

                    await form.ProcessSimulatedGiftAsync(relayEvent);
                }
            }
            finally
            {
                giftDeliveryBusy = false;
                if (!deliveryStatus.IsDisposed)
                {
                    deliveryStatus.Text = L.F("Pending messages: {0}", giftDelivery.Count);
                }
            }
        }
    }
}

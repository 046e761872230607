/*
 * Runs the gift tools dialog's button actions: flushing the gift simulator into a timed delivery
 * queue, saving the edited mapping as the default, simulating one preset, pushing game audio
 * settings and copying an overlay link. Work that can take a while is awaited, and the game is
 * then sent a command. Simulated gifts pass from giftSimulator to giftDelivery, which holds them
 * until they are due, then to receivedGiftFrames, and one drain loop at a time parses and
 * processes them. The giftDeliveryBusy and copyingOverlay flags, presetSaveLock and the launcher's
 * _workspaceBusy flag stop concurrent calls from overlapping.
 */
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
    private sealed partial class GiftToolsDialogState
    {
        /// <summary>
        /// Does nothing unless staging test content is shown. Flushed frames are queued with the
        /// current tick as their time, and delivery is tried at once.
        /// </summary>
        internal async void FlushGiftSimulator()
        {
            if (!launcher.ShowStagingTestContent)
            {
                return;
            }

            giftDelivery.Enqueue(giftSimulator.Flush(Environment.TickCount64), Environment.TickCount64);
            await DeliverPendingGiftsAsync();
            // Indicators whose control is disposed are dropped first. The rest are called from a
            // copied array, so a callback that edits comboIndicators cannot break the loop.
            comboIndicators.RemoveAll(item => item.Item1.IsDisposed);
            ValueTuple<Control, Action>[] array = comboIndicators.ToArray();
            for (int i = 0; i < array.Length; i++)
            {
                array[i].Item2();
            }
        }

        /// <summary>
        /// Order matters: password, target path, document build, then the runtime file, mapPath and
        /// the default path are written before the override is deleted and the game reloads. An
        /// exception shows an error and keeps the dialog open, but earlier writes stay on disk.
        /// </summary>
        internal async void SaveAsDefault()
        {
            var save = new MappingFileSave();
            save.editor = this;
            if (!launcher.PromptForStagingSaveDefaultPassword(dlg))
            {
                return;
            }

            if (!launcher.TryGetDefaultMappingSaveTarget(out save.defaultMapPath, out string message, out bool savesToSource))
            {
                LauncherDialog.Show(dlg, message, L.T("Save As Default"));
                return;
            }

            // A failed build returns without showing a dialog here.
            if (!TryBuildSaveDocument(false, out GiftMappingFile mappingFile))
            {
                return;
            }

            try
            {
                save.json = JsonSerializer.Serialize(mappingFile, LauncherForm._giftJsonWrite);
                // A false result only changes the log wording and does not stop the save.
                bool wroteRuntime = launcher.TryWriteGameTextFile("gift_effect_mapping.json", save.json);
                // mapPath is the editor's own file, separate from save.defaultMapPath. Each
                // directory is created before its background write.
                string? mapDirectory = Path.GetDirectoryName(mapPath);
                if (!string.IsNullOrWhiteSpace(mapDirectory))
                {
                    Directory.CreateDirectory(mapDirectory);
                }

                // Both file writes run on the thread pool. The code after each await goes on using
                // dlg and launcher.
                await Task.Run(save.SaveToMapPath);
                string? defaultDirectory = Path.GetDirectoryName(save.defaultMapPath);
                if (!string.IsNullOrWhiteSpace(defaultDirectory))
                {
                    Directory.CreateDirectory(defaultDirectory);
                }

                await Task.Run(save.SaveToDefaultPath);
                // Deleting the persisted override and capturing the default happen only after both
                // writes succeed.
                launcher.DeletePersistedGiftMappingOverrideIfExists();
                launcher.CaptureActiveDefaultGiftMapping();
                ApplySavedDocument(mappingFile);
                await launcher.SendGameCommand("reload_gift_mapping");
                dlg.Close();
                // savesToSource comes from TryGetDefaultMappingSaveTarget and only picks the log
                // message.
                if (savesToSource)
                {
                    launcher.LogMessage(wroteRuntime ? ("[Presets] Default mapping saved to runtime and source: " + save.defaultMapPath) : ("[Presets] Default mapping saved to source: " + save.defaultMapPath), ColorGift, showInUI: true);
                }
                else
                {
                    launcher.LogMessage(wroteRuntime ? ("[Presets] Saved default mapping to current package cache and runtime: " + save.defaultMapPath) : ("[Presets] Saved default mapping to current package cache: " + save.defaultMapPath), ColorGift, showInUI: true);
                }
            }
            catch (Exception ex)
            {
                LauncherDialog.Show(dlg, L.F("Save default failed: {0}", ex.Message), L.T("Error"));
            }
        }

        /// <summary>
        /// These handlers only hand the workspace action to the launcher and await it.
        /// </summary>
        internal async void SaveWorkspaceClicked()
        {
            await launcher.SaveWorkspaceInPlaceAsync();
        }

        internal async void StepBackClicked()
        {
            await launcher.MoveWorkspaceStepAsync(-1);
        }

        internal async void PrimaryActionClicked()
        {
            await launcher.WorkspacePrimaryActionAsync();
        }

        /// <summary>
        /// Returns 0 and broadcasts nothing when the game is not ready, there is no run token, the
        /// workspace is busy or no rule has this id. Otherwise it returns BroadcastEvent's result.
        /// </summary>
        internal async Task<int> SimulatePresetAsync(string id, int viewer)
        {
            if (!launcher._workspaceGameReady || launcher._runCts == null || launcher._workspaceBusy)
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
            // A packet that cannot be built throws with the builder's message, not a 0 result.
            if (!TryCreatePresetSimulatedPacket(rule, out string group, out Dictionary<string, string> data, out string message, profile))
            {
                throw new InvalidOperationException(message);
            }

            data["simulation"] = "true";
            if (group == "gift")
            {
                // The price comes from a case-insensitive name match. For example, catalog "Rose"
                // with Coins 1 and gift_name "rose" gives diamond_count "1". An unknown gift gives
                // "0".
                GiftCatalogItem? giftCatalogItem = giftCatalog.FirstOrDefault(g => g.Name.Equals(data["gift_name"], StringComparison.OrdinalIgnoreCase));
                int coins = giftCatalogItem?.Coins ?? 0;
                data["diamond_count"] = coins.ToString(CultureInfo.InvariantCulture);
            }

            int result = await launcher.BroadcastEvent(group, data);
            launcher.LogMessage($"[Sim] {profile.DisplayName}: {PresetEventLabel(rule)} → {GetEffectDisplayLabel(rule.EffectId)}", ColorGift, showInUI: true);
            return result;
        }

        internal async Task ApplyGameAudioAsync()
        {
            // applied only picks the log text. The settings and reload commands are sent either
            // way.
            bool applied = launcher.ApplyGameAudioOverridesToActiveGame();
            await launcher.SendGameAudioSettingsCommand();
            await launcher.SendGameCommand("reload_audio_overrides");
            launcher.RefreshLauncherGameAudioRuntimeSlots();
            launcher.LogMessage(applied ? "[Audio] Game audio overrides updated." : "[Audio] Game audio saved locally. It will apply when this game starts.", ColorGift, showInUI: true);
        }

        internal async Task PushGameAudioVolumesAsync()
        {
            // Unlike ApplyGameAudioAsync, this sends no reload command and logs nothing.
            launcher.ApplyGameAudioOverridesToActiveGame();
            await launcher.SendGameAudioSettingsCommand();
            launcher.ApplyLauncherGameAudioRuntimeVolumes();
        }

        internal async Task CopyOverlayLinkAsync(string? groupId)
        {
            // Guards against re-entry. In setup-launch mode it also refuses while the workspace is
            // busy.
            if (copyingOverlay || launchAfterSetup && launcher._workspaceBusy)
            {
                return;
            }

            if (launchAfterSetup & draftDirty)
            {
                // An unsaved draft is saved first. If it is still dirty afterwards, or the dialog
                // closed during the save, the copy is abandoned.
                await launcher.SaveWorkspaceInPlaceAsync();
                if (draftDirty || dlg.IsDisposed)
                {
                    return;
                }
            }

            if (groupId != null)
            {
                groupEditor.SelectGroup(groupId);
            }

            // The early returns above happen before these flags are set, so only paths after this
            // point need the finally below.
            copyingOverlay = true;
            groupEditor.Enabled = false;
            if (launchAfterSetup)
            {
                launcher._workspaceBusy = true;
                launcher._workspaceBusyText = L.T("Copy Link");
                launcher.SetWorkspaceNavigationEnabled(false);
                launcher.UpdateWorkspaceStatus(null, EventArgs.Empty);
            }

            // Shares presetSaveLock with other save paths, so the document is not built while
            // another save holds it.
            await presetSaveLock.WaitAsync();
            try
            {
                try
                {
                    // The return here still runs the finally, which releases the lock and clears
                    // the busy state.
                    if (dlg.IsDisposed || !TryBuildSaveDocument(mapping.PresetsCustomized, out GiftMappingFile mappingFile))
                    {
                        return;
                    }

                    // The copied mark is shown only when CopyGiftOverlayLink returns true.
                    if (await launcher.CopyGiftOverlayLink(GetOverlayOptions(), GetActiveOverlayGroup(), false, effs, mappingFile))
                    {
                        groupEditor.ShowCopied(groupEditor.ActiveId);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and shown with the launcher as owner, because dlg may
                    // already be gone.
                    Logger.Warn("[Overlay] Copy failed: " + ex.Message, null);
                    LauncherDialog.Show(launcher, L.F("Save failed: {0}", ex.Message), L.T("Overlay"));
                }
            }
            finally
            {
                presetSaveLock.Release();
                copyingOverlay = false;
                if (!groupEditor.IsDisposed)
                {
                    groupEditor.Enabled = true;
                }

                if (launchAfterSetup)
                {
                    launcher._workspaceBusy = false;
                    launcher.SetWorkspaceNavigationEnabled(true);
                    launcher.UpdateWorkspaceStatus(null, EventArgs.Empty);
                }
            }
        }

        internal async Task DeliverPendingGiftsAsync()
        {
            // A closed dialog or hidden staging content throws away both queues instead of
            // delivering.
            if (dlg.IsDisposed || !launcher.ShowStagingTestContent)
            {
                giftDelivery.Clear();
                receivedGiftFrames.Clear();
                return;
            }

            // Moves frames whose time has come into the ready queue.
            foreach (string due in giftDelivery.TakeDue(Environment.TickCount64))
            {
                receivedGiftFrames.Enqueue(due);
            }

            deliveryStatus.Text = L.F("Pending messages: {0}", giftDelivery.Count);
            // Only one drain loop runs at a time. A second call only adds frames, and the running
            // loop takes them because it dequeues until the queue is empty.
            if (giftDeliveryBusy)
            {
                return;
            }

            giftDeliveryBusy = true;
            try
            {
                // Disposal and staging visibility are checked again each pass. Frames that Parse
                // cannot read are skipped.
                while (!dlg.IsDisposed && launcher.ShowStagingTestContent && receivedGiftFrames.TryDequeue(out var frame))
                {
                    TikTokRelayMonitor.RelayEvent? relayEvent = TikTokRelayMonitor.Parse(frame);
                    if (relayEvent == null)
                    {
                        continue;
                    }

                    await launcher.ProcessSimulatedGiftAsync(relayEvent);
                }
            }
            finally
            {
                // The flag is cleared even if processing throws. The count is refreshed only while
                // the label still exists.
                giftDeliveryBusy = false;
                if (!deliveryStatus.IsDisposed)
                {
                    deliveryStatus.Text = L.F("Pending messages: {0}", giftDelivery.Count);
                }
            }
        }
    }
}

/*
 * Lays out one preset rule card, chooses between a side-by-side and a stacked arrangement by card
 * width, and holds small helper objects for overlay edits, audio preview warnings, effect
 * matching, rule filtering and audio preview stopping. Saving runs through PresetSave and
 * ArtworkUpload: the edited document is copied, artwork drafts are uploaded and their URLs written
 * into presets, and an overlay snapshot is added and validated. The result is then saved to the
 * cloud when the account has a cloud mapping, and written locally and to the runtime map path.
 * After that the editor's state is updated, drafts are cleared and the game is told to reload its
 * mapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

#nullable disable

namespace BelbeFen;

public partial class LauncherForm : System.Windows.Forms.Form
{
	private sealed partial class PresetRuleCard
	{
		/// <summary>
		/// Places every zone of the card from fixed pixel sizes. Columns run order (x=10), trigger
		/// (x=64), arrow (x=290) and effect (x=326), with the action column pinned to the right
		/// edge unless the card is stacked.
		/// </summary>
		internal void LayoutCard()
		{
			int margin = 10;
			int gap = 8;
			int orderWidth = 46;
			int arrowWidth = 28;
			int actionWidth = 180;
			int triggerWidth = 218;
			int orderLeft = margin;
			int triggerLeft = orderLeft + orderWidth + gap;
			int arrowLeft = triggerLeft + triggerWidth + gap;
			int effectLeft = arrowLeft + arrowWidth + gap;
			// The threshold works out to 326 + 350 + 8 + 180 + 10 = 874, so any card narrower than
			// 874 px stacks, and side-by-side mode always leaves the effect zone at least 350 px
			// wide.
			bool stacked = card.Width < effectLeft + 350 + gap + actionWidth + margin;
			int actionLeft = card.Width - actionWidth - margin;
			// Stacked, the effect zone runs to the right margin, e.g. width 700 gives 700 - 10 -
			// 326 = 364. Otherwise it stops one gap before the action column, e.g. width 1000
			// gives 802 - 326 = 474.
			int effectWidth = (stacked ? (card.Width - margin) : (actionLeft - gap)) - effectLeft;
			int simulateWidth = BelbeFen.SetupTextLayout.Width(simulate.Text, simulate.Font, 68, 16);
			int repeatWidth = BelbeFen.SetupTextLayout.Width(simulateRepeatFrame.Text, simulateRepeatFrame.Font, 52, 24);
			BelbeFen.PresetActionLayout actionLayout = BelbeFen.PresetActionLayout.Calculate(stacked, giftTrigger, simulateWidth, repeatWidth);
			// Stacked cards add the action row below the 196 px top row plus 10 px padding; the
			// row is 88 px when staging test content is hidden. Side-by-side cards grow only if
			// the action column plus 20 exceeds 196.
			int baseHeight = stacked ? (196 + (editor.launcher.ShowStagingTestContent ? actionLayout.Height : 88) + 10) : System.Math.Max(196, actionLayout.Height + 20);
			int audioLeft = triggerLeft;
			int audioWidth = card.Width - audioLeft - margin;
			// The extra 142 px covers the 132 px audio zone placed at y = baseHeight plus a 10 px
			// bottom gap.
			card.Height = baseHeight + (soundExpanded ? 142 : 0);
			audioZone.Visible = soundExpanded;
			orderZone.SetBounds(orderLeft, 10, orderWidth, 176);
			moveUp.Location = new System.Drawing.Point((orderWidth - moveUp.Width) / 2, 8);
			moveDown.Location = new System.Drawing.Point((orderWidth - moveDown.Width) / 2, orderZone.Height - moveDown.Height - 8);
			orderNumber.Location = new System.Drawing.Point((orderZone.Width - orderNumber.Width) / 2, (orderZone.Height - orderNumber.Height) / 2);
			triggerZone.SetBounds(triggerLeft, 10, triggerWidth, 176);
			triggerText.Size = new System.Drawing.Size(System.Math.Max(104, triggerZone.Width - 108), 50);
			triggerMeta.Size = new System.Drawing.Size(System.Math.Max(104, triggerZone.Width - 108), 22);
			triggerChange.Size = new System.Drawing.Size(System.Math.Min(138, System.Math.Max(104, triggerZone.Width - 100)), 32);
			arrow.SetBounds(arrowLeft, 10, arrowWidth, 176);
			effectZone.SetBounds(effectLeft, 10, effectWidth, 176);
			// The artwork slot is laid out for a GIF only when the GIF control exists, is not
			// disposed and has an image loaded.
			BelbeFen.PresetEffectLayout.Layout layout = BelbeFen.PresetEffectLayout.Calculate(effectWidth, effectGif != null && !effectGif.IsDisposed && effectGif.Image != null);
			effectBadge.Bounds = layout.Artwork;
			if (effectGif != null)
			{
				effectGif.Bounds = effectBadge.Bounds;
			}
			// The badge still receives bounds so the GIF can copy them, but the badge itself is
			// kept hidden here.
			effectBadge.Visible = false;
			effectName.Bounds = layout.Name;
			// Quantity width is half the name width clamped to 104..148, e.g. a 260 px name gives
			// 130 and a 400 px name gives 148.
			int quantityWidth = System.Math.Min(148, System.Math.Max(104, layout.Name.Width / 2));
			// Falls back from the rule's own quantity to the capability default, then to 1.
			int quantity = rule.EffectQuantity ?? (quantityCapability?.Default ?? 1);
			quantityButton.Text = BelbeFen.QuantityButtonText.Format(quantityEditable, quantity, quantityInvalid, quantityButton.Font, quantityWidth);
			int quantityHeight = BelbeFen.QuantityButtonText.Height(quantityButton.Text, quantityButton.Font, quantityWidth);
			// Right-aligned with the name area and bottom-aligned at y = 52, so taller wrapped
			// text grows upward.
			quantityButton.SetBounds(layout.Name.Right - quantityWidth, 52 - quantityHeight, quantityWidth, quantityHeight);
			// The name shrinks to leave room for the quantity button plus an 8 px gap, never below
			// 40 px.
			effectName.Width = System.Math.Max(40, layout.Name.Width - quantityWidth - 8);
			effectDescription.Bounds = layout.Description;
			artworkButton.Bounds = layout.ImageButton;
			effectEditText.Visible = hasEffect;
			effectChange.Bounds = layout.ChangeButton;
			effectEditText.Bounds = layout.LabelButton;
			effectClear.Location = new System.Drawing.Point(effectZone.Width - 40, 12);
			audioZone.SetBounds(audioLeft, baseHeight, audioWidth, 132);
			audioTitle.Size = new System.Drawing.Size(audioZone.Width - 24, 20);
			audioStatus.Size = new System.Drawing.Size(System.Math.Max(92, audioZone.Width - 96), 22);
			audioClear.Location = new System.Drawing.Point(audioZone.Width - 40, 12);
			audioFolder.Location = new System.Drawing.Point(audioZone.Width - 72, 12);
			int audioInner = System.Math.Max(160, audioZone.Width - 24);
			int playWidth = 34;
			int volumeTextWidth = 44;
			// The sound selector takes the inner width minus 50, clamped to 124..156, and the play
			// button and volume slider follow it left to right.
			int selectWidth = System.Math.Min(156, System.Math.Max(124, audioInner - 50));
			int playLeft = 12 + selectWidth + 8;
			int volumeLeft = playLeft + playWidth + 8;
			int volumeWidth = System.Math.Max(96, audioZone.Width - volumeLeft - 12);
			int volumeTextLeft = System.Math.Max(12, audioZone.Width - volumeTextWidth - 12);
			audioSelect.Size = new System.Drawing.Size(selectWidth, 24);
			audioPlay.SetBounds(playLeft, 76, playWidth, 24);
			audioVolume.SetBounds(volumeLeft, 73, volumeWidth, 26);
			audioVolumeText.SetBounds(volumeTextLeft, 52, volumeTextWidth, 20);
			// Narrow audio zones move the volume slider and its label down to a second row at
			// y≈103 instead of sharing the selector's row.
			if (audioZone.Width < 400)
			{
				audioVolume.SetBounds(12, 103, System.Math.Max(80, audioZone.Width - volumeTextWidth - 30), 26);
				audioVolumeText.SetBounds(volumeTextLeft, 105, volumeTextWidth, 20);
			}
			// Stacked, the action zone sits below the top row at y = 196 and spans from the
			// trigger column to the right margin; otherwise it is the 180 px right column.
			actionZone.SetBounds(stacked ? triggerLeft : actionLeft, stacked ? 196 : 10, stacked ? (card.Width - triggerLeft - margin) : actionWidth, actionLayout.Height);
			soundToggle.Bounds = actionLayout.Sound;
			comboIndicator.Bounds = actionLayout.Combo;
			simulate.Bounds = actionLayout.Simulate;
			simulateRepeatFrame.Bounds = actionLayout.Repeat;
			delete.Bounds = actionLayout.Delete;
			simulate.Visible = editor.launcher.ShowStagingTestContent;
			simulateRepeatFrame.Visible = editor.launcher.ShowStagingTestContent && giftTrigger;
			comboIndicator.Visible = editor.launcher.ShowStagingTestContent && giftTrigger;
			audioPlay.Visible = editor.launcher.ShowStagingTestContent && hasAudio;
			// Without staging test content, the calculated action layout is overridden and only
			// the sound and delete buttons are shown, vertically centred. Their combined block is
			// 80 px: 36 + 12 gap + 32.
			if (!editor.launcher.ShowStagingTestContent)
			{
				actionZone.Height = (stacked ? 88 : effectZone.Height);
				int buttonTop = System.Math.Max(4, (actionZone.Height - 80) / 2);
				soundToggle.SetBounds(4, buttonTop, actionZone.Width - 8, 36);
				delete.SetBounds(4, buttonTop + 48, actionZone.Width - 8, 32);
			}
			// Repaints each zone so drawing based on the new sizes is refreshed.
			orderZone.Invalidate();
			triggerZone.Invalidate();
			arrow.Invalidate();
			effectZone.Invalidate();
			audioZone.Invalidate();
		}

		/// <summary>
		/// Reruns the full card layout on each layout pass it receives.
		/// </summary>
		internal void OnCardLayout(object sender, System.Windows.Forms.LayoutEventArgs e)
		{
			LayoutCard();
		}

		/// <summary>
		/// Disposed cards are skipped; otherwise PerformLayout raises a layout pass, which reaches
		/// LayoutCard wherever OnCardLayout handles the card's Layout event.
		/// </summary>
		internal void RequestLayout(object sender, System.EventArgs e)
		{
			if (!card.IsDisposed)
			{
				card.PerformLayout();
			}
		}
	}

	private sealed class OverlayEditTarget
	{
		public BelbeFen.LauncherForm.GiftPresetRule target;

		public BelbeFen.LauncherForm.PresetRuleCard cardView;

		/// <summary>
		/// Copies the edited overlay settings onto the rule, then reconfigures the overlay service
		/// with options rebuilt from the editor so the change takes effect.
		/// </summary>
		internal void ApplyOverlayValue(BelbeFen.OverlayEditorValue value)
		{
			target.OverlayLayout = value.Layout;
			target.OverlayVisible = value.Visible;
			target.OverlayLabel = value.Label;
			target.OverlayGroup = value.Group;
			cardView.editor.ConfigureOverlayService(cardView.editor.GetOverlayOptions());
		}
	}

	private sealed class AudioPreviewWarning
	{
		public string warning;

		internal void SetWarning(string message)
		{
			warning = message;
		}

		/// <summary>
		/// Stores the message like SetWarning and also logs it with the diagnostics object under
		/// the key "preset_preview".
		/// </summary>
		internal void SetWarningWithDiagnostics(string message, object diagnostics)
		{
			warning = message;
			Logger.Warn("[PresetAudio] " + message, new KeyValuePair<string, object>("preset_preview", diagnostics));
		}
	}

	private sealed class EffectIdMatch
	{
		public BelbeFen.LauncherForm.GiftEffectDef e;

		/// <summary>
		/// Predicate that matches effect definitions by Id alone.
		/// </summary>
		internal bool Matches(BelbeFen.LauncherForm.GiftEffectDef x)
		{
			return x.Id == e.Id;
		}
	}

	private sealed class PresetActionFilter
	{
		/// <summary>
		/// Rules whose EventKey is blank fail both predicates, so such a rule counts as neither
		/// lacking nor having an action.
		/// </summary>
		public HashSet<string> validEffectIds;

		internal bool LacksAction(BelbeFen.LauncherForm.GiftPresetRule r)
		{
			return !string.IsNullOrWhiteSpace(r.EventKey) && !BelbeFen.LauncherForm.PresetRuleHasAction(r, validEffectIds);
		}

		internal bool HasAction(BelbeFen.LauncherForm.GiftPresetRule r)
		{
			return !string.IsNullOrWhiteSpace(r.EventKey) && BelbeFen.LauncherForm.PresetRuleHasAction(r, validEffectIds);
		}
	}

	private sealed class PresetSave
	{
		public BelbeFen.LauncherForm.GiftMappingFile saveDoc;

		public BelbeFen.LauncherForm.GiftMappingFile runtimeDoc;

		public string reason;

		public BelbeFen.LauncherForm.GiftToolsDialogState editor;

		/// <summary>
		/// Returns false when the dialog is already disposed or when an exception reaches the catch
		/// block, which shows the error message; otherwise returns true.
		/// </summary>
		internal async Task<bool> SaveWithProgressAsync()
		{
			if (editor.dlg.IsDisposed)
			{
				return false;
			}
			try
			{
				// A progress dialog is used when launching after setup or when artwork drafts must
				// be uploaded; a plain save passes a reporter that ignores messages.
				if (editor.launchAfterSetup || 0 < editor.artworkDrafts.Count)
				{
					EffectArtworkProgressDialog.Run(editor.launcher, L.T("Saving..."), SaveAsync);
				}
				else
				{
					await SaveAsync(delegate
					{
					});
				}
				return true;
			}
			catch (Exception exception)
			{
				LauncherDialog.Show(editor.launcher, L.F("Save failed: {0}", exception.Message), L.T("Error"));
				return false;
			}
		}

		internal async Task<string> SaveAsync(Action<string> report)
		{
			BelbeFen.LauncherForm.ArtworkUpload upload = new BelbeFen.LauncherForm.ArtworkUpload();
			upload.save = this;
			upload.report = report;
			// A JSON round-trip gives a separate copy, so the URL and snapshot changes below do
			// not alter saveDoc.
			BelbeFen.LauncherForm.GiftMappingFile doc = JsonSerializer.Deserialize<BelbeFen.LauncherForm.GiftMappingFile>(JsonSerializer.Serialize(saveDoc, BelbeFen.LauncherForm._giftJsonWrite), BelbeFen.LauncherForm._giftJson);
			upload.report(L.T((0 < editor.artworkDrafts.Count) ? "Uploading…" : "Saving..."));
			upload.uploadedCount = 0;
			// Uploads drafts for the given preset ids and returns a map from preset id to uploaded
			// URL; presets without an entry keep their current image URL.
			Dictionary<string, string> uploadedUrls = await editor.artworkDrafts.UploadAsync(doc.Presets.Select((BelbeFen.LauncherForm.GiftPresetRule r) => r.Id), upload.UploadAsync);
			foreach (BelbeFen.LauncherForm.GiftPresetRule preset in doc.Presets)
			{
				if (uploadedUrls.TryGetValue(preset.Id, out var url))
				{
					preset.EffectImageUrl = url;
				}
			}
			doc.OverlaySnapshot = editor.launcher.BuildGiftOverlaySnapshot(editor.effs, doc, editor.giftCatalog, BelbeFen.LauncherForm.FromGiftMappingOverlay(doc.Overlay));
			string json = JsonSerializer.Serialize(doc, BelbeFen.LauncherForm._giftJsonWrite);
			// A null result means the mapping passed the overlay group limits; any message aborts
			// the save before anything is written.
			string validationError = OverlayGroupLimits.ValidateMapping(json);
			if (validationError != null)
			{
				throw new InvalidOperationException(L.T(validationError));
			}
			upload.report(L.T("Saving..."));
			// The cloud save happens before any local write, so a refused cloud save leaves local
			// files and editor state untouched.
			if (editor.launcher.AccountHasCloudGiftMapping() && !await editor.launcher.SaveCloudGiftMappingIfAllowedAsync(json, true))
			{
				throw new InvalidOperationException(L.T("Could not save settings. Your edits are kept. Please try Next again."));
			}
			// The runtime copy can differ from the saved document; without one, the saved document
			// is used for both.
			BelbeFen.LauncherForm.GiftMappingFile runtime = runtimeDoc ?? doc;
			upload.runtimeJson = JsonSerializer.Serialize(runtime, BelbeFen.LauncherForm._giftJsonWrite);
			editor.launcher.SavePersistedGiftMapping(json);
			editor.launcher.TryWriteGameTextFile("gift_effect_mapping.json", upload.runtimeJson);
			string directory = Path.GetDirectoryName(editor.mapPath);
			if (!string.IsNullOrWhiteSpace(directory))
			{
				Directory.CreateDirectory(directory);
			}
			// The runtime mapping is written to the map path on a thread-pool thread after its
			// directory exists.
			await Task.Run(upload.WriteRuntimeMapping);
			editor.ApplySavedDocument(runtime);
			// Uploaded URLs are applied to the editor's rules as well, since a separate runtimeDoc
			// never received them.
			foreach (BelbeFen.LauncherForm.GiftPresetRule preset in editor.presetRules)
			{
				if (uploadedUrls.TryGetValue(preset.Id, out var url))
				{
					preset.EffectImageUrl = url;
				}
			}
			// Drafts and the dirty flag are cleared only after all writes succeed, so a failure
			// leaves them for the next attempt.
			editor.artworkDrafts.Clear();
			editor.draftDirty = false;
			await editor.launcher.SendGameCommand("reload_gift_mapping");
			editor.launcher.LogMessage("[Presets] Presets " + reason + " saved and reloaded.", BelbeFen.LauncherForm.ColorGift, true);
			return "saved";
		}
	}

	private sealed class ArtworkUpload
	{
		public Action<string> report;

		public int uploadedCount;

		public string runtimeJson;

		public BelbeFen.LauncherForm.PresetSave save;

		/// <summary>
		/// Counts the upload before starting it, e.g. the first of three drafts reports "Uploading…
		/// 1/3". A null URL in the result throws, using the returned message or a default one,
		/// which aborts the whole save.
		/// </summary>
		internal async Task<string> UploadAsync(byte[] bytes)
		{
			Action<string> action = report;
			string text = L.T("Uploading…");
			action(text + $" {++uploadedCount}/{save.editor.artworkDrafts.Count}");
			(string, string) result = await save.editor.launcher._accountService.UploadEffectArtworkAsync(save.editor.launcher._runtimeService.GetHwid(), bytes);
			if (result.Item1 == null)
			{
				throw new InvalidOperationException(result.Item2 ?? "Image upload failed");
			}
			return result.Item1;
		}

		/// <summary>
		/// Runs through Task.Run in SaveAsync using the JSON prepared there, so runtimeJson must be
		/// set first.
		/// </summary>
		internal void WriteRuntimeMapping()
		{
			GiftMappingStorage.Save(save.editor.mapPath, runtimeJson);
		}
	}

	private sealed class MappingFileSave
	{
		public string defaultMapPath;

		public string json;

		public BelbeFen.LauncherForm.GiftToolsDialogState editor;

		/// <summary>
		/// Both methods write the same JSON, one to the editor's map path and one to the default
		/// path.
		/// </summary>
		internal void SaveToMapPath()
		{
			GiftMappingStorage.Save(editor.mapPath, json);
		}

		internal void SaveToDefaultPath()
		{
			GiftMappingStorage.Save(defaultMapPath, json);
		}
	}

	private sealed partial class GameAudioPreview
	{
		/// <summary>
		/// Alias of the sound currently playing as a preview; null when none is active.
		/// </summary>
		public string activeGameAudioPreviewAlias;

		public string activeGameAudioPreviewSlotId;

		/// <summary>
		/// Callback that resets the UI of the slot that started the preview; it runs at most once
		/// per preview.
		/// </summary>
		public Action resetActiveGameAudioPreviewUi;

		public IReadOnlyList<BelbeFen.LauncherForm.GameAudioSlotDefinition> slots;

		public Panel panel;

		public BelbeFen.LauncherForm.GiftToolsDialogState editor;

		/// <summary>
		/// Stops and untracks the active alias if there is one, then always clears the preview
		/// state. The reset callback is dropped after it runs, so a repeated stop does nothing
		/// further to the UI.
		/// </summary>
		internal void StopActivePreview()
		{
			if (!string.IsNullOrWhiteSpace(activeGameAudioPreviewAlias))
			{
				editor.launcher._localTriggerAudioService.Stop(activeGameAudioPreviewAlias);
				editor.UntrackPreviewAudioAlias(activeGameAudioPreviewAlias);
			}
			activeGameAudioPreviewAlias = null;
			activeGameAudioPreviewSlotId = null;
			resetActiveGameAudioPreviewUi?.Invoke();
			resetActiveGameAudioPreviewUi = null;
		}
	}
}

/*
 * Opens a non-modal Gift Simulator window that fires test gift effects into the running game, and
 * provides helpers that center and show detached tool windows. ShowGiftSimulatorDialog checks that
 * a game is connected. It then reads gift_effects.json and gift_effect_mapping.json from the game
 * folder, sorts the mapped gifts into positive and negative groups, and builds one button per
 * gift. A click sends that gift's effect in one of two ways: to the Roblox session as a string
 * dictionary, or to the game launcher as a "giftPreset" JSON message. The coin value comes from
 * the gift catalog. The open dialog is kept in _simDlg, so a second call brings it to front
 * instead of building another.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using FenneRen.Middleware;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    // ── Gift Simulator ───────────────────────────────────────────────
    private void ShowGiftSimulatorDialog()
    {
        // Only one simulator exists at a time, so an existing window that is still undisposed is
        // activated and reused.
        if (_simDlg != null && !_simDlg.IsDisposed)
        {
            _simDlg.Activate(); return;
        }

        bool hasSdk = _gameLauncher != null;
        bool hasRoblox = _activeGameIsRoblox && _activeRobloxSession != null;
        // The dialog needs either a launcher or an active Roblox session, and a launch config in
        // both cases. So when the game is not Roblox, _gameLauncher was non-null at the time the
        // dialog opened.
        if ((!hasSdk && !hasRoblox) || _activeLaunchCfg == null)
        {
            LauncherDialog.Show(this, L.T("Start or connect a game before opening Gift Simulator."), L.T("Sim")); return;
        }

        string? gameFolder = GetGameFolder();
        if (gameFolder == null)
        {
            LauncherDialog.Show(this, L.T("No game folder configured."), L.T("Sim")); return;
        }

        string effectsPath = Path.Combine(gameFolder, "gift_effects.json");
        string mappingPath = Path.Combine(gameFolder, "gift_effect_mapping.json");

        // Both files must exist, and a missing one stops the method before any parsing.
        if (!File.Exists(effectsPath) || !File.Exists(mappingPath))
        {
            LauncherDialog.Show(this, L.T("gift_effects.json or gift_effect_mapping.json not found."), L.T("Sim")); return;
        }

        GiftEffectsFile? effects;
        GiftMappingFile? mapping;
        try
        {
            // The effects text passes through LocalizeActiveGiftEffects before it is deserialized.
            // OverlayGroups defaults to an empty list, so later code does not meet a null list.
            effects = JsonSerializer.Deserialize<GiftEffectsFile>(LocalizeActiveGiftEffects(File.ReadAllText(effectsPath)), _giftJson);
            if (effects != null)
                effects.OverlayGroups ??= new List<GiftOverlayGroup>();
            // Any exception from reading, localizing or deserializing either file is shown as a
            // parse error, and the dialog is not built.
            mapping = NormalizeGiftMappingDocument(JsonSerializer.Deserialize<GiftMappingFile>(File.ReadAllText(mappingPath), _giftJson));
        }
        catch (Exception ex)
        {
            LauncherDialog.Show(this, L.F("Parse error: {0}", ex.Message), L.T("Sim")); return;
        }
        if (effects == null || mapping == null)
        {
            LauncherDialog.Show(this, L.T("Invalid JSON."), L.T("Sim")); return;
        }

        // Effect ids must be unique, because ToDictionary throws on a repeated key.
        var effectsById = effects.Effects.ToDictionary(e => e.Id);
        var posGifts = new List<(string Name, GiftEffectDef Def)>();
        var negGifts = new List<(string Name, GiftEffectDef Def)>();
        // Each mapping entry links a gift name to an effect id, and entries whose id matches no
        // effect are skipped. Only the exact, case-sensitive string "positive" counts as positive.
        // Any other value, such as "Positive", "neutral" or null, goes to the negative group.
        foreach (var entry in mapping.Mappings)
        {
            if (!effectsById.TryGetValue(entry.Value, out var def)) continue;
            if (def.Polarity == "positive")
                posGifts.Add((entry.Key, def));
            else
                negGifts.Add((entry.Key, def));
        }

        // Builds a case-insensitive lookup from gift name to coins and drops catalog entries with
        // zero or fewer coins. When a name repeats, the smallest value wins. For example, "Rose"
        // at 5 and "rose" at 1 give Rose → 1.
        var simCoinsByName = TryLoadGiftCatalogForPresetOrdering()
            .Where(g => g.Coins > 0)
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Min(x => x.Coins), StringComparer.OrdinalIgnoreCase);
        var dlg = new Form
        {
            Text = L.T("Gift Simulator"),
            Size = new Size(520, 360),
            MinimumSize = new Size(460, 300),
            FormBorderStyle = FormBorderStyle.SizableToolWindow,
            SizeGripStyle = SizeGripStyle.Show,
            BackColor = Theme.CardBack,
            StartPosition = FormStartPosition.CenterParent
        };
        // The reference is stored before the window is shown so the reuse check above can see it,
        // and FormClosed clears it again.
        _simDlg = dlg;

        // Clean up reference on close.
        dlg.FormClosed += (_, _) => _simDlg = null;

        Theme.EnableDoubleBuffer(dlg);
        dlg.Paint += (_, pe) =>
        {
            var g = pe.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Paints a vertical gradient in 4-pixel bands, where t runs from 0 at the top to 1 at
            // the bottom. Green goes from 28 to 40 and blue from 26 to 34. For example, with a
            // height of 361, the band at y=180 has t=0.5 and color (14,34,30).
            for (int y = 0; y < dlg.Height; y += 4)
            {
                float t = dlg.Height > 1 ? (float)y / (dlg.Height - 1) : 0f;
                var c = Color.FromArgb(14, (int)(28 + t * 12), (int)(26 + t * 8));
                g.FillRectangle(new SolidBrush(c), 0, y, dlg.Width, 4);
            }
        };

        var posColor = Color.FromArgb(80, 200, 120);
        var negColor = Color.FromArgb(255, 100, 100);

        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Padding = new Padding(8)
        };

        // At the default window size, the 440-pixel header leaves no room for a button beside it,
        // so the positive buttons wrap onto the row below.
        panel.Controls.Add(new Label
        {
            Text = L.T("+ Positive Gifts"),
            ForeColor = posColor,
            Font = Theme.BodyFont,
            Size = new Size(440, 22),
            Margin = new Padding(2, 4, 2, 2)
        });

        foreach (var gift in posGifts)
        {
            var btn = new Button
            {
                Size = new Size(86, 52),
                Margin = new Padding(4),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(45, 45, 55),
                ForeColor = posColor,
                Font = new Font(UiTypography.FamilyName, 8f),
                Text = $"{gift.Name}\n{gift.Def.Label}",
                TextAlign = ContentAlignment.MiddleCenter
            };
            btn.FlatAppearance.BorderColor = posColor;
            btn.FlatAppearance.BorderSize = 1;
            // The button is disabled while its gift is sent, and finally re-enables it even when
            // the send fails. A gift with no catalog price is sent with 0 coins. The Roblox branch
            // passes every field as a string, formats coins with the invariant culture and creates
            // a fresh event id on each click. The other branch sends a JSON message with a
            // Unix-millisecond timestamp and then waits 400 ms, which keeps the button disabled
            // that much longer. Errors go to LogExceptionRecentOnly and are not shown to the user.
            btn.Click += async (_, _) =>
            {
                btn.Enabled = false;
                int coins = simCoinsByName.TryGetValue(gift.Name, out int c) ? c : 0;
                try
                {
                    if (_activeGameIsRoblox)
                        await SendRobloxPresetEffectIfActiveAsync(new Dictionary<string, string> { ["event_id"] = Guid.NewGuid().ToString("N"), ["effect_id"] = gift.Def.Id, ["effect_label"] = gift.Def.Label, ["polarity"] = gift.Def.Polarity, ["gift_name"] = gift.Name, ["diamond_count"] = coins.ToString(System.Globalization.CultureInfo.InvariantCulture), ["repeat_count"] = "1" });
                    else
                    {
                        var effectDataObj = ConvertEffectDefToObject(gift.Def);
                        var json = JsonSerializer.Serialize(new
                        {
                            type = "giftPreset",
                            giftName = gift.Name,
                            giftCoin = coins,
                            giftCount = 1,
                            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            effectData = effectDataObj
                        });
                        _gameLauncher!.SendGiftPresetEvent(json);
                        await Task.Delay(400);
                    }
                }
                catch (Exception ex)
                {
                    LogExceptionRecentOnly("SimGift", ex);
                }
                finally
                {
                    btn.Enabled = true;
                }
            };
            panel.Controls.Add(btn);
        }

        // The larger top margin here separates the negative group from the positive buttons above
        // it.
        panel.Controls.Add(new Label
        {
            Text = L.T("- Negative Gifts"),
            ForeColor = negColor,
            Font = Theme.BodyFont,
            Size = new Size(440, 22),
            Margin = new Padding(2, 10, 2, 2)
        });

        foreach (var gift in negGifts)
        {
            var btn = new Button
            {
                Size = new Size(86, 52),
                Margin = new Padding(4),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(45, 45, 55),
                ForeColor = negColor,
                Font = new Font(UiTypography.FamilyName, 8f),
                Text = $"{gift.Name}\n{gift.Def.Label}",
                TextAlign = ContentAlignment.MiddleCenter
            };
            btn.FlatAppearance.BorderColor = negColor;
            btn.FlatAppearance.BorderSize = 1;
            // Sends gifts the same way as the positive handler, using the negative-gift
            // definitions.
            btn.Click += async (_, _) =>
            {
                btn.Enabled = false;
                int coins = simCoinsByName.TryGetValue(gift.Name, out int c) ? c : 0;
                try
                {
                    if (_activeGameIsRoblox)
                        await SendRobloxPresetEffectIfActiveAsync(new Dictionary<string, string> { ["event_id"] = Guid.NewGuid().ToString("N"), ["effect_id"] = gift.Def.Id, ["effect_label"] = gift.Def.Label, ["polarity"] = gift.Def.Polarity, ["gift_name"] = gift.Name, ["diamond_count"] = coins.ToString(System.Globalization.CultureInfo.InvariantCulture), ["repeat_count"] = "1" });
                    else
                    {
                        var effectDataObj = ConvertEffectDefToObject(gift.Def);
                        var json = JsonSerializer.Serialize(new
                        {
                            type = "giftPreset",
                            giftName = gift.Name,
                            giftCoin = coins,
                            giftCount = 1,
                            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            effectData = effectDataObj
                        });
                        _gameLauncher!.SendGiftPresetEvent(json);
                        await Task.Delay(400);
                    }
                }
                catch (Exception ex)
                {
                    LogExceptionRecentOnly("SimGift", ex);
                }
                finally
                {
                    btn.Enabled = true;
                }
            };
            panel.Controls.Add(btn);
        }

        // Close button
        var closeBtn = new Button
        {
            Text = L.T("Close"),
            Dock = DockStyle.Bottom,
            Height = 40,
            BackColor = Color.FromArgb(40, 40, 50),
            ForeColor = Theme.Accent,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = Theme.SidebarFont
        };
        closeBtn.FlatAppearance.BorderSize = 0;
        // Disables the button and closes the dialog, and FormClosed then clears _simDlg. The 30 ms
        // wait that follows is awaited, and any exception it raises is logged rather than thrown.
        closeBtn.Click += async (_, _) =>
        {
            closeBtn.Enabled = false;
            dlg.Close();
            try
            {
                await Task.Delay(30, CancellationToken.None);
            }
            catch (Exception ex)
            {
                LogExceptionRecentOnly("SimCloseTimer", ex);
            }
        };

        var titleLabel = new Label
        {
            Text = L.T("Gift Simulator"),
            ForeColor = Theme.Accent,
            Font = Theme.SidebarFont,
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = ContentAlignment.MiddleCenter
        };

        // The order of adding matters for docking, because WinForms lays out docked controls
        // starting from the last one added. The title takes the top first, then the close button
        // takes the bottom, and the Fill panel gets the space left between them.
        dlg.Controls.Add(panel);
        dlg.Controls.Add(closeBtn);
        dlg.Controls.Add(titleLabel);
        // Shows the dialog owned by the launcher and not modal, so the main form stays usable
        // while the simulator is open.
        dlg.Show(this);
    }

    private void CenterDetachedToolWindow(Form child)
    {
        if (child == null || child.IsDisposed)
            return;

        // A maximized window uses the screen's working area as the parent rectangle; otherwise the
        // form's Bounds are used. The child is centered on that rectangle and then clamped to the
        // screen. For example, with a screen from 0 to 1920, a child 600 wide and a parent at Left
        // 1700 and Width 800, targetX = 1800 and maxX = 1320, so X becomes 1320.
        var screen = Screen.FromControl(this).WorkingArea;
        var parentBounds = WindowState == FormWindowState.Maximized ? screen : Bounds;
        int targetX = parentBounds.Left + ((parentBounds.Width - child.Width) / 2);
        int targetY = parentBounds.Top + ((parentBounds.Height - child.Height) / 2);
        // Math.Max keeps the upper limit at least at the screen edge, so a child larger than the
        // screen is pinned to the left or top edge.
        int maxX = Math.Max(screen.Left, screen.Right - child.Width);
        int maxY = Math.Max(screen.Top, screen.Bottom - child.Height);

        // StartPosition is set to Manual so the computed Location is kept when the form is shown.
        child.StartPosition = FormStartPosition.Manual;
        child.Location = new Point(
            Math.Max(screen.Left, Math.Min(targetX, maxX)),
            Math.Max(screen.Top, Math.Min(targetY, maxY)));
    }

    private void ShowDetachedGiftToolsWindow(Form child)
    {
        // The window is positioned before Show so it first appears in place, and Activate then
        // brings it to the front.
        CenterDetachedToolWindow(child);
        child.Show();
        child.Activate();
    }
}

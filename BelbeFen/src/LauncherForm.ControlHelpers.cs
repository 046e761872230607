/*
 * Builds and styles WinForms controls with fixed sizes, fonts and colors, paints small event icons
 * and button chrome with GDI+, and reads gift overlay settings from a string dictionary. The
 * overlay readers look up a filter-scoped key first. They fall back to the unscoped key only when
 * the filter is exactly "all", and otherwise return the caller's default. Each painting helper
 * creates and disposes its own brushes and pens, and leaves the SmoothingMode it set on the
 * caller's Graphics. The preset event choice button ties several helpers together: its Paint
 * handler reuses the accent and icon painters and asks a caller callback for the selected type on
 * every repaint.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace BelbeFen
{
    public partial class LauncherForm : Form
    {
        /// <summary>
        /// Puts the label at x 70 and the text box 24 pixels below it at the same x. A caller
        /// stepping y by a fixed amount therefore stacks label and input pairs in one column. The
        /// width defaults to 360.
        /// </summary>
        private static void SettingsFormRelayout(Label label, TextBox input, int y, int width = 360)
        {
            label.Location = new Point(70, y);
            input.Location = new Point(70, y + 24);
            input.Width = width;
        }

        /// <summary>
        /// Logs the time since the previous mark and the running total read from the run's
        /// stopwatch. Example: marks at 120 ms and then 450 ms log "+330ms total=450ms". Any
        /// negative gameCount, including the default -1, drops the games suffix.
        /// </summary>
        private static void LibraryPerfMark(string stage, [Optional, DefaultParameterValue(-1)] int gameCount, ref LibraryPerfRun perfRun)
        {
            var totalMs = perfRun.perf.ElapsedMilliseconds;
            var delta = totalMs - perfRun.lastMarkMs;
            var suffix = gameCount >= 0 ? $" games={gameCount}" : "";
            Logger.Info($"[LibraryPerf] {stage} +{delta}ms total={totalMs}ms{suffix}");
            // Advancing the mark after logging makes the next delta start from this stage; perfRun
            // is passed by ref so the caller sees the new value.
            perfRun.lastMarkMs = totalMs;
        }

        /// <summary>
        /// True only when this game's library id equals the current purchase id and Owned is
        /// nonzero. An owned game that is not the one being purchased returns false.
        /// </summary>
        private bool IsSelectedGameOwned(LauncherGameItem g)
            => _purchaseGameId == GetLibraryGameId(g) && g.Owned != 0;

        /// <summary>
        /// Shared TikTok-shaped user fields for launcher-local simulated events.
        /// </summary>
        private static void AppendSimulationUserData(
            Dictionary<string, string> data,
            ref SimulationUserDataContext context,
            ref SimulationUserIdentity identity)
        {
            // The simulation key is only ever added, never removed, so a reused dictionary keeps
            // an earlier "true".
            if (context.simulation)
            {
                data["simulation"] = "true";
            }

            // "user" is always written, replacing any existing value. The two id keys are written
            // only when non-blank, so blank ids leave earlier values in place.
            data["user"] = identity.user;
            if (!string.IsNullOrWhiteSpace(context.ev.UserId))
            {
                data["user_id"] = context.ev.UserId;
            }

            if (!string.IsNullOrWhiteSpace(context.ev.UniqueId))
            {
                data["unique_id"] = context.ev.UniqueId;
            }

            TikTokUserFields.AddAvatar(data, context.ev.AvatarUrl);
        }

        /// <summary>
        /// Sort key for preset rules: per-person likes first, then chat, then gift. Matching is
        /// case-insensitive through lowercasing. Every other type, and a null EventType (the ?.
        /// yields null, which falls to the discard), gets 3.
        /// </summary>
        private static int GetPresetEventOrder(GiftPresetRule rule) => rule.EventType?.ToLowerInvariant() switch
        {
            "likes_by_person" => 0,
            "chat" => 1,
            "gift" => 2,
            _ => 3
        };

        /// <summary>
        /// Fixed left edge 26 and width 548. Bold labels use 13pt bold and others 10pt regular,
        /// with a new Font created on each call.
        /// </summary>
        internal static Label MakeDialogLabel(string text, int top, int height, bool bold = false)
        {
            return new Label
            {
                Text = text,
                Location = new Point(26, top),
                Size = new Size(548, height),
                ForeColor = Color.FromArgb(200, 210, 245),
                Font = new Font(UiTypography.FamilyName, bold ? 13f : 10f, bold ? FontStyle.Bold : FontStyle.Regular)
            };
        }

        /// <summary>
        /// Only a scoped value that parses as an invariant-culture integer is used, clamped to
        /// [min, max]; an unparseable scoped value falls through to the next check rather than
        /// ending the lookup. Example: scoped "250" with min 0 and max 200 returns 200. Scoped
        /// "abc" with filter "top" returns fallback, which is returned as given and not clamped.
        /// </summary>
        private int ReadGiftOverlayInt(string key, int fallback, int min, int max, IReadOnlyDictionary<string, string> cfg, string filter)
        {
            if (cfg.TryGetValue(GiftOverlayScopedConfigKey(filter, key), out var raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return Math.Clamp(value, min, max);
            }

            // The unscoped key applies only to the "all" filter, and that comparison is ordinal
            // and case-sensitive.
            if (filter == "all"
                && cfg.TryGetValue(GiftOverlayConfigKey(key), out raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return Math.Clamp(value, min, max);
            }

            return fallback;
        }

        /// <summary>
        /// Unlike the int reader, a scoped key that exists decides the result even when its value
        /// is unrecognized, because ParseBoolSetting then returns fallback. The unscoped key is
        /// never consulted in that case.
        /// </summary>
        private bool ReadGiftOverlayBool(string key, bool fallback, IReadOnlyDictionary<string, string> cfg, string filter)
        {
            if (cfg.TryGetValue(GiftOverlayScopedConfigKey(filter, key), out var raw))
            {
                return ParseBoolSetting(raw, fallback);
            }

            if (filter == "all" && cfg.TryGetValue(GiftOverlayConfigKey(key), out raw))
            {
                return ParseBoolSetting(raw, fallback);
            }

            return fallback;
        }

        /// <summary>
        /// Trims first, so raw must not be null. It accepts 1/true/yes/on and 0/false/no/off in any
        /// letter case. Anything else, including an empty string, returns fallback.
        /// </summary>
        internal static bool ParseBoolSetting(string raw, bool fallback)
        {
            raw = raw.Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "no", StringComparison.OrdinalIgnoreCase)
                || string.Equals(raw, "off", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return fallback;
        }

        /// <summary>
        /// Reads only the scoped "presentation" key, with no unscoped fallback for "all". Malformed
        /// JSON returns null instead of throwing, and only JsonException is caught. A missing key
        /// also yields null, so callers must treat null as "use defaults".
        /// </summary>
        private GiftOverlayOptions? ReadGiftOverlayPresentation(IReadOnlyDictionary<string, string> cfg, string filter)
        {
            try
            {
                return cfg.TryGetValue(GiftOverlayScopedConfigKey(filter, "presentation"), out var json)
                    ? JsonSerializer.Deserialize<GiftOverlayOptions>(json, _giftJson)
                    : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Strips the prefix and then matches RawUserId case-insensitively. A blank id or no match
        /// falls back to the first profile. The result is null only when the list is empty.
        /// </summary>
        private static PresetSimulatorUserProfile? FindPresetSimulatorProfile(List<PresetSimulatorUserProfile> profiles, string rawUserId)
        {
            var selectedId = StripPresetSimulatorUserIdPrefix(rawUserId);
            if (!string.IsNullOrWhiteSpace(selectedId))
            {
                var match = profiles.FirstOrDefault(profile =>
                    string.Equals(profile.RawUserId, selectedId, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    return match;
                }
            }

            return profiles.FirstOrDefault();
        }

        /// <summary>
        /// Blends each channel linearly from grey-blue at t=0 to gold at t=1, with rounding.
        /// Example t=0.5: R=150+82*0.5=191, G=160+36*0.5=178, B=184-92*0.5=138. t must stay within
        /// [0,1]; otherwise channels leave 0..255 and Color.FromArgb throws.
        /// </summary>
        internal static Color BlendGoldAccent(double t)
        {
            var from = Color.FromArgb(150, 160, 184);
            var to = Color.FromArgb(232, 196, 92);
            return Color.FromArgb(Lerp(from.R, to.R), Lerp(from.G, to.G), Lerp(from.B, to.B));

            int Lerp(int start, int end) => (int)Math.Round(start + (end - start) * t);
        }

        /// <summary>
        /// Paints 18-pixel squares, choosing the shade from the parity of the cell indices. Indices
        /// come from absolute coordinates, so the pattern's phase follows the Graphics origin, not
        /// bounds.Left. Cells in the last row and column are full size and can spill past bounds
        /// unless the caller clips.
        /// </summary>
        internal static void DrawCheckerboard(Graphics graphics, Rectangle bounds)
        {
            const int cell = 18;
            graphics.SmoothingMode = SmoothingMode.None;
            using var light = new SolidBrush(Color.FromArgb(54, 58, 70));
            using var dark = new SolidBrush(Color.FromArgb(34, 38, 50));
            for (var y = bounds.Top; y < bounds.Bottom; y += cell)
            {
                for (var x = bounds.Left; x < bounds.Right; x += cell)
                {
                    var even = (x / cell + y / cell) % 2 == 0;
                    graphics.FillRectangle(even ? light : dark, x, y, cell, cell);
                }
            }
        }

        internal static int GetCompactColumnWidth() => 166;

        /// <summary>
        /// Label is 470 wide with no margin. A new default 8.7pt font is created when none is
        /// given.
        /// </summary>
        internal static Label MakeInfoRowLabel(string text, int height = 20, Font? font = null)
        {
            return new Label
            {
                Text = text,
                Width = 470,
                Height = height,
                ForeColor = Color.FromArgb(190, 198, 220),
                Font = font ?? new Font(UiTypography.FamilyName, 8.7f),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 0, 0)
            };
        }

        /// <summary>
        /// WorkspaceButtonStyle.Apply runs after the initializer, so anything it sets takes
        /// precedence over the values here.
        /// </summary>
        internal static Button MakeWorkspaceButton(string text, Color back, int width)
        {
            var button = new Button
            {
                Text = text,
                Size = new Size(width, 32),
                BackColor = back,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 10, 0)
            };
            WorkspaceButtonStyle.Apply(button);
            return button;
        }

        /// <summary>
        /// Only the exact play and stop glyphs get the 9pt symbol font; all other text uses 8.2pt
        /// bold. The default fore color matches the enabled color used by SetCompactButtonEnabled.
        /// </summary>
        internal static Button MakeCompactButton(string text, int width, int height, Color backColor, Color? foreColor = null)
        {
            var isSymbol = text == "▶" || text == "■";
            var button = new Button
            {
                Text = text,
                Size = new Size(width, height),
                BackColor = backColor
            };
            button.ForeColor = foreColor ?? Color.FromArgb(235, 242, 255);
            button.FlatStyle = FlatStyle.Flat;
            button.Font = isSymbol
                ? new Font("Segoe UI Symbol", 9f, FontStyle.Bold)
                : new Font(UiTypography.FamilyName, 8.2f, FontStyle.Bold);
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Cursor = Cursors.Hand;
            button.FlatAppearance.BorderColor = Color.FromArgb(90, 100, 130);
            button.FlatAppearance.BorderSize = 1;
            return button;
        }

        /// <summary>
        /// Re-enabling always sets the standard light color, so a custom foreColor given at
        /// creation is lost after a toggle.
        /// </summary>
        internal static void SetCompactButtonEnabled(Button button, bool enabled)
        {
            button.Enabled = enabled;
            button.ForeColor = enabled ? Color.FromArgb(235, 242, 255) : Color.FromArgb(126, 132, 150);
        }

        /// <summary>
        /// Minimum and Maximum must be set before Value, because TrackBar rejects values outside
        /// its current range and its default maximum is 10. Clamping the value keeps out-of-range
        /// input from throwing.
        /// </summary>
        internal static TrackBar MakeVolumeTrackBar(int value, Size size, Point location, Color backColor)
        {
            return new TrackBar
            {
                Minimum = 0,
                Maximum = 100,
                TickFrequency = 10,
                TickStyle = TickStyle.None,
                SmallChange = 5,
                LargeChange = 10,
                Value = Math.Clamp(value, 0, 100),
                Size = size,
                Location = location,
                BackColor = backColor
            };
        }

        /// <summary>
        /// The type is normalized first; any unrecognized result gets a neutral grey-blue.
        /// </summary>
        internal static Color GetPresetEventAccent(string type) => NormalizePresetEventType(type) switch
        {
            "gift" => Color.FromArgb(255, 70, 70),
            "likes_by_person" => Color.FromArgb(214, 24, 24),
            "all_likes" => Color.FromArgb(60, 178, 224),
            "follow" => Color.FromArgb(192, 196, 204),
            "min_max_coins" => Color.FromArgb(214, 184, 20),
            "viewer_join" => Color.FromArgb(122, 92, 220),
            "chat" => Color.FromArgb(190, 194, 198),
            "share" => Color.FromArgb(224, 154, 20),
            "super_fan" => Color.FromArgb(230, 72, 24),
            "custom" => Color.FromArgb(70, 150, 190),
            _ => Color.FromArgb(170, 180, 205)
        };

        /// <summary>
        /// Each shape is placed by fractions of the bounds using integer division. Pen widths scale
        /// with width, with a minimum of 2. Any type without its own branch gets a small centered
        /// dot.
        /// </summary>
        internal static void DrawPresetEventIcon(Graphics graphics, Rectangle bounds, string type, Color accent)
        {
            type = NormalizePresetEventType(type);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(accent);
            using var softFill = new SolidBrush(Color.FromArgb(180, accent));
            using var outline = new Pen(accent, Math.Max(2f, bounds.Width / 16f));
            using var highlight = new Pen(Color.FromArgb(235, 245, 255), Math.Max(2f, bounds.Width / 18f));

            var x = bounds.Left;
            var y = bounds.Top;
            var w = bounds.Width;
            var h = bounds.Height;

            if (type == "gift")
            {
                // Example for a 34x34 box at the origin: the gift body is at (6, 11) with size
                // 20x17. White ribbons cross it, and two outlined loops above form the bow.
                var box = new Rectangle(x + w / 5, y + h / 3, w * 3 / 5, h / 2);
                graphics.FillRectangle(fill, box);
                graphics.FillRectangle(Brushes.White, x + w / 2 - 2, box.Top, 4, box.Height);
                graphics.FillRectangle(Brushes.White, box.Left, box.Top + box.Height / 3, box.Width, 4);
                graphics.DrawEllipse(outline, x + w / 5, y + h / 9, w / 3, h / 4);
                graphics.DrawEllipse(outline, x + w / 2, y + h / 9, w / 3, h / 4);
                return;
            }

            if (type == "likes_by_person" || type == "all_likes" || type == "super_fan")
            {
                using var heart = new GraphicsPath();
                // Two Bezier halves meet at the top notch and bottom tip. Their control points lie
                // outside the bounds, so the lobes can reach slightly past the rectangle.
                heart.AddBezier(x + w / 2, y + h * 4 / 5, x - w / 8, y + h / 3, x + w / 5, y - h / 12, x + w / 2, y + h / 4);
                heart.AddBezier(x + w / 2, y + h / 4, x + w * 4 / 5, y - h / 12, x + w + w / 8, y + h / 3, x + w / 2, y + h * 4 / 5);
                // super_fan uses the 180-alpha fill plus an outline, so it looks different from
                // the two solid like hearts.
                graphics.FillPath(type == "super_fan" ? softFill : fill, heart);
                if (type == "super_fan")
                {
                    graphics.DrawPath(outline, heart);
                }
                return;
            }

            if (type == "follow")
            {
                graphics.FillEllipse(fill, x + w / 3, y + h / 8, w / 3, h / 3);
                // The pie from 180° sweeping 180° is the upper half of the ellipse, drawn as
                // shoulders under the head.
                graphics.FillPie(fill, x + w / 5, y + h / 2, w * 3 / 5, h / 2, 180, 180);
                // These two highlight lines form a plus sign at the lower right of the figure.
                graphics.DrawLine(highlight, x + w * 3 / 4, y + h * 3 / 5, x + w * 3 / 4, y + h * 7 / 8);
                graphics.DrawLine(highlight, x + w * 5 / 8, y + h * 3 / 4, x + w * 7 / 8, y + h * 3 / 4);
                return;
            }

            if (type == "viewer_join")
            {
                // Draws an outlined wide ellipse with a filled center, an eye shape.
                graphics.DrawEllipse(outline, x + w / 8, y + h / 4, w * 3 / 4, h / 2);
                graphics.FillEllipse(fill, x + w * 3 / 8, y + h * 3 / 8, w / 4, h / 4);
                return;
            }

            if (type == "chat")
            {
                // Draws an elliptical bubble plus a triangular tail pointing down-left from its
                // lower edge.
                var bubble = new Rectangle(x + w / 8, y + h / 5, w * 3 / 4, h / 2);
                graphics.FillEllipse(fill, bubble);
                var tail = new[]
                {
                    new Point(x + w / 3, y + h * 2 / 3),
                    new Point(x + w / 4, y + h * 5 / 6),
                    new Point(x + w / 2, y + h * 2 / 3)
                };
                graphics.FillPolygon(fill, tail);
                return;
            }

            if (type == "share")
            {
                DrawShareIcon(graphics, bounds, accent);
                return;
            }

            graphics.FillEllipse(fill, x + w / 3, y + h / 3, w / 3, h / 3);
        }

        /// <summary>
        /// Three dots at least 7 pixels wide, one on the left and two on the right, joined by
        /// lines. The dots are filled after the lines so they cover the line ends.
        /// </summary>
        internal static void DrawShareIcon(Graphics graphics, Rectangle bounds, Color accent)
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var dot = Math.Max(7, bounds.Width / 5);
            var origin = new Point(bounds.Left + bounds.Width / 4, bounds.Top + bounds.Height * 3 / 5);
            var upper = new Point(bounds.Left + bounds.Width * 3 / 4, bounds.Top + bounds.Height / 4);
            var lower = new Point(bounds.Left + bounds.Width * 3 / 4, bounds.Top + bounds.Height * 4 / 5);
            using var pen = new Pen(Color.FromArgb(230, accent), Math.Max(2f, bounds.Width / 13f));
            using var brush = new SolidBrush(accent);
            graphics.DrawLine(pen, origin, upper);
            graphics.DrawLine(pen, origin, lower);
            graphics.FillEllipse(brush, origin.X - dot / 2, origin.Y - dot / 2, dot, dot);
            graphics.FillEllipse(brush, upper.X - dot / 2, upper.Y - dot / 2, dot, dot);
            graphics.FillEllipse(brush, lower.X - dot / 2, lower.Y - dot / 2, dot, dot);
        }

        /// <summary>
        /// A null effect returns a prompt. Otherwise only the polarity placeholder varies, and the
        /// counts stay fixed in the text.
        /// </summary>
        private static string DescribePresetEffect(GiftEffectDef? effect, GiftPresetRule? rule = null)
        {
            if (effect == null)
            {
                return L.T("Choose a game effect");
            }

            var polarity = EffectivePresetEffectPolarity(rule, effect);
            return L.F("Repetition: 1    Commands: 1    Interval: 100    Polarity: {0}", L.T(polarity));
        }

        /// <summary>
        /// The Tag records which gift this box is waiting for. A cached image is shown at once.
        /// After the await, the loaded image is applied only if the box still exists and its Tag
        /// still names this gift, so a slower load does not replace a gift selected since.
        /// </summary>
        private static async void ShowGiftPreview(PictureBox preview, GiftCatalogItem? gift)
        {
            preview.Image = null;
            preview.BackColor = Color.FromArgb(38, 40, 52);
            if (gift == null)
            {
                return;
            }

            var expectedName = gift.Name;
            preview.Tag = expectedName;
            if (GiftCatalogComboBox.TryGetCachedGiftImage(gift, out var cached))
            {
                preview.Image = cached;
                return;
            }

            var image = await GiftCatalogComboBox.LoadGiftImageAsync(gift);
            if (!preview.IsDisposed && string.Equals(preview.Tag as string, expectedName, StringComparison.OrdinalIgnoreCase))
            {
                preview.Image = image;
            }
        }

        /// <summary>
        /// The button text stays empty because the icon and label are painted in the Paint handler.
        /// Tag carries the choice type.
        /// </summary>
        private static Button MakePresetEventChoiceButton(PresetEventChoice choice, Func<string> selectedType, Action<PresetEventChoice> onSelect)
        {
            var button = new Button
            {
                Text = "",
                Size = new Size(122, 76),
                BackColor = Color.FromArgb(38, 40, 44),
                ForeColor = Color.FromArgb(208, 212, 218),
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTypography.FamilyName, 8.4f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 0, 8, 8),
                Tag = choice.Type
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(48, 52, 60);

            // Measures the tallest wrapped label across all allowed choices, so every choice
            // button gets the same height. Example: a 30-pixel label gives max(76, 48+30+8) = 86.
            var labelHeight = AllowedPresetEventChoices.Max(item =>
                TextRenderer.MeasureText(
                    item.Label,
                    button.Font,
                    new Size(button.Width - 8, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height);
            button.Height = Math.Max(76, 48 + labelHeight + 8);
            button.AccessibleName = choice.Label;

            button.Click += (_, _) => onSelect(choice);
            // The selection is re-read from selectedType on each repaint. Callers must invalidate
            // the buttons after onSelect changes the selection for the highlight to move.
            button.Paint += (_, e) =>
            {
                var selected = string.Equals(selectedType(), choice.Type, StringComparison.OrdinalIgnoreCase);
                button.BackColor = selected ? Color.FromArgb(18, 48, 78) : Color.FromArgb(38, 40, 44);
                button.FlatAppearance.BorderColor = selected ? Color.FromArgb(66, 103, 132) : Color.FromArgb(48, 52, 60);
                // A 34-pixel icon is centered horizontally 10 pixels from the top, and the label
                // area begins at 48, below it.
                DrawPresetEventIcon(e.Graphics, new Rectangle((button.Width - 34) / 2, 10, 34, 34), choice.Type, GetPresetEventAccent(choice.Type));
                TextRenderer.DrawText(
                    e.Graphics,
                    choice.Label,
                    button.Font,
                    new Rectangle(4, 48, button.Width - 8, button.Height - 56),
                    selected ? Color.White : Color.FromArgb(218, 224, 232),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter
                        | (L.RightToLeft ? TextFormatFlags.RightToLeft : TextFormatFlags.Default));
            };
            return button;
        }

        /// <summary>
        /// A Paint handler that can be attached to any button; other senders are ignored. The
        /// border is drawn at Width-1 and Height-1 so its right and bottom edges stay visible.
        /// </summary>
        internal static void PaintDropDownButtonChrome(object? sender, PaintEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var border = new Pen(Color.FromArgb(78, 156, 222), 1f))
            {
                e.Graphics.DrawRectangle(border, 0, 0, button.Width - 1, button.Height - 1);
            }

            // The down arrow is an 8x5 triangle starting 16 pixels from the right edge, roughly
            // centered vertically.
            var arrowX = button.Width - 16;
            var arrowY = button.Height / 2 - 2;
            using var arrowBrush = new SolidBrush(Color.FromArgb(118, 226, 245));
            e.Graphics.FillPolygon(arrowBrush, new[]
            {
                new Point(arrowX, arrowY),
                new Point(arrowX + 8, arrowY),
                new Point(arrowX + 4, arrowY + 5)
            });
        }

        internal static ToolStripMenuItem MakeMenuItem(string text, EventHandler onClick, bool command = false, bool selected = false)
        {
            // Selected items get a "* " prefix, so the item's Text differs from the text passed
            // in. Command items use cyan.
            var item = new ToolStripMenuItem((selected ? "* " : "") + text);
            item.BackColor = Color.FromArgb(28, 32, 46);
            item.ForeColor = command ? Color.FromArgb(118, 226, 245) : Color.FromArgb(226, 236, 255);
            item.Font = new Font(UiTypography.FamilyName, 8.4f, FontStyle.Bold);
            item.Padding = new Padding(8, 4, 8, 4);
            item.AutoSize = true;
            item.Click += onClick;
            return item;
        }

        private static string FormatGiftCoins(GiftCatalogItem? item)
        {
            // Returns an empty string for a null item and for any zero or negative coin count.
            if (item == null || item.Coins <= 0)
            {
                return "";
            }

            return L.CoinCount(item.Coins);
        }

        /// <summary>
        /// A disabled label gets no click handler at all. Its enabled state is fixed when it is
        /// created, so a new label is needed to change it.
        /// </summary>
        internal static Label MakeStepperLabel(string text, int y, bool enabled, Action click)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(8, y),
                Size = new Size(30, 26),
                BackColor = enabled ? Color.FromArgb(28, 42, 58) : Color.FromArgb(32, 34, 42),
                ForeColor = enabled ? Color.FromArgb(126, 210, 255) : Color.FromArgb(90, 96, 110),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(UiTypography.FamilyName, 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Cursor = enabled ? Cursors.Hand : Cursors.Default
            };
            if (enabled)
            {
                label.Click += (_, _) => click();
            }

            return label;
        }

        internal static Label MakeToolbarLabel(string text, int width, Color? color = null)
        {
            var label = new Label
            {
                Text = text,
                Size = new Size(width, 28)
            };
            label.ForeColor = color ?? Color.FromArgb(214, 222, 242);
            label.Font = new Font(UiTypography.FamilyName, 8.8f, FontStyle.Bold);
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Margin = new Padding(0, 0, 8, 0);
            return label;
        }

        internal static Button MakeToolbarButton(string text, int width, Color backColor, Color? foreColor = null)
        {
            // Same as a compact button, with a fixed height of 30 and an 8-pixel right margin for
            // toolbar flow layouts.
            var button = MakeCompactButton(text, width, 30, backColor, foreColor);
            button.Margin = new Padding(0, 0, 8, 0);
            return button;
        }

        internal static Button MakeTabButton(string text, bool selected)
        {
            // The nested FlatAppearance initializer sets BorderSize on the button's existing
            // appearance object. The selected flag is kept in Tag.
            var button = new Button
            {
                Text = text,
                Size = new Size(150, 36),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Font = new Font(UiTypography.FamilyName, 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Tag = selected,
                FlatAppearance = { BorderSize = 1 }
            };
            // Runs after the initializer, so it sees the final size, font and Tag.
            ApplyTabButtonState(button, selected);
            return button;
        }
    }
}

/*
 * Provides the launcher form's custom-painted controls and the data models it moves between UI,
 * JSON and event handling. The controls override painting: cover-scaled images with an inset
 * border, a label that lifts one character at a time on a timer while its text reads as a loading
 * status, and a link label without focus cues. On the data side, GameEventContext holds one
 * triggering event and is turned into a case-insensitive string payload. WithPresetEffect derives
 * a second context that keeps the trigger fields and adds the chosen preset effect. The other
 * classes are JSON shapes for gift effects, gift mappings and simulator profiles, plus small
 * holders for game cards, badges and audit data.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using NAudio.Wave;
using Concentus;
using Concentus.Structs;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace BelbeFen;

public partial class LauncherForm : Form
{
    /// <summary>
    /// Sets back, fore and border colours together from one flag, so calling it again with the
    /// opposite value fully restyles the button. The border colour goes through FlatAppearance,
    /// which WinForms only draws when the button's FlatStyle is Flat.
    /// </summary>
    internal static void ApplyToggleButtonStyle(Button button, bool selected)
    {
        button.BackColor = selected
            ? Color.FromArgb(66, 103, 132)
            : Color.FromArgb(27, 29, 42);
        button.ForeColor = selected
            ? Color.White
            : Color.FromArgb(170, 180, 205);
        button.FlatAppearance.BorderColor = selected
            ? Color.FromArgb(115, 145, 170)
            : Color.FromArgb(68, 72, 94);
    }

    /// <summary>
    /// Paints its image in cover mode: it is scaled uniformly until it fills the whole client area,
    /// centred, and any overflow is cut off at the edges rather than letterboxed.
    /// </summary>
    private sealed class CoverPictureBox : PictureBox
    {
        /// <summary>
        /// Hidden from designer serialization, so the value is set only from code and never written
        /// into designer files.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int BorderWidth { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Color BorderColor { get; set; } = Color.Empty;

        public CoverPictureBox()
        {
            // UserPaint with double buffering routes every frame through the OnPaint override
            // below instead of the built-in PictureBox drawing.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            SizeMode = PictureBoxSizeMode.Normal;
        }

        /// <summary>
        /// Clears to BackColor first, so with no image or a zero-sized client area the control
        /// shows as a plain filled box.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            pe.Graphics.Clear(BackColor);
            if (Image is null || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }

            pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            pe.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Taking the larger of the two ratios makes the image cover both dimensions. For
            // example, a 200x100 client with a 400x400 image gives max(0.5, 0.25) = 0.5, so the
            // image is drawn at 200x200. Math.Max(1, ...) keeps a zero image dimension from
            // dividing by zero.
            var scale = Math.Max(
                (float)ClientSize.Width / Math.Max(1, Image.Width),
                (float)ClientSize.Height / Math.Max(1, Image.Height));
            var width = Image.Width * scale;
            var height = Image.Height * scale;
            // Centring can give negative offsets. In the 200x200 example y = (100 - 200) / 2 =
            // -50, so 50 pixels are cropped at the top and another 50 at the bottom.
            var x = (ClientSize.Width - width) / 2f;
            var y = (ClientSize.Height - height) / 2f;
            pe.Graphics.DrawImage(Image, x, y, width, height);
            // The border is drawn only when both a positive width and a non-empty colour are set,
            // and it sits on top of the image.
            if (BorderWidth > 0 && BorderColor != Color.Empty)
            {
                using var pen = new Pen(BorderColor, BorderWidth);
                // A pen strokes centred on its path, so insetting by half the width and shrinking
                // the rectangle by the full width keeps the stroke inside the client area. A width
                // of 4 draws at (2, 2) with size W-4 by H-4.
                var inset = BorderWidth / 2f;
                pe.Graphics.DrawRectangle(
                    pen,
                    inset,
                    inset,
                    ClientSize.Width - BorderWidth,
                    ClientSize.Height - BorderWidth);
            }
        }
    }

    /// <summary>
    /// Always reports false for ShowFocusCues, so no dotted focus rectangle is drawn around the
    /// link, even after keyboard navigation.
    /// </summary>
    private sealed class NoFocusLinkLabel : LinkLabel
    {
        protected override bool ShowFocusCues => false;
    }

    /// <summary>
    /// Draws its own text and, while animation is on, raises one non-whitespace character by 3
    /// pixels on each 95 ms tick, cycling through the text.
    /// </summary>
    private sealed class BouncingTextLabel : Control
    {
        private readonly System.Windows.Forms.Timer _animationTimer;
        private bool _animationEnabled;
        private bool _autoAnimateLoadingText;
        /// <summary>
        /// Index of the raised character, or -1 when the text is empty or only whitespace.
        /// </summary>
        private int _activeCharacter = -1;
        private bool _alignRight = true;

        public BouncingTextLabel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            // The WinForms timer ticks on the UI thread, so the handler can change
            // _activeCharacter and call Invalidate directly.
            _animationTimer = new System.Windows.Forms.Timer { Interval = 95 };
            _animationTimer.Tick += (_, _) =>
            {
                AdvanceActiveCharacter();
                Invalidate();
            };
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AutoAnimateLoadingText
        {
            get => _autoAnimateLoadingText;
            // When set to true, animation immediately follows whether the current text is a
            // loading status. Setting it to false leaves AnimationEnabled as it is.
            set
            {
                _autoAnimateLoadingText = value;
                if (value) AnimationEnabled = IsLoadingStatus(Text);
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AnimationEnabled
        {
            get => _animationEnabled;
            set
            {
                // The early return keeps repeated assignments of the same value from restarting
                // the timer or resetting the raised character.
                if (_animationEnabled == value) return;
                _animationEnabled = value;
                // Each real toggle restarts the cycle at the first non-whitespace character.
                _activeCharacter = FindNextCharacter(-1);
                if (value) _animationTimer.Start(); else _animationTimer.Stop();
                Invalidate();
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AlignRight
        {
            get => _alignRight;
            set
            {
                _alignRight = value;
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // In auto mode a new text switches animation on or off according to its prefix.
            // Otherwise only the cycle position is reset, so the raised character stays inside the
            // new text.
            if (AutoAnimateLoadingText) AnimationEnabled = IsLoadingStatus(Text);
            else _activeCharacter = FindNextCharacter(-1);
            Invalidate();
        }

        /// <summary>
        /// Matches the text after trimming, by case-insensitive prefix only. "  loading assets"
        /// counts as a loading status, but "Now loading" does not.
        /// </summary>
        private static bool IsLoadingStatus(string? text)
        {
            var value = (text ?? string.Empty).Trim();
            return value.StartsWith("Loading", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Downloading", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Refreshing", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Updating", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Starting", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Opening", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Preparing", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("Finding", StringComparison.OrdinalIgnoreCase);
        }

        private void AdvanceActiveCharacter()
        {
            _activeCharacter = FindNextCharacter(_activeCharacter);
        }

        /// <summary>
        /// Searches forward from the character after current and wraps with modulo, skipping
        /// whitespace. For "a b", current 0 tests index 1 (a space) and then returns 2, while
        /// current -1 returns 0. It returns -1 when every character is whitespace.
        /// </summary>
        private int FindNextCharacter(int current)
        {
            if (string.IsNullOrEmpty(Text)) return -1;
            for (var offset = 1; offset <= Text.Length; offset++)
            {
                var index = (current + offset) % Text.Length;
                if (!char.IsWhiteSpace(Text[index])) return index;
            }
            return -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (string.IsNullOrEmpty(Text)) return;
            // Any character above 127 switches to TextRenderer, which handles complex scripts but
            // draws the string as one piece, so such text gets the accent colour and no bounce.
            // The per-character bouncing path below is used only for plain ASCII text.
            if (Text.Any(character => character > 127))
            {
                var flags = TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPrefix
                    | TextFormatFlags.EndEllipsis
                    | (AlignRight ? TextFormatFlags.Right : TextFormatFlags.Left);
                // The right-to-left flag is added only when L.RightToLeft is set and the text
                // contains a code point from 0x0590 to 0x08FF.
                if (L.RightToLeft
                    && Text.Any(character => character >= 0x0590 && character <= 0x08ff))
                {
                    flags |= TextFormatFlags.RightToLeft;
                }
                TextRenderer.DrawText(
                    e.Graphics,
                    Text,
                    Font,
                    ClientRectangle,
                    AnimationEnabled ? Color.FromArgb(111, 206, 242) : ForeColor,
                    flags);
                return;
            }

            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The typographic format is cloned rather than modified because GenericTypographic is
            // a shared instance. MeasureTrailingSpaces stops spaces from measuring as zero width,
            // which would make the following characters overlap.
            using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            // Each character is measured alone so that it can be drawn and offset by itself while
            // still lining up with its neighbours.
            var advances = Text.Select(character =>
                e.Graphics.MeasureString(character.ToString(), Font, PointF.Empty, format).Width).ToArray();
            var textWidth = advances.Sum();
            // Right alignment leaves a 2-pixel margin and is clamped at 0. A 100-pixel-wide
            // control with 60 pixels of text starts at x = 38, while text wider than the control
            // starts at 0 and overflows to the right.
            var x = AlignRight ? Math.Max(0f, ClientSize.Width - textWidth - 2f) : 0f;
            var y = Math.Max(0f, (ClientSize.Height - Font.Height) / 2f);
            using var brush = new SolidBrush(AnimationEnabled ? Color.FromArgb(111, 206, 242) : ForeColor);
            for (var index = 0; index < Text.Length; index++)
            {
                // Only the raised character moves, and only while animating, so a stopped label
                // draws flat text in ForeColor.
                var yOffset = AnimationEnabled && index == _activeCharacter ? -3f : 0f;
                e.Graphics.DrawString(
                    Text[index].ToString(),
                    Font,
                    brush,
                    x,
                    y + yOffset,
                    format);
                x += advances[index];
            }
        }

        /// <summary>
        /// Stops and disposes the timer on explicit disposal, so no further ticks can invalidate a
        /// disposed control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _animationTimer.Stop();
                _animationTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Groups one game's card with the child controls whose images and visibility are updated
    /// together. Select is settable after construction so the click action can be attached later.
    /// </summary>
    private sealed class LibraryGameCardMedia
    {
        public required LauncherGameItem Game { get; init; }
        public required Control Card { get; init; }
        public required PictureBox Icon { get; init; }
        public required Label Initial { get; init; }
        public required IReadOnlyList<Control> Overlays { get; init; }
        public Action? Select { get; set; }
    }

    /// <summary>
    /// Matches a simulator user JSON object. The three computed properties are marked JsonIgnore,
    /// so only nickname, avatar and raw_user_id are serialized.
    /// </summary>
    private sealed class PresetSimulatorUserProfile
    {
        [JsonPropertyName("nickname")]
        public string Nickname { get; set; } = "";

        [JsonPropertyName("avatar")]
        public string Avatar { get; set; } = "";

        [JsonPropertyName("raw_user_id")]
        public string RawUserId { get; set; } = "";

        /// <summary>
        /// A blank or whitespace nickname falls back to "Simulator", and a real one is trimmed.
        /// </summary>
        [JsonIgnore]
        public string DisplayName => !string.IsNullOrWhiteSpace(Nickname) ? Nickname.Trim() : "Simulator";

        /// <summary>
        /// Both IDs are derived from RawUserId on every read through the form's helper methods, so
        /// changing RawUserId changes them too.
        /// </summary>
        [JsonIgnore]
        public string UserId => BuildPresetSimulatorUserId(RawUserId);

        [JsonIgnore]
        public string UniqueId => StripPresetSimulatorUserIdPrefix(RawUserId).Trim();
    }

    /// <summary>
    /// Gives dropdown menus a flat dark theme. Each gradient begin, middle and end returns the same
    /// colour, so the highlights and image margin fill as solid colours.
    /// </summary>
    private sealed class PresetSimulatorUserMenuColorTable : ProfessionalColorTable
    {
        private static readonly Color MenuBack = Color.FromArgb(28, 32, 46);
        private static readonly Color MenuSelect = Color.FromArgb(24, 54, 82);
        private static readonly Color MenuAccent = Color.FromArgb(78, 156, 222);
        private static readonly Color MenuSeparator = Color.FromArgb(58, 66, 88);

        public override Color ToolStripDropDownBackground => MenuBack;
        public override Color MenuBorder => MenuAccent;
        public override Color MenuItemBorder => MenuAccent;
        public override Color MenuItemSelected => MenuSelect;
        public override Color MenuItemSelectedGradientBegin => MenuSelect;
        public override Color MenuItemSelectedGradientEnd => MenuSelect;
        public override Color MenuItemPressedGradientBegin => MenuSelect;
        public override Color MenuItemPressedGradientMiddle => MenuSelect;
        public override Color MenuItemPressedGradientEnd => MenuSelect;
        public override Color ImageMarginGradientBegin => MenuBack;
        public override Color ImageMarginGradientMiddle => MenuBack;
        public override Color ImageMarginGradientEnd => MenuBack;
        public override Color SeparatorDark => MenuSeparator;
        public override Color SeparatorLight => MenuSeparator;
    }

    /// <summary>
    /// Describes one event as it moves through the event pipeline. Properties are init-only, so a
    /// variant is made by copying, as WithPresetEffect does, rather than by changing an existing
    /// instance. Most counts are kept as strings because they are written straight into the string
    /// payload.
    /// </summary>
    private sealed class GameEventContext
    {
        /// <summary>
        /// Each instance gets a fresh 32-character hex GUID unless one is set explicitly.
        /// </summary>
        public string EventId { get; init; } = Guid.NewGuid().ToString("N");
        public string Kind { get; init; } = "";
        public string SourceEvent { get; init; } = "";
        public string ActorKey { get; init; } = "";
        public string User { get; init; } = "";
        public string UserId { get; init; } = "";
        public string UniqueId { get; init; } = "";
        public string AvatarUrl { get; init; } = "";
        public string Content { get; init; } = "";
        public string GiftName { get; init; } = "";
        public string GiftId { get; init; } = "";
        public string RepeatCount { get; init; } = "1";
        public string DiamondCount { get; init; } = "";
        public string LikeCount { get; init; } = "";
        public string LikeTotal { get; init; } = "";
        public string SocialAction { get; init; } = "";
        public string MemberCount { get; init; } = "";
        public string EffectId { get; init; } = "";
        public int? EffectQuantity { get; init; }
        public string EffectLabel { get; init; } = "";
        public string EffectPolarity { get; init; } = "";
        public string PresetId { get; init; } = "";
        public string PresetEventType { get; init; } = "";
        public string PresetEventKey { get; init; } = "";
        /// <summary>
        /// The effect keys in ToPayload are written only when this is true.
        /// </summary>
        public bool HasEffect => !string.IsNullOrWhiteSpace(EffectId);

        /// <summary>
        /// Copies every trigger field into a new context with a new EventId and Kind
        /// "preset_effect", then adds the effect and the rule's preset identifiers. Polarity and
        /// the default label come from the form's helper methods, and a supplied label is used,
        /// trimmed, only when it is not blank.
        /// </summary>
        public GameEventContext WithPresetEffect(GiftPresetRule rule, GiftEffectDef effect, string? effectLabel = null)
        {
            // A quantity is resolved from the rule only when the effect declares quantity support.
            // Otherwise it stays null and ToPayload writes no quantity keys.
            var effectQuantity = effect.Quantity?.Supported == true
                ? (int?)effect.Quantity.Resolve(rule.EffectQuantity)
                : null;
            return new GameEventContext
            {
                EventId = Guid.NewGuid().ToString("N"),
                Kind = "preset_effect",
                SourceEvent = SourceEvent,
                ActorKey = ActorKey,
                User = User,
                UserId = UserId,
                UniqueId = UniqueId,
                AvatarUrl = AvatarUrl,
                Content = Content,
                GiftName = GiftName,
                GiftId = GiftId,
                RepeatCount = RepeatCount,
                DiamondCount = DiamondCount,
                LikeCount = LikeCount,
                LikeTotal = LikeTotal,
                SocialAction = SocialAction,
                MemberCount = MemberCount,
                EffectId = effect.Id,
                EffectQuantity = effectQuantity,
                EffectLabel = string.IsNullOrWhiteSpace(effectLabel) ? DefaultEffectLabel(effect) : effectLabel.Trim(),
                EffectPolarity = EffectivePresetEffectPolarity(rule, effect),
                PresetId = rule.Id,
                PresetEventType = rule.EventType,
                PresetEventKey = rule.EventKey
            };
        }

        /// <summary>
        /// Builds a flat dictionary with case-insensitive keys. Six core keys are always present, a
        /// blank RepeatCount is written as "1", and optional fields go through AddIfNotBlank.
        /// </summary>
        public Dictionary<string, string> ToPayload()
        {
            var payload = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["event_id"] = EventId,
                ["kind"] = Kind,
                ["source_event"] = SourceEvent,
                ["actor_key"] = ActorKey,
                ["user"] = User,
                ["repeat_count"] = string.IsNullOrWhiteSpace(RepeatCount) ? "1" : RepeatCount
            };
            AddIfNotBlank(payload, "user_id", UserId);
            AddIfNotBlank(payload, "unique_id", UniqueId);
            AddIfNotBlank(payload, "avatar_url", AvatarUrl);
            // The avatar is written under two key names with the same value.
            AddIfNotBlank(payload, "profile_picture_url", AvatarUrl);
            AddIfNotBlank(payload, "content", Content);
            AddIfNotBlank(payload, "gift_name", GiftName);
            AddIfNotBlank(payload, "gift_id", GiftId);
            AddIfNotBlank(payload, "diamond_count", DiamondCount);
            AddIfNotBlank(payload, "count", LikeCount);
            AddIfNotBlank(payload, "total", LikeTotal);
            AddIfNotBlank(payload, "action", SocialAction);
            AddIfNotBlank(payload, "member_count", MemberCount);
            // Trigger fields are written a second time with a trigger_ prefix, so both forms of
            // each key are in the same payload.
            AddIfNotBlank(payload, "trigger_content", Content);
            AddIfNotBlank(payload, "trigger_gift_name", GiftName);
            AddIfNotBlank(payload, "trigger_gift_id", GiftId);
            AddIfNotBlank(payload, "trigger_repeat_count", RepeatCount);
            AddIfNotBlank(payload, "trigger_diamond_count", DiamondCount);
            AddIfNotBlank(payload, "trigger_like_count", LikeCount);
            AddIfNotBlank(payload, "trigger_like_total", LikeTotal);
            AddIfNotBlank(payload, "trigger_social_action", SocialAction);
            AddIfNotBlank(payload, "trigger_member_count", MemberCount);
            // Effect keys are added only for contexts that carry an effect. Label, polarity and
            // the preset fields are written even when they are blank.
            if (HasEffect)
            {
                payload["effect_id"] = EffectId;
                // The quantity uses invariant culture and is written together with
                // effect_quantity_protocol "absolute_v1", so the two keys always appear as a pair.
                if (EffectQuantity is { } effectQuantity)
                {
                    payload["effect_quantity"] = effectQuantity.ToString(CultureInfo.InvariantCulture);
                    payload["effect_quantity_protocol"] = "absolute_v1";
                }
                payload["effect_label"] = EffectLabel;
                payload["polarity"] = EffectPolarity;
                payload["preset_id"] = PresetId;
                payload["preset_event_type"] = PresetEventType;
                payload["preset_event_key"] = PresetEventKey;
            }
            return payload;
        }
    }

    /// <summary>
    /// Holds the identifiers for one audited event, including whether the event came from
    /// simulation.
    /// </summary>
    private sealed record EventAuditContext(
        string Token,
        string Run,
        string Event,
        int Game,
        string Slug,
        bool Simulation);

    /// <summary>
    /// A value-type badge description: its text plus background and foreground colours.
    /// </summary>
    private readonly record struct LauncherGameBadge(
        string Text,
        Color BackColor,
        Color ForeColor);

    /// <summary>
    /// One effect definition read from JSON. Id, Label and Polarity have no JsonPropertyName, so
    /// their JSON names follow the serializer options used when the data is read.
    /// </summary>
    private sealed class GiftEffectDef
    {
        public string Id { get; set; } = "";
        public string Label { get; set; } = "";
        public string Polarity { get; set; } = "";
        [JsonPropertyName("quantity")]
        public EffectQuantityCapability? Quantity { get; set; }
        [JsonPropertyName("overlay_group")]
        public string OverlayGroup { get; set; } = "";
        [JsonPropertyName("overlay_image")]
        public string OverlayImage { get; set; } = "";
        [JsonPropertyName("overlay_quantity")]
        public int OverlayQuantity { get; set; }
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";
        [JsonPropertyName("overlay_icon")]
        public string OverlayIcon { get; set; } = "";
        /// <summary>
        /// Defaults to true, so an effect whose JSON has no overlay_visible key is treated as
        /// visible.
        /// </summary>
        [JsonPropertyName("overlay_visible")]
        public bool OverlayVisible { get; set; } = true;
    }

    /// <summary>
    /// Root of a gift effects document. The lists start empty, so a document without effects or
    /// overlay_groups still gives non-null collections.
    /// </summary>
    private sealed class GiftEffectsFile
    {
        public string Game { get; set; } = "";
        public List<GiftEffectDef> Effects { get; set; } = new();
        [JsonPropertyName("overlay_groups")]
        public List<GiftOverlayGroup> OverlayGroups { get; set; } = new();
    }

    private sealed partial class GiftMappingFile
    {
        /// <summary>
        /// Only the members shown here are declared in this part of GiftMappingFile. Overlay and
        /// OverlaySnapshot are nullable and stay null when their keys are absent.
        /// </summary>
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; }
        [JsonPropertyName("presets_customized")]
        public bool PresetsCustomized { get; set; }
        public GiftMappingOverlayData? Overlay { get; set; }
        [JsonPropertyName("overlay_snapshot")]
        public GiftOverlaySnapshot? OverlaySnapshot { get; set; }
    }
}

/*
 * Defines the gift catalog models, an owner-drawn searchable gift picker, and the JSON-serialized
 * models for audio overrides, game sources, gift mappings, overlays and preset rules.
 * GiftCatalogComboBox filters a coin-sorted catalog as the user types and draws each row with
 * name, coin count and icon. Icons are fetched in the background into static caches that every
 * instance and the static helpers share. Downloads try several candidate URLs over up to five
 * rounds, and a URL is counted as failed once its failures reach that limit, after which a drawn
 * gift-box fallback image stands in. The small choice classes override ToString so list controls
 * show a readable label.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WV2 = Microsoft.Web.WebView2.WinForms;

namespace BelbeFen
{
    public partial class LauncherForm
    {
        /// <summary>
        /// Per-tab overlay settings: the filter and the editor controls are fixed when the object
        /// is built, while Layout, Title and Color can be reassigned later.
        /// </summary>
        private sealed class GiftOverlayTabState
        {
            public GiftOverlayTabState(string filter, NumericUpDown rows, NumericUpDown font, NumericUpDown icon, NumericUpDown gap, NumericUpDown opacity, CheckBox showBoxes) { Filter = filter; Rows = rows; Font = font; Icon = icon; Gap = gap; Opacity = opacity; ShowBoxes = showBoxes; }
            public GiftOverlayLayout Layout { get; set; }
            public string Title { get; set; }
            public string Color { get; set; }
            public string Filter { get; }
            public NumericUpDown Rows { get; }
            public NumericUpDown Font { get; }
            public NumericUpDown Icon { get; }
            public NumericUpDown Gap { get; }
            public NumericUpDown Opacity { get; }
            public CheckBox ShowBoxes { get; }
        }

        /// <summary>
        /// One gift in the catalog; ToString returns Name so list controls display it, and
        /// src_url/local_path map the snake_case JSON keys.
        /// </summary>
        private sealed class GiftCatalogItem
        {
            public string Name { get; set; } = "";
            public string Image { get; set; } = "";
            [JsonPropertyName("src_url")] public string SrcUrl { get; set; } = "";
            [JsonPropertyName("local_path")] public string LocalPath { get; set; } = "";
            public int Coins { get; set; }
            public override string ToString() => Name;
        }

        /// <summary>
        /// Editable combo box whose item list is rebuilt from the catalog on each text edit or
        /// dropdown, painted by DrawGiftItem, with icons coming from the shared static image caches
        /// below.
        /// </summary>
        private sealed class GiftCatalogComboBox : ComboBox
        {
            /// <summary>
            /// Used both as the number of retry rounds per load and as the failure count at which a
            /// URL is put into FailedImageUrls.
            /// </summary>
            private const int MaxGiftImageLoadAttempts = 5;
            /// <summary>
            /// A single client shared by all loads; a request that takes longer than 8 seconds
            /// throws and is recorded as a failure like any other error.
            /// </summary>
            private static readonly HttpClient ImageHttp = new() { Timeout = TimeSpan.FromSeconds(8) };
            /// <summary>
            /// Guards ImageCache, GiftImageFailureCounts and FailedImageUrls together; LoadingUrls
            /// is locked on itself instead.
            /// </summary>
            private static readonly object ImageStateGate = new();
            /// <summary>
            /// Keys compare case-insensitively, and a success stores the image under both the
            /// gift's primary URL and the candidate URL that worked.
            /// </summary>
            private static readonly Dictionary<string, Image> ImageCache = new(StringComparer.OrdinalIgnoreCase);
            private static readonly Dictionary<string, int> GiftImageFailureCounts = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Primary URLs with a LoadImageAsync call in progress, so repeated repaints of the
            /// same row start only one download.
            /// </summary>
            private static readonly HashSet<string> LoadingUrls = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// URLs whose failure count reached MaxGiftImageLoadAttempts; loaders skip them and
            /// TryGetCachedGiftImage returns the fallback for them.
            /// </summary>
            private static readonly HashSet<string> FailedImageUrls = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Built on first request by GetGiftFallbackImage and then reused, so every caller gets
            /// the same Image instance.
            /// </summary>
            private static Image? FallbackImage;
            private readonly List<GiftCatalogItem> _catalog = new();
            /// <summary>
            /// Set while ApplyFilter rewrites Items and Text, because those writes raise TextUpdate
            /// and TextChanged, and those handlers would otherwise call ApplyFilter again.
            /// </summary>
            private bool _updating;
            /// <summary>
            /// Last text read without error; CurrentTextOrLast returns it when reading Text throws.
            /// </summary>
            private string _lastText = "";
            /// <summary>
            /// Raised after a catalog change, a committed selection, and every TextChanged,
            /// including those raised while ApplyFilter restores the text.
            /// </summary>
            public event EventHandler? GiftVisualChanged;

            public GiftCatalogComboBox()
            {
                // Owner-drawn rows at the fixed ItemHeight of 28 are painted by DrawGiftItem.
                DrawMode = DrawMode.OwnerDrawFixed;
                DropDownStyle = ComboBoxStyle.DropDown;
                DropDownHeight = 260;
                ItemHeight = 28;
                IntegralHeight = false;
                FlatStyle = FlatStyle.Flat;
                MaxDropDownItems = 12;
                // The built-in autocomplete is turned off because ApplyFilter rebuilds the item
                // list itself.
                AutoCompleteMode = AutoCompleteMode.None;
                AutoCompleteSource = AutoCompleteSource.None;
                DrawItem += DrawGiftItem;
                // TextUpdate fires on user edits, so typing refilters the list, while programmatic
                // text changes do not.
                TextUpdate += (_, _) => { if (!_updating) ApplyFilter(CurrentTextOrLast(), keepDropDownOpen: false); };
                // Only the _lastText update is skipped during filtering; the visual-changed event
                // is raised on every text change.
                TextChanged += (_, _) => { if (!_updating) _lastText = CurrentTextOrLast(); GiftVisualChanged?.Invoke(this, EventArgs.Empty); };
                // Refiltering on open makes the list match the current text even if the catalog
                // changed since the last edit.
                DropDown += (_, _) => ApplyFilter(CurrentTextOrLast(), keepDropDownOpen: false);
                // Writes the chosen name into the text box and puts the caret at its end, so
                // picking "Rose" leaves the caret at 4.
                SelectionChangeCommitted += (_, _) => { if (SelectedItem is GiftCatalogItem g) { _lastText = g.Name; Text = g.Name; SelectionStart = g.Name.Length; GiftVisualChanged?.Invoke(this, EventArgs.Empty); } };
            }

            /// <summary>
            /// Blank-named gifts are dropped and the rest sorted by coins, then name, so coins 5
            /// "Cap", 1 "Rose", 1 "Heart" become Heart, Rose, Cap; the visible list is then rebuilt
            /// for the current text.
            /// </summary>
            public void SetCatalog(IEnumerable<GiftCatalogItem> catalog)
            {
                _catalog.Clear();
                _catalog.AddRange(catalog.Where(g => !string.IsNullOrWhiteSpace(g.Name)).OrderBy(g => g.Coins).ThenBy(g => g.Name));
                ApplyFilter(CurrentTextOrLast(), keepDropDownOpen: false);
                GiftVisualChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// Exact case-insensitive match on the trimmed text; returns null for empty text or no
            /// match, and the first in sort order when names repeat.
            /// </summary>
            public GiftCatalogItem? FindGiftByText()
            {
                var text = CurrentTextOrLast().Trim();
                if (text.Length == 0) return null;
                return _catalog.FirstOrDefault(g => g.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Rebuilds the item list for the query while keeping the typed text and caret. The
            /// _updating guard makes nested calls from the events this method raises return at
            /// once.
            /// </summary>
            private void ApplyFilter(string query, bool keepDropDownOpen)
            {
                if (_updating) return;
                _updating = true;
                // A null query is treated as empty, which matches the whole catalog, capped below.
                var previousText = query ?? "";
                _lastText = previousText;
                // The caret is read before Items is cleared, because clearing can reset the
                // editable text and its selection.
                var previousCaret = SafeSelectionStart(previousText.Length);
                GiftCatalogItem[] matches = Array.Empty<GiftCatalogItem>();
                try
                {
                    // A numeric query also matches by coins: "10" matches gifts costing exactly 10
                    // and those whose cost contains the digits 10, such as 100 or 510. A query of
                    // "0" matches only zero-coin gifts, because the substring test needs coins
                    // above 0.
                    var q = previousText.Trim().ToLowerInvariant();
                    var numericQuery = int.TryParse(q, NumberStyles.Integer, CultureInfo.InvariantCulture, out var coinQuery);
                    // At most 80 matches are kept, in catalog order, which is coins then name.
                    matches = _catalog
                        .Where(g => q.Length == 0 ||
                            GiftSearch.Matches(g.Name, q) ||
                            (numericQuery && g.Coins == coinQuery) ||
                            (numericQuery && g.Coins > 0 && g.Coins.ToString(CultureInfo.InvariantCulture).Contains(q)))
                        .Take(80)
                        .ToArray();

                    // BeginUpdate/EndUpdate batch the clear and re-add into one repaint.
                    BeginUpdate();
                    try
                    {
                        // Dropping the selection before clearing keeps SelectedIndex from pointing
                        // past the emptied list.
                        SelectedIndex = -1;
                        Items.Clear();
                        if (matches.Length > 0) Items.AddRange(matches);
                    }
                    finally { EndUpdate(); }

                    // Restores the text that clearing Items may have wiped. The caret is clamped,
                    // so a saved caret of 7 with 5 characters of text becomes 5.
                    Text = previousText;
                    SelectionStart = Math.Min(previousCaret, previousText.Length);
                    SelectionLength = 0;

                    // Do not reopen immediately after a filtering update. Re-opening inside TextUpdate/DropDown
                    // can leave the combobox unstable and make Windows restore the dropdown list to the left edge.
                    if (keepDropDownOpen && DroppedDown && Focused && matches.Length > 0)
                    {
                        DroppedDown = true;
                        Cursor.Current = Cursors.Default;
                    }
                }
                finally { _updating = false; }
            }

            /// <summary>
            /// Reading Text can throw ArgumentOutOfRangeException when SelectedIndex is past the
            /// end of Items; the stale index is then reset and the last good text returned.
            /// </summary>
            private string CurrentTextOrLast()
            {
                try { _lastText = Text ?? ""; return _lastText; }
                catch (ArgumentOutOfRangeException) { ResetInvalidSelection(); return _lastText; }
            }

            /// <summary>
            /// Same protection for the caret; the fallback passed by ApplyFilter is the text
            /// length, which puts the caret at the end.
            /// </summary>
            private int SafeSelectionStart(int fallback)
            {
                try { return SelectionStart; }
                catch (ArgumentOutOfRangeException) { ResetInvalidSelection(); return fallback; }
            }

            /// <summary>
            /// Any exception from this repair is swallowed, so the callers' catch paths cannot
            /// throw again.
            /// </summary>
            private void ResetInvalidSelection()
            {
                try { if (SelectedIndex >= Items.Count) SelectedIndex = -1; }
                catch { }
            }

            /// <summary>
            /// Paints one row with the name on the left, the coin count right-aligned near the end
            /// of the name area, and the icon at the right edge. For a row 300 wide and 28 high:
            /// icon at x 270..292, name area 8..214 with an ellipsis when too long, coins 160..208.
            /// </summary>
            private void DrawGiftItem(object? sender, DrawItemEventArgs e)
            {
                e.DrawBackground();
                // The background is painted before this check, so an out-of-range or non-gift row
                // is still cleared.
                if (e.Index < 0 || e.Index >= Items.Count || Items[e.Index] is not GiftCatalogItem gift) return;
                var selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                using var name = new SolidBrush(selected ? Color.White : Color.FromArgb(235, 235, 242));
                using var coins = new SolidBrush(selected ? Color.FromArgb(255, 230, 130) : Color.FromArgb(190, 190, 205));
                using var coinMark = new SolidBrush(Color.FromArgb(70, 70, 88));
                // With ItemHeight 28 the icon is 22 px square; it is never smaller than 18 px.
                var iconSize = Math.Max(18, e.Bounds.Height - 6);
                var iconRect = new Rectangle(e.Bounds.Right - iconSize - 8, e.Bounds.Top + 3, iconSize, iconSize);
                var nameRect = new Rectangle(e.Bounds.Left + 8, e.Bounds.Top + 3, Math.Max(20, e.Bounds.Width - iconSize - 72), e.Bounds.Height - 6);
                var coinRect = new Rectangle(Math.Max(nameRect.Right - 54, e.Bounds.Left + 8), e.Bounds.Top + 4, 48, e.Bounds.Height - 8);
                TextRenderer.DrawText(e.Graphics, gift.Name, Font, nameRect, name.Color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                // A gift with zero or negative coins shows no number.
                var coinText = gift.Coins > 0 ? gift.Coins.ToString(CultureInfo.InvariantCulture) : "";
                TextRenderer.DrawText(e.Graphics, coinText, Font, coinRect, coins.Color, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
                // On a cache miss the fallback is drawn now and a background load is started
                // without waiting. LoadImageAsync returns at once for cached, failed or already
                // loading URLs, so each repaint does not start another download.
                if (TryGetImage(gift.Image, out var image)) e.Graphics.DrawImage(image!, iconRect);
                else
                {
                    e.Graphics.DrawImage(GetGiftFallbackImage(), iconRect);
                    _ = LoadImageAsync(gift.Image);
                }
                e.DrawFocusRectangle();
            }

            /// <summary>
            /// A 48x48 gift-box picture on a transparent background, created once and shared by
            /// every caller.
            /// </summary>
            public static Image GetGiftFallbackImage()
            {
                if (FallbackImage != null) return FallbackImage;
                var bitmap = new Bitmap(48, 48);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using var fill = new SolidBrush(Color.FromArgb(58, 50, 78));
                    using var outline = new Pen(Color.FromArgb(140, 120, 190), 2);
                    using var box = new SolidBrush(Color.FromArgb(205, 180, 255));
                    using var bow = new Pen(Color.FromArgb(255, 210, 95), 3);
                    g.Clear(Color.Transparent);
                    g.FillRectangle(fill, new Rectangle(6, 10, 36, 32));
                    g.DrawRectangle(outline, new Rectangle(6, 10, 36, 32));
                    g.DrawLine(bow, 13, 12, 24, 4);
                    g.DrawLine(bow, 35, 12, 24, 4);
                    g.FillEllipse(box, 20, 23, 8, 8);
                }
                FallbackImage = bitmap;
                return FallbackImage;
            }

            /// <summary>
            /// Looks only in the cache; a URL marked failed still returns false here, so
            /// DrawGiftItem draws the fallback and its LoadImageAsync call returns immediately.
            /// </summary>
            private bool TryGetImage(string url, out Image? image)
            {
                image = null;
                if (string.IsNullOrWhiteSpace(url)) return false;
                lock (ImageStateGate)
                    return ImageCache.TryGetValue(url, out image);
            }

            /// <summary>
            /// Returns true with the cached image, or with the fallback if the gift's URL is marked
            /// failed. False means no result yet, so nothing has been fetched or a load is still
            /// running.
            /// </summary>
            public static bool TryGetCachedGiftImage(GiftCatalogItem? gift, out Image? image)
            {
                image = null;
                if (gift == null || string.IsNullOrWhiteSpace(gift.Image)) return false;
                lock (ImageStateGate)
                {
                    if (ImageCache.TryGetValue(gift.Image, out var cached))
                    {
                        image = cached;
                        return true;
                    }
                    if (FailedImageUrls.Contains(gift.Image))
                    {
                        image = GetGiftFallbackImage();
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Awaitable load used outside the control. It returns null only for a null gift or
            /// blank URL; otherwise it returns the decoded image or, after five rounds over every
            /// candidate with waits of 120, 240, 360 and 480 ms between rounds, the fallback.
            /// </summary>
            public static async Task<Image?> LoadGiftImageAsync(GiftCatalogItem? gift)
            {
                if (gift == null || string.IsNullOrWhiteSpace(gift.Image)) return null;
                lock (ImageStateGate)
                {
                    if (ImageCache.TryGetValue(gift.Image, out var img)) return img;
                    if (FailedImageUrls.Contains(gift.Image)) return GiftCatalogComboBox.GetGiftFallbackImage();
                }
                for (var attempt = 1; attempt <= MaxGiftImageLoadAttempts; attempt++)
                {
                    foreach (var imageUrl in GetImageCandidateUrls(gift.Image))
                    {
                        lock (ImageStateGate)
                        {
                            // Checked again before each candidate because another loader may have
                            // cached the gift meanwhile.
                            if (ImageCache.TryGetValue(gift.Image, out var img)) return img;
                            if (FailedImageUrls.Contains(imageUrl)) continue;
                        }
                        try
                        {
                            var bytes = await ImageHttp.GetByteArrayAsync(imageUrl);
                            // Bytes that do not decode are turned into an exception, so they are
                            // recorded as a failure like a network error.
                            var img = LauncherForm.TryDecodeImage(bytes)
                                ?? throw new InvalidDataException("Unsupported gift image format.");
                            RecordGiftImageSuccess(gift.Image, imageUrl, img);
                            return img;
                        }
                        catch
                        {
                            // Each failed candidate adds one to its own count, so a candidate that
                            // fails in all five rounds is put in FailedImageUrls and skipped by
                            // later loads.
                            RecordGiftImageFailure(imageUrl);
                        }
                    }
                    if (attempt < MaxGiftImageLoadAttempts)
                        await Task.Delay(120 * attempt);
                }
                // Marks the gift's primary URL as failed at once, so later lookups and loads
                // return the fallback without trying the network.
                RecordGiftImageFailure(gift.Image, forceExhausted: true);
                return GiftCatalogComboBox.GetGiftFallbackImage();
            }

            /// <summary>
            /// Per-control background load used while drawing. It runs the same candidate and retry
            /// sequence as LoadGiftImageAsync, and after a success it repaints the control so the
            /// row shows the real icon.
            /// </summary>
            private async Task LoadImageAsync(string url)
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                lock (ImageStateGate)
                {
                    if (ImageCache.ContainsKey(url) || FailedImageUrls.Contains(url)) return;
                }
                lock (LoadingUrls)
                {
                    // Add returns false when the URL is already loading, so this call stops there.
                    if (!LoadingUrls.Add(url)) return;
                }
                try
                {
                    for (var attempt = 1; attempt <= MaxGiftImageLoadAttempts; attempt++)
                    {
                        foreach (var imageUrl in GetImageCandidateUrls(url))
                        {
                            lock (ImageStateGate)
                            {
                                // A candidate is skipped once the primary URL is cached or the
                                // candidate itself is marked failed.
                                if (ImageCache.ContainsKey(url) || FailedImageUrls.Contains(imageUrl)) continue;
                            }
                            try
                            {
                                var bytes = await ImageHttp.GetByteArrayAsync(imageUrl);
                                var img = LauncherForm.TryDecodeImage(bytes)
                                    ?? throw new InvalidDataException("Unsupported gift image format.");
                                RecordGiftImageSuccess(url, imageUrl, img);
                                // Invalidate is posted to the UI thread with BeginInvoke, and only
                                // while the control is alive and has a window handle.
                                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Invalidate));
                                return;
                            }
                            catch
                            {
                                RecordGiftImageFailure(imageUrl);
                            }
                        }
                        if (attempt < MaxGiftImageLoadAttempts)
                            await Task.Delay(120 * attempt);
                    }
                }
                catch
                {
                    // An unexpected error outside the per-candidate handling counts as one failure
                    // of the primary URL.
                    RecordGiftImageFailure(url);
                }
                finally
                {
                    // Always clears the in-progress mark, including after a successful return, so
                    // a later call can try again.
                    lock (LoadingUrls) LoadingUrls.Remove(url);
                }
                // Reached only when no candidate succeeded: the primary URL is marked failed and
                // the control repainted.
                RecordGiftImageFailure(url, forceExhausted: true);
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Invalidate));
            }

            /// <summary>
            /// Caches the image under both URLs and clears their failure counts and failed marks,
            /// so a success replaces earlier failures.
            /// </summary>
            private static void RecordGiftImageSuccess(string primaryUrl, string imageUrl, Image image)
            {
                lock (ImageStateGate)
                {
                    ImageCache[primaryUrl] = image;
                    ImageCache[imageUrl] = image;
                    GiftImageFailureCounts.Remove(primaryUrl);
                    GiftImageFailureCounts.Remove(imageUrl);
                    FailedImageUrls.Remove(primaryUrl);
                    FailedImageUrls.Remove(imageUrl);
                }
            }

            /// <summary>
            /// Adds one failure to the URL's count, or with forceExhausted sets the count to the
            /// limit. For example, the third failure leaves the count at 3 and the URL usable, and
            /// the fifth adds it to FailedImageUrls. Blank URLs are ignored.
            /// </summary>
            private static void RecordGiftImageFailure(string url, bool forceExhausted = false)
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                lock (ImageStateGate)
                {
                    var count = forceExhausted
                        ? MaxGiftImageLoadAttempts
                        : GiftImageFailureCounts.TryGetValue(url, out var previous) ? previous + 1 : 1;
                    GiftImageFailureCounts[url] = count;
                    if (count >= MaxGiftImageLoadAttempts)
                        FailedImageUrls.Add(url);
                }
            }

            /// <summary>
            /// Yields URLs in the order they are tried: the part before the first '~' when the
            /// tilde is not the first character, then the .webp variant rewritten to .png, then the
            /// original. "x~tplv-obj.webp" gives "x", "x~tplv-obj.png", "x~tplv-obj.webp"; a URL
            /// without a tilde gives only itself.
            /// </summary>
            private static IEnumerable<string> GetImageCandidateUrls(string url)
            {
                var tildeIndex = url.IndexOf('~');
                if (tildeIndex > 0) yield return url[..tildeIndex];
                if (url.Contains("~tplv-obj.webp", StringComparison.OrdinalIgnoreCase))
                    yield return url.Replace("~tplv-obj.webp", "~tplv-obj.png", StringComparison.OrdinalIgnoreCase);
                yield return url;
            }
        }

        private sealed partial class GiftCatalogGrid : ScrollableControl
        {
            /// <summary>
            /// Card geometry in pixels: 100x96 cards separated by 8 px, with 8 px padding around
            /// the grid.
            /// </summary>
            private const int CardWidth = 100;
            private const int CardHeight = 96;
            private const int CardGap = 8;
            private const int GridPadding = 8;

            private readonly List<GiftCatalogItem> _catalog = new();
            private readonly Dictionary<string, List<GiftCatalogItem>> _filterCache = new(StringComparer.OrdinalIgnoreCase);
            private readonly HashSet<string> _queuedImages = new(StringComparer.OrdinalIgnoreCase);
            private List<GiftCatalogItem> _visibleGifts = new();
            /// <summary>
            /// Starts as a one-character NUL string, which differs from the empty filter string.
            /// </summary>
            private string _filterKey = "\0";
            private string _selectedGiftName = "";
            private int _hoverIndex = -1;

            public event Action<GiftCatalogItem>? GiftSelected;

            public GiftCatalogGrid()
            {
                AutoScroll = true;
                BackColor = Color.FromArgb(24, 26, 30);
                // The control paints everything itself into a double buffer and repaints fully
                // when resized.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            }
        }

        /// <summary>
        /// Per-game audio override file. The slot dictionaries created by these initializers
        /// compare keys case-insensitively.
        /// </summary>
        private sealed class GameAudioOverrideManifest
        {
            [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
            [JsonPropertyName("game_slug")] public string GameSlug { get; set; } = "";
            [JsonPropertyName("music_volume")] public int MusicVolume { get; set; }
            [JsonPropertyName("sfx_volume")] public int SfxVolume { get; set; }
            [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
            [JsonPropertyName("slot_volumes")] public Dictionary<string, int> SlotVolumes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            [JsonPropertyName("slots")] public Dictionary<string, GameAudioSlotOverride> Slots { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replacement audio for one slot, stored under the snake_case JSON keys shown.
        /// </summary>
        private sealed class GameAudioSlotOverride
        {
            [JsonPropertyName("slot")] public string Slot { get; set; } = "";
            [JsonPropertyName("kind")] public string Kind { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("stored_file")] public string StoredFile { get; set; } = "";
            [JsonPropertyName("url")] public string Url { get; set; } = "";
            [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
        }

        /// <summary>
        /// Immutable description of an audio slot: its id, display label and kind.
        /// </summary>
        private sealed class GameAudioSlotDefinition
        {
            public GameAudioSlotDefinition(string id, string label, string kind)
            {
                Id = id;
                Label = label;
                Kind = kind;
            }
            public string Id { get; }
            public string Label { get; }
            public string Kind { get; }
        }

        /// <summary>
        /// JSON record of the source, effect and target game folders, with an update stamp.
        /// </summary>
        private sealed class LocalGameSourceInfo
        {
            [JsonPropertyName("source_game_dir")] public string SourceGameDir { get; set; } = "";
            [JsonPropertyName("effect_dir")] public string EffectDir { get; set; } = "";
            [JsonPropertyName("target_game_dir")] public string TargetGameDir { get; set; } = "";
            [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
        }

        private sealed partial class GiftMappingFile
        {
            [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "";
            [JsonPropertyName("game_slug")] public string GameSlug { get; set; } = "";
            [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
            /// <summary>
            /// Mappings and Presets have no JsonPropertyName, so their JSON names come from the
            /// property names and the serializer options in use.
            /// </summary>
            public Dictionary<string, string> Mappings { get; set; } = new();
            public List<GiftPresetRule> Presets { get; set; } = new();
            [JsonPropertyName("effect_label_overrides")] public Dictionary<string, string> EffectLabelOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, GiftMappingOverlayData> Overlays { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            [JsonPropertyName("overlay_token")] public string OverlayToken { get; set; } = "";
        }

        /// <summary>
        /// Saved overlay settings. The defaults (Arrangement "legacy" and every Show flag true)
        /// remain when the JSON omits those keys.
        /// </summary>
        private sealed class GiftMappingOverlayData
        {
            public IReadOnlyList<string>? ItemIds { get; set; }
            public int DefaultGroupsVersion { get; set; }
            public string Filter { get; set; } = "";
            public int Rows { get; set; }
            public int Columns { get; set; }
            public int FontSize { get; set; }
            public int IconSize { get; set; }
            public int Gap { get; set; }
            public int BackgroundOpacity { get; set; }
            public string Arrangement { get; set; } = "legacy";
            public GiftOverlayLayout? Layout { get; set; }
            public string? Title { get; set; }
            public string? Color { get; set; }
            public bool ShowBoxes { get; set; } = true;
            public bool ShowEventDescription { get; set; } = true;
            public bool ShowEffectName { get; set; } = true;
            public bool ShowEffectImage { get; set; } = true;
            public bool ShowPositive { get; set; } = true;
            public bool ShowNegative { get; set; } = true;
        }

        /// <summary>
        /// One preset rule tying an event to an effect. Nullable fields let a missing value differ
        /// from an explicit one, and the local audio volume defaults to 100.
        /// </summary>
        private sealed class GiftPresetRule
        {
            public string Id { get; set; } = "";
            [JsonPropertyName("event_type")] public string EventType { get; set; } = "";
            [JsonPropertyName("event_key")] public string EventKey { get; set; } = "";
            [JsonPropertyName("event_config")] public Dictionary<string, string> EventConfig { get; set; } = new(StringComparer.OrdinalIgnoreCase);
            [JsonPropertyName("effect_id")] public string EffectId { get; set; } = "";
            [JsonPropertyName("effect_polarity")] public string EffectPolarity { get; set; } = "";
            [JsonPropertyName("effect_quantity")] public int? EffectQuantity { get; set; }
            [JsonPropertyName("overlay_visible")] public bool? OverlayVisible { get; set; }
            [JsonPropertyName("overlay_label")] public string? OverlayLabel { get; set; }
            [JsonPropertyName("overlay_group")] public string? OverlayGroup { get; set; }
            [JsonPropertyName("overlay_layout")] public GiftOverlayLayout? OverlayLayout { get; set; }
            [JsonPropertyName("effect_image_url")] public string? EffectImageUrl { get; set; }
            [JsonPropertyName("local_audio_path")] public string LocalAudioPath { get; set; } = "";
            [JsonPropertyName("local_audio_volume")] public int LocalAudioVolume { get; set; } = 100;
        }

        /// <summary>
        /// Label and help text are passed through L.T once, in the constructor, and ToString
        /// returns the label for display in lists.
        /// </summary>
        private sealed class PresetEventChoice
        {
            public PresetEventChoice(string type, string label, string help) { Type = type; Label = L.T(label); Help = L.T(help); }
            public string Type { get; }
            public string Label { get; }
            public string Help { get; }
            public override string ToString() => Label;
        }

        /// <summary>
        /// Shows the effect's label, or its Id when the label is blank.
        /// </summary>
        private sealed class GiftEffectChoice
        {
            public GiftEffectChoice(GiftEffectDef effect) { Effect = effect; }
            public GiftEffectDef Effect { get; }
            public override string ToString() => string.IsNullOrWhiteSpace(Effect.Label) ? Effect.Id : Effect.Label;
        }
    }
}

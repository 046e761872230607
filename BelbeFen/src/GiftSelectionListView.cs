/*
 * Owner-drawn gift list whose rows show a check box, the gift icon and, in column 1, an animated
 * effect preview. Painting drives loading: drawing a row whose image is missing starts an async
 * load, which stores the result and invalidates so the next paint shows it. SetArtwork replaces
 * the id-to-gift catalog that row tags are looked up in and drops cached previews that no gift
 * still uses. A timer advances preview frames, and disposal cancels downloads and releases every
 * cached preview with its stream.
 */
using System.ComponentModel;
using System.Drawing.Imaging;

namespace BelbeFen;

sealed class GiftSelectionListView : ListView
{
    /// <summary>
    /// Set as SmallImageList only to make each row 68 pixels tall.
    /// </summary>
    readonly ImageList _rowHeight = new() { ImageSize = new Size(1, 68) };
    /// <summary>
    /// Each preview keeps its MemoryStream, and Release disposes the stream together with the
    /// image.
    /// </summary>
    readonly Dictionary<string, (Image Image, MemoryStream Stream)> _art = [];
    /// <summary>
    /// Effect URLs being downloaded; the paint handler starts a new load only while fewer than four
    /// are in flight.
    /// </summary>
    readonly HashSet<string> _pending = [];
    readonly Dictionary<string, Image> _giftImages = [];
    /// <summary>
    /// URLs are added when an icon load starts and never removed, so each icon is requested at most
    /// once, even if that load fails.
    /// </summary>
    readonly HashSet<string> _giftPending = [];
    /// <summary>
    /// URLs whose preview load threw; they are never retried while the control lives.
    /// </summary>
    readonly HashSet<string> _failed = [];
    /// <summary>
    /// Cancelled in Dispose to stop downloads that are still running.
    /// </summary>
    readonly CancellationTokenSource _closed = new();
    readonly System.Windows.Forms.Timer _animation = new() { Interval = 100 };
    /// <summary>
    /// Empty handler passed to ImageAnimator; the timer advances the frames instead, and Release
    /// must pass this same instance to StopAnimate.
    /// </summary>
    readonly EventHandler _frame = (_, _) => { };
    Dictionary<string, GiftOverlayItem> _catalog = [];
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<GiftOverlayItem, Task<Image>>? GiftImageLoader { get; set; }
    /// <summary>
    /// True while base.CreateHandle runs, and again from the moment Dispose begins.
    /// </summary>
    public bool InitializingHandle { get; private set; }

    public GiftSelectionListView()
    {
        DoubleBuffered = true;
        OwnerDraw = true;
        SmallImageList = _rowHeight;
        _animation.Tick += (_, _) =>
        {
            if (!Visible || _art.Count == 0) return;
            foreach (var art in _art.Values) ImageAnimator.UpdateFrames(art.Image);
            Invalidate();
        };
        _animation.Start();
        DrawColumnHeader += (_, e) => e.DrawDefault = true;
        DrawItem += (_, _) => { };
        DrawSubItem += (_, e) =>
        {
            if (e.Item is null || e.SubItem is null) return;
            // Selected rows get a fixed dark blue fill instead of the list's back color.
            using var background = new SolidBrush(e.Item.Selected ? Color.FromArgb(49, 70, 93) : BackColor);
            e.Graphics.FillRectangle(background, e.Bounds);
            Rectangle bounds = Rectangle.Inflate(e.Bounds, -6, -5);
            if (e.ColumnIndex == 0)
            {
                // The check box is taken as 16 pixels tall and centered vertically; the text then
                // starts 24 pixels further right.
                Point position = new(bounds.Left, bounds.Top + ((bounds.Height - 16) / 2));
                CheckBoxRenderer.DrawCheckBox(e.Graphics, position,
                    e.Item.Checked ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                bounds.X += 24;
                bounds.Width -= 24;
                if (e.Item.Tag is string id && _catalog.TryGetValue(id, out GiftOverlayItem? gift))
                {
                    if (_giftImages.TryGetValue(gift.ImageUrl, out Image? image))
                    {
                        // The icon is drawn at 32 by 32, and the text moves 38 pixels right to
                        // leave a 6-pixel gap.
                        e.Graphics.DrawImage(image, new Rectangle(bounds.Left, bounds.Top + ((bounds.Height - 32) / 2), 32, 32));
                        bounds.X += 38;
                        bounds.Width -= 38;
                    }
                    else if (GiftImageLoader is not null && _giftPending.Add(gift.ImageUrl))
                        _ = LoadGiftAsync(gift);
                }
            }
            else if (e.Item.Tag is string giftId && _catalog.TryGetValue(giftId, out GiftOverlayItem? effectGift)
                && EffectGifPreview.IsOfficialGif(effectGift.EffectImageUrl) && !_art.ContainsKey(effectGift.EffectImageUrl)
                && !_failed.Contains(effectGift.EffectImageUrl) && _pending.Count < 4 && _pending.Add(effectGift.EffectImageUrl))
                _ = LoadAsync(effectGift.EffectImageUrl);
            if (e.ColumnIndex == 1 && e.Item.Tag is string previewId && _catalog.TryGetValue(previewId, out GiftOverlayItem? previewGift)
                && _art.TryGetValue(previewGift.EffectImageUrl, out var art))
            {
                // Example: a 100x50 GIF in a 58-pixel-high cell gives size 56 and scale 0.56, so
                // it is drawn at 56x28, centered in the 56-pixel square.
                int size = Math.Min(56, bounds.Height);
                float scale = Math.Min((float)size / art.Image.Width, (float)size / art.Image.Height);
                int width = (int)(art.Image.Width * scale), height = (int)(art.Image.Height * scale);
                e.Graphics.DrawImage(art.Image, new Rectangle(bounds.Left + ((size - width) / 2), bounds.Top + ((bounds.Height - height) / 2), width, height));
                bounds.X += size + 8;
                bounds.Width -= size + 8;
            }
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, bounds, ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        };
    }

    public void SetArtwork(IReadOnlyList<GiftOverlayItem> items)
    {
        // DistinctBy keeps the first gift for each id, so ToDictionary cannot throw on duplicate
        // ids.
        _catalog = items.DistinctBy(x => x.Id).ToDictionary(x => x.Id);
        HashSet<string> wanted = items.Select(x => x.EffectImageUrl).Where(EffectGifPreview.IsOfficialGif).ToHashSet();
        // The keys are copied with ToArray because entries are removed inside the loop.
        foreach (string url in _art.Keys.Where(x => !wanted.Contains(x)).ToArray())
        {
            Release(_art[url]);
            _art.Remove(url);
        }
        Invalidate();
    }

    async Task LoadGiftAsync(GiftOverlayItem item)
    {
        try
        {
            // Inline base64 PNG data URLs are decoded locally; otherwise the loader is called,
            // which the paint handler checked was set.
            Image? image = item.ImageUrl.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
                ? EventOverlayArtwork.Decode(item.ImageUrl)
                : await GiftImageLoader!(item);
            if (image is null || IsDisposed) return;
            _giftImages[item.ImageUrl] = image;
            Invalidate();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    async Task LoadAsync(string url)
    {
        try
        {
            byte[] bytes = await EffectGifPreview.ReadBytesAsync(url, _closed.Token);
            // The catalog may have changed during the download, so a preview that no current gift
            // uses is discarded.
            if (IsDisposed || _closed.IsCancellationRequested || !_catalog.Values.Any(x => x.EffectImageUrl == url)) return;
            Image image = EffectGifPreview.Decode(bytes, out MemoryStream stream);
            // At most 24 previews are cached; the entry the dictionary enumerates first is
            // released to make room.
            if (_art.Count >= 24)
            {
                string oldest = _art.Keys.First();
                Release(_art[oldest]);
                _art.Remove(oldest);
            }
            _art[url] = (image, stream);
            ImageAnimator.Animate(image, _frame);
            Invalidate();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _failed.Add(url);
        }
        finally
        {
            // Frees one of the four load slots, and the repaint lets the paint handler start
            // another load.
            _pending.Remove(url);
            if (!IsDisposed) Invalidate();
        }
    }

    void Release((Image Image, MemoryStream Stream) art)
    {
        // Stops the animation before disposing the image it refers to.
        ImageAnimator.StopAnimate(art.Image, _frame);
        art.Image.Dispose();
        art.Stream.Dispose();
    }

    protected override void CreateHandle()
    {
        InitializingHandle = true;
        try { base.CreateHandle(); }
        finally { InitializingHandle = false; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            // InitializingHandle is set and stays set once disposal starts; rows are cleared
            // before the base control is torn down.
            InitializingHandle = true;
            _closed.Cancel();
            _animation.Stop();
            Items.Clear();
        }
        base.Dispose(disposing);
        // The timer, previews and image list are released only on an explicit Dispose, after the
        // base class.
        if (!disposing) return;
        _animation.Dispose();
        foreach (var art in _art.Values) Release(art);
        _art.Clear();
        _rowHeight.Dispose();
    }
}

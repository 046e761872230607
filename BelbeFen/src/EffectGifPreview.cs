using System.Drawing.Imaging;
using System.IO;

namespace BelbeFen;

/// <summary>
/// An effect's artwork shown over its badge: an official GIF downloaded from the media host, or a
/// local draft image, animated in place. The static helpers check and decode GIFs.
/// </summary>
internal sealed class EffectGifPreview : PictureBox
{
    private const int MaxGifBytes = 5 * 1024 * 1024;
    private static readonly PublicMediaCache Media = new(
        Path.Combine(LauncherDataPaths.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrameVik", "Launcher", "effect-art"),
        new HttpClient { Timeout = TimeSpan.FromSeconds(15) });
    private readonly CancellationTokenSource _closed = new();
    private MemoryStream? _stream;

    /// <summary>Raised when the shown artwork changes, so the card can lay itself out again.</summary>
    public event EventHandler? ArtworkStateChanged;

    private EffectGifPreview(Control badge, EventHandler? click)
    {
        Bounds = badge.Bounds;
        SizeMode = PictureBoxSizeMode.Zoom;
        BackColor = Color.Transparent;
        if (click != null) { Cursor = Cursors.Hand; Click += click; }
    }

    /// <summary>True for artwork on the official media host: https, dramevik.com, an image under /media/.</summary>
    public static bool IsOfficialGif(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
        (uri.Host.Equals("dramevik.com", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".dramevik.com", StringComparison.OrdinalIgnoreCase)) &&
        uri.AbsolutePath.StartsWith("/media/", StringComparison.Ordinal) &&
        new[] { ".gif", ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant());

    public static Task<byte[]> ReadBytesAsync(string url, CancellationToken cancellationToken)
    {
        if (!IsOfficialGif(url)) throw new ArgumentException("Not an official artwork URL", nameof(url));
        return Media.GetAsync(url, TimeSpan.FromDays(7), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The image of checked GIF (or other image) bytes; the stream must live as long as the image,
    /// since GDI+ reads animation frames from it.
    /// </summary>
    public static Image Decode(byte[] bytes, out MemoryStream stream)
    {
        if (bytes.Length > MaxGifBytes) throw new InvalidDataException("GIF must be at most 5 MB, 512 x 512 and 240 frames.");
        stream = new MemoryStream(bytes, writable: false);
        try
        {
            var image = Image.FromStream(stream, true, true);
            var frames = image.RawFormat.Equals(ImageFormat.Gif) ? image.GetFrameCount(FrameDimension.Time) : 1;
            if (image.Width > 512 || image.Height > 512 || frames > 240)
            {
                image.Dispose();
                throw new InvalidDataException("GIF must be at most 5 MB, 512 x 512 and 240 frames.");
            }
            return image;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Shows the official artwork at url over badge, once downloaded; the badge stays when there is none.</summary>
    public static EffectGifPreview Attach(Control zone, Control badge, string? url, EventHandler? click = null)
    {
        var preview = new EffectGifPreview(badge, click);
        zone.Controls.Add(preview);
        preview.BringToFront();
        if (IsOfficialGif(url)) _ = preview.LoadAsync(url!);
        return preview;
    }

    /// <summary>Shows a local draft image (the bytes CustomEffectArtwork.Prepare made) over badge.</summary>
    public static EffectGifPreview AttachLocal(Control zone, Control badge, byte[] image, EventHandler? click = null)
    {
        var preview = new EffectGifPreview(badge, click);
        zone.Controls.Add(preview);
        preview.BringToFront();
        preview.Show(image);
        return preview;
    }

    private async Task LoadAsync(string url)
    {
        try
        {
            var bytes = await ReadBytesAsync(url, _closed.Token);
            if (!IsDisposed) Show(bytes);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or ArgumentException or InvalidDataException) { }
    }

    private void Show(byte[] bytes)
    {
        var image = Decode(bytes, out var stream);
        var old = Image;
        var oldStream = _stream;
        Image = image;
        _stream = stream;
        old?.Dispose();
        oldStream?.Dispose();
        ArtworkStateChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _closed.Cancel();
            Image?.Dispose();
            Image = null;
            _stream?.Dispose();
        }
        base.Dispose(disposing);
    }
}

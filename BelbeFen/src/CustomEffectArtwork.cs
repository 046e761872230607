/*
 * Validates a user-chosen image for a custom effect and returns the bytes to store. GIFs are
 * checked and kept as they are, while PNG and JPEG files are decoded, scaled to fit 512 pixels and
 * re-encoded in their own format under a 1 MB cap; every rejection is an InvalidDataException
 * whose message can be shown to the user.
 */
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BelbeFen;

internal static class CustomEffectArtwork
{
    internal static byte[] Prepare(string path)
    {
        var info = new FileInfo(path);
        // The 13-byte minimum also guarantees the 6- and 8-byte signature reads below stay in
        // range.
        if (info.Length < 13 || info.Length > 10 * 1024 * 1024) throw new InvalidDataException("Choose an image smaller than 10 MB.");
        var raw = File.ReadAllBytes(path);
        var gif = raw.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || raw.AsSpan(0, 6).SequenceEqual("GIF89a"u8);
        if (gif && raw.Length > 5 * 1024 * 1024) throw new InvalidDataException("GIF must be at most 5 MB, 512 x 512 and 240 frames.");
        // A GIF is decoded by EffectGifPreview.Decode, whose outputs are disposed at once; if
        // decoding returns without throwing, the original bytes are kept unchanged.
        if (gif)
        {
            using var preview = EffectGifPreview.Decode(raw, out var safeGif);
            using (safeGif) return raw;
        }
        var png = raw.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var jpeg = raw[0] == 0xff && raw[1] == 0xd8 && raw[2] == 0xff;
        if (!png && !jpeg) throw new InvalidDataException("Choose a PNG, JPG or GIF image.");
        using var input = new MemoryStream(raw);
        // The stream must stay open while the image is in use, so it is disposed after the image
        // by the reverse order of the using declarations.
        using var source = Image.FromStream(input, true, true);
        // Huge dimensions are refused before any scaling bitmap is allocated; the product is
        // computed as long so it cannot overflow.
        if (source.Width > 8192 || source.Height > 8192 || (long)source.Width * source.Height > 32_000_000) throw new InvalidDataException("Image dimensions are too large.");
        // Only downscaling: a 2048×1024 image gives a scale of 0.25 and becomes 512×256, while a
        // 300×200 image keeps a scale of 1 and its size.
        var scale = Math.Min(1.0, 512.0 / Math.Max(source.Width, source.Height));
        // Math.Max(1, …) keeps a very thin image, such as 8000×2, from rounding to a zero-pixel
        // side.
        using var bitmap = new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)), PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            // SourceCopy writes pixels as they are, alpha included, instead of blending them over
            // the new transparent bitmap.
            graphics.CompositingMode = CompositingMode.SourceCopy; graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, bitmap.Width, bitmap.Height);
        }
        using var output = new MemoryStream();
        // PNG input stays PNG; everything else here is JPEG and is saved as JPEG.
        bitmap.Save(output, png ? ImageFormat.Png : ImageFormat.Jpeg);
        // The size limit applies to the re-encoded output, so a large source that shrinks below 1
        // MB is accepted.
        if (output.Length > 1024 * 1024) throw new InvalidDataException("Image must be at most 1 MB after resizing.");
        return output.ToArray();
    }
}

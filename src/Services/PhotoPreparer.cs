/*
 * Turns a photo stream into a JPEG for upload, or returns null when the bytes do not decode to a
 * non-empty image or JPEG encoding fails. PrepareAsync buffers the whole stream and decodes it. It
 * then scores sharpness on the full-size bitmap, shrinks the image so its longer side is at most
 * MaxDimension pixels, and encodes it at JpegQuality. The sharpness score is the variance of a
 * four-neighbour Laplacian taken over a subsampled grayscale copy. Higher values mean sharper, and
 * MinSharpness is the threshold for that score.
 */
using SkiaSharp;

namespace TaxiDriverApp.Services;

public static class PhotoPreparer
{
    public const int MaxDimension = 1600;
    public const int JpegQuality = 82;

    // Blur threshold for variance-of-Laplacian sharpness values.
    public const double MinSharpness = 30.0;

    public static async Task<PreparedPhoto?> PrepareAsync(
        Stream photo,
        CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        await photo.CopyToAsync(buffer, ct);
        // This is the byte size of the original input, before any resizing; it is returned as the
        // last PreparedPhoto value.
        var sourceBytes = buffer.Length;

        // Decoding from the stream gives null for bytes that are no image; the byte-array overload
        // throws instead.
        buffer.Position = 0;
        using var source = SKBitmap.Decode(buffer);
        // A bitmap with zero width or height is rejected the same way as bytes that do not decode.
        if (source is null || source.Width == 0 || source.Height == 0)
            return null;

        // Measured on the original pixels, before Downscale smooths away fine detail.
        var sharpness = MeasureSharpness(source);

        using var scaled = Downscale(source, MaxDimension);
        using var image = SKImage.FromBitmap(scaled);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        if (data is null)
            return null;

        return new PreparedPhoto(
            data.ToArray(),
            scaled.Width,
            scaled.Height,
            sharpness,
            sourceBytes);
    }

    private static SKBitmap Downscale(SKBitmap source, int maxDimension)
    {
        var longest = Math.Max(source.Width, source.Height);
        // Returns a copy, not source itself, because PrepareAsync disposes both the source and the
        // returned bitmap.
        if (longest <= maxDimension)
            return source.Copy();

        // Example: 4000x3000 gives a ratio of 0.4 and a 1600x1200 target. Math.Max keeps a very
        // thin image at least 1 pixel on each side.
        var ratio = (double)maxDimension / longest;
        var targetWidth = Math.Max(1, (int)Math.Round(source.Width * ratio));
        var targetHeight = Math.Max(1, (int)Math.Round(source.Height * ratio));

        return source.Resize(
            new SKImageInfo(targetWidth, targetHeight),
            SKFilterQuality.High) ?? source.Copy();
    }

    private static double MeasureSharpness(SKBitmap source)
    {
        var targetWidth = 480;
        // Samples every step-th pixel so the grid is about 480 pixels wide or less. Example:
        // 4000x3000 gives step 8 and a 500x375 grid. A grid narrower than 8 in either direction
        // scores double.MaxValue, which always passes any blur threshold.
        var step = Math.Max(1, Math.Max(source.Width, source.Height) / targetWidth);
        var w = source.Width / step;
        var h = source.Height / step;
        if (w < 8 || h < 8)
            return double.MaxValue;

        // PeekPixels gives direct access to the pixel memory; when that is not available, the
        // image is scored as sharp.
        using var pixmap = source.PeekPixels();
        if (pixmap is null)
            return double.MaxValue;

        var span = pixmap.GetPixelSpan();
        var rowBytes = pixmap.RowBytes;
        var bpp = pixmap.BytesPerPixel;
        // The loop reads three colour bytes per pixel, so formats with fewer bytes per pixel are
        // not measured.
        if (span.IsEmpty || bpp < 3)
            return double.MaxValue;

        var isBgra = pixmap.ColorType == SKColorType.Bgra8888;
        var gray = new double[w * h];
        for (var y = 0; y < h; y++)
        {
            var rowStart = y * step * rowBytes;
            for (var x = 0; x < w; x++)
            {
                var p = rowStart + x * step * bpp;
                double r = span[p];
                double g = span[p + 1];
                double b = span[p + 2];
                // After this swap, b holds the first-listed red byte and r the blue byte in both
                // byte orders. The next line therefore applies the BT.601 luma weights of 0.299
                // red, 0.587 green and 0.114 blue. Any colour type other than Bgra8888 is read as
                // red-first.
                if (!isBgra) (r, b) = (b, r);
                gray[y * w + x] = 0.299 * b + 0.587 * g + 0.114 * r;
            }
        }

        double sum = 0, sumSq = 0;
        var count = 0;
        // Border samples are skipped because the kernel needs all four neighbours, so count ends
        // as (w-2)*(h-2).
        for (var y = 1; y < h - 1; y++)
        {
            for (var x = 1; x < w - 1; x++)
            {
                var i = y * w + x;
                var lap = 4 * gray[i] - gray[i - 1] - gray[i + 1] - gray[i - w] - gray[i + w];
                sum += lap;
                sumSq += lap * lap;
                count++;
            }
        }

        if (count == 0)
            return double.MaxValue;

        var mean = sum / count;
        // Variance is the mean of the squares minus the square of the mean. Flat or blurred areas
        // give values near zero, and crisp edges give large ones.
        return (sumSq / count) - (mean * mean);
    }
}

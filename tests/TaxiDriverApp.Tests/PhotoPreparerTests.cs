/*
 * Checks PhotoPreparer on generated PNGs: a large checkerboard comes back scaled down, still
 * decodable and sharp enough, a flat gray image scores below MinSharpness, and bytes that are no
 * image give null.
 */
using SkiaSharp;
using TaxiDriverApp.Services;

namespace TaxiDriverApp.Tests;

public class PhotoPreparerTests
{
    /// <summary>
    /// Paints each pixel from the given function and returns the PNG bytes in a new stream
    /// positioned at zero; the registration tests reuse it for their camera pictures.
    /// </summary>
    internal static MemoryStream Png(int width, int height, Func<int, int, SKColor> color)
    {
        using var bitmap = new SKBitmap(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                bitmap.SetPixel(x, y, color(x, y));
        return new MemoryStream(bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
    }

    [Fact]
    public async Task ALargeSharpPhotoIsShrunkAndAFlatOneScoresAsBlurry()
    {
        var sharp = await PhotoPreparer.PrepareAsync(Png(2000, 1000, (x, y) => (x / 4 + y / 4) % 2 == 0 ? SKColors.Black : SKColors.White));
        Assert.Equal((1600, 800), (sharp!.Width, sharp.Height));
        Assert.True(sharp.Sharpness >= PhotoPreparer.MinSharpness);
        Assert.NotNull(SKBitmap.Decode(sharp.Bytes));

        var flat = await PhotoPreparer.PrepareAsync(Png(640, 480, (_, _) => SKColors.Gray));
        Assert.True(flat!.Sharpness < PhotoPreparer.MinSharpness);
    }

    [Fact]
    public async Task BytesThatAreNoImageGiveNoPhoto()
    {
        Assert.Null(await PhotoPreparer.PrepareAsync(new MemoryStream([1, 2, 3, 4])));
    }
}

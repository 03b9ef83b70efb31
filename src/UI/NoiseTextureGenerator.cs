/*
 * Builds a tiling brush from a 128×128 grayscale random-noise bitmap that is generated once and
 * cached in a static field. Each call returns a new brush that shares the same frozen bitmap.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IceWhisper.UI;

internal static class NoiseTextureGenerator
{
    private static WriteableBitmap? _cached;

    public static ImageBrush CreateTiledBrush()
    {
        _cached ??= GenerateNoise(128, 128);

        return new ImageBrush(_cached)
        {
            TileMode = TileMode.Tile,
            Viewport = new System.Windows.Rect(0, 0, 128, 128),
            ViewportUnits = BrushMappingMode.Absolute
        };
    }

    private static WriteableBitmap GenerateNoise(int width, int height)
    {
        var bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);
        var pixels = new byte[width * height];
        Random.Shared.NextBytes(pixels);
        // The stride equals the width because Gray8 stores one byte per pixel.
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, width, 0);
        bitmap.Freeze();
        return bitmap;
    }
}

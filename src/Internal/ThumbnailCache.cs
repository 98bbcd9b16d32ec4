using System;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;

namespace ImagePicker.Internal;

/// <summary>
/// A <see cref="BitmapCache"/> whose images are scaled so that their long edge is the given pixel
/// count.
/// </summary>
public sealed class ThumbnailCache : BitmapCache
{
    private readonly int _longEdgePixels;

    public ThumbnailCache(long maxFileSizeBytes, int maxCachedFileCount, int longEdgePixels)
        : base(maxFileSizeBytes, maxCachedFileCount)
    {
        _longEdgePixels = longEdgePixels;
    }

    protected override Bitmap Decode(Stream stream)
    {
        using var original = new Bitmap(stream);
        var size = original.PixelSize;
        double scale = (double)_longEdgePixels / Math.Max(size.Width, size.Height);
        var scaled = new PixelSize(
            Math.Max(1, (int)Math.Round(size.Width * scale)),
            Math.Max(1, (int)Math.Round(size.Height * scale)));
        return original.CreateScaledBitmap(scaled);
    }
}

/*
 * Aligns a cut-away photo ("inner") with a housing photo ("outer") so the two can be overlaid.
 * Both images are loaded as 32-bit BGRA, and each one's visible region is found from pixels whose
 * alpha is above a small threshold. The inner image is cropped to its visible region and stretched
 * onto a transparent canvas the size of the outer image, exactly over the outer image's visible
 * region. The canvas is saved as a uniquely named PNG under the temp folder, and its path is
 * returned.
 */
#nullable enable
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyrera.Mep.Services;

public sealed class ImagePairNormalizationService
{
    /// <summary>
    /// Pixels with alpha 12 or less count as transparent, so faint halos or anti-aliasing noise do
    /// not widen the detected bounds.
    /// </summary>
    private const byte AlphaThreshold = 12;

    public string NormalizeInnerToOuter(string outerImagePath, string innerImagePath)
    {
        if (!File.Exists(outerImagePath))
        {
            throw new FileNotFoundException("Не знайдено фото корпусу.", outerImagePath);
        }

        if (!File.Exists(innerImagePath))
        {
            throw new FileNotFoundException("Не знайдено фото розрізу.", innerImagePath);
        }

        var outer = LoadBitmap(outerImagePath);
        var inner = LoadBitmap(innerImagePath);

        var outerVisibleRect = GetVisibleBounds(outer);
        var innerVisibleRect = GetVisibleBounds(inner);

        // An image with no pixel above the threshold is treated as fully visible rather than
        // failing.
        if (outerVisibleRect.IsEmpty)
        {
            outerVisibleRect = new Int32Rect(0, 0, outer.PixelWidth, outer.PixelHeight);
        }

        if (innerVisibleRect.IsEmpty)
        {
            innerVisibleRect = new Int32Rect(0, 0, inner.PixelWidth, inner.PixelHeight);
        }

        var croppedInner = new CroppedBitmap(inner, innerVisibleRect);
        if (croppedInner.CanFreeze)
        {
            croppedInner.Freeze();
        }

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The target is the outer image's visible box, so the cropped inner image is stretched
            // on each axis separately and its aspect ratio is not kept. For example, an outer box
            // of (50,20,300,260) on a 400x300 image and an inner crop of 180x180 give a 300x260
            // drawing at (50,20), with the rest of the canvas left transparent.
            var target = new Rect(
                outerVisibleRect.X,
                outerVisibleRect.Y,
                Math.Max(1, outerVisibleRect.Width),
                Math.Max(1, outerVisibleRect.Height));

            dc.DrawImage(croppedInner, target);
        }

        // At 96 DPI one device-independent unit equals one pixel, so the pixel rectangle above
        // maps directly onto the canvas and the output matches the outer image's pixel size.
        var rtb = new RenderTargetBitmap(
            Math.Max(1, outer.PixelWidth),
            Math.Max(1, outer.PixelHeight),
            96.0,
            96.0,
            PixelFormats.Pbgra32);

        rtb.Render(visual);
        rtb.Freeze();

        var tempDir = Path.Combine(Path.GetTempPath(), "CyreraMep", "NormalizedInnerViews");
        Directory.CreateDirectory(tempDir);

        // A new Guid in each name keeps repeated calls from overwriting earlier results.
        var filePath = Path.Combine(tempDir, $"inner_aligned_{Guid.NewGuid():N}.png");

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(rtb));

        using var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);

        return filePath;
    }

    private static BitmapSource LoadBitmap(string path)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole file during EndInit, so the source file is not held open.
        // Freezing lets the bitmap be used from other threads. The path must be absolute, or the
        // Uri constructor throws.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();

        // Converting to Bgra32 gives GetVisibleBounds the 4-byte pixel layout it reads, with alpha
        // as the fourth byte.
        BitmapSource source = image.Format == PixelFormats.Bgra32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);

        if (source.CanFreeze)
        {
            source.Freeze();
        }

        return source;
    }

    /// <summary>
    /// Expects a 32-bit-per-pixel source, because the stride and the alpha offset assume four bytes
    /// per pixel with alpha last. It returns Int32Rect.Empty for zero-sized images or when every
    /// pixel is at or below the threshold.
    /// </summary>
    internal static Int32Rect GetVisibleBounds(BitmapSource source)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;

        if (width <= 0 || height <= 0)
        {
            return Int32Rect.Empty;
        }

        var stride = width * 4;
        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);

        // The minimums start past the image and the maximums start at -1, so the first visible
        // pixel sets both. If none is found, the check below sees max below min.
        var minX = width;
        var minY = height;
        var maxX = -1;
        var maxY = -1;

        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * stride;

            for (var x = 0; x < width; x++)
            {
                var alphaOffset = rowOffset + (x * 4) + 3;
                if (pixels[alphaOffset] <= AlphaThreshold)
                {
                    continue;
                }

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }

        if (maxX < minX || maxY < minY)
        {
            return Int32Rect.Empty;
        }

        // The bounds are inclusive, hence the +1. For example, visible columns 3 through 7 give
        // X=3 and Width=5.
        return new Int32Rect(minX, minY, (maxX - minX) + 1, (maxY - minY) + 1);
    }
}

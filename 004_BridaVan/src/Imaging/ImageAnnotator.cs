using System.Collections.Generic;
using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Draws overlays onto images for visual debugging.
/// </summary>
public static class ImageAnnotator
{
    /// <summary>Marker circle radius in pixels.</summary>
    private const float MarkerRadius = 5;

    /// <summary>
    /// Draws a filled red marker dot at each point of <paramref name="points"/> (pixel
    /// coordinates) and returns the annotated image.
    /// </summary>
    /// <param name="screenshot">Image to annotate.</param>
    /// <param name="points">Pixel coordinates to mark.</param>
    /// <returns>The annotated image.</returns>
    public static ImageData Annotate(
        ImageData screenshot,
        IReadOnlyList<(int X, int Y)> points)
    {
        // Decoding yields a separate pixel copy, so the input ImageData and its bytes are left as
        // they were.
        using var bitmap = SKBitmap.Decode(screenshot.PngBytes)
            ?? throw new System.ArgumentException(
                "The screenshot bytes are not a decodable image.", nameof(screenshot));
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint
        {
            Color = SKColors.Red,
            Style = SKPaintStyle.Fill,
            IsAntialias = false,
        };
        foreach (var (x, y) in points)
        {
            // Points are not range-checked. The canvas clips, so a dot near an edge is partly
            // drawn and one fully outside draws nothing.
            canvas.DrawCircle(x, y, MarkerRadius, paint);
        }

        // Flush pending draws into the bitmap before it is encoded.
        canvas.Flush();
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, quality: 100);
        // Even with no points, the result is a new, re-encoded PNG rather than the input instance.
        return ImageData.FromBytes(encoded.ToArray());
    }
}

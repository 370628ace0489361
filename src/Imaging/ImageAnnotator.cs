using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Draws visual markers onto images for debugging/annotation.
/// </summary>
public static class ImageAnnotator
{
    private const float MarkerRadius = 5f;

    /// <summary>
    /// Annotates an image with filled red circles at the specified points.
    /// Coordinates are in the image's own pixel frame (top-left origin).
    /// </summary>
    /// <param name="screenshot">The image to annotate.</param>
    /// <param name="points">The points (image-pixel coordinates) where markers should be drawn.</param>
    /// <returns>A new <see cref="ImageData"/> with the markers drawn, encoded as PNG.</returns>
    public static ImageData Annotate(ImageData screenshot, IReadOnlyList<(int X, int Y)> points)
    {
        // Markers go onto this decoded bitmap and the result is re-encoded, so the input's
        // PngBytes stay unchanged.
        using var bitmap = SKBitmap.Decode(screenshot.PngBytes)
            ?? throw new ArgumentException("The screenshot bytes are not a decodable image.", nameof(screenshot));

        using var canvas = new SKCanvas(bitmap);
        using var fillPaint = new SKPaint
        {
            Color = SKColors.Red,
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };

        foreach (var (x, y) in points)
        {
            // Antialiasing is off so markers are solid red; a point near or past an edge draws a
            // clipped or no circle.
            canvas.DrawCircle(x, y, MarkerRadius, fillPaint);
        }

        // Flush before encoding so pending draws reach the bitmap pixels.
        canvas.Flush();

        using var data = bitmap.Encode(SKEncodedImageFormat.Png, quality: 100);
        return ImageData.FromBytes(data.ToArray());
    }
}

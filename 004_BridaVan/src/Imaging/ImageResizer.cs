using System;
using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Image resizing for fitting images within the model's size limits.
/// </summary>
internal static class ImageResizer
{
    /// <summary>Iteration count of the binary search for the largest fitting scale.</summary>
    private const int ScaleSearchSteps = 50;

    /// <summary>
    /// Resizes an image to exact dimensions. Returns <paramref name="image"/>
    /// unchanged when already that size.
    /// </summary>
    public static ImageData Resize(ImageData image, int targetWidth, int targetHeight)
    {
        // Returns the same instance, not a copy, when no resize is needed.
        if (targetWidth == image.Width && targetHeight == image.Height)
        {
            return image;
        }

        using var source = SKBitmap.Decode(image.PngBytes)
            ?? throw new ArgumentException("Image bytes are not decodable.", nameof(image));
        var info = new SKImageInfo(targetWidth, targetHeight, source.ColorType, source.AlphaType);
        // Catmull-Rom cubic sampling is used both for shrinking and enlarging.
        using var resized = source.Resize(
                info,
                new SKSamplingOptions(SKCubicResampler.CatmullRom))
            ?? throw new BridaVanException($"Failed to resize image to {targetWidth}x{targetHeight}.");
        using var data = resized.Encode(SKEncodedImageFormat.Png, quality: 100);
        // Dimensions are read back from the encoded PNG rather than taken from the target
        // arguments.
        return ImageData.FromBytes(data.ToArray());
    }

    /// <summary>
    /// Fits (<paramref name="width"/>, <paramref name="height"/>) inside the given
    /// maximum, preserving aspect ratio. Dimensions already within the maximum are
    /// returned unchanged (no upscaling).
    /// </summary>
    public static (int Width, int Height) ComputeContainedSize(
        int width,
        int height,
        int maxWidth,
        int maxHeight)
    {
        ValidateDimensions(width, height);

        if (width <= maxWidth && height <= maxHeight)
        {
            return (width, height);
        }

        // The tighter axis sets the scale. For example, 4000x2000 into 1000x1000 gives min(0.25,
        // 0.5) = 0.25, so the result is (1000, 500).
        var scale = Math.Min((double)maxWidth / width, (double)maxHeight / height);
        // Truncation never rounds past the maximum. Math.Max keeps very thin images at least 1
        // pixel wide or tall.
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }

    /// <summary>
    /// Counts the tokens needed to represent an image: <c>ceil(w/patch) *
    /// ceil(h/patch)</c>.
    /// </summary>
    public static int CountImageTokens(int width, int height, int patchSize = 28)
    {
        // Partial patches count as whole ones. For example, 1000x500 with patch 28 gives
        // ceil(35.7) * ceil(17.9) = 36 * 18 = 648 tokens.
        var rows = (int)Math.Ceiling(width / (double)patchSize);
        var cols = (int)Math.Ceiling(height / (double)patchSize);
        return rows * cols;
    }

    /// <summary>
    /// Computes target dimensions that respect both the maximum edge size and token
    /// limit. Finds the largest scale <c>s</c> in (0, 1] where the scaled dimensions
    /// satisfy both constraints, via binary search.
    /// </summary>
    /// <param name="width">Original image width.</param>
    /// <param name="height">Original image height.</param>
    /// <param name="maxEdge">Maximum edge size in pixels.</param>
    /// <param name="maxTokens">Maximum tokens allowed.</param>
    /// <param name="patchSize">Pixels per token patch.</param>
    /// <returns>Target (width, height) that fits within the constraints.</returns>
    /// <exception cref="ArgumentException">If dimensions are not positive.</exception>
    public static (int Width, int Height) ComputePatchOptimizedSize(
        int width,
        int height,
        int maxEdge = 1568,
        int maxTokens = 1568,
        int patchSize = 28)
    {
        ValidateDimensions(width, height);

        // If already within limits, return original size
        if (width <= maxEdge && height <= maxEdge && CountImageTokens(width, height, patchSize) <= maxTokens)
        {
            return (width, height);
        }

        // Maximum scale factor that keeps both edges within maxEdge
        var scaleEdge = Math.Min((double)maxEdge / width, (double)maxEdge / height);
        // Capped at 1.0 so an image that only fails the token limit is never upscaled.
        var high = Math.Min(scaleEdge, 1.0);
        var low = 0.0;

        // Binary search for the largest scale where the token count still fits.
        for (var i = 0; i < ScaleSearchSteps; i++)
        {
            // Invariant: low always fits, because scale 0 yields 1x1, which is one token. After 50
            // halvings the gap to the true limit is far below one pixel.
            var mid = (low + high) / 2;
            var newWidth = Math.Max(1, (int)(width * mid));
            var newHeight = Math.Max(1, (int)(height * mid));
            var tokens = CountImageTokens(newWidth, newHeight, patchSize);

            // For example, 3000x3000 with the defaults: the edge limit alone gives 1568x1568,
            // which is 56 * 56 = 3136 tokens. The search settles near 1092x1092, which is 39 * 39
            // = 1521 tokens.
            if (tokens <= maxTokens)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        // Return the largest scale found that still fits
        return (Math.Max(1, (int)(width * low)), Math.Max(1, (int)(height * low)));
    }

    private static void ValidateDimensions(int width, int height)
    {
        // Rejects zero and negative sizes before any of the divisions by width or height.
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException(
                $"Image dimensions must be positive, got {width}x{height}.");
        }
    }
}

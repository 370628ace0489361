using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Resizes images and computes target sizes for vision payloads.
/// </summary>
internal static class ImageResizer
{
  public static ImageData Resize(ImageData image, int targetWidth, int targetHeight)
  {
    // Matching size returns the same instance without decoding or re-encoding.
    if (targetWidth == image.Width && targetHeight == image.Height)
    {
      return image;
    }

    using var source = SKBitmap.Decode(image.PngBytes)
      ?? throw new ArgumentException("Image bytes are not decodable.", nameof(image));

    // Keeps the source color and alpha type so only the size changes.
    var info = new SKImageInfo(targetWidth, targetHeight, source.ColorType, source.AlphaType);

    using var resized = source.Resize(info, new SKSamplingOptions(SKCubicResampler.CatmullRom))
      ?? throw new InvalidOperationException(
        $"Failed to resize image to {targetWidth}x{targetHeight}.");

    using var data = resized.Encode(SKEncodedImageFormat.Png, quality: 100);
    return ImageData.FromBytes(data.ToArray());
  }

  /// <summary>
  /// Computes the largest dimensions scaled by at most 1.0 that fit into the given limits,
  /// preserving aspect ratio. Returns the original dimensions when they already fit.
  /// </summary>
  public static (int Width, int Height) ComputeContainedSize(
    int width,
    int height,
    int maxWidth,
    int maxHeight)
  {
    ValidateDimensions(width, height);

    // Never upscales: anything already inside the limits is returned unchanged.
    if (width <= maxWidth && height <= maxHeight)
    {
      return (width, height);
    }

    // Example: 4000x2000 into 1000x1000 gives scale 0.25 and 1000x500; truncation can undershoot
    // by a pixel, and Max(1, ...) keeps thin images from collapsing to zero.
    var scale = Math.Min((double)maxWidth / width, (double)maxHeight / height);
    return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
  }

  /// <summary>
  /// Estimates the number of vision tokens consumed by an image given the model's patch size:
  /// <c>ceil(width / patchSize) * ceil(height / patchSize)</c>.
  /// </summary>
  public static int CountImageTokens(int width, int height, int patchSize = 28)
  {
    // Example: 1920x1080 at patch 28 is 69 * 39 = 2691 tokens; a partial patch counts as a whole
    // one.
    return (int)(Math.Ceiling((double)width / patchSize) * Math.Ceiling((double)height / patchSize));
  }

  /// <summary>
  /// Computes dimensions bounded by an edge limit and a patch-token budget, preserving aspect
  /// ratio. Returns the original dimensions when they already fit.
  /// </summary>
  public static (int Width, int Height) ComputePatchOptimizedSize(
    int width,
    int height,
    int maxEdge = 1568,
    int maxTokens = 1568,
    int patchSize = 28)
  {
    ValidateDimensions(width, height);

    if (width <= maxEdge && height <= maxEdge && CountImageTokens(width, height, patchSize) <= maxTokens)
    {
      return (width, height);
    }

    // Binary search over the uniform downscale factor; the lower bound always fits the budget.
    var high = Math.Min(Math.Min((double)maxEdge / width, (double)maxEdge / height), 1.0);
    var low = 0.0;

    // High starts at the edge-limited scale, capped at 1 so the result never grows; 50 halvings
    // narrow the interval far below one pixel.
    for (var i = 0; i < 50; i++)
    {
      var mid = (low + high) / 2;
      var candidateWidth = Math.Max(1, (int)(width * mid));
      var candidateHeight = Math.Max(1, (int)(height * mid));

      if (CountImageTokens(candidateWidth, candidateHeight, patchSize) <= maxTokens)
      {
        low = mid;
      }
      else
      {
        high = mid;
      }
    }

    // Uses low, the largest scale confirmed to fit, truncated the same way as in the loop so the
    // token check still holds.
    return (Math.Max(1, (int)(width * low)), Math.Max(1, (int)(height * low)));
  }

  private static void ValidateDimensions(int width, int height)
  {
    // Rejecting zero before the divisions in the callers avoids infinite or NaN scales.
    if (width <= 0 || height <= 0)
    {
      throw new ArgumentException($"Image dimensions must be positive, got {width}x{height}.");
    }
  }
}

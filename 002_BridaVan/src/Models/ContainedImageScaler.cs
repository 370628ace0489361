using BridaVan.Imaging;

namespace BridaVan.Models;

/// <summary>
/// Scales the image to fit within the specified bounds, preserving aspect ratio.
/// </summary>
public sealed class ContainedImageScaler : IImageScaler
{
    /// <summary>
    /// Shared 1024x768 instance that IVlmProvider.ImageScaler returns by default.
    /// </summary>
    public static ContainedImageScaler Default { get; } = new();

    private readonly int _maxWidth;
    private readonly int _maxHeight;

    public ContainedImageScaler(int maxWidth = 1024, int maxHeight = 768)
    {
        _maxWidth = maxWidth;
        _maxHeight = maxHeight;
    }

    public ImageData Scale(ImageData image)
    {
        // Both bounds apply at once, so the image ends up no larger than 1024x768 under the
        // defaults.
        var (width, height) = ImageResizer.ComputeContainedSize(image.Width, image.Height, _maxWidth, _maxHeight);
        return ImageResizer.Resize(image, width, height);
    }
}

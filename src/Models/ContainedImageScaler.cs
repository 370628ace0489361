using BridaVan.Imaging;

namespace BridaVan.Models;

/// <summary>
///     Bounds an image within a fixed box while keeping its aspect ratio. The default box is
///     1024x768.
/// </summary>
public sealed class ContainedImageScaler : IImageScaler
{
    private readonly int _maxHeight;
    private readonly int _maxWidth;

    /// <summary>
    /// The box sizes are stored unchecked. Default uses the same 1024x768 as the parameterless
    /// constructor.
    /// </summary>
    public ContainedImageScaler(int maxWidth = 1024, int maxHeight = 768)
    {
        _maxWidth = maxWidth;
        _maxHeight = maxHeight;
    }

    public static ContainedImageScaler Default { get; } = new(1024, 768);

    public ImageData Scale(ImageData image)
    {
        var (w, h) = ImageResizer.ComputeContainedSize(image.Width, image.Height, _maxWidth, _maxHeight);

        // Resize is always called, even when the computed size equals the input size.
        return ImageResizer.Resize(image, w, h);
    }
}

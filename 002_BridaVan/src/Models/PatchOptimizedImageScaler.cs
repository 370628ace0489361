using BridaVan.Imaging;

namespace BridaVan.Models;

/// <summary>
/// Scales the image to be patch-size-aligned (28×28 patches), within token budget.
/// </summary>
public sealed class PatchOptimizedImageScaler : IImageScaler
{
    private readonly int _maxEdge;
    private readonly int _maxTokens;
    private readonly int _patchSize;

    /// <summary>
    /// The defaults are a 1568 px edge limit, a 1568-token budget and 28 px patches.
    /// </summary>
    public PatchOptimizedImageScaler(int maxEdge = 1568, int maxTokens = 1568, int patchSize = 28)
    {
        _maxEdge = maxEdge;
        _maxTokens = maxTokens;
        _patchSize = patchSize;
    }

    public ImageData Scale(ImageData image)
    {
        // The edge limit, token budget and patch size are all passed to ImageResizer in one call,
        // which returns the final size.
        var (width, height) = ImageResizer.ComputePatchOptimizedSize(
            image.Width, image.Height, _maxEdge, _maxTokens, _patchSize);
        return ImageResizer.Resize(image, width, height);
    }
}

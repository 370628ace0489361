using BridaVan.Imaging;

namespace BridaVan.Models;

/// <summary>
///     Resizes screenshots for ViT token budgets, bounded by a maximum edge, a maximum token
///     count and a patch size.
/// </summary>
public sealed class PatchOptimizedImageScaler : IImageScaler
{
    private readonly int _maxEdge;
    private readonly int _maxTokens;
    private readonly int _patchSize;

    /// <summary>
    /// The three limits are passed unchanged to ComputePatchOptimizedSize; nothing is validated
    /// here.
    /// </summary>
    public PatchOptimizedImageScaler(int maxEdge = 1568, int maxTokens = 1568, int patchSize = 28)
    {
        _maxEdge = maxEdge;
        _maxTokens = maxTokens;
        _patchSize = patchSize;
    }

    public ImageData Scale(ImageData image)
    {
        var (w, h) = ImageResizer.ComputePatchOptimizedSize(
            image.Width, image.Height, _maxEdge, _maxTokens, _patchSize);

        // Resize is always called, even when the computed size equals the input size.
        return ImageResizer.Resize(image, w, h);
    }
}

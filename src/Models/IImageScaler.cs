using BridaVan.Imaging;

namespace BridaVan.Models;

/// <summary>
/// Common image scaler interface.
/// </summary>
public interface IImageScaler
{
    /// <summary>
    /// Scales the provided image to a new size.
    /// </summary>
    /// <param name="image">The image data to scale.</param>
    /// <returns>Image data at the new size.</returns>
    ImageData Scale(ImageData image);
}

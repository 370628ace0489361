using System;
using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Dimensions of an image in pixels.
/// </summary>
/// <param name="Width">Image width in pixels.</param>
/// <param name="Height">Image height in pixels.</param>
public readonly record struct ImageDimensions(int Width, int Height)
{
    /// <summary>
    /// Attempts to read image dimensions from Base64-encoded image data. Returns
    /// <see langword="null"/> if the string is not valid Base64 or the image
    /// header cannot be decoded.
    /// </summary>
    /// <param name="base64Data">Base64-encoded image data.</param>
    /// <returns>The dimensions, or <see langword="null"/> on failure.</returns>
    public static ImageDimensions? TryGetFromBase64(string base64Data)
    {
        byte[] bytes;
        try
        {
            // A null string throws ArgumentNullException, which is not caught here. Only malformed
            // Base64 becomes null.
            bytes = Convert.FromBase64String(base64Data);
        }
        catch (FormatException)
        {
            return null;
        }

        // Only the header is read, so no full image decode happens here.
        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        // A null codec means the bytes are valid Base64 but not a recognised image header.
        return codec is null ? null : new ImageDimensions(codec.Info.Width, codec.Info.Height);
    }
}

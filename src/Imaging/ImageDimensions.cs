using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Represents the dimensions of an image.
/// </summary>
public readonly record struct ImageDimensions(int Width, int Height)
{
    /// <summary>
    /// Attempts to extract dimensions from a base64-encoded image. Returns <see langword="null"/>
    /// when the data is not valid base64 or the bytes cannot be decoded as an image.
    /// </summary>
    public static ImageDimensions? TryGetFromBase64(string base64Data)
    {
        byte[] bytes;
        // Only FormatException is caught; a null string still throws.
        try
        {
            bytes = Convert.FromBase64String(base64Data);
        }
        catch (FormatException)
        {
            return null;
        }

        // A header parse is enough for dimensions; undecodable bytes give null rather than an
        // exception.
        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        return codec is null ? null : new ImageDimensions(codec.Info.Width, codec.Info.Height);
    }
}

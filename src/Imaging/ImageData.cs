using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// Represents image data with color information and dimensions.
/// </summary>
public sealed class ImageData
{
    /// <summary>
    /// Width and Height are stored as given; every caller must pass the dimensions that match the
    /// bytes.
    /// </summary>
    private ImageData(byte[] pngBytes, int width, int height)
    {
        PngBytes = pngBytes;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Gets the raw PNG bytes.
    /// </summary>
    public byte[] PngBytes { get; }

    /// <summary>
    /// Gets the width of the image in pixels.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Gets the height of the image in pixels.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Creates an image from raw PNG bytes.
    /// </summary>
    /// <param name="bytes">The image bytes.</param>
    /// <returns>An <see cref="ImageData"/> instance.</returns>
    /// <exception cref="ArgumentException">Thrown when bytes are not a decodable image.</exception>
    public static ImageData FromBytes(byte[] bytes)
    {
        // Only the header is parsed to get dimensions; any format SKCodec recognizes passes, not
        // just PNG, and the bytes are kept unconverted.
        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        if (codec is null)
        {
            throw new ArgumentException("The provided bytes are not a decodable image.", nameof(bytes));
        }

        // The caller's array is stored without copying, so later changes to it show up in
        // PngBytes.
        return new ImageData(bytes, codec.Info.Width, codec.Info.Height);
    }

    /// <summary>
    /// Creates an image from a base64-encoded string.
    /// </summary>
    /// <param name="base64">The base64-encoded image.</param>
    /// <returns>An <see cref="ImageData"/> instance.</returns>
    /// <exception cref="ArgumentException">Thrown when the base64 string is invalid or not a decodable image.</exception>
    public static ImageData FromBase64(string base64)
    {
        return FromBytes(Convert.FromBase64String(base64));
    }

    /// <summary>
    /// Creates an image from raw BGRA pixel data.
    /// </summary>
    /// <param name="width">The width of the image.</param>
    /// <param name="height">The height of the image.</param>
    /// <param name="bgraData">The raw BGRA pixel bytes (4 bytes per pixel, no padding).</param>
    /// <returns>An <see cref="ImageData"/> instance.</returns>
    /// <exception cref="ArgumentException">Thrown when the data cannot be decoded as an image.</exception>
    public static ImageData FromBgra(int width, int height, ReadOnlySpan<byte> bgraData)
    {
        // RowBytes here is width * 4, so the span must be unpadded and hold at least width *
        // height * 4 bytes.
        var imageInfo = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // Returns null when the info and data do not fit together, which is turned into an
        // ArgumentException.
        using var image = SKImage.FromPixelCopy(imageInfo, bgraData, imageInfo.RowBytes);
        if (image is null)
        {
            throw new ArgumentException("Failed to read BGRA pixel data.", nameof(bgraData));
        }

        using var encoded = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        // Dimensions come from the arguments rather than from re-reading the encoded bytes.
        return new ImageData(encoded.ToArray(), width, height);
    }

    /// <summary>
    /// Converts the image to base64 encoding.
    /// </summary>
    /// <returns>The base64-encoded string.</returns>
    public string ToBase64()
    {
        return Convert.ToBase64String(PngBytes);
    }

    /// <summary>
    /// Saves the image to a file asynchronously.
    /// </summary>
    /// <param name="path">The file path.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task SaveAsync(string path, CancellationToken cancellationToken = default)
    {
        return File.WriteAllBytesAsync(path, PngBytes, cancellationToken);
    }
}

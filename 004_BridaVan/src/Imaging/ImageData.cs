using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace BridaVan.Imaging;

/// <summary>
/// An image in PNG form together with its pixel dimensions. The bytes are kept
/// as given; decoding only reads the dimensions.
/// </summary>
public sealed class ImageData
{
    /// <summary>
    /// Private, so every instance comes from a factory that has read or set the dimensions.
    /// </summary>
    private ImageData(byte[] pngBytes, int width, int height)
    {
        // The array is stored without copying. Changing it afterwards changes this image's bytes,
        // but Width and Height stay as read.
        PngBytes = pngBytes;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// The image as PNG bytes.
    /// </summary>
    public byte[] PngBytes { get; }

    /// <summary>
    /// Image width in pixels.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Image height in pixels.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Wraps PNG bytes, reading the dimensions from the file header.
    /// </summary>
    /// <param name="bytes">Image file bytes (PNG).</param>
    /// <returns>The image data.</returns>
    public static ImageData FromBytes(byte[] bytes)
    {
        // Creating a codec reads only the header. Dimensions come from it without decoding pixels,
        // and null means the header was not recognised.
        using var codec = SKCodec.Create(new SKMemoryStream(bytes))
            ?? throw new System.ArgumentException(
                "The provided bytes are not a decodable image.", nameof(bytes));
        // The caller's array becomes PngBytes as-is, with no re-encoding.
        return new ImageData(bytes, codec.Info.Width, codec.Info.Height);
    }

    /// <summary>
    /// Wraps a Base64-encoded PNG.
    /// </summary>
    /// <param name="base64">Base64-encoded PNG data.</param>
    /// <returns>The image data.</returns>
    public static ImageData FromBase64(string base64) =>
        FromBytes(Convert.FromBase64String(base64));

    /// <summary>
    /// Creates an image from raw BGRA pixel data, encoding it as PNG.
    /// </summary>
    /// <param name="width">Image width in pixels.</param>
    /// <param name="height">Image height in pixels.</param>
    /// <param name="bgraData">BGRA pixel data (4 bytes per pixel).</param>
    /// <returns>The image data.</returns>
    public static ImageData FromBgra(int width, int height, ReadOnlySpan<byte> bgraData)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // Rows are width * 4 bytes with no padding, so bgraData must hold at least width * height
        // * 4 bytes. The Opaque alpha type means the fourth byte of each pixel is not treated as
        // transparency.
        using var image = SKImage.FromPixelCopy(info, bgraData, info.RowBytes)
            ?? throw new System.ArgumentException(
                "Failed to read BGRA pixel data.", nameof(bgraData));
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        // Dimensions are the requested ones, so the encoded bytes are not parsed again.
        return new ImageData(data.ToArray(), width, height);
    }

    /// <summary>
    /// The PNG bytes, Base64-encoded.
    /// </summary>
    public string ToBase64() => Convert.ToBase64String(PngBytes);

    /// <summary>
    /// Writes the PNG bytes to a file.
    /// </summary>
    /// <param name="path">Destination file path.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public Task SaveAsync(string path, CancellationToken cancellationToken = default) =>
        File.WriteAllBytesAsync(path, PngBytes, cancellationToken);
}

using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Shaping the screenshots a tester uploaded into something every provider behind the forge
/// endpoint will accept: scaled to fit a maximum edge, and converted to PNG where the format is
/// not one the providers take as it is.
/// </summary>
public static class ForgeImages {
    /// <summary>
    /// The default longest edge, in pixels, an image is scaled to fit.
    /// </summary>
    public const int DefaultMaxEdge = 1568;

    /// <summary>
    /// Ships every image a tester uploaded as one that fits <paramref name="maxEdge"/>, converting
    /// what providers will not take as provided, and leaves turns without images exactly as they
    /// came.
    /// </summary>
    public static IReadOnlyList<Message> Fit(IReadOnlyList<Message> messages, int maxEdge) {
        // One scaler serves every image in the conversation, so all of them are held to the same
        // maximum edge.
        var scaler = new ContainedImageScaler(maxEdge, maxEdge);
        return [
            .. messages.Select(m => !m.Content.Any(b => b is ImageBlock) ? m : m with {
                Content = [.. m.Content.Select(b => Fit(b, scaler))]
            })
        ];
    }

    /// <summary>
    /// A block that is not a base64 image, whose data is not valid base64, or that needs no change
    /// is left as it came.
    /// </summary>
    private static ContentBlock Fit(ContentBlock block, IImageScaler scaler) {
        // Only inline base64 images can be re-encoded here; images given any other way pass
        // through untouched.
        if (block is not ImageBlock { Source: Base64ImageSource source } image) return block;

        byte[] bytes;
        try {
            bytes = Convert.FromBase64String(source.Data);
        } catch (FormatException) {
            // Undecodable base64 is sent as it came, so the provider is the one that rejects it.
            return block;
        }

        // Any image that does change is re-tagged as PNG, whether it was scaled or converted.
        return Fit(bytes, scaler) is { } fitted
            ? image with {
                Source = new Base64ImageSource { Data = fitted.ToBase64(), MediaType = ImageMediaType.Png }
            }
            : block;
    }

    /// <summary>
    /// The bytes to send instead, or <c>null</c> if they are already what should be sent.
    /// <para>
    /// JPEG, PNG, GIF and WebP go as they are when they already fit; everything else goes up as
    /// PNG.
    /// </para>
    /// </summary>
    internal static ImageData? Fit(byte[] bytes, IImageScaler scaler) {
        ImageData original;
        try {
            original = ImageData.FromBytes(bytes);
        } catch (ArgumentException) {
            // Bytes that ImageData cannot read are left alone rather than failing the whole
            // request.
            return null; // not an image at all — leave the upload as it was
        }

        var fit = scaler.Scale(original);
        // The scaler returns the very same instance when no scaling is needed; a new instance
        // means the image was resized and is sent in place of the original.
        if (!ReferenceEquals(fit, original)) return fit;

        // An image that already fits is converted only when its format is outside the four
        // accepted ones.
        return IsSentAsIs(bytes) ? null : AsPng(bytes);
    }

    /// <summary>
    /// The formats that are shipped as uploaded.
    /// </summary>
    private static bool IsSentAsIs(byte[] bytes) {
        // When SkiaSharp cannot identify the format, codec is null and the image counts as not
        // sent as is, so a PNG conversion is attempted.
        using var codec = SkiaSharp.SKCodec.Create(new SkiaSharp.SKMemoryStream(bytes));
        return codec?.EncodedFormat is SkiaSharp.SKEncodedImageFormat.Jpeg
            or SkiaSharp.SKEncodedImageFormat.Png
            or SkiaSharp.SKEncodedImageFormat.Gif
            or SkiaSharp.SKEncodedImageFormat.Webp;
    }

    /// <summary>
    /// Re-encodes the image as PNG. A decode or encode failure returns <c>null</c>, which keeps the
    /// bytes as they are.
    /// </summary>
    private static ImageData? AsPng(byte[] bytes) {
        using var bitmap = SkiaSharp.SKBitmap.Decode(bytes);
        if (bitmap is null) return null;

        // PNG is lossless, so the quality argument has no effect on the output.
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, quality: 100);
        return png is null ? null : ImageData.FromBytes(png.ToArray());
    }

    /// <summary>
    /// Names the image as the cause when the error detail mentions an image. Null when the failure
    /// is not an image one.
    /// </summary>
    public static string? Explain(string detail) =>
        detail.Contains("image", StringComparison.OrdinalIgnoreCase)
            ? "The model refused one of the images. Remove it, or attach it as a PNG or JPEG screenshot, " +
              "and try again. The model said: " + detail
            : null;
}

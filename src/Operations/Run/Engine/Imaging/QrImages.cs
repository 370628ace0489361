using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;

namespace BridaVan.Operations.Run.Engine.Imaging;

/// <summary>
/// The image-decoding configuration: exactly the PNG and JPEG codecs, registered
/// explicitly rather than left to ImageSharp's global default set. Unregistered
/// formats fail with an UnknownImageFormatException.
/// </summary>
internal static class ImageDecoding
{
    public static SixLabors.ImageSharp.Configuration PngAndJpeg { get; } = new(new PngConfigurationModule(), new JpegConfigurationModule());
}

/// <summary>
/// Reads the text out of a QR code in a screenshot. No AI: a QR code is a
/// deterministic code.
///
/// ZXing's own image loading is not used; ImageSharp decodes the image and the
/// pixels go to ZXing raw (RGB24 rows).
/// </summary>
public static class QrImages
{
    /// <summary>Images with more pixels than this are refused instead of being decoded.</summary>
    public const long MaxPixels = 100_000_000;

    /// <exception cref="InvalidOperationException">When the bytes are not a PNG/JPEG or
    /// the image is too large.</exception>
    public static string? Decode(byte[] imageBytes)
    {
        using var stream = new MemoryStream(imageBytes);
        IImageInfo? info;
        try
        {
            // Identify reads only the header, so the size limit is checked before any pixel memory
            // is allocated.
            // ImageSharp 2.1 answers null instead of throwing for an unknown format.
            info = Image.Identify(ImageDecoding.PngAndJpeg, stream) ?? throw new UnknownImageFormatException("unknown format");
        }
        catch (UnknownImageFormatException ex)
        {
            throw new InvalidOperationException(
                "Only PNG and JPEG images can be read. Save the screenshot as PNG and try again.", ex);
        }

        // The product is widened to long so that large dimensions cannot overflow int before the
        // limit check.
        if ((long)info.Width * info.Height > MaxPixels)
            throw new InvalidOperationException(
                $"That image is {info.Width}x{info.Height}, too large to read. A " +
                "screenshot of the QR code alone is enough.");

        // Identify advanced the stream, so it is rewound before the full decode reads from the
        // start.
        stream.Position = 0;
        using var image = Image.Load<Rgb24>(ImageDecoding.PngAndJpeg, stream);
        var width = image.Width;
        var height = image.Height;

        // The Rgb24 rows are copied into one tightly packed buffer of width * 3 bytes
        // per row, the layout ZXing's RGB24 luminance source expects.
        var pixelBytes = new byte[(long)width * height * 3];
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < height; y++)
            {
                var row = accessor.GetRowSpan(y);
                // Each row starts at y * width * 3; for width 4, row 2 begins at byte 24 and spans
                // 12 bytes.
                var target = pixelBytes.AsSpan(y * width * 3, width * 3);
                MemoryMarshal.AsBytes(row).CopyTo(target);
            }
        });

        var source = new RGBLuminanceSource(pixelBytes, width, height, RGBLuminanceSource.BitmapFormat.RGB24);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
        };
        // Restricting the reader to QR codes keeps other barcode types from being reported.
        reader.Options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
        reader.Options.TryHarder = true;
        // A dark-mode screenshot has a light code on a dark background; ZXing's "inverted"
        // test is exactly that polarity-swap, so it is asked for explicitly.
        reader.Options.TryInverted = true;
        // Null when no QR code is found, as distinct from the exceptions thrown for bad or
        // oversized input.
        return reader.Decode(source)?.Text;
    }
}

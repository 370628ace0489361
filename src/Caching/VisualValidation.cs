using System.Globalization;
using System.Text.Json.Nodes;
using BridaVan.Imaging;
using BridaVan.Messages;
using SkiaSharp;

namespace BridaVan.Caching;

/// <summary>
/// Visual verification helpers for cached execution. The hashes use hash size 8 and, for pHash,
/// a high-frequency factor of 4.
/// </summary>
static class VisualValidation
{
    /// <summary>
    /// Only two-element coordinate arrays are read. Any other length falls through to the x/y keys.
    /// </summary>
    const int CoordinateValueCount = 2;

    /// <summary>
    /// Computes the perceptual hash of image bytes (used when recording the expected image for
    /// <c>VisualValidationMethod.Phash</c>/<c>Ahash</c>).
    /// </summary>
    public static string ComputeVisualHash(ImageData image, VisualValidationMethod method) =>
        method switch
        {
            VisualValidationMethod.Phash => PerceptualHash.ComputePhash(image, hashSize: 8, highFreqFactor: 4),
            VisualValidationMethod.Ahash => PerceptualHash.ComputeAhash(image, hashSize: 8),
            VisualValidationMethod.None => "",
            _ => throw new ArgumentException($"Unsupported visual verification method: {method}", nameof(method))
        };

    /// <summary>
    /// Extracts the point an input tool action targets, used to crop the visual verification region around a click.
    /// </summary>
    public static (int X, int Y)? GetValidationCoordinate(JsonObject toolInput)
    {
        // Sources are checked in the order coordinate, x/y, x1/y1. A source whose values don't
        // convert falls through to the next.
        if (toolInput["coordinate"] is JsonArray { Count: CoordinateValueCount } coordinate
            && TryPair(coordinate[0], coordinate[1]) is { } fromArray)
            return fromArray;
        if (toolInput.ContainsKey("x") && toolInput.ContainsKey("y")
            && TryPair(toolInput["x"], toolInput["y"]) is { } fromXy)
            return fromXy;
        if (toolInput.ContainsKey("x1") && toolInput.ContainsKey("y1")
            && TryPair(toolInput["x1"], toolInput["y1"]) is { } fromX1Y1)
            return fromX1Y1;
        return null;
    }

    /// <summary>
    /// Crops a <paramref name="regionSize"/>-sized region centered at (<paramref name="x"/>, <paramref name="y"/>),
    /// clamped to image bounds.
    /// </summary>
    public static ImageData ExtractRegion(ImageData image, int x, int y, int regionSize)
    {
        using var source = SKBitmap.Decode(image.PngBytes)
            ?? throw new ArgumentException("The image could not be decoded.", nameof(image));

        // Near an edge the box is clipped, not shifted. With regionSize 100 at (30, 500) in a
        // 1920×1080 image, the bounds are left 0, top 450, right 80, bottom 550, giving an 80×100
        // crop. An odd size such as 101 still spans at most 100.
        var half = regionSize / 2;
        var left = Math.Max(0, x - half);
        var top = Math.Max(0, y - half);
        var right = Math.Min(source.Width, x + half);
        var bottom = Math.Min(source.Height, y + half);

        // degenerate region - fall back to the smallest non-empty rectangle
        if (left >= right || top >= bottom)
        {
            (left, top, right, bottom) = (0, 0, Math.Min(1, source.Width), Math.Min(1, source.Height));
        }

        var region = new SKBitmap(right - left, bottom - top, isOpaque: false);
        if (!source.ExtractSubset(region, new SKRectI(left, top, right, bottom)))
            throw new BridaVanException("Failed to extract the validation region.");

        using var snapshot = SKImage.FromBitmap(region);
        using var data = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        return ImageData.FromBytes(data.ToArray());
    }

    /// <summary>
    /// Finds the latest screenshot image in the transcript.
    /// </summary>
    public static ImageData? FindRecentScreenshot(IReadOnlyList<Message> messages, int? fromIndex = null)
    {
        // A fromIndex past the end is clamped to the last message, and a negative one yields null.
        // Only user messages are searched, newest first, and the first base64 image in their tool
        // results is returned.
        for (int i = Math.Min(fromIndex ?? messages.Count - 1, messages.Count - 1); i >= 0; i--)
        {
            var message = messages[i];
            if (message.Role != MessageRole.User)
                continue;
            foreach (var toolResult in message.Content.OfType<ToolResultBlock>())
            {
                foreach (var image in toolResult.Content.OfType<ImageBlock>())
                {
                    if (image.Source is Base64ImageSource source)
                        return ImageData.FromBase64(source.Data);
                }
            }
        }
        return null;
    }

    static (int X, int Y)? TryPair(JsonNode xValue, JsonNode yValue)
    {
        if (SafeInt(xValue) is { } x && SafeInt(yValue) is { } y)
            return (x, y);
        return null;
    }

    static int? SafeInt(JsonNode? value)
    {
        if (value is not JsonValue jsonValue)
            return null;
        // Integers are taken as they are. Doubles are truncated toward zero (12.7 → 12, -3.9 →
        // -3). Strings count only if they parse as whole numbers, so "12.5" is rejected.
        if (jsonValue.TryGetValue<int>(out var integer))
            return integer;
        if (jsonValue.TryGetValue<double>(out var decimalValue))
            return (int)decimalValue;
        if (jsonValue.TryGetValue<string>(out var text) &&
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return null;
    }
}

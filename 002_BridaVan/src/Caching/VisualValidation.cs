using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using BridaVan.Imaging;
using BridaVan.Messages;

namespace BridaVan.Caching;

/// <summary>
///     Helpers for mid-execution visual validation of coordinate tool calls.
/// </summary>
internal static class VisualValidation
{
    /// <summary>
    ///     Computes the visual hash of an image using the specified method. The no-op method returns an
    ///     empty string.
    /// </summary>
    public static string ComputeVisualHash(ImageData image, VisualValidationMethod method)
    {
        // None returns an empty hash. An enum value outside the three listed throws.
        return method switch
        {
            VisualValidationMethod.Phash => PerceptualHash.ComputePhash(image),
            VisualValidationMethod.Ahash => PerceptualHash.ComputeAhash(image),
            VisualValidationMethod.None => "",
            _ => throw new ArgumentException($"Unsupported visual verification method: {method}", nameof(method)),
        };
    }

    /// <summary>
    ///     Returns the coordinate a coordinate tool call acts on (<c>{"coordinate": [x, y]}</c> for mouse
    ///     and agent tools, or <c>{"x": n, "y": n}</c> / <c>{"x1": n, "y1": n}</c> for drag tools), or
    ///     <see langword="null"/> when the tool call has no usable coordinate.
    /// </summary>
    public static (int X, int Y)? GetValidationCoordinate(JsonObject toolInput)
    {
        // The keys are checked in a fixed precedence: the coordinate array first, then x/y, then
        // the drag start x1/y1. The array must have exactly two convertible elements, or later
        // forms are tried.
        if (toolInput["coordinate"] is JsonArray coordinate && coordinate.Count == 2 &&
            TryPair(coordinate[0], coordinate[1]) is { } pair)
        {
            return pair;
        }

        // A key that is present with a null or unconvertible value falls through to the next form.
        if (toolInput.ContainsKey("x") && toolInput.ContainsKey("y") &&
            TryPair(toolInput["x"], toolInput["y"]) is { } xy)
        {
            return xy;
        }

        if (toolInput.ContainsKey("x1") && toolInput.ContainsKey("y1") &&
            TryPair(toolInput["x1"], toolInput["y1"]) is { } xyStart)
        {
            return xyStart;
        }

        return null;
    }

    /// <summary>
    ///     Extracts a square region of an image centered on a coordinate, clamped to the image bounds.
    ///     Mirrors the Python SDK's <c>_extract_image_region</c>.
    /// </summary>
    public static ImageData ExtractRegion(ImageData image, int x, int y, int regionSize)
    {
        using var original = SkiaSharp.SKBitmap.Decode(image.PngBytes)
            ?? throw new ArgumentException("The image could not be decoded.", nameof(image));
        // The region runs from x-halfSize up to x+halfSize, exclusive, so an odd size loses a
        // pixel: 101 gives 100. Size 100 at (500,300) gives 450..550 by 250..350. At (10,10) it is
        // clipped to 0..60 on both axes, giving 60×60.
        var halfSize = regionSize / 2;
        var left = Math.Max(0, x - halfSize);
        var top = Math.Max(0, y - halfSize);
        var right = Math.Min(original.Width, x + halfSize);
        var bottom = Math.Min(original.Height, y + halfSize);

        // This is also reached when regionSize is 0 or 1, because halfSize is 0 and left equals
        // right.
        if (left >= right || top >= bottom)
        {
            // Coordinate is outside the image; fall back to a 1×1 region at the origin.
            right = Math.Min(1, original.Width);
            bottom = Math.Min(1, original.Height);
            left = 0;
            top = 0;
        }

        var region = new SkiaSharp.SKBitmap(right - left, bottom - top, isOpaque: false);
        if (!original.ExtractSubset(region, new SkiaSharp.SKRectI(left, top, right, bottom)))
        {
            throw new InvalidOperationException("Failed to extract the validation region.");
        }

        using var skImage = SkiaSharp.SKImage.FromBitmap(region);
        // The region is re-encoded as PNG because ImageData is built from encoded bytes, the same
        // form the hash functions receive.
        using var data = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, quality: 100);
        return ImageData.FromBytes(data.ToArray());
    }

    /// <summary>
    ///     Returns the most recent screenshot delivered to the agent as a tool result, scanning backwards
    ///     from <paramref name="fromIndex"/> (default end) like the Python SDK's
    ///     <c>find_recent_screenshot</c>.
    /// </summary>
    public static ImageData? FindRecentScreenshot(IReadOnlyList<Message> messages, int? fromIndex = null)
    {
        // fromIndex is clamped to the last index. A negative fromIndex or an empty list skips the
        // loop and returns null.
        for (var i = Math.Min(fromIndex ?? messages.Count - 1, messages.Count - 1); i >= 0; i--)
        {
            var message = messages[i];
            // Tool results travel in user messages, so other roles cannot hold a screenshot.
            if (message.Role != MessageRole.User)
            {
                continue;
            }

            foreach (var toolResult in message.Content.OfType<ToolResultBlock>())
            {
                foreach (var image in toolResult.Content.OfType<ImageBlock>())
                {
                    // The first base64 image in the latest matching message wins. Images from
                    // other source types are skipped.
                    if (image.Source is Base64ImageSource { Data: var data })
                    {
                        return ImageData.FromBase64(data);
                    }
                }
            }
        }

        return null;
    }

    private static (int X, int Y)? TryPair(JsonNode? xValue, JsonNode? yValue)
    {
        // Both values must convert. A single bad axis makes the whole pair null.
        if (SafeInt(xValue) is { } x && SafeInt(yValue) is { } y)
        {
            return (x, y);
        }

        return null;
    }

    private static int? SafeInt(JsonNode? value)
    {
        if (value is not JsonValue jsonValue)
        {
            return null;
        }

        // int is tried first. A double is truncated toward zero, so 12.9 gives 12 and -3.7 gives
        // -3. Numeric strings such as "42" parse, but "42.5" does not and yields null.
        if (jsonValue.TryGetValue<int>(out var intValue))
        {
            return intValue;
        }

        if (jsonValue.TryGetValue<double>(out var doubleValue))
        {
            // Python's int() truncates toward zero.
            return (int)doubleValue;
        }

        if (jsonValue.TryGetValue<string>(out var stringValue) &&
            int.TryParse(stringValue, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            return parsed;
        }

        return null;
    }
}

using System.Globalization;
using System.Text.Json;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// A screenshot the model captured during one test-execution slice, numbered locally to the slice.
/// <c>FileName</c> is the basename written out and linked from the report beside its test slice.
/// </summary>
/// <param name="Number">Slice-local number, used in the file name.</param>
/// <param name="MediaType">The image's media type, which determines the file extension.</param>
/// <param name="Base64">The base64 image data written out as the PNG/JPEG/GIF/WebP file.</param>
public sealed record SliceScreenshot(int Number, ImageMediaType MediaType, string Base64)
{
    /// <summary>
    /// Invariant culture keeps the number free of locale digits or separators, so screenshot 3 as a
    /// JPEG is always named screenshot_3.jpg.
    /// </summary>
    public string FileName => $"screenshot_{Number.ToString(CultureInfo.InvariantCulture)}.{Extension}";

    /// <summary>
    /// Any media type other than JPEG, GIF or WebP, including values added later, falls back to the
    /// png extension.
    /// </summary>
    private string Extension => MediaType switch
    {
        ImageMediaType.Jpeg => "jpg",
        ImageMediaType.Gif => "gif",
        ImageMediaType.Webp => "webp",
        _ => "png",
    };

}

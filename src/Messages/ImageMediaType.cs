using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// Supported image media/MIME types for image input.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ImageMediaType>))]
public enum ImageMediaType
{
    /// <summary>
    /// PNG image format (image/png).
    /// </summary>
    [JsonStringEnumMemberName("image/png")]
    Png,

    /// <summary>
    /// JPEG image format (image/jpeg).
    /// </summary>
    [JsonStringEnumMemberName("image/jpeg")]
    Jpeg,

    /// <summary>
    /// GIF image format (image/gif).
    /// </summary>
    [JsonStringEnumMemberName("image/gif")]
    Gif,

    /// <summary>
    /// WebP image format (image/webp).
    /// </summary>
    [JsonStringEnumMemberName("image/webp")]
    Webp
}

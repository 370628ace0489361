using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// The media types of image the shared contract carries, as the wire spells them.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ImageMediaType>))]
public enum ImageMediaType
{
    /// <summary>
    /// Only these four spellings serialize; a media type outside the list fails deserialization.
    /// </summary>
    [JsonStringEnumMemberName("image/png")]
    Png,
    [JsonStringEnumMemberName("image/jpeg")]
    Jpeg,
    [JsonStringEnumMemberName("image/gif")]
    Gif,
    [JsonStringEnumMemberName("image/webp")]
    Webp,
}

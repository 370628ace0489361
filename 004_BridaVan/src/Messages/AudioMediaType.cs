using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// The media types of audio the shared contract carries, as the wire spells them.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioMediaType>))]
public enum AudioMediaType
{
    /// <summary>
    /// Mp3 is spelled "audio/mpeg" on the wire, not "audio/mp3"; the member name and the wire
    /// string differ.
    /// </summary>
    [JsonStringEnumMemberName("audio/mpeg")]
    Mp3,
    [JsonStringEnumMemberName("audio/wav")]
    Wav,
    [JsonStringEnumMemberName("audio/ogg")]
    Ogg,
    [JsonStringEnumMemberName("audio/webm")]
    Webm,
    [JsonStringEnumMemberName("audio/flac")]
    Flac,
    /// <summary>
    /// M4a is spelled with the generic "audio/mp4" container type.
    /// </summary>
    [JsonStringEnumMemberName("audio/mp4")]
    M4a,
}

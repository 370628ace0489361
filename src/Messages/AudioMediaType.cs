using System.Text.Json.Serialization;

namespace BridaVan.Messages;

/// <summary>
/// Supported audio media/MIME types for wav input.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioMediaType>))]
public enum AudioMediaType
{
    /// <summary>
    /// MP3 audio format (audio/mpeg).
    /// </summary>
    [JsonStringEnumMemberName("audio/mpeg")]
    Mp3,

    /// <summary>
    /// WAV audio format (audio/wav).
    /// </summary>
    [JsonStringEnumMemberName("audio/wav")]
    Wav,

    /// <summary>
    /// OGG audio format (audio/ogg).
    /// </summary>
    [JsonStringEnumMemberName("audio/ogg")]
    Ogg,

    /// <summary>
    /// WebM audio format (audio/webm).
    /// </summary>
    [JsonStringEnumMemberName("audio/webm")]
    Webm,

    /// <summary>
    /// FLAC audio format (audio/flac).
    /// </summary>
    [JsonStringEnumMemberName("audio/flac")]
    Flac,

    /// <summary>
    /// MPEG-4 audio format (audio/mp4).
    /// </summary>
    [JsonStringEnumMemberName("audio/mp4")]
    M4a
}

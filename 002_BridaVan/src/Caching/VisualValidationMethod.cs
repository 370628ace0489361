using System.Text.Json.Serialization;

namespace BridaVan.Caching;

/// <summary>
/// Method used for visual cache validation.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VisualValidationMethod>))]
public enum VisualValidationMethod
{
    /// <summary>
    /// Perceptual hash (pHash) - tolerates resolution, scaling, watermarks. Recommended.
    /// </summary>
    [JsonStringEnumMemberName("phash")] Phash,

    /// <summary>
    /// Average hash (aHash) - faster, slightly less tolerant.
    /// </summary>
    [JsonStringEnumMemberName("ahash")] Ahash,

    /// <summary>
    /// Disable perceptual hash fallback - rely only on exact match.
    /// </summary>
    [JsonStringEnumMemberName("none")] None
}

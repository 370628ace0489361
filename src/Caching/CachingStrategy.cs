using System.Text.Json.Serialization;

namespace BridaVan.Caching;

/// <summary>
/// Serialized as the lowercase strings "phash", "ahash" and "none" rather than as numbers, so
/// renaming a member keeps the JSON stable while changing a string breaks existing files.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VisualValidationMethod>))]
public enum VisualValidationMethod
{
    /// <summary>
    /// Perceptual hash
    /// </summary>
    [JsonStringEnumMemberName("phash")]
    Phash,
    /// <summary>
    /// Average hash
    /// </summary>
    [JsonStringEnumMemberName("ahash")]
    Ahash,
    /// <summary>
    /// No visual validation
    /// </summary>
    [JsonStringEnumMemberName("none")]
    None
}

public enum CachingStrategy
{
    Record,
    Execute,
    Auto
}

/// <summary>
/// Returns a flag together with a reason. A null stepIndex means the whole cache file is checked
/// rather than one step.
/// </summary>
public interface ICacheValidator
{
    public string Name { get; }
    (bool ShouldInvalidate, string Reason) ShouldInvalidate(CacheFile cacheFile, int? stepIndex = null);
}

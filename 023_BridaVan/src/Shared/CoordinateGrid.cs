using System.Text.Json.Serialization;

namespace BridaVan.Shared;

/// <summary>
/// A declared coordinate space. "No space declared" is expressed by a nullable property rather than an
/// enum member.
/// </summary>
public enum CoordinateGrid
{
    /// <summary>
    /// Auto is explicitly zero, so a default-initialised value means the model's own grid.
    /// </summary>
    [JsonStringEnumMemberName("auto")]
    Auto = 0,
    /// <summary>
    /// These wire names match the strings the factory's coordinate mapping accepts.
    /// </summary>
    [JsonStringEnumMemberName("pixel")]
    Pixel,
    [JsonStringEnumMemberName("grid1000")]
    Grid1000,
    [JsonStringEnumMemberName("normalized")]
    Normalized
}

using System.Text.Json.Serialization;

namespace BridaVan.Shared;

/// <summary>Which coordinate grid the runner interprets coordinates in.</summary>
public enum CoordinateGrid
{
    /// <summary>Don't send the header, and let the runner determine the grid.</summary>
    [JsonStringEnumMemberName("auto")]
    Auto,

    /// <summary>The screenshot's own pixel grid.</summary>
    [JsonStringEnumMemberName("pixel")]
    Pixel,

    /// <summary>0-1000 on each axis.</summary>
    [JsonStringEnumMemberName("grid1000")]
    Grid1000,

    /// <summary>0-1 on each axis.</summary>
    [JsonStringEnumMemberName("normalized")]
    Normalized,
}

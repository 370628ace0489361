using System.Text.Json.Serialization;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Profiles;

/// <summary>Legacy <c>Region</c> — an inclusive pixel rectangle read from older config files.</summary>
internal sealed class LegacyRegion
{
    [JsonPropertyName("x_min")] public int XMin { get; set; }
    [JsonPropertyName("y_min")] public int YMin { get; set; }
    [JsonPropertyName("x_max")] public int XMax { get; set; }
    [JsonPropertyName("y_max")] public int YMax { get; set; }

    /// <summary>
    /// Coordinates pass through in x-min, y-min, x-max, y-max order; the bounds stay inclusive and
    /// are not checked or reordered here.
    /// </summary>
    public PixelRegion ToDomain() => new(XMin, YMin, XMax, YMax);
}

using System.Text.Json.Serialization;

namespace BridaVan.Shared;

/// <summary>The localization-grid setting the configuration carries. Every member maps to a coordinate-grid
/// wire value.</summary>
public enum CoordinateSystemSetting
{
    /// <summary>The model's own default grid.</summary>
    Auto,
    /// <summary>The captured image's own pixels — models that report raw image-pixel coordinates.</summary>
    Pixel,
    /// <summary>A 0..1000 grid.</summary>
    Grid1000,
    /// <summary>The unit square 0..1 — models that report normalized results.</summary>
    Normalized
}

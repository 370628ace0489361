namespace BridaVan.Shared;

/// <summary>
/// How the app tells the runner which coordinate system the model speaks.
/// </summary>
public enum CoordinateSystemSetting
{
    /// <summary>Don't send the header, and let the runner determine the grid.</summary>
    Auto,

    /// <summary>The screenshot's own pixel grid.</summary>
    Pixel,

    /// <summary>0-1000 on each axis.</summary>
    Grid1000,

    /// <summary>0-1 on each axis.</summary>
    Normalized,
}

namespace BridaVan.Tools.Ios;

/// <summary>
/// Target metadata for a connected simulator/device.
/// </summary>
/// <param name="Udid">The unique device identifier.</param>
/// <param name="Name">Device name, e.g. "iPhone 13".</param>
/// <param name="State">Lifecycle state, e.g. "Booted".</param>
/// <param name="OsVersion">iOS version string.</param>
/// <param name="ScreenWidth">Native screen width in pixels.</param>
/// <param name="ScreenHeight">Native screen height in pixels.</param>
/// <param name="ScreenWidthPoints">Screen width in logical points.</param>
/// <param name="ScreenHeightPoints">Screen height in logical points.</param>
/// <param name="Density">Screen scale factor (pixels per point).</param>
public sealed record IosTargetInfo(
    string Udid,
    string? Name,
    string? State,
    string? OsVersion,
    int ScreenWidth,
    int ScreenHeight,
    int ScreenWidthPoints,
    int ScreenHeightPoints,
    double Density);

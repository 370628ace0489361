namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// An axis-aligned pixel box on an image, with the top-left pixel at (0, 0).
/// </summary>
/// <param name="XMin">The left edge of the box, in pixels.</param>
/// <param name="YMin">The top edge of the box, in pixels.</param>
/// <param name="XMax">The right edge of the box, in pixels.</param>
/// <param name="YMax">The bottom edge of the box, in pixels.</param>
public sealed record PixelRegion(int XMin, int YMin, int XMax, int YMax);

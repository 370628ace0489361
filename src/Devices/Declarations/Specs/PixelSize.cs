namespace BridaVan.Devices.Declarations.Specs;

/// <summary>A width and height in pixels.</summary>
public sealed record PixelSize(
    int Width,
    int Height
)
{
}

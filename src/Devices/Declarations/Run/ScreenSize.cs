using BridaVan.Devices.Declarations;

namespace BridaVan.Devices.Declarations.Run;

/// <summary>
/// A device's remembered screen dimensions in pixels, fresh from its host probe.
/// </summary>
public sealed record ScreenSize(int Width, int Height)
{
    /// <summary>Portrait when the screen is taller than it is wide, otherwise landscape.</summary>
    public string Orientation => Height < Width ? "landscape" : "portrait";

    /// <inheritdoc />
    public override string ToString() => $"{Width}×{Height} {Orientation}";
}

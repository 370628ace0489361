namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Resolution is optional and defaults to null.
/// </summary>
public sealed record ConnectionSurfaceLocator(Resolution? Resolution = null) : ILocator;

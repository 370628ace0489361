namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Width and Height carry no range check here.
/// </summary>
public sealed record Size(int Width, int Height);

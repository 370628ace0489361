namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Finds a window by Title, with optional launch command and size.
/// </summary>
public sealed record WindowLocator(
    string Title,
    LaunchIfMissing? LaunchIfMissing = null,
    Size? Size = null) : ILocator;
